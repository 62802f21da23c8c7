/*
 * Lists the instrument kinds with explicit values; Unknown is zero and therefore the default.
 */
namespace ZalraZo.Avalonia.MVVM.Services.Conversion.Models;

public enum InstrumentType
{
    Unknown = 0,
    STEM = 1,
    TTEM = 2,
    TEM2Go = 3
}
