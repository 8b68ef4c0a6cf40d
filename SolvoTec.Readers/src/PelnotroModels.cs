/*
 * Records shared by the PELNOTRO readers: located payment issues, payment document lines with
 * their balances, and the combined result of one invoice's processing, where Validation and Draft
 * stay null when their step did not run.
 */
namespace SolvoTec.Readers;

/// <summary>
/// SatCode defaults to null, so callers may omit it.
/// </summary>
public sealed record PaymentIssue(
    string File,
    string Code,
    int Line,
    string Record,
    int? Field,
    int? Column,
    string Path,
    string? Value,
    string? Expected,
    string Message,
    string? SatCode = null);

public sealed record PaymentDocument(
    int Line,
    string Reference,
    string Currency,
    string EquivalenceOrExchange,
    int Installment,
    decimal PreviousBalance,
    decimal Paid,
    decimal Remaining,
    string TaxObject);

/// <summary>
/// Reading, validation and draft of one PELNOTRO invoice; LocatedErrors point back into the TXT.
/// </summary>
public sealed record PelnotroProcessingResult(
    bool PreliminaryAccepted,
    PelnotroReadResult Reading,
    SolvoTec.Core.ValidationResult? Validation,
    IReadOnlyList<PelnotroIssue> LocatedErrors,
    SolvoTec.Xml.DraftXmlResult? Draft);
