namespace ZalraZo.Avalonia.MVVM.Services.DataConversion.Models;

/// <summary>
/// One progress update emitted while a conversion run works through its items.
/// </summary>
/// <param name="Status">What step the item is on, for example "Processing" or "Converted".</param>
/// <param name="Current">One-based count of the item being reported.</param>
/// <param name="Total">Total number of items in the run.</param>
/// <param name="Percentage">Completion percentage in the range 0..100, already rounded for display.</param>
/// <param name="ItemName">File name of the item being reported, or null for a phase label.</param>
/// <param name="FormatDisplay">Display name of the output format being produced, or null when unknown.</param>
public readonly record struct ConversionProgressUpdate(
    string Status,
    int Current,
    int Total,
    double Percentage,
    string? ItemName = null,
    string? FormatDisplay = null);
