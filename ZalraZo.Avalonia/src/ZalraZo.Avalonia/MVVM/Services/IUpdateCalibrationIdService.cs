using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;
using Renci.SshNet.Common;
using ZalraZo.Avalonia.Configuration;
using ZalraZo.Avalonia.MVVM.Models;

namespace ZalraZo.Avalonia.MVVM.Services;

public interface IUpdateCalibrationIdService : IService
{
    /// <summary>
    /// The header is returned together with the calibrations, and SaveAsync takes both back, so
    /// keep the loaded header when saving.
    /// </summary>
    Task<(List<Calibration> calibrations, string header)> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(IEnumerable<Calibration> calibrations, string header, CancellationToken cancellationToken = default);
}
