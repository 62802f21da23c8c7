/*
 * Mutable result holding a connected flag, a selected network name and a password, with both
 * strings defaulting to empty.
 */
namespace ZalraZo.Avalonia.MVVM.Services
{
    public class WiFiConnectionResult
    {
        public bool IsConnected { get; set; }

        public string SelectedNetwork { get; set; } = string.Empty;

        public string Password { get; set; } = string.Empty;
    }
}
