/*
 * Validates a CFDI 4.0 payment receipt that carries a Pagos 2.0 complement, and returns a review
 * listing errors, pending items and every rule code it evaluated. Review parses the bytes under
 * size and DTD limits. It turns any structural failure into a single refusal issue. Otherwise it
 * hands the root and the one Pagos element to a fresh Reviewer. Reviewer holds all mutable state
 * for that one document: issue lists, the checked-rule set, and running sums for the Totales
 * attributes. Walk must run before ToReview, because ToReview only packages what Walk accumulated.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using SolvoTec.Core;

namespace SolvoTec.Readers;

/// <summary>
/// The validator keeps no per-call state of its own besides the catalogs. Each Review call builds
/// its own Reviewer.
/// </summary>
public sealed class PaymentXmlValidator(SatCatalogs catalogs)
{
    /// <summary>
    /// Stored as a field so the nested Reviewer can reach it through owner.catalogs.
    /// </summary>
    private readonly SatCatalogs catalogs = catalogs;

    /// <summary>
    /// Returns the account-number alternation allowed for a FormaDePagoP code, either for the
    /// beneficiary account or for the ordering account. Null means no account of that kind fits
    /// that form, and Bank counts that as a failure. The patterns are unanchored here. Bank wraps
    /// them in \A(?:...)\z, so one alternative must match the whole value. For example, form 03 as
    /// ordering accepts "0123456789" (10 digits) but rejects a 12-digit value. Form 06 as
    /// beneficiary gets null.
    /// </summary>
    private static string? BankPattern(string form, bool beneficiary) => beneficiary
        ? form switch
        {
            "03" => "[0-9]{10}|[0-9]{18}",
            "02" or "04" or "05" or "28" or "29" => "[0-9]{10,11}|[0-9]{15,16}|[0-9]{18}|[A-Z0-9_]{10,50}",
            _ => null
        }
        : form switch
        {
            "02" => "[0-9]{11}|[0-9]{18}",
            "03" => "[0-9]{10}|[0-9]{16}|[0-9]{18}",
            "04" or "28" => "[0-9]{16}",
            "05" => "[0-9]{10,11}|[0-9]{15,16}|[0-9]{18}|[A-Z0-9_]{10,50}",
            "06" => "[0-9]{10}",
            "29" => "[0-9]{15,16}",
            _ => null
        };

    /// <summary>
    /// Reviews a Pagos 2.0 receipt against the rules below. The XML is read with no DTD, no resolver
    /// and the readers' 4 MiB cap; a document that is not a cfdi:Comprobante with one pago20:Pagos and
    /// its Totales comes back as one error.
    /// </summary>
    public PaymentXmlReview Review(byte[] xml, string file)
    {
        // The same namespace URIs as Reviewer's static Cfdi and P fields.
        XNamespace c = "http://www.sat.gob.mx/cfd/4", p = "http://www.sat.gob.mx/Pagos20";
        // A refusal is marked not valid and carries one PAY_XML_STRUCTURE issue at path "/". Its
        // pending and checked-rule lists are empty, so no rule code is reported as evaluated.
        PaymentXmlReview Refuse(int line, string message) => new(file, false, false,
            [new PaymentIssue(file, "PAY_XML_STRUCTURE", line, "", null, null, "/", null, "cfdi:Comprobante con un pago20:Pagos y sus Totales", message)], [], []);
        if (xml.Length is 0 or > 4_194_304) return Refuse(0, "Se requiere entre 1 byte y 4 MiB.");
        XDocument document;
        try
        {
            // MaxCharactersInDocument uses the same 4,194,304 figure, counted in characters. A
            // DTD, or exceeding the cap, raises XmlException, which the catch below turns into a
            // refusal at the reported line.
            using var reader = XmlReader.Create(new MemoryStream(xml, false), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 4_194_304 });
            // SetLineInfo is what lets Add report a line and position for each issue.
            document = XDocument.Load(reader, LoadOptions.SetLineInfo);
        }
        catch (XmlException ex) { return Refuse(ex.LineNumber, "XML mal formado, DTD prohibido o límite de lectura excedido."); }
        var root = document.Root;
        // Pagos is searched only among direct children of cfdi:Complemento. A null root yields an
        // empty array instead of throwing.
        var pagos = root?.Elements(c + "Complemento").Elements(p + "Pagos").ToArray() ?? [];
        // Totales is looked up only when exactly one Pagos exists. Zero or several Pagos leave
        // totals empty, and the check below refuses the document.
        var totals = pagos.Length == 1 ? pagos[0].Elements(p + "Totales").ToArray() : [];
        // Fecha must match the pattern exactly, with no fraction or zone. "2024-05-01T10:30:00"
        // parses; "2024-05-01T10:30:00Z" is refused. The parsed date drives catalog coverage,
        // validity lookups and the bank-pattern cutoff.
        if (root?.Name != c + "Comprobante" || totals.Length != 1 || !DateTime.TryParseExact(root.Attribute("Fecha")?.Value, "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            return Refuse(0, "Se requiere cfdi:Comprobante con Fecha válida y un único pago20:Pagos con Totales.");
        // Reviewer needs the single Totales node up front, because every tax summary checks or
        // feeds its attributes.
        var review = new Reviewer(this, file, date, totals[0]);
        review.Walk(root, pagos[0]);
        return review.ToReview();
    }

    /// <summary>
    /// A single-use accumulator for one document. Its lists and sums are never reset, so reusing an
    /// instance would mix results.
    /// </summary>
    private sealed class Reviewer(PaymentXmlValidator owner, string file, DateTime date, XElement totalNode)
    {
        private static readonly XNamespace Cfdi = "http://www.sat.gob.mx/cfd/4";
        private static readonly XNamespace P = "http://www.sat.gob.mx/Pagos20";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Only errors decide validity. Pending holds items that cannot be decided locally and
        /// never makes the receipt invalid.
        /// </summary>
        private readonly List<PaymentIssue> errors = [], pending = [];
        /// <summary>
        /// Every code passed to Check or Summary is recorded here, whether it passed or failed. The
        /// set collapses repeats across payments and documents.
        /// </summary>
        private readonly HashSet<string> checkedRules = [];
        private readonly List<PaymentIssue> warnings = [];
        /// <summary>
        /// When the catalogs do not cover the receipt date, Catalog returns null without checking.
        /// Rate and bank-pattern checks are skipped too. Because MonedaP then has no catalog entry,
        /// the Monto assessment in Walk is also skipped.
        /// </summary>
        private readonly bool covered = owner.catalogs.CoversPagos20(DateOnly.FromDateTime(date));
        /// <summary>
        /// Keyed by Totales attribute name. Each holds the sum of summary amounts times
        /// TipoCambioP, and Walk compares it against the stated total.
        /// </summary>
        private readonly Dictionary<string, decimal> expectedTotals = new();
        /// <summary>
        /// The rule code to use for each key in expectedTotals. For a given attribute name the code
        /// written is always the same, so overwriting is harmless.
        /// </summary>
        private readonly Dictionary<string, string> expectedTotalCodes = new();

        /// <summary>
        /// Valid means no errors. Checked rules are emitted sorted.
        /// </summary>
        public PaymentXmlReview ToReview() => new(
            file,
            errors.Count == 0,
            false,
            errors,
            pending,
            [.. checkedRules.Order()],
            warnings);

        private void Add(List<PaymentIssue> target, string code, XElement n, string? attribute, string? expected, string message)
        {
            IXmlLineInfo a = n.Attribute(attribute ?? "_") ?? (IXmlLineInfo)n;
            string path = string.Join('/', n.AncestorsAndSelf().Reverse().Select(e =>
                (e.Name.Namespace == Cfdi ? "cfdi:" : e.Name.Namespace == P ? "pago20:" : "") +
                e.Name.LocalName + "[" + (e.ElementsBeforeSelf(e.Name).Count() + 1) + "]"));
            target.Add(new PaymentIssue(file, code, a.HasLineInfo() ? a.LineNumber : 0, n.Name.LocalName,
                null, a.HasLineInfo() ? a.LinePosition : null, "/" + path + (attribute is null ? "" : "/@" + attribute),
                attribute is null ? null : Dv(n, attribute), expected, message,
                code.StartsWith("CRP", StringComparison.Ordinal) ? code : null));
        }

        /// <summary>Walks the receipt: fixed Comprobante and Concepto values, each Pago and its documents, then the Totales.</summary>
        internal void Walk(XElement root, XElement pagos)
        {
            // Looks up the SAT code for a fixed-value path, falling back to PAY_XML_FIXED when the
            // lookup yields null.
            string Fixed(string path) => PelnotroPaymentReader.SatCode("PELNOTRO_PAY_FIXED", path) ?? "PAY_XML_FIXED";
            Enum(root, "TipoDeComprobante", "P", Fixed("tipoDeComprobante"));
            Enum(root, "Exportacion", "01", Fixed("exportacion"));
            // Amount parses with D, so "0.00" equals 0m (decimal equality ignores scale). A
            // missing SubTotal produces both a PAY_XML_NUMBER error and a failed fixed check.
            Amount(root, "SubTotal", 0m, Fixed("subTotal"));
            Amount(root, "Total", 0m, Fixed("total"));
            Enum(root, "Moneda", "XXX", Fixed("moneda"));
            // Presence alone fails, even with an empty value.
            foreach (var attr in new[] { "FormaPago", "MetodoPago", "CondicionesDePago", "Descuento", "TipoCambio" }) Forbidden(root, attr, "PAY_XML_FIXED");
            var concepts = root.Elements(Cfdi + "Conceptos").Elements(Cfdi + "Concepto").ToArray();
            // Zero concepts skips the loop below. With several concepts, only the first is checked
            // further.
            Check("PAY_XML_FIXED", concepts.Length == 1, root, null, "Un solo cfdi:Concepto", "El CFDI de pagos lleva un único concepto.");
            foreach (var concept in concepts.Take(1))
            {
                Enum(concept, "ClaveProdServ", "84111506", Fixed("concepto.claveProdServ"));
                Amount(concept, "Cantidad", 1m, Fixed("concepto.cantidad"));
                Enum(concept, "ClaveUnidad", "ACT", Fixed("concepto.claveUnidad"));
                Enum(concept, "Descripcion", "Pago", Fixed("concepto.descripcion"));
                Amount(concept, "ValorUnitario", 0m, Fixed("concepto.valorUnitario"));
                Amount(concept, "Importe", 0m, Fixed("concepto.importe"));
                Enum(concept, "ObjetoImp", "01", Fixed("concepto.objetoImp"));
                foreach (var attr in new[] { "NoIdentificacion", "Unidad", "Descuento" }) Forbidden(concept, attr, "PAY_XML_FIXED");
            }
            // The sum of Monto × TipoCambioP across payments, checked against MontoTotalPagos
            // after the loop.
            decimal paymentsTotal = 0m;
            foreach (var pago in pagos.Elements(P + "Pago"))
            {
                string? currency = Dv(pago, "MonedaP");
                Catalog(pago, "FormaDePagoP", "c_FormaPago", "CRP20212");
                // The catalog rule and the non-99 rule share CRP20212, so one bad FormaDePagoP can
                // yield two errors under that code.
                Check("CRP20212", Dv(pago, "FormaDePagoP") != "99", pago, "FormaDePagoP", "Distinta de 99", "FormaDePagoP no puede ser 99.");
                // The returned entry supplies the currency's decimal places for the Monto
                // assessment. It is null when the date is not covered or the key is invalid.
                var currencyEntry = Catalog(pago, "MonedaP", "c_Moneda", "CRP20213");
                Check("CRP20213", currency != "XXX", pago, "MonedaP", "Distinta de XXX", "MonedaP no puede ser XXX.");
                // TipoCambioP is optional. Absent returns null without an error; malformed text is
                // still reported.
                decimal? exchange = D(pago, "TipoCambioP", 6, false);
                // Numeric comparison, so "1.000000" also passes.
                if (currency == "MXN") Check("CRP20215", pago.Attribute("TipoCambioP") is null || exchange == 1m, pago, "TipoCambioP", "1", "Para MXN TipoCambioP debe ser 1.");
                decimal? amount = D(pago, "Monto");
                // A missing or malformed Monto is null. The comparison is then false, so both the
                // number error and CRP20218 are raised.
                Check("CRP20218", amount > 0, pago, "Monto", "Mayor que cero", "Monto debe ser positivo.");
                Bank(pago);
                // Each tax node is paired with its document's EquivalenciaDR. When that is missing
                // or malformed (already reported by D), the pairing defaults to 1.
                List<(XElement Relation, decimal Equivalence)> transfers = [], retained = [];
                List<PaymentAllocation> allocations = [];
                foreach (var document in pago.Elements(P + "DoctoRelacionado"))
                {
                    string? documentCurrency = Dv(document, "MonedaDR");
                    Catalog(document, "MonedaDR", "c_Moneda", "CRP20236");
                    Check("CRP20236", documentCurrency != "XXX", document, "MonedaDR", "Distinta de XXX", "MonedaDR no puede ser XXX.");
                    // This compares text, so only the literal "1" passes and "1.0" fails. It also
                    // applies when both MonedaDR and MonedaP are absent, since the two nulls are
                    // equal.
                    if (documentCurrency == currency) Check("CRP20238", Dv(document, "EquivalenciaDR") == "1", document, "EquivalenciaDR", "1", "EquivalenciaDR debe ser 1 en la moneda del pago.");
                    // EquivalenciaDR allows up to 10 decimals; the amounts allow 6. All four are
                    // required, so an absent one reports PAY_XML_NUMBER.
                    decimal? equivalence = D(document, "EquivalenciaDR", 10), previous = D(document, "ImpSaldoAnt"), paid = D(document, "ImpPagado"), remaining = D(document, "ImpSaldoInsoluto");
                    Check("CRP20239", previous > 0, document, "ImpSaldoAnt", "Mayor que cero", "ImpSaldoAnt debe ser positivo.");
                    Check("CRP20241", paid > 0, document, "ImpPagado", "Mayor que cero", "ImpPagado debe ser positivo.");
                    // This is only checked when all three values parse. The test is exact: 1000.00
                    // − 400.00 accepts "600" or "600.00" but not "600.01".
                    if (previous is decimal before && paid is decimal now && remaining is decimal after)
                        Check("CRP20244", after == before - now, document, "ImpSaldoInsoluto", (before - now).ToString(Inv), "ImpSaldoInsoluto debe ser ImpSaldoAnt menos ImpPagado.");
                    Catalog(document, "ObjetoImpDR", "c_ObjetoImp", "CRP20245");
                    // Raw text is kept so PaymentArithmetic sees the digits as written. The flag
                    // marks documents in the payment's own currency.
                    if (Dv(document, "ImpPagado") is { } paidText && Dv(document, "EquivalenciaDR") is { } equivalenceText) allocations.Add(new(paidText, equivalenceText, documentCurrency == currency));
                    var taxes = document.Element(P + "ImpuestosDR");
                    foreach (var tax in taxes?.Element(P + "TrasladosDR")?.Elements(P + "TrasladoDR") ?? []) { Tax(tax, false); transfers.Add((tax, equivalence ?? 1m)); }
                    foreach (var tax in taxes?.Element(P + "RetencionesDR")?.Elements(P + "RetencionDR") ?? []) { Tax(tax, true); retained.Add((tax, equivalence ?? 1m)); }
                }
                // The amount must cover its documents as PaymentArithmetic decides; values outside its
                // domain were already reported as number errors.
                if (amount is decimal monto && currencyEntry?.Decimals is int decimals && allocations.Count > 0)
                {
                    // A SatCode from the assessment overrides the default CRP20217. The expected
                    // value shown is the assessment's truncated sum. When ArgumentException is
                    // caught, nothing is recorded, not even the rule code.
                    try { var assessment = PaymentArithmetic.Assess(monto, decimals, allocations); Check(assessment.SatCode ?? "CRP20217", assessment.Accepted, pago, "Monto", assessment.TruncatedSum.ToString(Inv), "Monto no cubre la suma de ImpPagado convertidos por EquivalenciaDR."); }
                    catch (ArgumentException) { }
                }
                // Runs after all documents, since summaries are compared against every DR tax
                // gathered for this payment.
                Summaries(pago, transfers, retained, exchange);
                // A missing Monto adds 0 and a missing TipoCambioP counts as 1. For example, Monto
                // 100 with TipoCambioP 17.5 adds 1750.
                paymentsTotal += (amount ?? 0m) * (exchange ?? 1m);
            }
            // Only Totales attributes that received a contribution are checked. A stated attribute
            // that is absent parses to null and fails. Both sides are compared after rounding the
            // sum to two decimals.
            foreach (var (attr, expected) in expectedTotals)
                Check(expectedTotalCodes[attr], D(totalNode, attr, 6, false) == PaymentArithmetic.Round(expected, 2), totalNode, attr, PaymentArithmetic.Round(expected, 2).ToString(Inv), "Total distinto de la suma de los resúmenes por tipo de cambio, redondeada a dos decimales.");
            // MontoTotalPagos is required, so absence reports a number error and fails this check.
            Check("PAY_XML_TOTAL_PAYMENTS", D(totalNode, "MontoTotalPagos") == PaymentArithmetic.Round(paymentsTotal, 2), totalNode, "MontoTotalPagos", PaymentArithmetic.Round(paymentsTotal, 2).ToString(Inv), "MontoTotalPagos distinto de la suma de Monto por TipoCambioP.");
        }

        /// <summary>
        /// Returns the attribute text untrimmed, or null when the attribute is absent.
        /// </summary>
        internal static string? Dv(XElement n, string attribute) => n.Attribute(attribute)?.Value;

        /// <summary>
        /// The code is recorded before the outcome, so passing rules also appear in the checked
        /// list.
        /// </summary>
        private void Check(string code, bool ok, XElement n, string? attr, string expected, string message)
        {
            checkedRules.Add(code);
            if (!ok) Add(errors, code, n, attr, expected, message);
        }

        /// <summary>
        /// Pending items neither mark the code as checked nor affect validity.
        /// </summary>
        private void Pending(string code, XElement n, string? attr, string expected, string message) =>
            Add(pending, code, n, attr, expected, message);

        /// <summary>
        /// The text must be an unsigned decimal with 1–18 integer digits and at most the given
        /// number of fraction digits. "12.5" passes; "-1", "1e3", " 1", ".5" and "1." fail. An
        /// absent optional attribute returns null silently. Anything else invalid reports
        /// PAY_XML_NUMBER unless report is false. Either way it returns null, which makes callers'
        /// comparisons fail instead of substituting zero.
        /// </summary>
        private decimal? D(XElement n, string attr, int decimals = 6, bool required = true, bool report = true)
        {
            string? raw = Dv(n, attr);
            if (raw is null && !required) return null;
            if (raw is null || !Regex.IsMatch(raw, "^[0-9]{1,18}(\\.[0-9]{1," + decimals + "})?$", RegexOptions.CultureInvariant) ||
                !decimal.TryParse(raw, NumberStyles.AllowDecimalPoint, Inv, out var v))
            {
                if (report) Add(errors, "PAY_XML_NUMBER", n, attr, $"Decimal no negativo de hasta {decimals} posiciones",
                    "Atributo requerido ausente o número no conforme al dominio XSD; no se sustituye por cero.");
                return null;
            }
            return v;
        }

        /// <summary>
        /// Ordinal, case-sensitive string equality. An absent attribute fails.
        /// </summary>
        private void Enum(XElement n, string attr, string expected, string code) =>
            Check(code, Dv(n, attr) == expected, n, attr, expected, "Valor fijo exigido por la matriz SAT.");

        /// <summary>
        /// Numeric equality ignoring scale, so "1.000000" matches 1m.
        /// </summary>
        private void Amount(XElement n, string attr, decimal expected, string code) =>
            Check(code, D(n, attr) == expected, n, attr, expected.ToString(Inv), "Valor fijo numérico exigido por la matriz SAT.");

        private void Forbidden(XElement n, string attr, string code) =>
            Check(code, n.Attribute(attr) is null, n, attr, "Atributo ausente", "Este atributo no se debe registrar en un CFDI de pagos.");

        /// <summary>
        /// Without a rule code, a failure becomes a PAY_XML_CATALOG error and nothing is added to
        /// the checked list. The entry is returned so callers can reuse catalog data.
        /// </summary>
        private SatEntry? Catalog(XElement n, string attr, string catalog, string? code = null)
        {
            if (!covered) return null;
            SatEntry? entry = owner.catalogs.Get(catalog, Dv(n, attr), DateOnly.FromDateTime(date));
            if (code is not null) Check(code, entry is not null, n, attr, "Clave vigente en " + catalog, "Clave no válida o no vigente para la fecha del CFDI.");
            else if (entry is null) Add(errors, "PAY_XML_CATALOG", n, attr, "Clave vigente en " + catalog, "Clave no válida o no vigente para la fecha del CFDI.");
            return entry;
        }

        /// <summary>
        /// Missing keys start from 0 through GetValueOrDefault, so repeated calls accumulate across
        /// payments.
        /// </summary>
        private void AddExpected(string attr, string code, decimal amount)
        {
            expectedTotals[attr] = expectedTotals.GetValueOrDefault(attr) + amount;
            expectedTotalCodes[attr] = code;
        }

        /// <summary>
        /// Shared by transfers and retentions. The retained flag only selects rule codes and the
        /// Exento handling. Steps run in order: positive base, catalog keys, Exento rules, then
        /// rate and amount.
        /// </summary>
        private void Tax(XElement tax, bool retained)
        {
            decimal? baseDr = D(tax, "BaseDR"), rateDr, importeDr;
            string? factor = Dv(tax, "TipoFactorDR");
            string positive = retained ? "CRP20249" : "CRP20255";
            Check(positive, baseDr > 0, tax, "BaseDR", "Mayor que cero", "BaseDR debe ser positiva.");
            Catalog(tax, "ImpuestoDR", "c_Impuesto", retained ? "CRP20250" : "CRP20256");
            Catalog(tax, "TipoFactorDR", "c_TipoFactor", retained ? "CRP20251" : "CRP20257");
            if (retained) Check("CRP20252", factor != "Exento", tax, "TipoFactorDR", "Tasa o Cuota", "Una retención no puede ser Exento.");
            // An exempt transfer must carry neither rate nor amount. Returning here avoids
            // reporting them as missing numbers below.
            if (!retained && factor == "Exento")
            {
                Check("CRP20258", tax.Attribute("TasaOCuotaDR") is null && tax.Attribute("ImporteDR") is null, tax, "TipoFactorDR", "Sin TasaOCuotaDR ni ImporteDR", "Exento no lleva tasa ni importe de impuesto.");
                return;
            }
            // The `is "Tasa" or "Cuota"` pattern applies only to factor. Other factor values skip
            // this presence rule but still reach the required parses below.
            if (!retained && factor is "Tasa" or "Cuota") Check("CRP20259", tax.Attribute("TasaOCuotaDR") is not null && tax.Attribute("ImporteDR") is not null, tax, "TipoFactorDR", "TasaOCuotaDR e ImporteDR requeridos", "Falta un atributo del traslado gravado.");
            // Both are parsed as required, so an absent rate or amount on a retention also reports
            // PAY_XML_NUMBER.
            rateDr = D(tax, "TasaOCuotaDR");
            importeDr = D(tax, "ImporteDR");
            // The catalog rate check runs only when the date is covered and the rate parsed.
            if (rateDr is decimal dr && covered)
                Check(retained ? "CRP20253" : "CRP20260", owner.catalogs.ValidRate(Dv(tax, "ImpuestoDR") ?? "", factor ?? "", dr, retained, DateOnly.FromDateTime(date)), tax, "TasaOCuotaDR", "Tasa/rango compatible con impuesto, factor, uso y fecha", "La tasa no corresponde al catálogo c_TasaOCuota.");
            // The bounds use the base as written, the rate, and the number of decimals written in
            // ImporteDR. ImporteDR must lie within them, inclusive at both ends.
            if (baseDr is decimal b && b > 0 && rateDr is decimal rd && importeDr is decimal id)
            {
                (decimal lower, decimal upper) = PaymentArithmetic.TaxBounds(Dv(tax, "BaseDR"), rd, PaymentArithmetic.Decimals(Dv(tax, "ImporteDR")));
                Check(retained ? "CRP20254" : "CRP20261", id >= lower && id <= upper, tax, "ImporteDR", lower.ToString(Inv)+".."+upper.ToString(Inv), "ImporteDR fuera del límite inferior truncado o superior redondeado hacia arriba.");
            }
        }

        /// <summary>
        /// Compares a summary attribute with an exact computed value. A stated value that is
        /// missing or malformed is null and fails, after D has reported the number error.
        /// </summary>
        internal void Summary(XElement node, string attribute, decimal expected, string code)
        {
            decimal? stated = D(node, attribute);
            checkedRules.Add(code);
            if (stated == expected) return;
            Check(code, false, node, attribute, expected.ToString(Inv),
                "Resumen distinto de la suma exacta de cada importeDR dividido por su EquivalenciaDR, redondeada una sola vez a seis decimales (precisión máxima t_Importe).");
        }

        /// <summary>
        /// Checks one Pago's ImpuestosP in both directions: every summary must be backed by DR
        /// taxes, and every DR tax group must have a summary. Valid summaries times TipoCambioP
        /// also feed the Totales sums.
        /// </summary>
        private void Summaries(XElement payment, List<(XElement Relation, decimal Equivalence)> transfers,
            List<(XElement Relation, decimal Equivalence)> retained, decimal? exchange)
        {
            XElement? imps = payment.Element(P + "ImpuestosP");
            XElement[] ts = imps?.Element(P + "TrasladosP")?.Elements(P + "TrasladoP").ToArray() ?? [];
            XElement[] rs = imps?.Element(P + "RetencionesP")?.Elements(P + "RetencionP").ToArray() ?? [];
            if (transfers.Count > 0 && ts.Length == 0) Add(errors, "PAY_XML_TRANSFERS_P_REQUIRED", payment, null, "TrasladosP para los trasladosDR", "Falta el resumen de traslados.");
            if (retained.Count > 0 && rs.Length == 0) Add(errors, "PAY_XML_RETENTIONS_P_REQUIRED", payment, null, "RetencionesP para las retencionesDR", "Falta el resumen de retenciones.");
            // A missing ImpuestoP becomes "", so two retentions without it also count as
            // duplicates.
            HashSet<string> kinds = [];
            foreach (var r in rs)
            {
                string tax = Dv(r, "ImpuestoP") ?? "";
                Catalog(r, "ImpuestoP", "c_Impuesto", "CRP20262");
                Check("CRP20263", kinds.Add(tax), r, "ImpuestoP", "Un registro por impuesto retenido", "Retención duplicada.");
                // Checked once per RetencionP against the Totales node. Any one of the three
                // retention totals satisfies it.
                Check("CRP20264", new[] { "TotalRetencionesIVA", "TotalRetencionesISR", "TotalRetencionesIEPS" }.Any(a => totalNode.Attribute(a) is not null), r, "ImporteP", "Al menos un total de retenciones", "Faltan totales de retención.");
                var supporting = retained.Where(c => Dv(c.Relation, "ImpuestoDR") == tax).ToArray();
                if (supporting.Length == 0) Add(errors, "PAY_XML_RETENTION_UNBACKED", r, "ImpuestoP", "RetencionesDR de respaldo", "Resumen sin impuesto retenido en los documentos.");
                else if (supporting.All(c => c.Relation.Attribute("BaseDR") is not null && c.Relation.Attribute("TipoFactorDR")?.Value == "Tasa" && c.Relation.Attribute("TasaOCuotaDR") is not null && c.Relation.Attribute("ImporteDR") is not null))
                    Summary(r, "ImporteP", PaymentArithmetic.SumConverted(supporting.Select(c => (Dv(c.Relation, "ImporteDR")!, c.Equivalence.ToString(Inv))), 6), "CRP20265");
                // An absent TipoCambioP means no contribution to Totales here, unlike
                // paymentsTotal in Walk, which treats it as 1.
                if (exchange is decimal ex && D(r, "ImporteP") is decimal p)
                {
                    // 002 maps to IVA and 001 to ISR. Any other key, including an empty one, is
                    // counted as IEPS.
                    var total = tax switch { "002" => ("TotalRetencionesIVA", "CRP20201"), "001" => ("TotalRetencionesISR", "CRP20202"), _ => ("TotalRetencionesIEPS", "CRP20203") };
                    AddExpected(total.Item1, total.Item2, p * ex);
                }
            }
            // Raises one error per ImpuestoDR among the retentions that has no RetencionP with the
            // same key.
            foreach (var group in retained.GroupBy(c => Dv(c.Relation, "ImpuestoDR")))
                if (!rs.Any(r => Dv(r, "ImpuestoP") == group.Key)) Add(errors, "PAY_XML_RETENTION_GROUP_MISSING", payment, null, "Resumen por cada impuestoDR", "Impuesto retenido sin resumen ImpuestosP.");

            HashSet<(string, string, decimal?)> combos = [];
            foreach (var t in ts)
            {
                string tax = Dv(t, "ImpuestoP") ?? "";
                string factor = Dv(t, "TipoFactorP") ?? "";
                // TasaOCuotaP is required unless the factor is Exento.
                decimal? rate = D(t, "TasaOCuotaP", 6, factor != "Exento");
                Catalog(t, "ImpuestoP", "c_Impuesto", "CRP20270");
                Check("CRP20271", combos.Add((tax, factor, rate)), t, "ImpuestoP", "Una combinación de impuesto/factor/tasa", "TrasladoP duplicado.");
                // report: false avoids re-reporting DR rates already reported by Tax. A malformed
                // DR rate becomes null and never matches a parsed summary rate.
                var supporting = transfers.Where(c => Dv(c.Relation, "ImpuestoDR") == tax && Dv(c.Relation, "TipoFactorDR") == factor && (factor == "Exento" || D(c.Relation, "TasaOCuotaDR", report: false) == rate)).ToArray();
                if (supporting.Length == 0) Add(errors, "PAY_XML_TRANSFER_UNBACKED", t, "ImpuestoP", "TrasladosDR de respaldo", "Resumen sin traslado equivalente en documentos.");
                // The attribute set must be exactly these three, ignoring namespace declarations.
                // Adding ImporteP or TasaOCuotaP fails.
                if (factor == "Exento") Check("CRP20266", t.Attributes().Where(a => !a.IsNamespaceDeclaration).Select(a => a.Name.LocalName).ToHashSet().SetEquals(new[] { "BaseP", "ImpuestoP", "TipoFactorP" }), t, "TipoFactorP", "Solo BaseP, ImpuestoP, TipoFactorP", "Traslado exento con atributos no permitidos.");
                else if (rate is decimal tr && covered) Check("CRP20272", owner.catalogs.ValidRate(tax, factor, tr, false, DateOnly.FromDateTime(date)), t, "TasaOCuotaP", "Tasa válida para impuesto/factor/uso/fecha", "TasaP incompatible con catálogo.");
                if (tax == "002")
                {
                    Check("CRP20267", new[] { "TotalTrasladosBaseIVA16", "TotalTrasladosBaseIVA8", "TotalTrasladosBaseIVA0", "TotalTrasladosBaseIVAExento" }.Any(a => totalNode.Attribute(a) is not null), t, "BaseP", "Total base IVA correspondiente", "Falta total de base IVA.");
                    if (factor != "Exento") Check("CRP20273", new[] { "TotalTrasladosImpuestoIVA16", "TotalTrasladosImpuestoIVA8", "TotalTrasladosImpuestoIVA0" }.Any(a => totalNode.Attribute(a) is not null), t, "ImporteP", "Total impuesto IVA correspondiente", "Falta total de impuesto IVA.");
                }
                if (supporting.Length > 0 && supporting.All(c => D(c.Relation, "BaseDR") is not null))
                    Summary(t, "BaseP", PaymentArithmetic.SumConverted(supporting.Select(c => (Dv(c.Relation, "BaseDR")!, c.Equivalence.ToString(Inv))), 6), factor == "Exento" ? "CRP20269" : "CRP20268");
                if (factor != "Exento" && supporting.Length > 0 && supporting.All(c => D(c.Relation, "ImporteDR") is not null))
                    Summary(t, "ImporteP", PaymentArithmetic.SumConverted(supporting.Select(c => (Dv(c.Relation, "ImporteDR")!, c.Equivalence.ToString(Inv))), 6), "CRP20274");
                // Only rates 0.16, 0.08 and 0, or Exento, contribute to the IVA totals. Because of
                // decimal equality, "0.160000" maps to "16". Other rates yield a null key and add
                // nothing.
                if (tax == "002" && exchange is decimal e && D(t, "BaseP") is decimal baseP)
                {
                    string? key = factor == "Exento" ? "Exento" : rate switch { decimal r when r == .16m => "16", decimal r when r == .08m => "8", decimal r when r == 0m => "0", _ => null };
                    if (key is not null)
                    {
                        string ivaCode = key switch { "16" => "CRP20204", "8" => "CRP20206", "0" => "CRP20208", _ => "CRP20210" };
                        AddExpected("TotalTrasladosBaseIVA" + key, ivaCode, baseP * e);
                        if (factor != "Exento" && D(t, "ImporteP") is decimal impuesto) AddExpected("TotalTrasladosImpuestoIVA" + key, key == "16" ? "CRP20205" : key == "8" ? "CRP20207" : "CRP20209", impuesto * e);
                    }
                }
            }
            // The grouping key uses the same optional, non-reporting rate parse. Nullable.Equals
            // lets a group without a rate, such as Exento, match a summary without one.
            foreach (var group in transfers.GroupBy(c => (Tax: Dv(c.Relation, "ImpuestoDR"), Factor: Dv(c.Relation, "TipoFactorDR"), Rate: D(c.Relation, "TasaOCuotaDR", 6, false))))
                if (!ts.Any(n => Dv(n, "ImpuestoP") == group.Key.Tax && Dv(n, "TipoFactorP") == group.Key.Factor && Nullable.Equals(D(n, "TasaOCuotaP", 6, false), group.Key.Rate))) Add(errors, "PAY_XML_TRANSFER_GROUP_MISSING", payment, null, "Resumen de cada impuesto/factor/tasa DR", "Grupo de traslados sin resumen ImpuestosP.");
        }

        /// <summary>
        /// Banked forms are 02, 03, 04, 05, 06, 28 and 29. Beneficiary data is allowed for those
        /// forms except 06.
        /// </summary>
        private void Bank(XElement payment)
        {
            string? form = Dv(payment, "FormaDePagoP");
            bool bank = form is "02" or "03" or "04" or "05" or "06" or "28" or "29";
            bool ordering = bank && form != "06";
            Check("CRP20221", bank || payment.Attribute("RfcEmisorCtaOrd") is null, payment, "RfcEmisorCtaOrd", "Ausente para forma no bancaria", "RFC ordenante incompatible con forma de pago.");
            Check("CRP20224", bank || payment.Attribute("CtaOrdenante") is null, payment, "CtaOrdenante", "Ausente para forma no bancaria", "Cuenta ordenante incompatible con forma de pago.");
            Check("CRP20227", ordering || payment.Attribute("RfcEmisorCtaBen") is null, payment, "RfcEmisorCtaBen", "Ausente para esta forma", "RFC beneficiario incompatible con forma de pago.");
            Check("CRP20228", ordering || payment.Attribute("CtaBeneficiario") is null, payment, "CtaBeneficiario", "Ausente para esta forma", "Cuenta beneficiaria incompatible con forma de pago.");
            // Passes when the ordering RFC is absent or is any other value.
            Check("CRP20223", Dv(payment, "RfcEmisorCtaOrd") != "XEXX010101000" || !string.IsNullOrWhiteSpace(Dv(payment, "NomBancoOrdExt")), payment, "NomBancoOrdExt", "Banco extranjero si RFC ordenante=XEXX010101000", "Falta banco ordenante extranjero.");
            if (payment.Attribute("RfcEmisorCtaOrd") is not null && Dv(payment, "RfcEmisorCtaOrd") != "XEXX010101000")
                Pending("PAY_XML_BANK_RFC_LSO_PENDING", payment, "RfcEmisorCtaOrd", "RFC inscrito SAT (CRP20222)", "No se consulta ni inventa la lista de RFC del SAT.");
            foreach (var (attr, code, beneficiary) in new[] { ("CtaOrdenante", "CRP20225", false), ("CtaBeneficiario", "CRP20226", true) })
            {
                string? value = Dv(payment, attr);
                if (value is null) continue;
                // Account patterns are applied only when the catalogs cover the date and it is not
                // after the fixed cutoff. Otherwise each present account is left pending.
                if (!covered || DateOnly.FromDateTime(date) > new DateOnly(2026, 10, 14))
                {
                    Pending("PAY_XML_BANK_PATTERN_DATE_PENDING", payment, attr, "Patrón c_FormaPago verificado para la fecha", "No se aplican patrones bancarios históricos a una fecha no cubierta.");
                    continue;
                }
                string? pattern = BankPattern(form!, beneficiary);
                // Each match is bounded by a 100 ms timeout. A form with no pattern for this
                // account kind fails, with "Cuenta no permitida" shown as expected.
                Check(code, pattern is not null && Regex.IsMatch(value, "\\A(?:" + pattern + ")\\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)), payment, attr, pattern ?? "Cuenta no permitida", "Cuenta no cumple el patrón c_FormaPago del paquete local verificado.");
            }
            bool chain = payment.Attribute("TipoCadPago") is not null;
            Check("CRP20229", form == "03" || !chain, payment, "TipoCadPago", "Solo para forma 03", "Cadena de pago incompatible con forma.");
            // With TipoCadPago present, each of the three attributes must be non-blank under its
            // chain code. Without it, each must be absent under its plain code.
            foreach (var (attr, chainCode, plainCode) in new[] { ("CertPago", "CRP20230", "CRP20231"), ("CadPago", "CRP20232", "CRP20233"), ("SelloPago", "CRP20234", "CRP20235") })
                Check(chain ? chainCode : plainCode, chain ? !string.IsNullOrWhiteSpace(Dv(payment, attr)) : payment.Attribute(attr) is null, payment, attr, chain ? "Requerido con TipoCadPago" : "Ausente sin TipoCadPago", "Datos de cadena incompletos o no permitidos.");
            // Only the value 01 is accepted for TipoCadPago.
            if (chain && Dv(payment, "TipoCadPago") != "01") Add(errors, "PAY_XML_CHAIN_CATALOG", payment, "TipoCadPago", "01 (catPagos)", "Tipo de cadena de pago no válido.");
        }
    }
}
