/*
 * Counts completed operations against a settable total; Increment takes a private lock so that
 * concurrent callers each add exactly one.
 */
namespace ZalraZo.Avalonia.MVVM.Services.DataConversion.ConversionFormats;

public sealed class ProgressState
{
    public int TotalOperations { get; set; }
    public int CurrentOperation { get; private set; }
    private readonly object _lock = new();

    public void Increment()
    {
        lock (_lock)
        {
            CurrentOperation++;
        }    }
}
