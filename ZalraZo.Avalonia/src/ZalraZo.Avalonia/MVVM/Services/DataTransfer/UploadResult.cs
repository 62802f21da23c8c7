namespace ZalraZo.Avalonia.MVVM.Services.DataTransfer;

using System.Collections.Generic;

/// <summary>
/// Outcome of an upload batch. Check <see cref="Succeeded"/>, or switch on
/// <see cref="FailureKind"/> when you need to handle the cases differently.
/// </summary>
public sealed record UploadResult
{
    /// <summary>True only when the whole batch finished cleanly with no recorded failures.</summary>
    public bool Succeeded { get; init; }

    /// <summary>Files the batch tried to transfer.</summary>
    public int FilesAttempted { get; init; }

    /// <summary>Files that completed the transfer.</summary>
    public int FilesUploaded { get; init; }

    /// <summary>Files deliberately skipped (unsupported map type or declined upload).</summary>
    public int FilesSkipped { get; init; }

    /// <summary>True when the SFTP connection dropped while the transfer was outstanding.</summary>
    public bool ConnectionLost { get; init; }

    /// <summary>Why the batch did not succeed.</summary>
    public UploadFailureKind FailureKind { get; init; }

    /// <summary>Human-readable summary of the failure.</summary>
    public string FailureMessage { get; init; } = string.Empty;

    /// <summary>Non-fatal notices for the operator.</summary>
    public IReadOnlyList<string> Warnings { get; init; } = System.Array.Empty<string>();

    /// <summary>
    /// Per-item reasons for everything that did not land cleanly - the entries behind an
    /// <see cref="UploadFailureKind.Incomplete"/> result, for callers that surface a detail list.
    /// </summary>
    public IReadOnlyList<TransferItemFailure> ItemFailures { get; init; } = System.Array.Empty<TransferItemFailure>();

    /// <summary>Convenience for callers that want "did anything reach the server?".</summary>
    public bool FilesLanded => FilesUploaded > 0;
}
