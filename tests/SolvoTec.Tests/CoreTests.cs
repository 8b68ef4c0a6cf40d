/*
 * Tests invoice validation, drafting and test signing against shared SAT fixtures. The fixtures
 * are a valid MXN invoice, the catalogs, the schemas, the original chain and a fixed clock. Most
 * cases change one field with a record "with" expression and assert the resulting error codes, and
 * sometimes the SAT code or message. Others check computed totals, the unsigned draft's schema
 * result, seal verification, tampering, and signing refusals for another RFC, a date outside the
 * CSD window or a date without a time zone.
 */
using SolvoTec.Core;
using SolvoTec.Signing;
using SolvoTec.Xml;
using Xunit;

namespace SolvoTec.Tests;

public class CoreTests
{
    /// <summary>
    /// A property, so each use builds a new validator over the same catalogs and clock.
    /// </summary>
    static InvoiceValidator Validator => new(Sat.Catalogs, Sat.Clock);
    static IEnumerable<string> Codes(Invoice invoice) => Validator.Validate(invoice).Errors.Select(e => e.Code);
    /// <summary>
    /// Expected totals are cleared so only the recalculated totals of the single concept are
    /// checked.
    /// </summary>
    static Invoice WithConcept(Invoice invoice, Concept concept) => invoice with { Conceptos = [concept], TotalesEsperados = null };

    [Fact]
    public void Validate_accepts_a_valid_MXN_invoice_with_its_totals()
    {
        var result = Validator.Validate(Sat.MxnInvoice());
        Assert.True(result.PreliminaryAccepted, string.Join(";", result.Errors.Select(e => e.Code + ":" + e.Path)));
        // Two units at 100.00 give a subtotal of 200.00; IVA at 0.16 adds 32.00, for 232.00.
        Assert.Equal(("200.00", "32.00", "232.00"), (result.Calculation!.SubTotal, result.Calculation.TotalImpuestosTrasladados, result.Calculation.Total));
    }

    [Fact]
    public void Draft_is_unsigned_and_passes_the_unsigned_schema()
    {
        var draft = new DraftXmlService(Validator, Sat.Schemas).Generate(Sat.MxnInvoice());
        Assert.True(draft.Generated, string.Join(";", draft.Errors.Select(e => e.Code)));
        Assert.True(draft.Validation!.UnsignedStructureValid);
        Assert.False(draft.Validation.FullXsdValid);
        // The draft lacks exactly the attributes signing adds, so only the unsigned structure
        // passes.
        Assert.Equal(SatSchemas.SigningAttributes, draft.Validation.PendingAttributes);
    }

    [Fact]
    public void Signing_with_the_SAT_test_CSD_verifies_and_an_altered_seal_does_not()
    {
        using var csd = Sat.TestCsd();
        var signed = new TestSigningService(new DraftXmlService(Validator, Sat.Schemas), Sat.Schemas, Sat.Chain, csd, Sat.Verifier, Sat.Clock).Generate(Sat.MxnInvoice());
        Assert.True(signed.Generated, string.Join(";", signed.Errors.Select(e => e.Code)));
        Assert.True(Sat.Verifier.Verify(signed.Xml!).Valid);
        Assert.True(Sat.Schemas.ValidateOfficial(signed.Xml!).Valid);
        // Changing Total after signing must make the existing seal fail.
        var tampered = signed.Xml!.Replace("Total=\"232.00\"", "Total=\"233.00\"");
        Assert.Equal("SIGNATURE_INVALID", Sat.Verifier.Verify(tampered).Errors.Single().Code);
    }

    [Fact]
    public void Signing_refuses_another_issuer_and_dates_outside_the_CSD_window()
    {
        using var csd = Sat.TestCsd();
        TestSignedXmlResult Sign(Invoice i, TimeProvider clock) => new TestSigningService(new DraftXmlService(new InvoiceValidator(Sat.Catalogs, clock), Sat.Schemas), Sat.Schemas, Sat.Chain, csd, Sat.Verifier, clock).Generate(i);
        Assert.Equal("TEST_CSD_RFC_MISMATCH", Sign(Sat.MxnInvoice(rfc: "URE180429TM6"), Sat.Clock).Errors.Single().Code);
        // The clock is moved past the test CSD's validity.
        Assert.Equal("CSD_NOT_VALID_NOW", Sign(Sat.MxnInvoice(), new FixedClock(new DateTimeOffset(2027, 6, 1, 0, 0, 0, TimeSpan.Zero))).Errors.Single().Code);
        // The date carries no UTC offset.
        Assert.Equal("CSD_ISSUE_TIMEZONE_REQUIRED", Sign(Sat.MxnInvoice(fecha: "2023-05-18T08:00:00"), Sat.Clock).Errors.Single().Code);
    }

    [Fact]
    public void Catalog_codes_and_the_package_date_window()
    {
        // A date before the catalog package's window is unsupported; February 30 is not a date at
        // all.
        Assert.Contains("RESOURCE_DATE_UNSUPPORTED", Codes(Sat.MxnInvoice(fecha: "2021-12-31T10:00:00")));
        Assert.Contains("SAT_DATE", Codes(Sat.MxnInvoice(fecha: "2026-02-30T10:00:00")));
        Assert.Contains("SAT_CATALOG", Codes(Sat.MxnInvoice() with { LugarExpedicion = "99999" }));
        Assert.True(Sat.Catalogs.CoversPagos20(new DateOnly(2026, 6, 15)));
        Assert.False(Sat.Catalogs.CoversPagos20(new DateOnly(2028, 1, 1)));
    }

    [Fact]
    public void Rfc_format_generic_rfc_and_regime_of_the_person()
    {
        var invoice = Sat.MxnInvoice();
        Assert.Contains("REQUEST_RFC_FORMAT", Codes(invoice with { Receptor = invoice.Receptor with { Rfc = "URE18042" } }));
        // XAXX010101000 is SAT's generic RFC, which this validator does not support as a receiver.
        Assert.Contains("PROFILE_UNSUPPORTED", Codes(invoice with { Receptor = invoice.Receptor with { Rfc = "XAXX010101000" } }));
        // 605 is for natural persons only; a 12-character RFC is a legal entity.
        var result = Validator.Validate(invoice with { Receptor = invoice.Receptor with { RegimenFiscal = "605" } });
        Assert.Contains(result.Errors, e => e.Code == "SAT_REGIME_PERSON" && e.SatCode == "CFDI40158");
        Assert.Contains("SAT_USAGE_REGIME", result.Errors.Select(e => e.Code));
    }

    [Fact]
    public void Payment_method_and_form_rules()
    {
        Assert.Contains("PAYMENT_CONDITION", Codes(Sat.MxnInvoice() with { MetodoPago = "PPD" }));
        // With PPD the payment form must be 99, and 99 without PPD is rejected in the next case.
        Assert.DoesNotContain("PAYMENT_CONDITION", Codes(Sat.MxnInvoice() with { MetodoPago = "PPD", FormaPago = "99" }));
        Assert.Contains("PAYMENT_PROFILE", Codes(Sat.MxnInvoice() with { FormaPago = "99" }));
    }

    [Fact]
    public void Tax_rates_and_amount_bounds()
    {
        var invoice = Sat.MxnInvoice();
        // Quantity 2 at 100.00 gives an importe of 200.00 by default; a tax is passed in per case.
        Concept Line(Tax tax, string importe = "200.00") => new("01010101", "H87", "x", "2", "100.00", null!, "02", importe, new ConceptTaxes([tax]));
        Assert.Contains("SAT_TAX_RATE", Codes(WithConcept(invoice, Line(new Tax("200.00", "002", "Tasa", "0.170000", "34.00")))));
        // 32.02 against the computed 32.00 is out of tolerance, while 32.01 in the last case is
        // accepted.
        Assert.Contains("SAT_TAX_AMOUNT", Codes(WithConcept(invoice, Line(new Tax("200.00", "002", "Tasa", "0.160000", "32.02")))));
        // An importe of 260.00 does not match two units at 100.00.
        Assert.Contains("SAT_AMOUNT_BOUNDS", Codes(WithConcept(invoice, Line(new Tax("200.00", "002", "Tasa", "0.160000", "32.00"), "260.00"))));
        // "001" is ISR, which a concept may withhold but not transfer.
        Assert.Contains("TAX_DIRECTION", Codes(WithConcept(invoice, Line(new Tax("200.00", "001", "Tasa", "0.100000", "20.00")))));
        // ObjetoImp 01 means not subject to tax, so a tax node must not be present.
        Assert.Contains("SAT_TAX_NODE", Codes(WithConcept(invoice, Line(new Tax("200.00", "002", "Tasa", "0.160000", "32.00")) with { ObjetoImp = "01" })));
        Assert.Empty(Codes(WithConcept(invoice, Line(new Tax("200.00", "002", "Tasa", "0.160000", "32.01")))));
        // A transfer without its rate gets only the missing-rate error; a withholding may omit it.
        Assert.Equal(["SAT_TAX_RATE_REQUIRED"], Codes(WithConcept(invoice, Line(new Tax("200.00", "002", "Tasa", null, "32.00")))));
        // The withholding's second list entry carries only base, tax and factor, with no rate or
        // amount.
        var withheld = Line(new Tax("200.00", "002", "Tasa", "0.160000", "32.00")) with { Impuestos = new([new("200.00", "002", "Tasa", "0.160000", "32.00")], [new("200.00", "001", "Tasa")]) };
        Assert.DoesNotContain("REQUEST_DECIMAL", Codes(WithConcept(invoice, withheld)));
    }

    [Fact]
    public void Customs_numbers_are_checked_against_year_catalogs_and_sequence()
    {
        var invoice = Sat.MxnInvoice();
        IEnumerable<Issue> Customs(params string[] numbers) => Validator.Validate(WithConcept(invoice, invoice.Conceptos[0] with { InformacionAduanera = [.. numbers.Select(n => new CustomsInfo(n))] })).Errors;
        // The pedimento number is checked with its double-space separators: the year against the
        // current year, the customs office and patent against catalogs, the sequence against the
        // year, and duplicates within a concept.
        Assert.DoesNotContain(Customs("26  47  3420  6000123"), e => e.Path.Contains("informacionAduanera"));
        Assert.Contains(Customs("26  47  3420  600012"), e => e.Code == "SAT_CUSTOMS_NUMBER");
        Assert.Contains(Customs("27  47  3420  7000123"), e => e.Message.Contains("superior al año actual"));
        Assert.Contains(Customs("26  24  1234  6005001"), e => e.Message.Contains("Consecutivo"));
        Assert.Contains(Customs("26  47  3420  6000123", "26  47  3420  6000123"), e => e.Code == "CUSTOMS_DUPLICATE");
    }

    [Fact]
    public void Expected_totals_that_differ_from_the_calculation_are_reported()
    {
        // The declared total 232.01 differs from the calculated 232.00 by one cent.
        var result = Validator.Validate(Sat.MxnInvoice() with { TotalesEsperados = new ExpectedTotals("200.00", null, "232.01", "32.00", null) });
        Assert.False(result.PreliminaryAccepted);
        Assert.Contains(result.Errors, e => e.Code == "SAT_TOTAL_MISMATCH" && e.SatCode == "CFDI40119");
    }
}
