/*
 * Holds immutable records: a fetched published exchange rate with its source hash, URL and
 * retrieval time, and the outcome of checking an invoice against it.
 */
namespace SolvoTec.Core;

public sealed record FixQuote(DateOnly RequestedDate, DateOnly PublicationDate, decimal PublishedRate, decimal? PaymentsRate, DateTimeOffset RetrievedUtc, string SourceSha256, string SourceUrl);
/// <summary>
/// Every optional field defaults to null, apart from the confirmation policy, which has its own
/// default.
/// </summary>
public sealed record FixAssessment(string Status, string Currency, string InvoiceDate, string? PublicationDate = null, string? PublishedRate = null, string? PaymentsRate = null, string? VariationFraction = null, string? Lower = null, string? Upper = null, bool? WithinRange = null, string? RetrievedUtc = null, string? SourceSha256 = null, string? SourceUrl = null, string? ConfirmationPolicy = "conditional-sat-procedures");
