/*
 * Checks the readers that turn input files into documents: an invoice TXT into a validated draft
 * XML, a payment TXT into a payment reading, and a web-style JSON invoice into a draft. Each test
 * starts from a sample in tests/data and edits one field with Samples.With to force one error,
 * then checks where the error is reported (line, record, field or JSON path) and which code it
 * carries. The payment tests also push a reading through PaymentXmlService and
 * PaymentXmlValidator.Review, so the generated XML is checked twice: by the Pagos schema and by
 * the validator's own rules. All services are static and shared, built from the catalogs, schemas
 * and fixed clock in Sat.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolvoTec.Core;
using SolvoTec.Readers;
using SolvoTec.Xml;
using Xunit;

namespace SolvoTec.Tests;

public class ReadersTests
{
    /// <summary>
    /// One validator is shared by the invoice document service and its draft XML service, so the
    /// preliminary check and the XML generation judge against the same catalogs and the same fixed
    /// clock.
    /// </summary>
    static readonly InvoiceValidator Validator = new(Sat.Catalogs, Sat.Clock);
    static readonly PelnotroDocumentService Documents = new(new PelnotroTxtReader(), Validator, new DraftXmlService(Validator, Sat.Schemas));
    static readonly PelnotroPaymentReader PaymentReader = new(Sat.Catalogs);
    static readonly PaymentXmlValidator Rules = new(Sat.Catalogs);
    /// <summary>
    /// Fiscal data for the invoice the payment sample pays. Its reference AMX1002 is the document
    /// reference read from pago.txt. Generate needs at least one such entry, and an empty list
    /// gives PAY_FISCAL_REFERENCES_REQUIRED.
    /// </summary>
    static readonly PaymentFiscalDocument Paid = new("AMX1002", "0F6B2A4C-1D3E-4F50-8A9B-0C1D2E3F4A5B", "Tasa", "0.160000", 100m, 16m, new string('A', 64));

    /// <summary>
    /// Reads the text as ASCII bytes under the name pago.txt, as a file picked up from disk would
    /// be read.
    /// </summary>
    static PaymentReading ReadPayment(string text) => PaymentReader.Read(Samples.Bytes(text), "pago.txt");

    [Fact]
    public void Invoice_txt_gives_a_draft_and_a_wrong_field_is_located()
    {
        var ok = Documents.Process(Samples.Bytes(Samples.Text("factura.txt")), null, true);
        // If the check fails, the message lists every located error code, so the failure explains
        // itself.
        Assert.True(ok.PreliminaryAccepted && ok.Draft!.Generated, string.Join(";", ok.LocatedErrors.Select(e => e.Code)));
        Assert.Contains("Folio=\"1001\"", ok.Draft.Xml);
        // An empty global amount in T gives no value, as a zero does.
        Assert.True(Documents.Process(Samples.Bytes(Samples.With(Samples.Text("factura.txt"), "T", 4, "")), null, true).PreliminaryAccepted);
        // Puts ZZZ in field 7 of every L row, a value the catalog does not hold, so exactly one
        // located error is expected.
        var bad = Documents.Process(Samples.Bytes(Samples.With(Samples.Text("factura.txt"), "L", 7, "ZZZ")), null, true);
        Assert.False(bad.PreliminaryAccepted);
        var issue = Assert.Single(bad.LocatedErrors);
        Assert.Equal(("SAT_CATALOG", 4, "L", (int?)7, "CFDI40165"), (issue.Code, issue.Line, issue.Record, issue.Field, issue.SatCode));
    }

    [Fact]
    public void Payment_txt_gives_the_payment_input_and_located_layout_errors()
    {
        var reading = ReadPayment(Samples.Text("pago.txt"));
        // On failure the message shows each layout error with its path.
        Assert.True(reading.LayoutAccepted, string.Join(";", reading.Errors.Select(e => e.Code + ":" + e.Path)));
        var payment = reading.Payment;
        Assert.Equal(("PMX", "501", "2026-06-16T11:00:00", "2026-06-16T12:00:00", "MXN", 116m), (payment.Serie, payment.Folio, payment.IssuedAt, payment.PaymentDate, payment.Currency, payment.Amount));
        var document = Assert.Single(payment.Documents);
        // The figures add up: a previous balance of 232 less 116 paid leaves 116 remaining, and
        // 116 is the payment amount read from T.
        Assert.Equal(("AMX1002", 1, 232m, 116m, 116m), (document.Reference, document.Installment, document.PreviousBalance, document.Paid, document.Remaining));
        Assert.Contains(reading.PendingChecks, p => p.Code == "PELNOTRO_PAY_SOURCE_INVOICE_REQUIRED" && p.Line == 6);
        Assert.Contains(reading.PendingChecks, p => p.Code == "PELNOTRO_PAY_XML_RULES_REQUIRED");

        // Field 7 of L must hold one fixed value. In the generated XML that slot is
        // ClaveUnidad="ACT", and writing H87 there gives the same CRP20116 in the review.
        var fixedValue = ReadPayment(Samples.With(Samples.Text("pago.txt"), "L", 7, "H87"));
        var error = Assert.Single(fixedValue.Errors);
        Assert.Equal(("PELNOTRO_PAY_FIXED", 4, "L", (int?)7, "CRP20116"), (error.Code, error.Line, error.Record, error.Field, error.SatCode));
        // Any layout error leaves Payment null, so generation cannot start from a partly read
        // payment.
        Assert.Null(fixedValue.Payment);
        var order = ReadPayment(Samples.Text("pago.txt").Replace("T|MXN", "Q|MXN"));
        Assert.Contains(order.Errors, e => e.Code == "PELNOTRO_PAY_RECORD_UNSUPPORTED" && e.Line == 5);
    }

    [Fact]
    public void Payment_reader_rules_balance_currency_and_amount()
    {
        string Text(string record, int field, string value) => Samples.With(Samples.Text("pago.txt"), record, field, value);
        // Falls back to the internal code when an error has no SAT code. For example, an unknown
        // catalog value in T field 4 reports PELNOTRO_PAY_CATALOG.
        IEnumerable<string?> Codes(string text) => ReadPayment(text).Errors.Select(e => e.SatCode ?? e.Code);
        // Each assertion changes one field of the sample and expects the given code among the
        // errors. Other errors may appear as well.
        Assert.Contains("CRP20244", Codes(Text("D", 6, "115.00")));
        Assert.Contains("CRP20213", Codes(Text("T", 1, "XXX")));
        Assert.Contains("CRP20215", Codes(Text("T", 2, "17.5")));
        Assert.Contains("CRP20212", Codes(Text("T", 4, "99")));
        Assert.Contains("CRP20238", Codes(Text("D", 2, "1.5")));
        Assert.Contains("CRP20217", Codes(Text("T", 5, "115.00")));
        Assert.Contains("CRP20218", Codes(Text("T", 5, "0")));
        Assert.Contains("PELNOTRO_PAY_CATALOG", Codes(Text("T", 4, "77")));
    }

    [Fact]
    public void Payment_xml_passes_the_Pagos_schema_and_the_review()
    {
        var reading = ReadPayment(Samples.Text("pago.txt"));
        var generated = new PaymentXmlService(Rules, Sat.Schemas).Generate(reading, [Paid]);
        Assert.True(generated.Generated, string.Join(";", generated.Errors.Select(e => e.Code + ":" + e.Path + ":" + e.Message)));
        // Validated on its own, without a signature, against the schemas set loaded in Sat.
        Assert.True(Sat.Schemas.ValidateUnsigned(generated.Xml!).UnsignedStructureValid);
        // The review parses the generated bytes again, so it checks exactly what would be written
        // out.
        var review = Rules.Review(Encoding.UTF8.GetBytes(generated.Xml!), "pago.xml");
        Assert.True(review.InternallyConsistent);
        Assert.Contains("CRP20244", review.CheckedRules);
        Assert.Equal("PAY_FISCAL_REFERENCES_REQUIRED", new PaymentXmlService(Rules, Sat.Schemas).Generate(reading, []).Errors.Single().Code);
        // Serie and Folio are optional: without them the attributes are left out.
        var bare = new PaymentXmlService(Rules, Sat.Schemas).Generate(reading with { Payment = reading.Payment with { Serie = null, Folio = null } }, [Paid]);
        Assert.True(bare.Generated && Sat.Schemas.ValidateUnsigned(bare.Xml!).UnsignedStructureValid);
        Assert.DoesNotContain(" Serie=", bare.Xml);
    }

    [Fact]
    public void Review_rejects_each_kind_of_fault()
    {
        // Built once from the clean sample. Each case below changes one attribute in this text.
        var xml = new PaymentXmlService(Rules, Sat.Schemas).Generate(ReadPayment(Samples.Text("pago.txt")), [Paid]).Xml!;
        // Asserts first that the fragment is present, so a change in the generator's output fails
        // here instead of letting Replace do nothing and the check pass unseen.
        IEnumerable<string> Codes(string from, string to) { Assert.Contains(from, xml); return Rules.Review(Encoding.UTF8.GetBytes(xml.Replace(from, to)), "pago.xml").Errors.Select(e => e.Code); }
        Assert.Contains("CRP20116", Codes("ClaveUnidad=\"ACT\"", "ClaveUnidad=\"H87\""));
        Assert.Contains("PAY_XML_FIXED", Codes("Moneda=\"XXX\"", "Moneda=\"XXX\" FormaPago=\"03\""));
        Assert.Contains("CRP20244", Codes("ImpSaldoInsoluto=\"116\"", "ImpSaldoInsoluto=\"117\""));
        Assert.Contains("CRP20268", Codes("BaseP=\"100\"", "BaseP=\"101\""));
        Assert.Contains("CRP20204", Codes("TotalTrasladosBaseIVA16=\"100\"", "TotalTrasladosBaseIVA16=\"90\""));
        Assert.Contains("PAY_XML_TOTAL_PAYMENTS", Codes("MontoTotalPagos=\"116\"", "MontoTotalPagos=\"117\""));
        // A 5-digit ordering account is refused. The next line shows a 10-digit one gives no error
        // at all.
        Assert.Contains("CRP20225", Codes("FormaDePagoP=\"03\"", "FormaDePagoP=\"03\" CtaOrdenante=\"12345\""));
        Assert.Empty(Codes("FormaDePagoP=\"03\"", "FormaDePagoP=\"03\" CtaOrdenante=\"1234567890\""));
        // A root that is not a payment document stops at one structure error and no rule checks
        // run.
        Assert.Equal("PAY_XML_STRUCTURE", Rules.Review(Encoding.UTF8.GetBytes("<x/>"), "x.xml").Errors.Single().Code);
    }

    [Fact]
    public async Task Generic_json_invoice_gives_a_draft_and_a_bad_field_its_line()
    {
        // Web defaults give camelCase names, so the error path reads usoCfdi. Indented output puts
        // each property on its own line, which the line check below relies on. Null properties are
        // left out.
        var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
        var service = new GenericInvoiceService(new GenericInvoiceReader(), Validator, new DraftXmlService(Validator, Sat.Schemas));
        var good = await service.ProcessAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(Sat.MxnInvoice(), json)), "utf-8", true);
        Assert.True(good.PreliminaryAccepted && good.Draft!.Generated);
        var text = JsonSerializer.Serialize(Sat.MxnInvoice() with { UsoCfdi = "ZZ9" }, json);
        var bad = await service.ProcessAsync(Encoding.UTF8.GetBytes(text), "utf-8", true);
        var issue = Assert.Single(bad.LocatedErrors);
        // The expected line is one more than the count of newlines before ZZ9. In this indented
        // JSON that is the line holding usoCfdi.
        Assert.Equal(("usoCfdi", text[..text.IndexOf("ZZ9")].Count(c => c == '\n') + 1), (issue.Path, issue.Line));
        var unknown = new GenericInvoiceReader().Read(Encoding.UTF8.GetBytes("{\n  \"version\": \"4.0\",\n  \"extra\": 1\n}"), "utf-8");
        Assert.Equal(("GENERIC_JSON", 3), (unknown.Errors.Single().Code, unknown.Errors.Single().Line));
        // 0xC3 starts a two-byte UTF-8 sequence, but 0x28 is not a continuation byte, so decoding
        // fails before any JSON is parsed.
        Assert.Equal("GENERIC_ENCODING_INVALID", new GenericInvoiceReader().Read([0xC3, 0x28], "utf-8").Errors.Single().Code);
    }
}
