namespace ConvertersCS.Model;

/// <summary>
/// Instrument family of an ralnevan-file.
/// </summary>
public enum EngineInstrument
{
    /// <summary>
    /// Zero value, so a default-initialised field reads as Unknown.
    /// </summary>
    Unknown = 0,
    StationaryInstrument,
    ContinuousInstrument,
}
