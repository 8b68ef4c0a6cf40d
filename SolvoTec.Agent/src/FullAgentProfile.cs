/*
 * Signs invoices and payment XML with per-RFC test certificates described in the profile. Each RFC
 * maps to a JSON config file. The first Sign or SignPayment for an RFC reads that file, checks its
 * scope, loads the certificate, key and password files, and caches the result until Dispose.
 * ValidateMaterial repeats the same checks up front for every configured RFC and adds a
 * validity-at-now test. It disposes what it loads without filling the cache.
 */
using System.Text.Json;
using SolvoTec.Pac;
using SolvoTec.Signing;
using SolvoTec.Xml;

namespace SolvoTec.Agent;

public sealed record FullAgentProfile(bool Enabled, string Provider, string Endpoint, string CredentialsPath, Dictionary<string, string> CsdConfigs);
public sealed class FullSigningRuntime(FullAgentProfile profile, DraftXmlService drafts, SatSchemas schemas, SatOriginalChain chain, SignedXmlVerifier verifier) : IDisposable
{
    private readonly Dictionary<string, SatTestCsd> csds = [];
    public Task<TestSignedXmlResult> Sign(Core.Invoice invoice, CancellationToken ct)
    {
        var rfc = invoice.Emisor.Rfc;
        // A new signing service is built per call; only the loaded certificate is reused.
        return new TestSigningService(drafts, schemas, chain, Certificate(rfc), verifier, TimeProvider.System).GenerateAsync(invoice, ct);
    }
    public PaymentSignedXml SignPayment(string xml, string rfc) => PaymentXmlSigning.Sign(xml, rfc, Certificate(rfc), schemas, chain, verifier, DateTimeOffset.UtcNow);
    private SatTestCsd Certificate(string rfc)
    {
        if (!csds.TryGetValue(rfc, out var c))
        {
            if (!profile.CsdConfigs.TryGetValue(rfc, out var p)) throw new InvalidDataException("CSD_CONFIG_MISSING");
            AgentPaths.Guard(p); using var doc = JsonDocument.Parse(File.ReadAllBytes(p)); var config = doc.RootElement;
            string Value(string name) => config.GetProperty(name).GetString() ?? throw new InvalidDataException("CSD_CONFIG_INVALID");
            // The config must name the expected demo environment, set realCsdDemoEnabled to true
            // and repeat the dictionary key as expectedRfc; a missing property makes GetProperty
            // throw instead.
            if (Value("environment") != "Finkok-demo" || !config.GetProperty("realCsdDemoEnabled").GetBoolean() || Value("expectedRfc") != rfc)
                throw new InvalidDataException("CSD_SCOPE_INVALID");
            // Each referenced file path is checked for links before any of them is read.
            foreach (var k in new[] { "certificateFile", "keyFile", "passwordFile" }) AgentPaths.Guard(Value(k));
            c = SatTestCsd.FromExternalForSandbox(File.ReadAllBytes(Value("certificateFile")), File.ReadAllBytes(Value("keyFile")), File.ReadAllText(Value("passwordFile")).Trim(), rfc,
                Value("expectedCertificateSha256"), Value("expectedSerial"));
            csds.Add(rfc, c);
        }
        return c;
    }
    public void ValidateMaterial()
    {
        foreach (var (rfc, p) in profile.CsdConfigs)
        {
            AgentPaths.Guard(p); using var doc = JsonDocument.Parse(File.ReadAllBytes(p)); var config = doc.RootElement;
            string Value(string name) => config.GetProperty(name).GetString() ?? throw new InvalidDataException("CSD incompleto.");
            if (Value("environment") != "Finkok-demo" || !config.GetProperty("realCsdDemoEnabled").GetBoolean() || Value("expectedRfc") != rfc) throw new InvalidDataException("Ámbito CSD inválido.");
            foreach (var k in new[] { "certificateFile", "keyFile", "passwordFile" }) AgentPaths.Guard(Value(k));
            using var csd = SatTestCsd.FromExternalForSandbox(File.ReadAllBytes(Value("certificateFile")), File.ReadAllBytes(Value("keyFile")), File.ReadAllText(Value("passwordFile")).Trim(), rfc,
                Value("expectedCertificateSha256"), Value("expectedSerial"));
            // Only this method tests the validity period; certificates loaded through Certificate
            // are not checked against the current time here.
            if (!csd.IsValidAt(DateTimeOffset.UtcNow)) throw new InvalidDataException("CSD no vigente.");
        }
    }
    public void Dispose() { foreach (var c in csds.Values) c.Dispose(); }
}
