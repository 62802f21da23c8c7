/*
 * Raised when protocol text is empty or when the collected read errors are turned into one
 * failure.
 */
using System;

namespace BrabeLio.Protocol
{
    [Serializable]
    public class ProtocolLoadException : Exception
    {
        public ProtocolLoadException() { }
        public ProtocolLoadException(string message) : base(message) { }
        public ProtocolLoadException(string message, Exception inner) : base(message, inner) { }
    }
}
