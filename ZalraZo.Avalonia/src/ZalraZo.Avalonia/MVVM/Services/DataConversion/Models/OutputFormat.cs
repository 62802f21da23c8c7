namespace ZalraZo.Avalonia.MVVM.Services.DataConversion.Models;

/// <summary>
/// Converter target formats offered in the UI, with display and serialization names kept together in one place.
/// </summary>
public enum OutputFormat
{
    /// <summary>UTEM TEMimage; the data are already in this format, so no conversion runs.</summary>
    TEMimage,
    /// <summary>AGS Workbench format.</summary>
    AgsWorkbench,
    /// <summary>AGS SPIA, USF format; STEM-family only.</summary>
    AgsSpiaUsf,
    /// <summary>USF-raw; STEM-family only.</summary>
    UsfRaw,
    /// <summary>Generic XYZ export.</summary>
    XyzFile
}

/// <summary>
/// Display-name and name mapping for <see cref="OutputFormat"/>, wrapping exhaustive switches that cover every enum value.
/// </summary>
public static class OutputFormatExtensions
{
    /// <summary>Human-readable label shown to the user for a format.</summary>
    public static string ToDisplayName(this OutputFormat format) => format switch
    {
        OutputFormat.TEMimage => "TEMimage",
        OutputFormat.AgsWorkbench => "AGS Workbench format",
        OutputFormat.AgsSpiaUsf => "AGS SPIA, USF format",
        OutputFormat.UsfRaw => "USF-raw",
        OutputFormat.XyzFile => "xyz-file",
        _ => format.ToString()
    };

    /// <summary>Maps a title back to its format, returning false for a title that names no known format.</summary>
    public static bool TryParse(string title, out OutputFormat format)
    {
        // Accepts both the short titles and the full display names, so a label produced by
        // ToDisplayName parses back to the same format.
        switch (title)
        {
            case "TEMimage": format = OutputFormat.TEMimage; return true;
            case "AGS Workbench": case "AGS Workbench format": format = OutputFormat.AgsWorkbench; return true;
            case "AGS SPIA, USF": case "AGS SPIA, USF format": format = OutputFormat.AgsSpiaUsf; return true;
            case "USF-raw": format = OutputFormat.UsfRaw; return true;
            case "xyz-file": format = OutputFormat.XyzFile; return true;
            // On failure the out value is still set, to TEMimage, which callers must ignore
            // whenever the return is false.
            default: format = OutputFormat.TEMimage; return false;
        }
    }
}
