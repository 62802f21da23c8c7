using System.Diagnostics.CodeAnalysis;
using ZalraZo.Avalonia.Configuration;

namespace ZalraZo.Avalonia.MVVM.Services.DataConversion.Models;

/// <summary>
/// Unknown stays first, so a default or unset value reads as unrecognised.
/// </summary>
public enum InstrumentType
{
    Unknown,
    STEM,
    STEMp,
    TTEM,
    FloaTEM,
    TEM2Go,
    xTEM,
    dTEM
}
