namespace ZalraZo.Avalonia.MVVM.Services.Instrument;

/// <summary>A _Tx.ralnevan/_Rx.ralnevan whose Tx/Rx merge and rename never happened.</summary>
/// <param name="HasRenamedCopy">The already-renamed twin (.txstb/.rxstb) sits in the same folder, so this raw copy is a
/// plain duplicate that should simply be deleted; otherwise the raw copy is the only one for that probe and should be
/// renamed rather than deleted.</param>
public sealed record LeftoverTxRxRalnevanFile(string FilePath, bool HasRenamedCopy);
