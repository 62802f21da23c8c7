using System.Collections.Generic;

namespace ZalraZo.Avalonia.MVVM.Services.DataConversion.Models;

/// <summary>
/// One target of a conversion run: a single file or a folder.
/// </summary>
/// <param name="Path">Absolute path of the item to convert.</param>
/// <param name="IsDirectory">True when the item is a folder whose records are converted as a group.</param>
public sealed record ConversionItem(string Path, bool IsDirectory);

/// <summary>
/// The caller-supplied inputs for one conversion run, captured on the UI thread so
/// the converters can run on a background thread without reaching back into UI state.
/// </summary>
public sealed class ConversionRequest
{
    /// <summary>Absolute project folder the selection belongs to; resolves selected paths.</summary>
    public required string ProjectFolder { get; init; }

    /// <summary>Detected instrument for the current selection.</summary>
    public required InstrumentType InstrumentType { get; init; }

    /// <summary>Best-effort instrument name; may be null.</summary>
    public string? InstrumentTypeName { get; init; }

    /// <summary>Formats to convert into, already confirmed to be supported by the instrument.</summary>
    public required IReadOnlyList<OutputFormat> Formats { get; init; }
}
