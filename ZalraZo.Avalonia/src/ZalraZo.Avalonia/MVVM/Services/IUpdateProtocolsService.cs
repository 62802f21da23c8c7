using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Renci.SshNet;
using Renci.SshNet.Common;
using ZalraZo.Avalonia.Configuration;
using ZalraZo.Avalonia.MVVM.Models;

namespace ZalraZo.Avalonia.MVVM.Services;

/// <summary>
/// The CalibrationId formula puts ADCversion in the last three digits: TEM v12 with ADC v5 gives
/// 12*1000+5 = 12005. The value comes back as a string, not a number.
/// </summary>
public interface IUpdateProtocolsService : IService
{
    /// <summary>
    /// Enumerates every .dat protocol on the remote instrument.
    /// </summary>
    Task<List<Protocol>> GetAllProtocolsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Uploads a single .dat protocol atomically (tmp → finalize), verifies it,
    /// and surfaces any protocol-version mismatch as a By-Pass candidate.
    /// </summary>
    Task<ProtocolSyncResult> UploadProtocolAsync(string localFilePath, string remoteFileName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes a .dat protocol from the remote instrument. Idempotent.
    /// </summary>
    Task<ProtocolSyncResult> DeleteProtocolAsync(string remoteFileName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads the embedded TEMversion/ADCversion pair from a local Protocol.dat
    /// and returns it formatted as the instrument's CalibrationId register
    /// value (<c>TEMversion*1000+ADCversion</c>, e.g. v7 + ADC v49 → 7049).
    /// </summary>
    Task<string> ReadLocalCalibrationIdAsync(string localProtocolPath, CancellationToken cancellationToken = default);
}
