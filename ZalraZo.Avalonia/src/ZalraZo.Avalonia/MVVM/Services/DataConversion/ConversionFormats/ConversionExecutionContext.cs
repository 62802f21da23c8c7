using System;
using ZalraZo.Avalonia.MVVM.Services.DataConversion.Models;

namespace ZalraZo.Avalonia.MVVM.Services.DataConversion.ConversionFormats;

/// <summary>
/// Shared state of one conversion run, handed to every converter: the process runner and converter locator for the
/// external executables, the run-wide operation counter and the progress sink.
/// </summary>
public sealed class ConversionExecutionContext
{
    public required IProcessRunner ProcessRunner { get; init; }

    public required IConverterLocator ConverterLocator { get; init; }

    public required ProgressState ProgressState { get; init; }

    public IProgress<ConversionProgressUpdate>? ProgressReporter { get; init; }

    /// <summary>Reports that an item is being worked on, without counting it as done.</summary>
    public void ReportPending(string status, string itemName, string formatDisplay)
    {
        var total = ProgressState.TotalOperations;
        var current = Math.Min(ProgressState.CurrentOperation + 1, Math.Max(total, 1));
        Report(status, current, total, ProgressState.CurrentOperation, itemName, formatDisplay);
    }

    /// <summary>Counts one operation as done (converted, skipped or failed) and reports it.</summary>
    public void Advance(string status, string itemName, string formatDisplay)
    {
        ProgressState.Increment();
        var done = ProgressState.CurrentOperation;
        Report(status, done, ProgressState.TotalOperations, done, itemName, formatDisplay);
    }

    private void Report(string status, int current, int total, int done, string itemName, string formatDisplay)
    {
        var percentage = total > 0 ? Math.Round(Math.Min(done, total) * 100.0 / total, 1) : 0;
        ProgressReporter?.Report(new ConversionProgressUpdate(status, current, total, percentage, itemName, formatDisplay));
    }
}
