/*
 * Immutable record holding a Wi-Fi validity flag, a host IP and a Wi-Fi name.
 */
namespace ZalraZo.Avalonia.MVVM.Services
{
    public record HostResolutionResult(bool IsWifiValid, string HostIp, string WifiName);
}
