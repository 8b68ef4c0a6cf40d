/*
 * Signs an invoice, sends it once to a sandbox stamping provider behind the journal's idempotency
 * gate, checks any returned XML and saves the outcome. Every result it builds is marked test-only.
 */
using SolvoTec.Core;
using SolvoTec.Signing;

namespace SolvoTec.Pac;

public sealed record TestStampResult(string State, bool TestOnly, bool Stamped, string? Uuid, string? Xml, string? SubmittedXmlSha256, string? ReturnedXmlSha256, StampVerification? Verification, string? Code, int? ProviderHttpStatus, IReadOnlyList<string> PendingChecks, string? ProviderDetail = null);
public interface ISandboxStampClient{string Provider{get;}Task<PacReply> Stamp(string xml,CancellationToken ct);}
public interface IFinkokDemoPac:ISandboxStampClient{Task<PacReply> Recover(string xml,CancellationToken ct);}
public sealed class TestStampingService
{
 private readonly TestSigningService signing; private readonly ISandboxStampClient pac; private readonly StampedXmlVerifier verifier; private readonly TestStampJournal journal;
 public TestStampingService(TestSigningService signing,ISandboxStampClient pac,StampedXmlVerifier verifier,TestStampJournal journal){this.signing=signing;this.pac=pac;this.verifier=verifier;this.journal=journal;}
 public async Task<TestStampResult> Generate(Invoice invoice,Guid idempotencyKey,CancellationToken ct)
 {var signed=await signing.GenerateAsync(invoice,ct);
  // A signing failure returns before the journal is touched, so no keyhash or claim is written and
  // the key stays free.
  if(!signed.Generated||signed.Xml is null)return new("not-submitted",true,false,null,null,null,null,null,signed.Errors.FirstOrDefault()?.Code??"SIGNING_REJECTED",null,signed.Errors.Select(e=>e.Message).ToArray());
  // When Begin refuses, its answer is returned unchanged (for example the stored result for a
  // repeated key), and nothing is sent a second time.
  var begun=journal.Begin(idempotencyKey,signed.Xml);if(!begun.Proceed)return begun.Result!;var submittedHash=signed.XmlSha256!;
  var reply=await pac.Stamp(signed.Xml,ct);TestStampResult outcome;
  // The raw reply is preserved before verification, so a response that fails the checks is still
  // kept for reconciliation. Any other reply keeps the provider's state, except "received" without
  // XML, which becomes outcome-unknown with code PAC_EMPTY_XML when the provider gave no code.
  if(reply.Outcome=="received"&&reply.Xml is not null)
 {journal.PreserveReturned(submittedHash,reply.Xml);var v=verifier.Verify(signed.Xml,reply.Xml,reply.Uuid);outcome=new(v.Valid?"test-stamped":"response-invalid",true,v.Valid,v.Uuid,v.Valid?reply.Xml:null,submittedHash,Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(reply.Xml))),v,v.Code,reply.HttpStatus,new[]{$"Ambiente {pac.Provider} de pruebas: sin emisión fiscal productiva.","Firma SAT del timbre pendiente de certificado público del certificador de pruebas; XSD y sello CFDI sí comprobados."});}
  else outcome=new(reply.Outcome=="received"?"outcome-unknown":reply.Outcome,true,false,null,null,submittedHash,null,null,reply.Code??"PAC_EMPTY_XML",reply.HttpStatus,new[]{"No reenviar automáticamente; conservar solicitud y reconciliar si el resultado es desconocido."});
  // Saving overwrites the pending record written by Begin. If Stamp throws, this line is never
  // reached and that pending record remains.
  outcome=outcome with{ProviderDetail=reply.Detail};journal.Save(outcome);return outcome;
 }
}
