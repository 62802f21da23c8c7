namespace ZalraZo.Avalonia.MVVM.Models.DataTransfer;

/// <summary>
/// An unset TransferStatus reads as Pending, the zero value.
/// </summary>
public enum TransferStatus
{
    Pending,
    InProgress,
    Completed,
    Failed,
    Cancelled
}
