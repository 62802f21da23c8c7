using System.Globalization;
using FileReaderNET.RALNEVAN;

namespace ConvertersCS.Ralnevan;

/// <summary>
/// Helpers used by export (STBreader parity paths).
/// </summary>
public static class RalnevanHelpers
{
    /// <summary>
    /// File version as double, e.g. 3.9 for FileVersionMajor=3, FileVersionMinor=9.
    /// </summary>
    public static double FileVersion(Header header)
    {
        // Invariant culture keeps '.' as the decimal separator on any system locale, so major 3
        // and minor 9 give 3.9.
        return double.Parse(
            $"{header.FileVersionMajor}.{header.FileVersionMinor}",
            CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Data selection for writers with stacked gates (SaveType 2/3).
    /// </summary>
    public static float[] StackData(Datastack rec, int saveStackType)
    {
        // Codes 12 and 13 select the same arrays as 2 and 3; they also contain the digit 1, so
        // HasSaveType1DataPart is true for them as well.
        return saveStackType switch
        {
            2 or 12 => rec.Non_TaperedData,
            3 or 13 => rec.TaperedData,
            _ => throw new NotSupportedException($"SaveStackType {saveStackType} is not supported (only 2, 3, 12, 13).")
        };
    }

    /// <summary>
    /// STD selection for writers with stacked gates (SaveType 2/3).
    /// </summary>
    public static float[] StackStd(Datastack rec, int saveStackType)
    {
        return saveStackType switch
        {
            2 or 12 => rec.Non_TaperedSTD,
            3 or 13 => rec.TaperedSTD,
            _ => throw new NotSupportedException($"SaveStackType {saveStackType} is not supported (only 2, 3, 12, 13).")
        };
    }

    /// <summary>Check whether an integer contains a single-digit descriptor.</summary>
    public static bool IntContains(int input, int contains)
    {
        if (contains > 9)
            throw new ArgumentOutOfRangeException();

        // Zero or negative input skips the loop and returns false, so IntContains(0, 0) is false.
        // Digits are checked from the lowest: 213 tests 3, then 1, then 2.
        while (input > 0)
        {
            if (input % 10 == contains)
                return true;
            input /= 10;
        }

        return false;
    }

    public static bool IsSupportedSaveStackType(int saveStackType)
    {
        // This is narrower than HasSaveType2or3DataPart: 12 and 13 are rejected here.
        return saveStackType is 2 or 3;
    }

    public static bool HasSaveType2or3DataPart(int saveStackType)
    {
        return saveStackType is 2 or 3 or 12 or 13;
    }

    public static bool HasSaveType1DataPart(int saveStackType)
    {
        return IntContains(saveStackType, 1);
    }

    public static bool HasWritableDataPart(int saveStackType)
    {
        return HasSaveType1DataPart(saveStackType) || HasSaveType2or3DataPart(saveStackType);
    }

    public static bool IsStemFamilyInstrument(string instrumentType)
    {
        string clean = (instrumentType ?? string.Empty).Trim().ToLowerInvariant();
        return clean.StartsWith("stem") || clean.StartsWith("xtem");
    }

    /// <summary>
    /// Workbench base name: picks sTEM vs xTEM from InstrumentType.
    /// </summary>
    public static string StemWorkbenchBaseName(string instrumentType)
    {
        string c = (instrumentType ?? string.Empty).Trim().ToLowerInvariant();
        return c.StartsWith("xtem") ? "xTEM" : "sTEM";
    }

    /// <summary>
    /// STBreader readSTBfile: GPS heading convention correction for stem / xTEM instrument types.
    /// </summary>
    public static bool ApplyGPScorrectionByHeading(string instrumentType)
    {
        string clean = (instrumentType ?? string.Empty).Trim().ToLowerInvariant();
        // Only the exact value "stemp" is excluded; "stemp2" still gets the correction.
        return (clean.StartsWith("stem") || clean.StartsWith("xtem")) && clean != "stemp";
    }
}
