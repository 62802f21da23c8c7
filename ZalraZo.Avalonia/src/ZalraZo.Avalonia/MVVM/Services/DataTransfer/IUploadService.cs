using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZalraZo.Avalonia.MVVM.Services.DataTransfer;

namespace ZalraZo.Avalonia.MVVM.Services.DataTransfer;

/// <summary>
/// Staging-only upload execution contract (local GUI + App Hub).
/// </summary>
public interface IUploadService : IService
{
    /// <summary>
    /// Shares the queue tuple shape with IDownloadService.DownloadAsync; keep the two in step when
    /// changing either.
    /// </summary>
    Task<UploadResult> UploadAsync(
        Queue<Tuple<string, string, bool>> uploadQueue,
        IProgress<FileTransferProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
