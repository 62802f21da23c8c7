/*
 * Exception type offering the three usual constructors: no arguments, a message, or a message with
 * the exception that caused it.
 */
using System;

namespace ZalraZo.Avalonia.MVVM.Services
{
    public class DistributedReceiverConnectionException : Exception
    {
        public DistributedReceiverConnectionException()
        {
        }

        public DistributedReceiverConnectionException(string message)
            : base(message)
        {
        }

        public DistributedReceiverConnectionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
