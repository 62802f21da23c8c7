namespace ZalraZo.Avalonia.MVVM.Services.DataTransfer;

/// <summary>
/// Categorises the explicit user/app-requested failure mode for a download run so
/// downstream consumers (e.g. the App Hub result envelope) can branch on an
/// authoritative classifier instead of pattern-matching localized message text.
///
/// Adding a value is safe; renaming or removing one is a breaking contract change
/// for app-hub's CliApplication.cs:LogicClassMap mapping table.
/// </summary>
public enum DownloadFailureKind
{
    /// <summary>
    /// No structured failure kind recorded. Most successful downloads land here, but a future
    /// unstructured / signal-only failure path would also surface with this value.
    /// </summary>
    None,

    /// <summary>
    /// Targeted RX receiver sync did not complete successfully.
    /// </summary>
    RxSyncFailed,

    /// <summary>
    /// SSH/SFTP connection was lost mid-run and could not be restored.
    /// </summary>
    RemoteConnectionLost,

    /// <summary>
    /// A remote → destination copy reported failure (non-transport).
    /// </summary>
    RemoteCopyFailed,

    /// <summary>
    /// List-level completion with one or more named <see cref="TransferItemFailureKind"/>
    /// failures (NotFound / AccessDenied / TransferFailed) and no remote→destination copy failures.
    /// Used when the user-selected subtree is partially missing — e.g. one of several checked
    /// items got deleted on the instrument between scan and download.
    /// </summary>
    PartialTransfer,

    /// <summary>
    /// Receiver-tmp → final promotion or PowerShell finalize failed.
    /// </summary>
    LocalFinalizeFailed,

    /// <summary>
    /// Staging path make-dir or file delete failed before finalize.
    /// </summary>
    LocalCopyFailed,

    /// <summary>
    /// User cancelled via the cancellation token, or stop-on-fail triggered after a real copy failure.
    /// </summary>
    Cancelled
}
