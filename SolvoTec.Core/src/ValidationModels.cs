/*
 * Immutable records carry a validation outcome and, optionally, a calculated invoice whose totals,
 * per-concept amounts and taxes are all held as strings rather than numeric types.
 */
namespace SolvoTec.Core;

/// <summary>
/// Calculation and Fix default to null, so a result can be built without either.
/// </summary>
public sealed record ValidationResult(
    bool PreliminaryAccepted,
    string Profile,
    string FiscalStatus,
    IReadOnlyList<Issue> Errors,
    IReadOnlyList<string> PendingChecks,
    string ResourcePackage,
    CalculatedInvoice? Calculation = null,
    FixAssessment? Fix = null);

public sealed record CalculatedConcept(
    int Index,
    string Importe,
    string Descuento,
    IReadOnlyList<Tax> Traslados,
    IReadOnlyList<Tax> Retenciones);

public sealed record CalculatedInvoice(
    string SubTotal,
    string Descuento,
    string Total,
    string TotalImpuestosTrasladados,
    string TotalImpuestosRetenidos,
    IReadOnlyList<Tax> Traslados,
    IReadOnlyList<WithheldSummary> Retenciones,
    IReadOnlyList<CalculatedConcept> Conceptos);

public sealed record WithheldSummary(string Impuesto, string Importe);
