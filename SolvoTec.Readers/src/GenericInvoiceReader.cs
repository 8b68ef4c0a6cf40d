using System.Text;
using System.Text.Json;
using SolvoTec.Core;

namespace SolvoTec.Readers;

public sealed record GenericIssue(string Code, string Path, int Line, string Message, string? SatCode = null);
/// <summary>The decoded text, the invoice when the JSON mapped, and the reading errors.</summary>
public sealed record GenericInvoiceReading(string Text, Invoice? Invoice, IReadOnlyList<GenericIssue> Errors);

/// <summary>
/// Reads an invoice written as JSON in the shape Invoice is annotated for (camelCase names; members the
/// records do not declare are rejected), from a .txt file decoded strictly as utf-8 or windows-1252.
/// </summary>
public sealed class GenericInvoiceReader
{
    public const int MaxBytes = 1048576;
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public GenericInvoiceReading Read(byte[] bytes, string charset)
    {
        if (bytes.Length > MaxBytes || bytes.Length == 0) return Fail("", "GENERIC_SIZE", "Se requiere entre 1 byte y 1 MiB.");
        string text;
        try
        {
            text = charset.ToLowerInvariant() switch
            {
                "utf-8" or "utf8" => new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'),
                "windows-1252" or "cp1252" => CodePagesEncodingProvider.Instance.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback)!.GetString(bytes),
                _ => null!
            };
        }
        catch (DecoderFallbackException) { return Fail("", "GENERIC_ENCODING_INVALID", "Bytes incompatibles con la codificación indicada; no se sustituyen caracteres."); }
        if (text is null) return Fail("", "GENERIC_ENCODING", "Solo se admiten windows-1252 y utf-8.");
        try
        {
            var invoice = JsonSerializer.Deserialize<Invoice>(text, Json);
            return invoice is null ? Fail(text, "GENERIC_JSON", "Se requiere un objeto comprobante.", 1) : new(text, invoice, []);
        }
        catch (JsonException ex)
        {
            return new(text, null, [new GenericIssue("GENERIC_JSON", ex.Path is { } p ? p.TrimStart('$').TrimStart('.') : "", (int)(ex.LineNumber ?? -1) + 1, ex.Message)]);
        }
    }

    static GenericInvoiceReading Fail(string text, string code, string message, int line = 0) => new(text, null, [new GenericIssue(code, "", line, message)]);

    /// <summary>Places a validation issue on the line of its path's value in the text; 0 when the text has no such value.</summary>
    public static GenericIssue Locate(Issue issue, GenericInvoiceReading reading)
        => new(issue.Code, issue.Path, Lines(reading.Text).GetValueOrDefault(issue.Path), issue.Message, issue.SatCode);

    static Dictionary<string, int> Lines(string text)
    {
        var lines = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var bytes = Encoding.UTF8.GetBytes(text);
        var reader = new Utf8JsonReader(bytes);
        // Each open container keeps its path and, for arrays, the next element's index.
        var stack = new Stack<(string Path, int Next)>();
        string? property = null;
        int line = 1, counted = 0;
        try
        {
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.PropertyName) { property = reader.GetString(); continue; }
                if (reader.TokenType is JsonTokenType.EndObject or JsonTokenType.EndArray) { stack.Pop(); continue; }
                for (; counted < reader.TokenStartIndex; counted++) if (bytes[counted] == '\n') line++;
                var path = "";
                if (stack.TryPop(out var parent))
                {
                    path = property is null ? $"{parent.Path}[{parent.Next}]" : parent.Path == "" ? property : parent.Path + "." + property;
                    stack.Push(property is null ? (parent.Path, parent.Next + 1) : parent);
                }
                lines.TryAdd(path, line);
                property = null;
                if (reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray) stack.Push((path, 0));
            }
        }
        catch (JsonException) { }
        return lines;
    }
}
