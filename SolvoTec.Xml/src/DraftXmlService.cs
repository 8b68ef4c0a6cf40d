/*
 * Turns an invoice into an unsigned CFDI draft. Validation must first accept the invoice and
 * produce a calculation. The writer then serializes it, and the draft schema check decides whether
 * the draft is accepted. Every outcome, accepted or rejected, reports fiscal status "pending", is
 * neither signed nor stamped, and carries the validator's resource package, fix assessment and the
 * schema package id.
 */
namespace SolvoTec.Xml;

using System.Security.Cryptography;
using System.Text;
using System.Xml;
using SolvoTec.Core;

public sealed record DraftXmlResult(
    bool Generated,
    string DocumentStatus,
    string FiscalStatus,
    bool Signed,
    bool Stamped,
    string? Xml,
    string? Sha256,
    string ResourcePackage,
    string SchemaPackage,
    IReadOnlyList<Issue> Errors,
    DraftSchemaReport? Validation,
    IReadOnlyList<string> PendingChecks,
    FixAssessment? Fix = null
);

public sealed class DraftXmlService(InvoiceValidator validator, SatSchemas schemas)
{
    public DraftXmlResult Generate(Invoice invoice) =>
        GenerateValidated(invoice, validator.Validate(invoice));

    public async Task<DraftXmlResult> GenerateAsync(Invoice invoice, CancellationToken cancellationToken = default) =>
        GenerateValidated(invoice, await validator.ValidateAsync(invoice, cancellationToken));

    public DraftXmlResult GenerateValidated(Invoice invoice, ValidationResult data)
    {
        // Without a calculation there is nothing to serialize, so the validator's own errors are
        // returned unchanged.
        if (!data.PreliminaryAccepted || data.Calculation is null)
            return Rejected(data.Errors);
        string xml;
        // An XmlException or ArgumentException from the writer is reported as one character issue;
        // any other exception propagates to the caller.
        try { xml = UnsignedInvoiceWriter.Write(invoice, data.Calculation); }
        catch (Exception exception) when (exception is XmlException or ArgumentException)
        {
            return Rejected(new[] { new Issue("XML_CHARACTER_INVALID", "comprobante", "Un valor contiene caracteres no permitidos por XML 1.0.") });
        }
        var report = schemas.ValidateUnsigned(xml);
        // A structural failure returns the schema report alongside the issue so callers can see
        // the detailed XSD messages.
        if (!report.UnsignedStructureValid)
            return Rejected(new[] { new Issue("XML_XSD_INVALID", "comprobante", "El XML no cumple la estructura previa al sellado. Consultar validation.unsignedStructure.") }, report);
        // The XML and XSD check is dropped from the pending list because it has just passed, and
        // signing plus a full official XSD run is added in its place.
        var pending = data.PendingChecks.Where(p => p != "XML y validación XSD").Append("Completar Sello, Certificado y NoCertificado; repetir XSD oficial completo").ToArray();
        // The hash is the uppercase hex SHA-256 of the XML's UTF-8 bytes.
        return new(true, "unsigned-draft", "pending", false, false, xml, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(xml))), data.ResourcePackage, SatSchemas.PackageId, Array.Empty<Issue>(), report, pending, data.Fix);

        DraftXmlResult Rejected(IReadOnlyList<Issue> issues, DraftSchemaReport? report = null) => new(false, "rejected", "pending", false, false, null, null, data.ResourcePackage, SatSchemas.PackageId, issues, report, data.PendingChecks, data.Fix);
    }
}
