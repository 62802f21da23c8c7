/*
 * Immutable inputs for one engine run, with optional type name and mode.
 */
namespace ConvertersCS.Model;

public sealed record EngineRequest(
    string InputPath,
    EngineInstrument Instrument,
    string? InstrumentTypeName = null,
    string? Mode = null);
