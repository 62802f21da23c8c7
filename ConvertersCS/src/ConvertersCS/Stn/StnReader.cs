/*
 * Parses keyword=value metadata text into a StnRecord, with two entry points that share one line
 * scanner but use different defaults. ReadUsf marks missing numbers as NaN and sets flags for
 * whether the line and station numbers parsed. ReadStem fills missing values with 99999 and also
 * reads an elevation. Every lookup goes through FindValue; the typed helpers keep only the text
 * before the first comma and parse it with the invariant culture.
 */
using System.Globalization;
using System.Text;

namespace ConvertersCS.Stn;

public sealed class StnRecord
{
    public int LineNo;
    public int StationNo;
    public double Topo;
    public bool LineNoValid;
    public bool StationNoValid;
    public string Project = "Unknown";
    public double Lat = 999;
    public double Long = 999;
    public double Heading = 999;
    public string Notes = string.Empty;
}

/// <summary>
/// Reads .usf and .stem metadata files (same keyword scan as STBreader readUSFfile / readSTEMfile).
/// </summary>
public static class StnReader
{
    public static StnRecord ReadUsf(string path)
    {
        string[] lines = ReadAllLines(path);
        var r = new StnRecord();
        r.Project = (KwString(lines, "Project") ?? "Test").Trim();
        // If the keyword is missing or its value doesn't parse, LineNo stays 0 and LineNoValid
        // stays false, so callers must check the flag rather than the number.
        if (TryKwInt(lines, "LineNo", out int ln)) { r.LineNo = ln; r.LineNoValid = true; }
        if (TryKwInt(lines, "StationNo", out int sn)) { r.StationNo = sn; r.StationNoValid = true; }
        r.Lat = KwFloat(lines, "Latitude") ?? double.NaN;
        r.Long = KwFloat(lines, "Longitude") ?? double.NaN;
        r.Heading = KwFloat(lines, "Heading") ?? double.NaN;
        r.Notes = (KwString(lines, "Notes") ?? string.Empty).Trim();
        return r;
    }

    public static StnRecord ReadStem(string path)
    {
        string[] lines = ReadAllLines(path);
        var r = new StnRecord
        {
            LineNo = 99999,
            StationNo = 99999,
            Lat = 99999,
            Long = 99999,
            Heading = 99999
        };
        r.Project = (KwString(lines, "Project") ?? "Test").Trim();
        // A failed parse keeps the 99999 from the initializer, because the assignment only runs on
        // success.
        if (TryKwInt(lines, "LineNo", out int ln)) r.LineNo = ln;
        if (TryKwInt(lines, "StationNo", out int sn)) r.StationNo = sn;
        r.Lat = KwFloat(lines, "Latitude") ?? 99999.0;
        r.Long = KwFloat(lines, "Longitude") ?? 99999.0;
        r.Heading = KwFloat(lines, "Heading") ?? 99999.0;
        r.Topo = KwFloat(lines, "Elevation") ?? 0.0;
        r.Notes = (KwString(lines, "Notes") ?? string.Empty).Trim();
        return r;
    }

    private static string[] ReadAllLines(string path)
    {
        return File.ReadAllLines(path, Encoding.UTF8);
    }

    private static string? FindValue(string[] lines, string keyword)
    {
        foreach (var line in lines)
        {
            // Matching is ordinal and case-sensitive, and the keyword may sit anywhere in the
            // line, including inside a value. Lines starting with ';' or '/' are skipped, as are
            // matching lines without '='.
            if (line.IndexOf(keyword, StringComparison.Ordinal) == -1)
                continue;
            if (line.Length > 0 && (line[0] == ';' || line[0] == '/'))
                continue;
            int eq = line.IndexOf('=');
            if (eq != -1)
                return line.Substring(eq + 1);
        }

        return null;
    }

    private static string? KwString(string[] lines, string keyword) => FindValue(lines, keyword);

    private static bool TryKwInt(string[] lines, string keyword, out int value)
    {
        value = 0;
        string? tok = FindValue(lines, keyword);
        if (tok == null)
            return false;
        // Example: "LineNo= 12, extra" yields "12" after the comma split and trim; a non-numeric
        // token returns false with value 0.
        return int.TryParse(tok.Split(',')[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    private static double? KwFloat(string[] lines, string keyword)
    {
        string? tok = FindValue(lines, keyword);
        if (tok == null)
            return null;
        return double.TryParse(tok.Split(',')[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
            ? v
            : null;
    }
}
