using System;

namespace ZalraZo.Avalonia.MVVM.Services
{
    /// <summary>
    /// Provides exception handling and connection details for Wi-Fi validation
    /// </summary>
    public class WiFiConnectionEventArgs : EventArgs
    {
        public bool IsSuccessful { get; set; }
        /// <summary>
        /// Has no initializer, unlike NetworkSSID, so it is null unless set.
        /// </summary>
        public string ErrorMessage { get; set; }

        public string NetworkSSID { get; set; } = string.Empty;
    }

    /// <summary>
    /// Custom exception for Wi-Fi related errors
    /// </summary>
    public class WiFiConnectionException : Exception
    {
        public WiFiConnectionException(string message) : base(message)
        {
        }

        public WiFiConnectionException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
