/*
 * Declares immutable records for an invoice, its optional expected totals and a reported issue,
 * with nullable checks off so any member may be null without warnings. The invoice nests parties,
 * concept lines, related entries and the totals record.
 */
#nullable disable

using System.Text.Json.Serialization;

namespace SolvoTec.Core;

    /// <summary>
    /// System.Text.Json fails deserialization on any property not named here; every total is
    /// optional, defaults to null and stays a string.
    /// </summary>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    public sealed record ExpectedTotals(
        string SubTotal = default,
        string Descuento = default,
        string Total = default,
        string TotalImpuestosTrasladados = default,
        string TotalImpuestosRetenidos = default);

    /// <summary>
    /// Unknown JSON properties fail here too; the eleven leading parameters have no default, while
    /// date, related entries, totals and the trailing strings default to null.
    /// </summary>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    public sealed record Invoice(
        string Version,
        string TipoDeComprobante,
        string Moneda,
        string Exportacion,
        string LugarExpedicion,
        string MetodoPago,
        string FormaPago,
        string UsoCfdi,
        Party Emisor,
        Party Receptor,
        List<Concept> Conceptos,
        string Fecha = default,
        List<Related> Relacionados = default,
        ExpectedTotals TotalesEsperados = default,
        string Serie = default,
        string Folio = default,
        string CondicionesDePago = default,
        string TipoCambio = default);

    /// <summary>
    /// Origin defaults to "SolvoTec" unless another source is given, and SatCode stays null when
    /// no tax-authority code applies.
    /// </summary>
    public sealed record Issue(
        string Code,
        string Path,
        string Message,
        string Origin = "SolvoTec",
        string SatCode = default);
#nullable restore
