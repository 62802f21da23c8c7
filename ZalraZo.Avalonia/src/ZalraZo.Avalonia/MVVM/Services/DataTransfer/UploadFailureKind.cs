namespace ZalraZo.Avalonia.MVVM.Services.DataTransfer;

/// <summary>
/// Stable failure taxonomy for upload runs (local staging only).
/// </summary>
public enum UploadFailureKind
{
    None,
    SourceMissing,
    /// <summary>
    /// At least one file uploaded while others failed or were skipped.
    /// </summary>
    Incomplete,
    TransferFailed,
    RemoteConnectionLost,
    Cancelled
}
