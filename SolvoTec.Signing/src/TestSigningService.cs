/*
 * Seals invoice and payment XML with a sandbox CSD for testing only, and never stamps either one.
 * For an invoice, a draft is built and checked, then NoCertificado and Certificado are set on the
 * root, the original chain is computed from that XML, and its signature is stored in Sello. The
 * sealed XML is then verified and validated against the official XSD. A failed invoice check
 * returns a rejected result, while the payment helper throws InvalidDataException carrying a code.
 */
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Formats.Asn1;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Unicode;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using SolvoTec.Core;
using SolvoTec.Xml;

namespace SolvoTec.Signing;

public sealed record TestSignedXmlResult(
    bool Generated,
    string DocumentStatus,
    string FiscalStatus,
    bool TestOnly,
    bool Signed,
    bool Stamped,
    bool SignatureVerified,
    string? Xml,
    string? OriginalChain,
    string? ChainSha256,
    string? XmlSha256,
    string? ResourcePackage,
    string? SchemaPackage,
    string? XsltPackage,
    TestCertificateInfo Certificate,
    XsdReport? Validation,
    IReadOnlyList<Issue> Errors,
    IReadOnlyList<string> PendingChecks
);

/// <summary>
/// The clock is used only to check that the CSD is valid now; the issue date is checked separately.
/// </summary>
public sealed class TestSigningService(DraftXmlService drafts, SatSchemas schemas, SatOriginalChain chain, SatTestCsd csd, SignedXmlVerifier verifier, TimeProvider clock)
{
    public TestSignedXmlResult Generate(Invoice invoice)
    {
        return GenerateDraft(invoice, drafts.Generate(invoice));
    }

    public async Task<TestSignedXmlResult> GenerateAsync(Invoice invoice, CancellationToken ct = default)
    {
        var draft = await drafts.GenerateAsync(invoice, ct);
        return GenerateDraft(invoice, draft);
    }

    private TestSignedXmlResult GenerateDraft(Invoice invoice, DraftXmlResult draft)
    {
        // A structural XSD error from the draft gets a message pointing to validation, and the
        // draft's unsigned-structure report is returned with it.
        if (!draft.Generated || draft.Xml is null) return Reject(draft.Errors.Select(e => e.Code == "XML_XSD_INVALID" ? e with { Message = "El XML previo al sellado no cumple la estructura. Consultar validation." } : e).ToArray(), draft.Validation?.UnsignedStructure, draft);
        // The issuer is not replaced: a differing RFC rejects the invoice.
        if (invoice.Emisor?.Rfc != csd.Info.Rfc) return Reject([new("TEST_CSD_RFC_MISMATCH", "emisor.rfc", "El emisor debe coincidir con el CSD configurado para sandbox; no se sustituye automáticamente.")], null, draft);
        if (!csd.IsValidAt(clock.GetUtcNow())) return Reject([new("CSD_NOT_VALID_NOW", "certificado", "El CSD de prueba no está vigente al momento del sellado.")], null, draft);
        // La fecha no trae zona horaria; se exige vigencia con desplazamientos de +14h y -14h.
        var issue = DateTime.ParseExact(invoice.Fecha, "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
        // Fecha has no offset, and a mismatched format throws from ParseExact instead of
        // rejecting. Example: 23:00 read at +14h is 09:00 UTC the same day, and at -14h it is
        // 13:00 UTC the next day; the CSD must be valid at both instants.
        if (!csd.IsValidAt(new DateTimeOffset(issue, TimeSpan.FromHours(14))) || !csd.IsValidAt(new DateTimeOffset(issue, TimeSpan.FromHours(-14)))) return Reject([new("CSD_ISSUE_TIMEZONE_REQUIRED", "fecha", "No puede asegurarse la vigencia en la fecha de expedición sin resolver explícitamente la zona horaria.")], null, draft);
        // Both certificate attributes must be set before the chain is generated, because the chain
        // is computed from this XML.
        var doc = SigningXml.Read(draft.Xml); doc.Root!.SetAttributeValue("NoCertificado", csd.Info.NoCertificado); doc.Root.SetAttributeValue("Certificado", csd.CertificateBase64);
        // Sello is added only after the chain exists, so the chain never includes it.
        var original = chain.Generate(SigningXml.Write(doc)); doc.Root.SetAttributeValue("Sello", csd.Sign(original));
        // The serialized sealed text is verified and returned as-is, so later hashes match exactly
        // what was checked.
        var signed = SigningXml.Write(doc); var v = verifier.Verify(signed); if (!v.Valid) return Reject(v.Errors, null, draft);
        var signedXsd = schemas.ValidateOfficial(signed); if (!signedXsd.Valid) return Reject([new("SIGNED_XML_XSD_INVALID", "comprobante", "El XML sellado no cumple el XSD oficial íntegro.")], signedXsd, draft);
        // Drops the pending items that sealing has now settled and keeps the rest.
        var pending = draft.PendingChecks.Where(p => p != "CSD y firma" && !p.StartsWith("Completar Sello", StringComparison.Ordinal)).ToList();
        pending.Add(csd.Info.MaterialOrigin is "external-csd-sandbox" ? "CSD real usado exclusivamente para prueba sandbox; no habilita emisión productiva. LCO/l_RFC y revocación pendientes de PAC." : "CSD público de pruebas: sin validez fiscal productiva; LCO/l_RFC, revocación y timbrado no ejecutados");
        // XmlSha256 is the uppercase hex SHA-256 of the UTF-8 bytes of the sealed XML; ChainSha256
        // comes from the verifier.
        return new(true, "test-signed-not-stamped", "test-only", true, true, false, true, signed, original, v.ChainSha256, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(signed))), draft.ResourcePackage, SatSchemas.PackageId, SatOriginalChain.PackageId, csd.Info, signedXsd, [], pending);
    }

    /// <summary>
    /// Every output is null on rejection, but the package ids, certificate info and the draft's
    /// pending checks are still reported.
    /// </summary>
    private TestSignedXmlResult Reject(IReadOnlyList<Issue> errors, XsdReport? validation, DraftXmlResult draft) => new(false, "rejected", "test-only", true, false, false, false, null, null, null, null, draft.ResourcePackage, SatSchemas.PackageId, SatOriginalChain.PackageId, csd.Info, validation, errors, draft.PendingChecks);
}

public sealed record PaymentSignedXml(string Xml, string OriginalChain, string XmlSha256);
public static class PaymentXmlSigning
{
    /// <summary>
    /// The caller supplies now, so validity is tested against that value instead of a clock.
    /// </summary>
    public static PaymentSignedXml Sign(string unsignedXml, string issuerRfc, SatTestCsd csd, SatSchemas schemas, SatOriginalChain chain, SignedXmlVerifier verifier, DateTimeOffset now)
    {
        var doc=SigningXml.Read(unsignedXml); var root=doc.Root ?? throw new InvalidDataException("PAY_XML_ROOT"); var c=(XNamespace)"http://www.sat.gob.mx/cfd/4"; var pagos=(XNamespace)"http://www.sat.gob.mx/Pagos20";
        // Accepts only a CFDI 4 Comprobante of type P whose Emisor RFC equals both issuerRfc and
        // the CSD's RFC, with exactly one Pagos element and no TimbreFiscalDigital anywhere.
        if(root.Name!=c+"Comprobante"||(string?)root.Attribute("TipoDeComprobante")!="P"||(string?)root.Element(c+"Emisor")?.Attribute("Rfc")!=issuerRfc||issuerRfc!=csd.Info.Rfc||root.Descendants(pagos+"Pagos").Count()!=1||root.Descendants().Any(e=>e.Name.LocalName=="TimbreFiscalDigital")) throw new InvalidDataException("PAY_CSD_OR_XML_SCOPE");
        if(!schemas.ValidateUnsigned(unsignedXml).UnsignedStructureValid) throw new InvalidDataException("PAY_UNSIGNED_XSD_INVALID");
        // Fecha must exist and match the exact format, or this throws before any validity check.
        var issue=DateTime.ParseExact((string)root.Attribute("Fecha")!,"yyyy-MM-dd'T'HH:mm:ss",CultureInfo.InvariantCulture);
        if(!csd.IsValidAt(now)||!csd.IsValidAt(new DateTimeOffset(issue,TimeSpan.FromHours(14)))||!csd.IsValidAt(new DateTimeOffset(issue,TimeSpan.FromHours(-14)))) throw new InvalidDataException("PAY_CSD_NOT_VALID");
        // Same order as invoice sealing: certificate attributes, then the chain, then Sello.
        root.SetAttributeValue("NoCertificado",csd.Info.NoCertificado);root.SetAttributeValue("Certificado",csd.CertificateBase64);var original=chain.Generate(SigningXml.Write(doc));root.SetAttributeValue("Sello",csd.Sign(original));
        // Any failure in verification or in official XSD validation throws one shared code.
        var xml=SigningXml.Write(doc);if(!verifier.Verify(xml).Valid||!schemas.ValidateOfficial(xml).Valid) throw new InvalidDataException("PAY_SIGNED_XML_INVALID");
        return new(xml,original,Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(xml))));
    }
}
