/*
 * For each related document of a payment reading, looks up the stamped invoice named after its
 * reference under the references root and checks it in a fixed order: file name, existence and
 * size, XML parse, seal, official XSD, RFCs, Serie plus Folio, PPD and UUID. A passing invoice's
 * single IVA transfer yields a base and tax prorated by the amount paid. From the second
 * installment on, History also requires the earlier stamped payments in a subfolder to be chained
 * by balance. Any failure becomes one pending issue for that document, and the loop moves on.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using SolvoTec.Core;
using SolvoTec.Readers;
using SolvoTec.Signing;
using SolvoTec.Xml;

namespace SolvoTec.Agent;

/// <summary>
/// Each payment document adds exactly one entry: either a pending issue in Issues or a resolved
/// entry in Documents, never both.
/// </summary>
public sealed record PaymentReferencesResult(IReadOnlyList<AgentIssue> Issues, IReadOnlyList<PaymentFiscalDocument> Documents);

/// <summary>
/// Resolves what a payment TXT cannot hold, from stamped XML placed under the references root: the paid
/// invoice at <c>&lt;reference&gt;.xml</c> (UUID, IVA transfer in proportion to the amount paid) and, from
/// the second installment on, the earlier stamped payments at <c>&lt;reference&gt;/*.xml</c>.
/// </summary>
public sealed class PaymentReferences(string root, SignedXmlVerifier verifier, SatSchemas schemas, PaymentXmlValidator validator)
{
    static readonly XNamespace C = "http://www.sat.gob.mx/cfd/4", P = "http://www.sat.gob.mx/Pagos20", Tfd = "http://www.sat.gob.mx/TimbreFiscalDigital";
    /// <summary>
    /// 4 MiB; it caps both the file size checked before reading and the characters Read will load.
    /// </summary>
    const int MaxBytes = 4_194_304;

    public PaymentReferencesResult Resolve(PaymentReading reading)
    {
        var issues = new List<AgentIssue>();
        var documents = new List<PaymentFiscalDocument>();
        var payment = reading.Payment;
        foreach (var d in payment.Documents)
        {
            // What cannot be resolved is reported where the reader placed the same pending check.
            void Pending(string code, string message)
            {
                // The issue borrows path, record, field and column only from a reader check with
                // the same code and line; otherwise it falls back to path "pagos" and record "D".
                var located = reading.PendingChecks.FirstOrDefault(p => p.Code == code && p.Line == d.Line);
                issues.Add(new AgentIssue(code, located?.Path ?? "pagos", d.Line, message, located?.Record ?? "D", located?.Field, located?.Column, d.Reference, located?.Expected, null, "pending"));
            }
            // The reference becomes a file name, so a value that is not a single safe path segment
            // is rejected before Path.Combine.
            if (!AgentEngine.IsSafeSegment(d.Reference)) { Pending("PELNOTRO_PAY_SOURCE_INVOICE_REQUIRED", "Referencia no utilizable como nombre de archivo."); continue; }
            var path = Path.Combine(root, d.Reference + ".xml");
            AgentPaths.Guard(path);
            // A missing file and an oversized one get the same message, and the file is never
            // read.
            if (!File.Exists(path) || new FileInfo(path).Length > MaxBytes) { Pending("PELNOTRO_PAY_SOURCE_INVOICE_REQUIRED", $"Falta el CFDI timbrado {d.Reference}.xml en payment-references."); continue; }
            var bytes = File.ReadAllBytes(path);
            // The verifier and the schemas take the decoded text, while parsing and the recorded
            // hash use the raw bytes.
            var xml = System.Text.Encoding.UTF8.GetString(bytes);
            XElement invoice;
            try { invoice = Read(bytes); }
            catch (XmlException) { Pending("PELNOTRO_PAY_SOURCE_INVOICE_REQUIRED", "El CFDI de la factura pagada no es XML legible."); continue; }
            // Null when the invoice has no stamp; the last check in the chain below then rejects
            // it.
            var uuid = invoice.Elements(C + "Complemento").Elements(Tfd + "TimbreFiscalDigital").SingleOrDefault()?.Attribute("UUID")?.Value;
            // Only the first failing check is reported, so a seal failure hides all later ones.
            // The reference must equal Serie and Folio joined, so Serie "A" with Folio "1001"
            // matches "A1001". Guid format "D" needs the 36-character hyphenated form.
            var failure = !verifier.Verify(xml).Valid ? "su sello no verifica"
                : !schemas.ValidateOfficial(xml).Valid ? "no cumple el XSD oficial"
                : invoice.Element(C + "Emisor")?.Attribute("Rfc")?.Value != payment.IssuerRfc || invoice.Element(C + "Receptor")?.Attribute("Rfc")?.Value != payment.ReceiverRfc ? "es de otro emisor o receptor"
                : (string?)invoice.Attribute("Serie") + (string?)invoice.Attribute("Folio") != d.Reference ? "su Serie y Folio no son la referencia"
                : (string?)invoice.Attribute("MetodoPago") != "PPD" ? "no es PPD"
                : !Guid.TryParseExact(uuid, "D", out _) ? "no tiene TimbreFiscalDigital con UUID" : null;
            if (failure is not null) { Pending("PELNOTRO_PAY_SOURCE_INVOICE_REQUIRED", $"El CFDI {d.Reference}.xml {failure}."); continue; }
            // "002" is the IVA tax code; exactly one invoice-level IVA transfer is accepted.
            var transfers = invoice.Elements(C + "Impuestos").Elements(C + "Traslados").Elements(C + "Traslado").Where(t => (string?)t.Attribute("Impuesto") == "002").ToArray();
            // AllowDecimalPoint rejects signs and group separators. Total must be positive because
            // it is the divisor of the proportion. Base is required, while Importe below may be
            // absent.
            if (transfers.Length != 1 || !decimal.TryParse((string?)invoice.Attribute("Total"), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var total) || total <= 0
                || !decimal.TryParse((string?)transfers[0].Attribute("Base"), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var taxBase))
            { Pending("PELNOTRO_PAY_TAX_SOURCE_REQUIRED", $"El CFDI {d.Reference}.xml no tiene un único traslado de IVA utilizable."); continue; }
            var transfer = transfers[0];
            var factor = (string?)transfer.Attribute("TipoFactor") ?? "";
            // Tax stays null when the transfer has no parseable Importe. Otherwise it is scaled,
            // like the base, by the paid amount over the invoice total.
            decimal? tax = decimal.TryParse((string?)transfer.Attribute("Importe"), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount) ? PaymentArithmetic.Proportion(amount, d.Paid, total) : null;
            List<string>? history = null;
            // A first installment needs no earlier payments.
            if (d.Installment > 1)
            {
                // uuid is non-null here because Guid.TryParseExact succeeded above.
                history = History(d, uuid!);
                if (history is null) { Pending("PELNOTRO_PAY_HISTORY_REQUIRED", $"Los pagos anteriores de {d.Reference} no están completos, válidos y encadenados."); continue; }
            }
            // The source hash is taken over the exact bytes read from disk.
            documents.Add(new PaymentFiscalDocument(d.Reference, uuid!, factor, (string?)transfer.Attribute("TasaOCuota"), PaymentArithmetic.Proportion(taxBase, d.Paid, total), tax, AgentEngine.Hash(bytes), history));
        }
        return new(issues, documents);
    }

    /// <summary>
    /// The earlier payments of one invoice must each pass the review and, ordered by installment, be
    /// 1..n-1 with each ImpSaldoInsoluto equal to the next ImpSaldoAnt, the last one this payment's.
    /// Returns their hashes in that order, or null.
    /// </summary>
    List<string>? History(PaymentDocument d, string uuid)
    {
        var folder = Path.Combine(root, d.Reference);
        AgentPaths.Guard(folder);
        // A missing folder means the history is incomplete.
        if (!Directory.Exists(folder)) return null;
        var earlier = new List<(int Installment, decimal Before, decimal After, string Hash)>();
        try
        {
            foreach (var file in Directory.EnumerateFiles(folder, "*.xml"))
            {
                AgentPaths.Guard(file);
                var bytes = File.ReadAllBytes(file);
                // One oversized or inconsistent earlier payment rejects the whole history.
                if (bytes.Length > MaxBytes || !validator.Review(bytes, Path.GetFileName(file)).InternallyConsistent) return null;
                // A single file may relate to this invoice more than once, and each match adds an
                // entry with that file's hash. The UUID is compared case-insensitively.
                foreach (var related in Read(bytes).Descendants(P + "DoctoRelacionado").Where(r => string.Equals((string?)r.Attribute("IdDocumento"), uuid, StringComparison.OrdinalIgnoreCase)))
                    earlier.Add(((int)related.Attribute("NumParcialidad")!, (decimal)related.Attribute("ImpSaldoAnt")!, (decimal)related.Attribute("ImpSaldoInsoluto")!, AgentEngine.Hash(bytes)));
            }
        }
        catch (Exception ex) when (ex is FormatException or XmlException or ArgumentNullException) { return null; }
        earlier.Sort((a, b) => a.Installment.CompareTo(b.Installment));
        // For installment 3: exactly two entries numbered 1 and 2, entry 1's After equal to entry
        // 2's Before, and entry 2's After equal to this payment's PreviousBalance. The count check
        // runs first, so earlier[^1] is never read on an empty list.
        if (earlier.Count != d.Installment - 1 || earlier.Select((e, i) => e.Installment != i + 1 || (i > 0 && earlier[i - 1].After != e.Before)).Any(broken => broken) || earlier[^1].After != d.PreviousBalance) return null;
        return [.. earlier.Select(e => e.Hash)];
    }

    static XElement Read(byte[] bytes)
    {
        // DTDs are prohibited and no resolver is set, so no external entity or DTD is loaded. The
        // character cap matches MaxBytes.
        using var reader = XmlReader.Create(new MemoryStream(bytes, false), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaxBytes });
        // An empty root surfaces as XmlException, which both callers catch.
        return XDocument.Load(reader).Root ?? throw new XmlException("Sin raíz.");
    }
}
