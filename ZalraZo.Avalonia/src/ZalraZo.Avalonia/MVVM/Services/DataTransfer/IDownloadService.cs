using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZalraZo.Avalonia.MVVM.Services.DataTransfer;

namespace ZalraZo.Avalonia.MVVM.Services.DataTransfer;

/// <summary>
/// Canonical download execution contract for local GUI, receiver-assisted, and external callers.
/// All callers should migrate to this contract as they are added.
/// </summary>
public interface IDownloadService : IService
{
    /// <summary>
    /// Queue entries are an unnamed string, string, bool tuple, so callers and implementations must
    /// agree on field order. Progress and cancellation are optional and default to none.
    /// </summary>
    Task<DownloadResult> DownloadAsync(
        Queue<Tuple<string, string, bool>> downloadQueue,
        IProgress<FileTransferProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>dTEM: on the RX host, resolve RALNEVAN project name (or project from path) and delete the RX_ej folder. Does not touch the TX appliance.</summary>
    Task<XTemReceiverDeleteResult> DeleteXTemReceiverProjectInteractiveAsync(
        string? deletedProjectName,
        CancellationToken cancellationToken = default);
}
