/*
 * Holds a failed transfer item's path, the reason it failed, and the kind of failure.
 */
namespace ZalraZo.Avalonia.MVVM.Services.DataTransfer;

public sealed record TransferItemFailure(string Path, string Reason, TransferItemFailureKind Kind);
