namespace SolvoTec.Pac;

/// <summary>
/// Password is kept as plain text inside this record.
/// </summary>
public sealed record SwCredentials(string User, string Password);

public sealed record PacReply(
    string Outcome,
    int? HttpStatus,
    string? Xml,
    string? Uuid,
    string? Code,
    string? Detail = null);
