/*
 * Record types for a parsed TXT row (line, record type, untrimmed fields), a reader issue, and a
 * read result carrying rows, optional Invoice, errors and notices.
 */
using SolvoTec.Core;

namespace SolvoTec.Readers;

public sealed record PelnotroRow(int Line, string Record, IReadOnlyList<string> Fields);
public sealed record PelnotroIssue(string Code, int Line, string Record, int? Field, string Path, string Message, string? SatCode = null);
public sealed record PelnotroReadResult(
    bool Parsed,
    bool Mapped,
    string Encoding,
    string SourceSha256,
    IReadOnlyList<PelnotroRow> Records,
    Invoice? Invoice,
    IReadOnlyList<PelnotroIssue> Errors,
    IReadOnlyList<string> Notices);
