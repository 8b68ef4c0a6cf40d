/*
 * Does the SAT payment arithmetic: decimal-place helpers, proportional amounts, and a check of a
 * payment amount against the sum of its documents' paid amounts converted by their equivalences.
 * Assess parses each document's strings and builds exact and interval-bounded conversions with
 * SatRational fractions. It then sums them and decides acceptance. TaxBounds and SumConverted use
 * the same half-unit widening and fraction division for tax bases and converted sums.
 */
using System.Globalization;

namespace SolvoTec.Core;

public sealed record PaymentAmountAssessment(bool Accepted, string? SatCode, decimal ConvertedSum, decimal TruncatedSum, decimal LowerSum, decimal UpperSum, IReadOnlyList<PaymentBounds> Documents);

public static class PaymentArithmetic
{
    public static decimal Proportion(decimal amount, decimal paid, decimal total)
    {
        // Multiplies and divides as exact fractions, so amount*paid/total is quantized to six
        // places only once at the end; a zero or negative total throws.
        return total <= 0m ? throw new ArgumentOutOfRangeException(nameof(total)) : (SatRational.Of(amount) * SatRational.Of(paid) / SatRational.Of(total)).Quantize(6, 1);
    }

    public static int Decimals(string value)
    {
        // Counts the digits after the first dot, e.g. "12.345" gives 6 - 2 - 1 = 3; a string with
        // no dot gives 0.
        return value.Contains('.') ? value.Length - value.IndexOf('.') - 1 : 0;
    }

    public static decimal Unit(int decimals)
    {
        // Builds 10^-decimals by repeated division, so Unit(3) is 0.001 and Unit(0) stays 1.
        var result = 1m;
        for (var index = 0; index < decimals; index++)
        {
            result /= 10m;
        }

        return result;
    }

    /// <summary>
    /// Truncate and Ceiling scale by the unit, e.g. 1.2349 at 3 places becomes 1234.9, giving 1.234
    /// and 1.235; Round sends midpoints away from zero.
    /// </summary>
    public static decimal Truncate(decimal value, int decimals) => decimal.Truncate(value / Unit(decimals)) * Unit(decimals);
    public static decimal Round(decimal value, int decimals) => decimal.Round(value, decimals, MidpointRounding.AwayFromZero);
    public static decimal Ceiling(decimal value, int decimals) => decimal.Ceiling(value / Unit(decimals)) * Unit(decimals);

    public static PaymentAmountAssessment Assess(decimal amount, int currencyDecimals, IReadOnlyList<PaymentAllocation> documents)
    {
        if (currencyDecimals is < 0 or > 6 || documents.Count == 0)
        {
            throw new ArgumentException("Moneda o documentos ausentes.");
        }

        var hasDifferentCurrency = documents.Any(document => !document.SameCurrency);
        // True only when the list mixes same-currency and different-currency documents.
        var hasSameCurrency = hasDifferentCurrency && documents.Any(document => document.SameCurrency);
        var bounds = new List<PaymentBounds>();
        var exact = 0m;
        var lower = 0m;
        var upper = 0m;
        var rawTruncated = SatRational.Of(0m);
        foreach (var document in documents)
        {
            var rawPaid = decimal.Parse(document.Paid.StartsWith('.') ? "0" + document.Paid : document.Paid, CultureInfo.InvariantCulture);
            var rawEquivalence = decimal.Parse(document.Equivalence.StartsWith('.') ? "0" + document.Equivalence : document.Equivalence, CultureInfo.InvariantCulture);
            if (rawPaid <= 0 || rawEquivalence <= 0 || Decimals(document.Paid) > 6 || Decimals(document.Equivalence) > 10)
            {
                throw new ArgumentException("Importe o equivalencia fuera del dominio SAT.");
            }

            if (document.SameCurrency && rawEquivalence != 1m)
            {
                throw new ArgumentException("EquivalenciaDR debe ser 1 para la misma moneda.");
            }

            var paidDecimals = Decimals(document.Paid);
            // In a mixed list, an equivalence of exactly 1 is treated as having ten decimals,
            // which makes its half-unit tolerance tiny.
            var equivDecimals = hasSameCurrency && rawEquivalence == 1m ? 10 : Decimals(document.Equivalence);
            var exactConverted = rawPaid / rawEquivalence;
            var lowerConverted = exactConverted;
            var upperConverted = exactConverted;
            var paid = SatRational.Parse(document.Paid);
            var equiv = SatRational.Parse(document.Equivalence);
            rawTruncated += paid / equiv;
            if (hasDifferentCurrency)
            {
                // Keeps the upper-bound divisor, equiv minus its half unit, above zero.
                if (rawEquivalence - (Unit(equivDecimals) / 2m) <= 0)
                {
                    throw new ArgumentException("Equivalencia sin límite superior calculable.");
                }

                var truncationHalf = SatRational.Of(Unit(paidDecimals) / 2m);
                var equivalenceHalf = SatRational.Of(Unit(equivDecimals) / 2m);
                var epsilon = SatRational.Of(0.0000000000000001m);
                // Bounds widen paid and equivalence by half of their last written digit, and
                // epsilon keeps the upper edges just inside. E.g. Paid "100.00" and Equivalence
                // "0.05" give about 99.995/0.055 ≈ 1818.09 and 100.005/0.045 ≈ 2222.33 before
                // quantizing.
                lowerConverted = ((paid - truncationHalf) / (equiv + equivalenceHalf - epsilon)).Quantize(currencyDecimals, 0);
                upperConverted = ((paid + truncationHalf - epsilon) / (equiv - equivalenceHalf)).Quantize(currencyDecimals, 1);
            }

            exact += exactConverted;
            lower += lowerConverted;
            upper += upperConverted;
            bounds.Add(new PaymentBounds(exactConverted, lowerConverted, upperConverted, paidDecimals, equivDecimals));
        }

        var truncated = rawTruncated.Quantize(currencyDecimals, 0);
        // With a different currency, the amount passes if the truncated sum does not exceed it or
        // if it lies within the summed bounds. Otherwise the exact fraction sum must not exceed
        // it. A rejection carries one of two codes.
        var accepted = hasDifferentCurrency ? truncated <= amount || (amount >= lower && amount <= upper) : rawTruncated <= SatRational.Of(amount);
        return new PaymentAmountAssessment(accepted, accepted ? null : hasDifferentCurrency ? "CRP20276" : "CRP20217", exact, truncated, lower, upper, bounds);
    }

    public static (decimal Minimum, decimal Maximum) TaxBounds(string taxBase, decimal rate, int amountDecimals)
    {
        var baseDecimal = SatRational.Parse(taxBase);
        var rateDecimal = SatRational.Of(rate);
        // Uses half a unit of the base's last written digit, e.g. 0.005 for "1000.50". With a rate
        // of 0.16 the bounds start from 160.0792 and just under 160.0808 before quantizing.
        var half = SatRational.Of(Unit(Decimals(taxBase)) / 2m);
        return (((baseDecimal - half) * rateDecimal).Quantize(amountDecimals, 0), ((baseDecimal + half - SatRational.Of(0.000000000001m)) * rateDecimal).Quantize(amountDecimals, 2));
    }

    public static decimal SumConverted(IEnumerable<(string Paid, string Equivalence)> values, int decimals = 6)
    {
        var sum = SatRational.Of(0m);
        foreach (var (paid, equivalence) in values)
        {
            sum += SatRational.Parse(paid) / SatRational.Parse(equivalence);
        }

        // Each pair is divided as a fraction, and quantizing happens once, after summing.
        return sum.Quantize(decimals, 1);
    }
}
