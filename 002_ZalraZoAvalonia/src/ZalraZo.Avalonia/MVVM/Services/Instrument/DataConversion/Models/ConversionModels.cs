using System.Diagnostics.CodeAnalysis;
using ZalraZo.Avalonia.Configuration;
using ZalraZo.Avalonia.MVVM.Models.Enums;

namespace ZalraZo.Avalonia.MVVM.Services.DataConversion.Models;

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

public enum OutputFormat
{
    TEMimage,
    AgsWorkbench,
    AgsSpiaUsf,
    UsfRaw,
    XyzFile
}
