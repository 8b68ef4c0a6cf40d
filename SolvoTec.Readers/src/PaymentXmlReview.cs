/*
 * Carries the outcome of reviewing one payment XML: readiness flags, issue lists and the rules
 * that were checked.
 */
namespace SolvoTec.Readers;

public sealed record PaymentXmlReview(string File,bool InternallyConsistent,bool FiscalReady,
    IReadOnlyList<PaymentIssue> Errors,IReadOnlyList<PaymentIssue> PendingChecks,IReadOnlyList<string> CheckedRules,IReadOnlyList<PaymentIssue>? Warnings=null);
