namespace ZalraZo.Avalonia.MVVM.Services.DataTransfer;

/// <summary>
/// Skipped is not among the failures PartialTransfer in DownloadFailureKind lists.
/// </summary>
public enum TransferItemFailureKind
{
    NotFound,
    AccessDenied,
    TransferFailed,
    Skipped
}

public enum TransferLogMode
{
    Direct,
    DistributedPairMerge,
    XTemPooledMerge
}

public enum XTemReceiverDeleteStatus
{
    NotApplicable,
    ReceiverUnavailable,
    NoRemoteProjects,
    Cancelled,
    Deleted,
    Failed
}

internal enum ExistingTargetPolicy
{
    Overwrite,
    Fail
}
