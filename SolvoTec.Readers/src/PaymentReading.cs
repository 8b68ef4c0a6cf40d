/*
 * Immutable records hold the result of reading one payment source: the parsed payment with its
 * documents, the rows read, and separate lists of errors, pending checks, notices and warnings.
 */
using System.Text;

namespace SolvoTec.Readers;

/// <summary>
/// Warnings defaults to null when omitted, unlike the other lists, so code reading it must check
/// for null first.
/// </summary>
public sealed record PaymentReading(
    string File,
    string SourceSha256,
    string Encoding,
    bool LayoutAccepted,
    bool ReadyForXml,
    PaymentInput Payment,
    IReadOnlyList<PelnotroRow> Records,
    IReadOnlyList<PaymentIssue> Errors,
    IReadOnlyList<PaymentIssue> PendingChecks,
    IReadOnlyList<string> Notices,
    IReadOnlyList<PaymentIssue>? Warnings = null);

public sealed record PaymentInput(
    string? Serie,
    string? Folio,
    string IssuerRfc,
    string ReceiverRfc,
    string IssuedAt,
    string PaymentDate,
    string Currency,
    string? Exchange,
    string Form,
    decimal Amount,
    IReadOnlyList<PaymentDocument> Documents);
