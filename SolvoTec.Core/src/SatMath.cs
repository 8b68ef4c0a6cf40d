using System.Globalization;
using System.Numerics;

namespace SolvoTec.Core;

/// <summary>Exact decimal arithmetic for SAT validation.</summary>
public static class SatMath
{
    /// <summary>Decimal-place count of a SAT amount literal, independent of any Decimal's own
    /// scale ("1000.00" -> 2, "0.16" -> 2, "1" -> 0).</summary>
    public static int Scale(string value) => value.Contains('.') ? value.Length - value.IndexOf('.') - 1 : 0;

    /// <summary>Value of one unit in the last place (10^-scale).</summary>
    static decimal Unit(int scale)
    {
        // Repeated division by 10 stays exact in decimal, e.g. Unit(2) = 0.01, so Factor(2) = 100
        // exactly.
        decimal unit = 1m;
        for (int i = 0; i < scale; i++)
        {
            unit /= 10m;
        }

        return unit;
    }

    /// <summary>10^scale.</summary>
    static decimal Factor(int scale) => 1m / Unit(scale);

    /// <summary>SAT-style rounding: half away from zero at the given decimal place.</summary>
    public static decimal Round(decimal value, int scale)
        => decimal.Round(value, scale, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Always emits exactly scale decimals, padding with zeros or rounding as needed, and always
    /// uses a dot separator whatever the thread culture.
    /// </summary>
    public static string Format(decimal value, int scale)
        => value.ToString("F" + scale.ToString(), CultureInfo.InvariantCulture);

    /// <summary>Lower/upper bounds for the product of two amounts, each widened by half a unit
    /// of its own last place. The lower bound is truncated and the upper bound is rounded up
    /// at the amount scale.</summary>
    public static (decimal Low, decimal High) ProductBounds(
        decimal left, string leftText, decimal right, string rightText, int amountScale)
    {
        decimal lowLeft = left - Unit(Scale(leftText)) / 2m;
        decimal lowRight = right - Unit(Scale(rightText)) / 2m;
        decimal product = lowLeft * lowRight;
        // Subtracting 1e-12 keeps each widened factor just below the next half unit. An input
        // exactly on that rounding edge would have been written with the next literal.
        decimal highProduct = (left + Unit(Scale(leftText)) / 2m - 0.000000000001m)
            * (right + Unit(Scale(rightText)) / 2m - 0.000000000001m);
        decimal precision = Factor(amountScale);
        return (decimal.Truncate(product * precision) / precision, decimal.Ceiling(highProduct * precision) / precision);
    }

    /// <summary>Lower/upper bounds for a tax computed from a base amount widened by half a unit
    /// of its own last place.</summary>
    public static (decimal Low, decimal High) TaxBounds(decimal basis, string baseText, decimal rate, int amountScale)
    {
        // Example: base "100.00" at rate 0.16 with amount scale 2. Low is 99.995 * 0.16 = 15.9992,
        // truncated to 15.99. High is about 100.004999999999 * 0.16 = 16.00079999..., rounded up
        // to 16.01.
        decimal product = (basis - Unit(Scale(baseText)) / 2m) * rate;
        decimal highProduct = (basis + Unit(Scale(baseText)) / 2m - 0.000000000001m) * rate;
        decimal precision = Factor(amountScale);
        return (decimal.Truncate(product * precision) / precision, decimal.Ceiling(highProduct * precision) / precision);
    }
}

/// <summary>
/// Exact rational decimal arithmetic for SAT's stored payments. Values are converted
/// through exact decimal text into reduced BigInteger fractions and quantized with explicit
/// SAT rounding. Quantizing is restricted to non-negative values.
/// </summary>
readonly struct SatRational
{
    readonly BigInteger numerator;
    readonly BigInteger denominator;

    private SatRational(BigInteger n, BigInteger d)
    {
        if (d == 0)
        {
            throw new DivideByZeroException();
        }

        // The denominator is kept positive because the comparison operators cross-multiply, which
        // orders correctly only with positive denominators.
        if (d < 0)
        {
            n = -n;
            d = -d;
        }

        // The GCD of 0 and d is d, so zero always reduces to 0/1.
        BigInteger g = BigInteger.GreatestCommonDivisor(BigInteger.Abs(n), d);
        numerator = n / g;
        denominator = d / g;
    }

    public static SatRational Parse(string value)
    {
        int decimals = PaymentArithmetic.Decimals(value);
        // The digits without the dot over 10^decimals, e.g. "12.50" gives 1250/100, which reduces
        // to 25/2.
        return new SatRational(BigInteger.Parse(value.Replace(".", string.Empty), CultureInfo.InvariantCulture), BigInteger.Pow(10, decimals));
    }

    public static SatRational Of(decimal value) => Parse(value.ToString(CultureInfo.InvariantCulture));
    public static SatRational operator +(SatRational a, SatRational b) => new(
        a.numerator * b.denominator + b.numerator * a.denominator, a.denominator * b.denominator);
    public static SatRational operator -(SatRational a, SatRational b) => new(
        a.numerator * b.denominator - b.numerator * a.denominator, a.denominator * b.denominator);
    public static SatRational operator *(SatRational a, SatRational b) => new(
        a.numerator * b.numerator, a.denominator * b.denominator);
    public static SatRational operator /(SatRational a, SatRational b)
        => new(a.numerator * b.denominator, a.denominator * b.numerator);
    public static bool operator <=(SatRational a, SatRational b) => a.numerator * b.denominator <= b.numerator * a.denominator;
    public static bool operator >=(SatRational a, SatRational b) => b <= a;
    public decimal Quantize(int decimals, int mode)
    {
        // Negative values are rejected because DivRem truncates toward zero and the rounding below
        // only ever increments, which would move negatives the wrong way.
        if (decimals is < 0 or > 10 || numerator < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(decimals));
        }

        BigInteger whole = BigInteger.DivRem(numerator * BigInteger.Pow(10, decimals), denominator, out BigInteger remainder);
        // Mode 1 rounds half up, mode 2 rounds up on any remainder, and any other mode truncates.
        if (mode == 1 && remainder * 2 >= denominator || mode == 2 && remainder != 0)
        {
            whole++;
        }

        // Padding supplies the leading zero for values below one, e.g. whole 5 with 2 decimals
        // gives "005", which becomes "0.05".
        string text = whole.ToString(CultureInfo.InvariantCulture).PadLeft(decimals + 1, '0');
        string decimalText = decimals == 0 ? text : text[..^decimals] + "." + text[^decimals..];
        return decimal.Parse(decimalText, CultureInfo.InvariantCulture);
    }
}
