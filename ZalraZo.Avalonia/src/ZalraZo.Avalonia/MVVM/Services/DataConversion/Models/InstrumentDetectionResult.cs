namespace ZalraZo.Avalonia.MVVM.Services.DataConversion.Models;

/// <summary>
/// Outcome of reading an instrument's LIN header to identify which instrument produced the data behind it.
/// </summary>
/// <param name="Success">True when the instrument was identified and the other fields are set.</param>
/// <param name="InstrumentType">The detected instrument; meaningful only when <paramref name="Success"/> is true.</param>
/// <param name="InstrumentTypeName">Best-effort instrument name, such as "ELPRO" or "xTEM".</param>
/// <param name="Message">Why detection failed when <paramref name="Success"/> is false (unreadable file, unrecognized instrument); otherwise null.</param>
public readonly record struct InstrumentDetectionResult(
    bool Success,
    InstrumentType InstrumentType,
    string? InstrumentTypeName,
    string? Message)
{
    /// <summary>
    /// A failed detection carrying an optional reason the caller can show the user.
    /// </summary>
    /// <param name="message">Why detection failed, or null when no specific cause is known.</param>
    /// <returns>A result that reports failure with the given reason.</returns>
    public static InstrumentDetectionResult Failure(string? message = null) =>
        new(false, InstrumentType.Unknown, null, message);

    /// <summary>
    /// A successful detection for the given instrument.
    /// </summary>
    /// <param name="instrumentType">The detected instrument.</param>
    /// <param name="instrumentName">Best-effort instrument name for display.</param>
    /// <returns>A result that reports success with the detected instrument.</returns>
    public static InstrumentDetectionResult SuccessResult(InstrumentType instrumentType, string instrumentName) =>
        new(true, instrumentType, instrumentName, null);
}
