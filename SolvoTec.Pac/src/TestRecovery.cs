/*
 * Recovers a previously submitted test stamping from the sandbox provider by UUID, checks the
 * returned XML against the submitted document, and records the outcome in the journal. Recover
 * finds the journal entry by key, takes a reconciliation lock on its hash, and reads the entry
 * again under that lock. When neither the request nor the stored result supplies a UUID, it first
 * tries the locally saved response, then asks the provider to search. Early exits return Fault
 * results, and only the unresolved-UUID and non-received outcomes are also saved through
 * SaveRecovery.
 */
using System.Security.Cryptography;
using System.Text;

namespace SolvoTec.Pac;

public sealed record UuidDiscovery(
    string Source, string Uuid, int PagesRead, int RecordsRead, bool Complete, string Code);

public sealed record RecoveryReply(
    string Outcome, string Xml, string Uuid, string ProviderStatusSat, string Code);

[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record TestRecoveryRequest(string Uuid = null);

public sealed record TestRecoveryResult(
    string State,
    bool TestOnly,
    bool Recovered,
    bool Resubmitted,
    string Uuid,
    string Xml,
    string SubmittedXmlSha256,
    string RecoveredXmlSha256,
    StampVerification Verification,
    string ProviderStatusSat,
    string Code,
    IReadOnlyList<string> PendingChecks,
    UuidDiscovery Discovery = null);

public sealed class TestRecoveryService(
    SwSandboxClient pac,
    StampedXmlVerifier verifier,
    TestStampJournal journal,
    TimeProvider clock)
{
    public async Task<TestRecoveryResult> Recover(
        Guid key, TestRecoveryRequest request, CancellationToken ct)
    {
        var located = journal.Find(key);
        if (located == null) return Fault("operation-not-found",
            "RECOVERY_OPERATION_NOT_FOUND");
        var (hash, submitted, previous, _) = located.Value;
        // The lock is held until the method returns; null means another reconciliation already
        // holds this hash.
        using var reservation = journal.TryReconciliationLock(hash);
        if (reservation == null) return Fault("operation-busy",
            "RECOVERY_IN_PROGRESS", hash);
        // Read again under the lock so that an entry removed or rehashed between the first lookup
        // and the lock aborts instead of being reconciled.
        located = journal.Find(key);
        if (located == null || located.Value.submittedHash != hash)
            return Fault("lookup-invalid", "RECOVERY_JOURNAL_CHANGED", hash);
        (hash, submitted, previous, var createdAt) = located.Value;
        // With no result yet, or a pending one, a submission younger than five minutes counts as
        // still in flight: created 3 minutes ago gives operation-busy, while 6 minutes ago
        // proceeds.
        if (previous == null || previous.Code == "PAC_SUBMISSION_PENDING")
        {
            if (clock.GetUtcNow().UtcDateTime - createdAt <
                TimeSpan.FromMinutes(5))
                return Fault("operation-busy", "RECOVERY_SUBMISSION_PENDING",
                    hash);
        }
        // A UUID in the request takes precedence over the one stored with the previous result.
        var requestedUuid = request.Uuid ?? previous?.Uuid;
        UuidDiscovery discovery = null;
        if (requestedUuid == null)
        {
            var returned = journal.ReadReturned(hash);
            var local = returned == null
                ? null : verifier.Verify(submitted, returned, null);
            // The local response is used only if it verifies as valid and yields a UUID, so it
            // reports zero pages and records read.
            discovery = local?.Valid == true && local.Uuid != null
                ? new UuidDiscovery("local-response", local.Uuid, 0, 0,
                    true, null)
                : await pac.FindUuid(
                    submitted, journal.SubmissionTimeUtc(hash), ct);
            requestedUuid = discovery.Uuid;
            if (requestedUuid == null)
            {
                var unresolved = Fault("outcome-unknown",
                    discovery.Code ?? "RECOVERY_UUID_UNRESOLVED", hash)
                    with { Discovery = discovery };
                journal.SaveRecovery(hash, unresolved);
                return unresolved;
            }
        }
        // Only the hyphenated "D" form is accepted, and the all-zero GUID is rejected.
        if (!Guid.TryParseExact(requestedUuid, "D", out var validUuid) ||
            validUuid == Guid.Empty)
            return Fault("lookup-invalid", "RECOVERY_UUID_INVALID", hash);
        // A stored UUID that differs, ignoring case, from the requested one stops the recovery
        // before any provider call.
        if (previous?.Uuid != null &&
            !string.Equals(previous.Uuid, requestedUuid,
                StringComparison.OrdinalIgnoreCase))
            return Fault("lookup-invalid", "RECOVERY_LOCAL_UUID_MISMATCH", hash);
        var reply = await pac.Recover(validUuid, ct);
        // Any outcome other than "received" with XML is saved as a fault whose state is the
        // provider's outcome.
        if (reply.Outcome != "received" || reply.Xml == null)
        {
            var outcome = Fault(reply.Outcome, reply.Code ?? "RECOVERY_NO_XML",
                hash) with { Discovery = discovery };
            journal.SaveRecovery(hash, outcome);
            return outcome;
        }
        var verification = verifier.Verify(submitted, reply.Xml, requestedUuid);
        // The recovered XML hash is always computed, but the XML itself is returned only when
        // verification passes.
        var result = new TestRecoveryResult(
            verification.Valid ? "test-recovered" : "response-invalid",
            true, verification.Valid, false,
            verification.Uuid,
            verification.Valid ? reply.Xml : null,
            hash,
            Convert.ToHexString(SHA256.HashData(
                Encoding.UTF8.GetBytes(reply.Xml))),
            verification,
            reply.ProviderStatusSat, verification.Code,
            [
                "SW sandbox: sin emisión ni cancelación.",
                "statusSAT es un dato reportado por SW; no equivale a una consulta independiente al SAT.",
                "SelloSAT pendiente de certificado público correspondiente."
            ],
            discovery);
        journal.SaveRecovery(hash, result, reply.Xml);
        // A stamped result is written only when verification passes and the previous result is not
        // already stamped.
        if (verification.Valid && previous?.Stamped != true)
            journal.Save(new TestStampResult(
                "test-stamped", true, true, result.Uuid, result.Xml, hash,
                result.RecoveredXmlSha256, verification, null, 200,
                result.PendingChecks, null));
        return result;
    }

    /// <summary>
    /// Fault results are test-only and not recovered, and carry the hash, when given, as
    /// SubmittedXmlSha256.
    /// </summary>
    internal static TestRecoveryResult Fault(
        string state, string code, string hash = null) => new(
        state, true, false, false, null, null, hash, null, null, null, code,
        ["La consulta no autoriza un nuevo timbrado; el resultado local y la reserva se conservan."]);
}
