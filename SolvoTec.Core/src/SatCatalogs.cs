/*
 * Loads a SAT catalogs package from JSON into immutable lookup structures and answers
 * date-dependent queries against it. FromJson deserializes into the private Package record, and
 * the constructor parses its dates and groups each catalog's entries by code. Get and ValidRate
 * both filter rows through the same half-open [Start, End) date check. Nothing is modified after
 * construction.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;

namespace SolvoTec.Core;

/// <summary>
/// Read-only access to the extracted SAT catalogs package, projected into frozen,
/// thread-safe collections that are built once and read concurrently.
/// </summary>
public sealed class SatCatalogs
{
    public string Id { get; }
    public DateOnly AsOf { get; }
    public DateOnly SupportedFrom { get; }

    readonly FrozenDictionary<string, FrozenDictionary<string, ImmutableArray<SatEntry>>> catalogs;
    readonly ImmutableArray<SatRate> rates;

    private SatCatalogs(Package package)
    {
        Id = package.Id;
        // Dates must match yyyy-MM-dd exactly, or construction throws FormatException.
        AsOf = DateOnly.ParseExact(package.AsOf, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        SupportedFrom = DateOnly.ParseExact(package.SupportedFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Entries that share a code stay in package order, so Get picks the earliest listed entry
        // active on the date. For example, with code "01" valid in [2020-01-01, 2022-01-01) and
        // [2022-01-01, open), the date 2023-05-01 selects the second entry.
        catalogs = package.Catalogs.ToFrozenDictionary(
            static p => p.Key,
            static p => p.Value.GroupBy(static e => e.Code).ToFrozenDictionary(
                static g => g.Key,
                static g => g.ToImmutableArray()));
        rates = [.. package.Rates];
    }

    public static SatCatalogs FromJson(string json)
    {
        Package? package = JsonSerializer.Deserialize<Package>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        // A JSON null literal deserializes to null and is reported as InvalidDataException.
        return new SatCatalogs(package ?? throw new InvalidDataException("Paquete SAT vacío."));
    }

    /// <summary>Whether the loaded package covers Pagos 2.0 on the date: inside [SupportedFrom, AsOf].</summary>
    public bool CoversPagos20(DateOnly date) => date >= SupportedFrom && date <= AsOf;

    /// <summary>An entry is active when <paramref name="date"/> falls inside [start, end).</summary>
    static bool Active(string? start, string? end, DateOnly date)
        => (start is null || date >= DateOnly.ParseExact(start, "yyyy-MM-dd", CultureInfo.InvariantCulture))
        && (end is null || date < DateOnly.ParseExact(end, "yyyy-MM-dd", CultureInfo.InvariantCulture));

    public SatEntry? Get(string catalog, string? code, DateOnly date)
    {
        // A null code, an unknown catalog or an unknown code gives null without throwing.
        return code is not null
            && catalogs.TryGetValue(catalog, out FrozenDictionary<string, ImmutableArray<SatEntry>>? group)
            && group.TryGetValue(code, out ImmutableArray<SatEntry> entries)
            ? entries.FirstOrDefault(e => Active(e.Start, e.End, date))
            : null;
    }

    /// <summary>
    /// For "Fijo" rows the rate must equal Max exactly; for all other rows it must fall inclusively
    /// within Min..Max. Decimal equality ignores scale, so 0.16m matches "0.160000".
    /// </summary>
    public bool ValidRate(string tax, string factor, decimal rate, bool withheld, DateOnly date)
        => rates.Any(r => r.Tax == tax
            && r.Factor == factor
            && (withheld ? r.Withholding : r.Transfer)
            && Active(r.Start, r.End, date)
            && (r.Kind == "Fijo"
                ? rate == decimal.Parse(r.Max, CultureInfo.InvariantCulture)
                : rate >= decimal.Parse(r.Min, CultureInfo.InvariantCulture)
                  && rate <= decimal.Parse(r.Max, CultureInfo.InvariantCulture)));

    private sealed record Package(
        string Id,
        string AsOf,
        string SupportedFrom,
        string SourceSha256,
        Dictionary<string, SatEntry[]> Catalogs,
        SatRate[] Rates);
}

public sealed record SatRate(string Kind, string Min, string Max, string Tax, string Label,
    string Factor, bool Transfer, bool Withholding, string? Start, string? End);
