/*
 * Formats numbers as text in the style of C printf conversions, always with the invariant culture,
 * so the output does not depend on the machine's locale. E and F handle NaN and infinities the
 * same way and pad on the left in the same way. SaveTxtE and SaveTxtF build a row by calling them
 * once per value.
 */
using System.Collections.Generic;
using System.Globalization;

namespace ConvertersCS.Writers;

public static class PrintfFormatter
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static string E(double value, int precision, int width = 0)
    {
        string s;
        if (double.IsNaN(value))
        {
            s = "nan";
        }
        else if (double.IsPositiveInfinity(value)) s = "inf";
        else if (double.IsNegativeInfinity(value)) s = "-inf";
        else
        {
            // The custom pattern gives precision digits after the point and a signed exponent of
            // at least two digits, e.g. 0.00012 with precision 2 gives "1.20e-04".
            string format = precision > 0 ? "0." + new string('0', precision) + "e+00" : "0e+00";
            s = value.ToString(format, Inv);
        }

        // PadLeft only adds leading spaces, so a longer string is returned whole and never cut to
        // width.
        return width > 0 ? s.PadLeft(width) : s;
    }

    public static string F(double value, int precision, int width = 0)
    {
        string s;
        if (double.IsNaN(value))
        {
            s = "nan";
        }
        else if (double.IsPositiveInfinity(value)) s = "inf";
        else if (double.IsNegativeInfinity(value)) s = "-inf";
        else
        {
            s = value.ToString("F" + precision, Inv);
        }

        return width > 0 ? s.PadLeft(width) : s;
    }

    public static string D(long value, int width = 0)
    {
        string s = value.ToString(Inv);
        return width > 0 ? s.PadLeft(width) : s;
    }

    public static string Zfill(long value, int width)
    {
        bool neg = value < 0;
        string s = System.Math.Abs(value).ToString(Inv);
        // The sign stays in front of the zeros and counts toward width: Zfill(-5, 4) gives "-005"
        // and Zfill(7, 3) gives "007".
        return neg ? "-" + s.PadLeft(System.Math.Max(0, width - 1), '0') : s.PadLeft(width, '0');
    }

    public static string SaveTxtE(IReadOnlyList<double> values, int precision, int width)
    {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < values.Count; i++)
        {
            // Every value, including the first, gets one space in front of it, and an empty list
            // gives an empty string.
            sb.Append(' ');
            sb.Append(E(values[i], precision, width));
        }

        return sb.ToString();
    }

    public static string SaveTxtF(IReadOnlyList<double> values, int precision, int width)
    {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < values.Count; i++)
        {
            sb.Append(' ');
            sb.Append(F(values[i], precision, width));
        }

        return sb.ToString();
    }
}
