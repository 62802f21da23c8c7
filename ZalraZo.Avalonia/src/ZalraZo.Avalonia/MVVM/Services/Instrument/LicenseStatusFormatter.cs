using System.Globalization;

namespace ZalraZo.Avalonia.MVVM.Services.Instrument;

/// <summary>
/// Turns the receiver's license expiration into the text shown in the data-conversion Space Usage panel and in the
/// dual-box transfer log. The expiration arrives either as "NA" (no license) or as a plain yyyy-MM-dd date that may
/// or may not have passed.
/// </summary>
public static class LicenseStatusFormatter
{
    /// <summary>Expiry years before this are taken as a placeholder rather than a real license date.</summary>
    private const int EarliestPlausibleLicenseYear = 2000;

    /// <summary>
    /// ClassifyLine matches this text in lines that are already written, so changing it changes how
    /// those lines are tinted.
    /// </summary>
    public const string InvalidLicenseText = "Expired/Invalid license";
    /// <summary>
    /// "Expired/Invalid license" also contains this text ignoring case, so this check alone would
    /// already catch both.
    /// </summary>
    private const string InvalidLicenseShortText = "Invalid license";

    /// <summary>Full sentence for a log line, e.g. "License valid, exp. date: 2027-12-13".</summary>
    public static string Describe(string? licenseExpiration)
    {
        if (IsMissing(licenseExpiration))
        {
            return InvalidLicenseText;
        }

        var value = licenseExpiration!.Trim();
        // A value that is not a date gives "status unknown (...)" rather than the invalid-license
        // text.
        return TryParseExpiry(value, out var expiration)
            ? IsUsable(expiration)
                ? $"License valid, exp. date: {expiration:yyyy-MM-dd}"
                : InvalidLicenseText
            : "status unknown (" + value + ")";
    }

    /// <summary>Short value for the log's license column: the expiration date, "Invalid license", or the raw value when it is not a date.</summary>
    public static string DescribeExpiry(string? licenseExpiration)
    {
        if (IsMissing(licenseExpiration))
        {
            return InvalidLicenseShortText;
        }

        var value = licenseExpiration!.Trim();
        return TryParseExpiry(value, out var expiration)
            ? expiration.Year >= EarliestPlausibleLicenseYear ? expiration.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : InvalidLicenseShortText
            : value;
    }

    /// <summary>
    /// Tints a data-conversion license line: true for a valid license, false for a problem, null when the line is
    /// not a license line at all. Shared by the Space Usage panel and the dual-box transfer log well.
    /// </summary>
    public static bool? ClassifyLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return null;
        }

        // Invalid wins over valid when a line contains both phrases.
        if (line.Contains(InvalidLicenseText, StringComparison.OrdinalIgnoreCase)
            || line.Contains(InvalidLicenseShortText, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (line.Contains("License valid", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Generic "…license…: <value>" lines.
        if (line.Contains("license", StringComparison.OrdinalIgnoreCase)
            && line.LastIndexOf(':') is var colon and >= 0
            && colon + 1 < line.Length
            && TryParseExpiry(line[(colon + 1)..].Trim(), out var expiration))
        {
            return IsUsable(expiration);
        }

        return null;
    }

    private static bool IsMissing(string? licenseExpiration)
        => string.IsNullOrWhiteSpace(licenseExpiration)
           || string.Equals(licenseExpiration.Trim(), "NA", StringComparison.OrdinalIgnoreCase);

    private static bool TryParseExpiry(string value, out DateTime expiration)
        => DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out expiration);

    private static bool IsUsable(DateTime expiration)
        => expiration.Year >= EarliestPlausibleLicenseYear && expiration.Date >= DateTime.Today;
}
