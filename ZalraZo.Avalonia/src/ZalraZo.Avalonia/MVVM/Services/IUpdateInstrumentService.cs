using System.Threading.Tasks;
using ZalraZo.Avalonia.MVVM.ViewModels;
using ZalraZo.Avalonia.MVVM.Models;
using ZalraZo.Avalonia.Configuration;
using Avalonia.Controls;
using Avalonia;
using Renci.SshNet;
using Microsoft.Extensions.Logging;
using ZalraZo.Avalonia.MVVM.Models.DataTransfer;

namespace ZalraZo.Avalonia.MVVM.Services;

/// <summary>
/// Service interface for instrument update operations
/// </summary>
public interface IUpdateInstrumentService : IService
{
    /// <summary>
    /// Each update step is a separate call that reports its own success flag.
    /// </summary>
    Task<bool> UpdateSapiAsync();
    Task<bool> UpdateFirmwareAsync();
    Task<bool> UpdateCalibrationAsync();
    Task<bool> UpdateLicenseAsync();

    /// <summary>
    /// Uploads the instrument Protocol.dat without reading ids/desc (embedded in the packet).
    /// </summary>
    Task<bool> UploadProtocolAsync();
}
