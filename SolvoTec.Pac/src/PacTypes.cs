/*
 * Declares the PAC login pair and a reply record with optional result fields.
 */
namespace SolvoTec.Pac;

public sealed record SwCredentials(string User, string Password);

public sealed record PacReply(
    string Outcome,
    int? HttpStatus = null,
    string? Xml = null,
    string? Uuid = null,
    string? Code = null,
    string? Detail = null);
