using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ZalraZo.Avalonia.Configuration;
using ZalraZo.Avalonia.MVVM.ViewModels;
using System.Text.Json;
using Renci.SshNet;
using Avalonia.Controls;
using ZalraZo.Avalonia.MVVM.Views;

namespace ZalraZo.Avalonia.MVVM.Services;

/// <summary>
/// Service interface for network-related operations
/// </summary>
public interface INetworkService : IService
{
    /// <summary>
    /// The outcome of the connection attempt comes back as a bool.
    /// </summary>
    Task<bool> ConnectToInternetAsync();
    Task<string> GetTeamviewerIDAsync();
}
