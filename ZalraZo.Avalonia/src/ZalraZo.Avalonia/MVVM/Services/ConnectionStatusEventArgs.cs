/*
 * Event data for a connection-state change: a connected flag, status text, instrument fields and a
 * receiver-availability flag.
 */
using System;

namespace ZalraZo.Avalonia.MVVM.Services
{
    public class ConnectionStatusEventArgs : EventArgs
    {
        public bool IsConnected { get; set; }

        public string Status { get; set; } = string.Empty;

        public string InstrumentId { get; set; } = string.Empty;
        public string InstrumentType { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to true, so a sender that never sets it reports the receiver as available.
        /// </summary>
        public bool IsReceiverAvailable { get; set; } = true;
    }
}
