/*
 * Turns one input into an agent outcome. Validation and draft generation run first, then
 * archiving. Each failure maps to a retry or rejected status, and success gives a ready result
 * listing the archived files.
 */
using SolvoTec.Readers;

namespace SolvoTec.Agent;

public sealed class DraftAgentProcessor(PelnotroDocumentService documents, PelnotroArchiveService archive, AgentPaths paths) : IAgentProcessor
{
    public async Task<AgentOutput> Process(byte[] input, CancellationToken ct)
    {
        var processed = await documents.ProcessAsync(input, null, true, ct);
        if (!processed.PreliminaryAccepted || processed.Draft?.Generated != true)
        {
            var code = processed.LocatedErrors.FirstOrDefault()?.Code ?? "VALIDATION_REJECTED";
            // FIX_UNAVAILABLE anywhere in the list wins over the first error and makes the input
            // retryable rather than rejected; with no errors at all, the code falls back to
            // VALIDATION_REJECTED.
            if (processed.LocatedErrors.Any(e => e.Code == "FIX_UNAVAILABLE"))
                return new("retry", "FIX_UNAVAILABLE", null, null, null, null);
            return new("rejected", code, null, null, null, null, null,
                [.. processed.LocatedErrors.Select(e => new AgentIssue(e.Code, e.Path, e.Line, e.Message, null, null, null, null, null, null, "error"))]);
        }
        var archived = await archive.ArchiveAsync(input, null, ct);
        if (!archived.Archived || archived.Processing?.Draft?.Generated != true)
            return new("retry", archived.Errors.FirstOrDefault()?.Code ?? "ARCHIVE_PENDING", null, null, null, null);
        var files = archived.Files
            .Where(f => f.Name.EndsWith(".txt", StringComparison.Ordinal) || f.Name.EndsWith(".xml", StringComparison.Ordinal) || f.Name.EndsWith(".pdf", StringComparison.Ordinal))
            .Select(f => new AgentFile(f.Name, f.Sha256))
            .ToArray();
        return new("ready", "UNSIGNED_TEST_DRAFT", archived.Branch, archived.Client, archived.Document,
            Path.Combine(paths.Artifacts, archived.RelativeDirectory), files);
    }
}
