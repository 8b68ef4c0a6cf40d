/*
 * Defines the data passed between a processor and its caller: a processor receives one input's raw
 * bytes with a cancellation token and returns an AgentOutput. That output carries a state and
 * code, optional document metadata, the files and issues found, and signing and stamping flags.
 * AgentJob tracks an input by name and hash.
 */
namespace SolvoTec.Agent;

/// <summary>Turns one claimed input into an output the engine publishes, rejects, blocks or retries.</summary>
public interface IAgentProcessor
{
    Task<AgentOutput> Process(byte[] input, CancellationToken ct);
}

/// <summary>
/// DocumentType is "FACTURAS" unless a caller passes another value or an explicit null.
/// </summary>
public sealed record AgentOutput(
    string State,
    string Code,
    string? Branch = null,
    string? Client = null,
    string? Document = null,
    string? ArchiveDirectory = null,
    IReadOnlyList<AgentFile>? Files = null,
    IReadOnlyList<AgentIssue>? Issues = null,
    bool Signed = false,
    bool Stamped = false,
    string? DocumentType = "FACTURAS");

/// <summary>
/// Severity defaults to "error"; Field, Column and Record stay null when an issue has no finer
/// position.
/// </summary>
public sealed record AgentIssue(
    string Code,
    string Path,
    int Line,
    string Message,
    string? Record = null,
    int? Field = null,
    int? Column = null,
    string? Value = null,
    string? Expected = null,
    string? SatCode = null,
    string? Severity = "error");

public sealed record AgentFile(string Name, string Sha256);

/// <summary>
/// A new job starts at zero attempts, with no code, output or retry time.
/// </summary>
public sealed record AgentJob(
    string Id,
    string InputName,
    string Hash,
    string State,
    int Attempts = 0,
    string? Code = null,
    AgentOutput? Output = null,
    DateTimeOffset? RetryAfter = null);
