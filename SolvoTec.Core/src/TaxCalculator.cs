/*
 * Validates an invoice's concept lines and their taxes against SAT catalogs and rules, then
 * computes line amounts, per-tax summaries and invoice totals and compares them with
 * caller-supplied expected totals. Calculate walks each concept and records every problem as an
 * issue in a shared ValidationContext instead of throwing. Parse screens a line's transferred or
 * withheld taxes and passes back only the entries that added no new issue. Amounts are summed as
 * decimals, then rounded and formatted to the currency precision given by the caller.
 */
using System.Globalization;

namespace SolvoTec.Core;

/// <summary>
/// Supplies a FixQuote for a given date asynchronously.
/// </summary>
public interface IFixProvider { Task<FixQuote> GetAsync(DateOnly date, CancellationToken cancellationToken = default); }

internal static class TaxCalculator
{
    /// <summary>
    /// Throws on bad text, so it is applied only to strings that already passed Number or were
    /// produced by SatMath.Format.
    /// </summary>
    private static decimal Value(string value) => decimal.Parse(value, CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns null only when the concept list is missing, empty or over 1000. Otherwise it returns
    /// a CalculatedInvoice even when issues were recorded, so callers must inspect c.Errors. The
    /// decimals argument is the currency precision used for all totals.
    /// </summary>
    internal static CalculatedInvoice? Calculate(
        Invoice invoice, ValidationContext c, SatCatalogs catalogs, int decimals)
    {
        if (invoice.Conceptos is null || invoice.Conceptos.Count == 0)
        { c.Add("REQUEST_REQUIRED", "conceptos", "Se requiere al menos un concepto."); return null; }
        if (invoice.Conceptos.Count > 1000)
        { c.Add("REQUEST_LIMIT", "conceptos", "Máximo 1000 conceptos."); return null; }
        var concepts = new List<CalculatedConcept>();
        decimal subtotal = 0m, discount = 0m;
        var anyDiscount = false;
        // A null concept is logged and skipped, and each failed check adds an issue without
        // stopping the loop.
        for (var y = 0; y < invoice.Conceptos.Count; y++)
        {
            var item = invoice.Conceptos[y];
            var p = $"conceptos[{y}]";
            if (item is null) { c.Add("REQUEST_REQUIRED", p, "Concepto nulo."); continue; }
            var prod = c.Catalog("c_ClaveProdServ", item.ClaveProdServ, p + ".claveProdServ", "CFDI40162");
            c.Catalog("c_ClaveUnidad", item.ClaveUnidad, p + ".claveUnidad", "CFDI40165");
            c.Catalog("c_ObjetoImp", item.ObjetoImp, p + ".objetoImp", "CFDI40170");
            c.Required(item.Descripcion, p + ".descripcion");
            if (item.Descripcion?.Length > 1000)
                c.Add("REQUEST_LENGTH", p + ".descripcion", "Máximo 1000 caracteres.");
            if (prod is not null && !string.IsNullOrWhiteSpace(prod.Complement) && prod.Complement != "0")
                c.Add("PROFILE_COMPLEMENT_REQUIRED", p + ".claveProdServ", "Producto requiere complemento fuera de este perfil.", "CFDI40163");
            // These three product keys are always rejected in this profile.
            if (item.ClaveProdServ is "15101505" or "15101514" or "15101515")
                c.Add("PROFILE_HYDROCARBONS", p + ".claveProdServ", "Se requiere complemento concepto de hidrocarburos.", "CFDI140228");
            var cantidad = c.Number(item.Cantidad, p + ".cantidad", true);
            var unitario = c.Number(item.ValorUnitario, p + ".valorUnitario", true, "CFDI40166");
            var descuentoLinea = item.Descuento is null ? 0m : c.Number(item.Descuento, p + ".descuento");
            // A supplied importe is parsed as written. Otherwise it is derived from cantidad ×
            // valorUnitario rounded to six places, e.g. 3 × 1.255 = 3.765.
            var importe = item.Importe is not null ? c.Number(item.Importe, p + ".importe") :
                cantidad.HasValue && unitario.HasValue ? SatMath.Round(cantidad.Value * unitario.Value, 6) : null;
            // Keeps the caller's text when given so its written scale drives the bounds and
            // discount-scale checks.
            var output = item.Importe ?? (importe.HasValue ? SatMath.Format(importe.Value, 6) : null);
            if (cantidad.HasValue && unitario.HasValue && importe.HasValue)
            {
                // The allowed range depends on the operands' texts and on the scale of the
                // importe.
                var bounds = SatMath.ProductBounds(cantidad.Value, item.Cantidad, unitario.Value, item.ValorUnitario, SatMath.Scale(output));
                if (importe < bounds.Low || importe > bounds.High)
                    c.Add("SAT_AMOUNT_BOUNDS", p + ".importe", "Importe fuera de límites SAT según precisión de los operandos.", "CFDI40167");
            }
            // A line adds to subtotal and discount only when both parse; a missing descuento
            // counts as 0, but an invalid one keeps the whole line out of the sums.
            if (descuentoLinea.HasValue && importe.HasValue)
            {
                if (descuentoLinea > importe) c.Add("SAT_DISCOUNT", p + ".descuento", "Descuento superior al importe.", "CFDI40169");
                if (item.Descuento is not null && SatMath.Scale(item.Descuento) > SatMath.Scale(output))
                    c.Add("SAT_DISCOUNT_SCALE", p + ".descuento", "Precisión del descuento superior a importe.", "CFDI40168");
                subtotal += importe.Value; discount += descuentoLinea.Value;
            }
            // Tracks presence, not validity, and decides whether the invoice-level Descuento is
            // emitted at all.
            anyDiscount |= item.Descuento is not null;
            var taxes = item.Impuestos;
            var hasTaxNode = (taxes?.Traslados?.Count ?? 0) + (taxes?.Retenciones?.Count ?? 0) > 0;
            if (item.ObjetoImp == "02" && taxes is null)
                c.Add("SAT_TAX_NODE", p + ".impuestos", "ObjetoImp 02 requiere impuestos.", "CFDI40171");
            if (item.ObjetoImp is "01" or "03" or "04" or "05" && taxes is not null)
                c.Add("SAT_TAX_NODE", p + ".impuestos", "Este ObjetoImp no permite nodo impuestos.", "CFDI40172");
            if (taxes is not null && !hasTaxNode)
                c.Add("SAT_EMPTY_TAX_NODE", p + ".impuestos", "Se requieren traslados o retenciones.", "CFDI40173");
            // A null tax node gives empty lists and no issue.
            var transferred = Parse(taxes?.Traslados, false, p + ".impuestos.traslados", c, catalogs);
            var withheld = Parse(taxes?.Retenciones, true, p + ".impuestos.retenciones", c, catalogs);
            if (item.ObjetoImp is "06" or "08" && transferred.Concat(withheld).Any(t => t.Impuesto is "002" or "003"))
                c.Add("SAT_SPECIAL_OBJECT", p + ".impuestos", "ObjetoImp 06/08 excluye desglose IVA/IEPS.", "CFDI140226");
            if (item.ObjetoImp == "07" && (transferred.Concat(withheld).Any(t => t.Impuesto == "002") || !transferred.Any(t => t.Impuesto == "003")))
                c.Add("SAT_SPECIAL_OBJECT", p + ".impuestos", "ObjetoImp 07 excluye IVA y exige traslado IEPS.", "CFDI140227");
            // Both the accented and unaccented spellings of the catalog flag count as required.
            if (prod?.RequiredVat is "Sí" or "Si" && !transferred.Any(t => t.Impuesto == "002"))
                c.Add("SAT_PRODUCT_TAX", p, "El producto exige IVA trasladado.", "CFDI40164");
            if (prod?.RequiredIeps is "Sí" or "Si" && !transferred.Any(t => t.Impuesto == "003"))
                c.Add("SAT_PRODUCT_TAX", p, "El producto exige IEPS trasladado.", "CFDI40164");
            // A concept is kept whenever its importe is known, even if other checks on it failed.
            if (importe.HasValue)
                concepts.Add(new CalculatedConcept(y, output!, item.Descuento, transferred, withheld));
        }
        // Groups transferred taxes by tax, factor and rate. Parse normalizes rates to six places,
        // so "0.16" and "0.160000" share a group. Bases 100.005 and 50.004 sum to 150.009, which
        // becomes 150.01 with two decimals. Exempt groups carry no importe.
        var tax = concepts.SelectMany(x => x.Traslados).GroupBy(t => (t.Impuesto, t.TipoFactor, t.TasaOCuota))
            .Select(g => new Tax(SatMath.Format(SatMath.Round(g.Sum(t => Value(t.Base)), decimals), decimals), g.Key.Impuesto, g.Key.TipoFactor, g.Key.TasaOCuota, g.Key.TipoFactor == "Exento" ? null : SatMath.Format(SatMath.Round(g.Sum(t => Value(t.Importe!)), decimals), decimals))).ToList();
        // Withholdings are grouped by tax only, with their amounts summed and then rounded.
        var withheldSummary = concepts.SelectMany(x => x.Retenciones).GroupBy(t => t.Impuesto)
            .Select(g => new WithheldSummary(g.Key, SatMath.Format(SatMath.Round(g.Sum(t => Value(t.Importe!)), decimals), decimals))).ToList();
        // Stays null when every transferred group is exempt or there are none, so the attribute is
        // omitted. Otherwise it adds up the already rounded group amounts.
        var totalTransfer = tax.Any(t => t.TipoFactor != "Exento") ? tax.Where(t => t.TipoFactor != "Exento").Sum(t => Value(t.Importe!)) : (decimal?)null;
        var totalWithheld = withheldSummary.Count > 0 ? withheldSummary.Sum(t => Value(t.Importe)) : (decimal?)null;
        var roundedSubtotal = SatMath.Round(subtotal, decimals);
        var roundedDiscount = SatMath.Round(discount, decimals);
        // Each component is rounded before combining, e.g. subtotal 100.004 → 100.00 plus
        // transfers 16.00 gives 116.00.
        var total = roundedSubtotal - roundedDiscount + totalTransfer.GetValueOrDefault() - totalWithheld.GetValueOrDefault();
        if (total < 0) c.Add("SAT_TOTAL", "total", "Total negativo.", "CFDI40119");
        var calculated = new CalculatedInvoice(SatMath.Format(roundedSubtotal, decimals), anyDiscount ? SatMath.Format(roundedDiscount, decimals) : null,
            SatMath.Format(total, decimals), totalTransfer is null ? null : SatMath.Format(totalTransfer.Value, decimals),
            totalWithheld is null ? null : SatMath.Format(totalWithheld.Value, decimals), tax, withheldSummary, concepts);

        var expected = invoice.TotalesEsperados;
        // Skips an absent or unparsable expected value; Number has already logged the latter.
        // Equality is numeric, so "116.0" matches "116.00". An expected value whose calculated
        // attribute is null is always a mismatch, meaning it should have been omitted.
        void MatchTotal(string? value, string? actual, string field, string mismatch, string? precision)
        {
            if (value is null) return;
            var parsed = c.Number(value, "totalesEsperados." + field);
            if (parsed is null) return;
            if (SatMath.Scale(value) > decimals) c.Add("SAT_TOTAL_SCALE", "totalesEsperados." + field, "Precisión superior a moneda.", precision);
            if (actual is null || parsed != Value(actual)) c.Add("SAT_TOTAL_MISMATCH", "totalesEsperados." + field, "Total esperado difiere del cálculo o el atributo debe omitirse.", mismatch);
        }
        MatchTotal(expected?.SubTotal, calculated.SubTotal, "subTotal", "CFDI40108", "CFDI40107");
        MatchTotal(expected?.Descuento, calculated.Descuento, "descuento", "CFDI40111", "CFDI40112");
        // No SAT code is passed for total precision, so a scale issue here is reported with the
        // SolvoTec source.
        MatchTotal(expected?.Total, calculated.Total, "total", "CFDI40119", null);
        MatchTotal(expected?.TotalImpuestosTrasladados, calculated.TotalImpuestosTrasladados, "totalImpuestosTrasladados", "CFDI40205", "CFDI40204");
        MatchTotal(expected?.TotalImpuestosRetenidos, calculated.TotalImpuestosRetenidos, "totalImpuestosRetenidos", "CFDI40203", "CFDI40202");
        return calculated;
    }

    /// <summary>
    /// A null list returns empty silently, while an empty list or one over 100 logs an issue and
    /// returns empty. The output holds only entries that added no issue, with rate and importe
    /// normalized.
    /// </summary>
    private static List<Tax> Parse(List<Tax>? input, bool withheld, string path, ValidationContext c, SatCatalogs catalogs)
    {
        var output = new List<Tax>();
        if (input is null) return output;
        if (input.Count > 100 || input.Count == 0) { c.Add("REQUEST_LIMIT", path, "Entre 1 y 100 impuestos por sección."); return output; }
        for (var x = 0; x < input.Count; x++)
        {
            var t = input[x];
            var p = $"{path}[{x}]";
            if (t is null) { c.Add("REQUEST_REQUIRED", p, "Impuesto nulo."); continue; }
            // This snapshot lets an entry be kept only when none of its own checks added an issue.
            var before = c.Errors.Count;
            var b = c.Number(t.Base, p + ".base", true, withheld ? "CFDI40181" : "CFDI40174");
            var catalog = c.Catalog("c_Impuesto", t.Impuesto, p + ".impuesto", withheld ? "CFDI40182" : "CFDI40175");
            c.Catalog("c_TipoFactor", t.TipoFactor, p + ".tipoFactor", withheld ? "CFDI40183" : "CFDI40176");
            if (catalog is not null && !(withheld ? catalog.Withholding : catalog.Transfer)) c.Add("TAX_DIRECTION", p + ".impuesto", "Dirección no permitida en c_Impuesto.");
            // Exempt entries skip rate and amount checks and, when kept, stay unchanged with null
            // rate and importe.
            if (t.TipoFactor == "Exento")
            {
                if (withheld) c.Add("SAT_WITHHOLDING_FACTOR", p + ".tipoFactor", "Retención no permite Exento.", "CFDI40184");
                if (t.TasaOCuota is not null || t.Importe is not null) c.Add("SAT_EXEMPT_FIELDS", p, "Exento omite tasa e importe.", "CFDI40177");
                if (c.Errors.Count == before) output.Add(t);
                continue;
            }
            var rate = t.TasaOCuota is null ? null : c.Number(t.TasaOCuota, p + ".tasaOCuota");
            if (rate is not null && t.Impuesto is not null && t.TipoFactor is not null && !catalogs.ValidRate(t.Impuesto, t.TipoFactor, rate.Value, withheld, c.Date))
                c.Add("SAT_TAX_RATE", p + ".tasaOCuota", "Tasa/cuota incompatible con impuesto, factor, dirección o vigencia.", withheld ? "CFDI40185" : "CFDI40179");
            // A withholding without a rate is not flagged here, but with rate null it never
            // reaches the output.
            if (!withheld && t.TasaOCuota is null) c.Add("SAT_TAX_RATE_REQUIRED", p + ".tasaOCuota", "Tasa/Cuota requiere tasa.", "CFDI40178");
            if (rate is not null && b is not null)
            {
                // A missing importe is derived from base × rate rounded to six places, e.g. 1000 ×
                // 0.16 = 160.
                var amount = t.Importe is null ? SatMath.Round(b.Value * rate.Value, 6) : c.Number(t.Importe, p + ".importe");
                if (amount is not null)
                {
                    var amountText = t.Importe ?? SatMath.Format(amount.Value, 6);
                    var tax = SatMath.TaxBounds(b.Value, t.Base, rate.Value, SatMath.Scale(amountText));
                    if (amount < tax.Low || amount > tax.High) c.Add("SAT_TAX_AMOUNT", p + ".importe", "Impuesto fuera de límites SAT.", withheld ? "CFDI40186" : "CFDI40180");
                    // The stored rate is reformatted to six places so grouping in Calculate
                    // matches equal rates written differently.
                    if (c.Errors.Count == before) output.Add(t with { TasaOCuota = SatMath.Format(rate.Value, 6), Importe = amountText });
                }
            }
        }
        return output;
    }
}

/// <summary>
/// Collects issues for one validation run. Date is settable and drives every catalog lookup made
/// afterwards.
/// </summary>
internal sealed class ValidationContext(SatCatalogs catalogs, DateOnly date)
{
    internal List<Issue> Errors { get; } = [];
    internal DateOnly Date { get; set; } = date;
    /// <summary>
    /// The source is "SAT" when a SAT rule code is given, otherwise "SolvoTec".
    /// </summary>
    internal void Add(string code, string path, string message, string? sat = null) =>
        Errors.Add(new Issue(code, path, message, sat is null ? "SolvoTec" : "SAT", sat));
    /// <summary>
    /// Logs and returns null when the key is missing or not valid on Date.
    /// </summary>
    internal SatEntry? Catalog(string name, string? value, string path, string? sat = null)
    {
        var entry = catalogs.Get(name, value, Date);
        if (entry is null) Add("SAT_CATALOG", path, $"Clave inexistente o no vigente en {name}.", sat);
        return entry;
    }
    internal void Required(string? value, string path) { if (string.IsNullOrWhiteSpace(value)) Add("REQUEST_REQUIRED", path, "El campo es obligatorio."); }
    /// <summary>
    /// The pattern rejects signs, exponents, separators, more than 18 integer digits and more than
    /// six decimals, so any result is non-negative. With positive set, zero is also rejected. The
    /// SAT code is attached only to the range issue, never to the format issue. Null input is
    /// logged as an issue, so optional fields are checked for null before calling.
    /// </summary>
    internal decimal? Number(string? value, string path, bool positive = false, string? sat = null)
    {
        if (value is null || !System.Text.RegularExpressions.Regex.IsMatch(value, "^[0-9]{1,18}(\\.[0-9]{1,6})?$") ||
            !decimal.TryParse(value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number))
        { Add("REQUEST_DECIMAL", path, "Decimal no negativo en texto, hasta 18 enteros y seis decimales."); return null; }
        if (positive && number <= 0) { Add("REQUEST_RANGE", path, "El valor debe ser mayor que cero.", sat); return null; }
        return number;
    }
}
