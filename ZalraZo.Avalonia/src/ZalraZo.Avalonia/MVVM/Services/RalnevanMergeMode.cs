namespace ZalraZo.Avalonia.MVVM.Services;

/// <summary>
/// An unset RalnevanMergeMode reads as PairByBaseName, the zero value.
/// </summary>
public enum RalnevanMergeMode
{
    PairByBaseName,
    XTemPooledTx
}
