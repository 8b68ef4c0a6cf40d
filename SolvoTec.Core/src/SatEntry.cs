/*
 * Holds one SAT catalog entry: its code, start and end values, and optional flags and limits.
 */
using System.Collections.Immutable;

namespace SolvoTec.Core;

public sealed record SatEntry(string Code, string Start, string End, bool Physical = false, bool Moral = false, ImmutableArray<string> Regimes = default, int? Decimals = null,
    bool Transfer = false, bool Withholding = false, string? RequiredVat = null, string? RequiredIeps = null, string? Complement = null, int Border = 0, int? Maximum = null, decimal? Variation = null);
