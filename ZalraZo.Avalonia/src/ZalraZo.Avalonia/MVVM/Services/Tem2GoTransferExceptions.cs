using System;

namespace ZalraZo.Avalonia.MVVM.Services;

/// <summary>
/// Exception thrown when a TEM2Go wireless-mode connection cannot be established.
/// </summary>
public class Tem2GoRxConnectionException : Exception
{
    public Tem2GoRxConnectionException()
    {
    }

    public Tem2GoRxConnectionException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Keeps the underlying failure as InnerException, so callers can report the original cause
    /// along with the message.
    /// </summary>
    public Tem2GoRxConnectionException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
