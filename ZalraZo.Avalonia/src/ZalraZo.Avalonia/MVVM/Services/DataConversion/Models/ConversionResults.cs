using System.Collections.Generic;

namespace ZalraZo.Avalonia.MVVM.Services.DataConversion.Models;

/// <summary>
/// What a single converter reports back after processing its items.
/// </summary>
/// <param name="attempted">How many items the converter tried to convert; zero when it declined to run.</param>
/// <param name="succeeded">How many converted without error.</param>
/// <param name="skipped">Skip reasons, one entry per skipped or failed item; empty when all items converted.</param>
public sealed class ConversionOutcome(int attempted, int succeeded, List<string> skipped)
{
    /// <summary>How many items the converter tried to convert; zero when it declined to run.</summary>
    public int Attempted { get; } = attempted;

    /// <summary>How many converted without error.</summary>
    public int Succeeded { get; } = succeeded;

    /// <summary>Skip reasons, one entry per skipped or failed item; empty when all items converted.</summary>
    public List<string> Skipped { get; } = skipped;
}

/// <summary>
/// The combined result of all converters that ran for one conversion request,
/// used by the view model to decide what to report and whether to refresh.
/// </summary>
public sealed class ConversionSummary
{
    /// <summary>True when at least one converter produced an output, so the outlines should be refreshed.</summary>
    public bool HasConversions => ConvertedFormats.Count > 0;

    /// <summary>Display names of every format a converter ran for, in conversion order.</summary>
    public List<string> ConvertedFormats { get; } = [];

    /// <summary>Skip reasons gathered from every converter, in conversion order.</summary>
    public List<string> SkippedItems { get; } = [];
}
