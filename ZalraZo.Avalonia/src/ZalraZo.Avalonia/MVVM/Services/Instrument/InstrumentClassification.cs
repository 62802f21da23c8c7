using ZalraZo.Avalonia.MVVM.Services.DataConversion.Models;

namespace ZalraZo.Avalonia.MVVM.Services.Instrument;

/// <summary>
/// The instrument type a .stm/.project header names, and how the instrument is reached: the single-owner
/// <see cref="InstrumentConnectionManager"/> (sTEM/sTEMp/tTEM/floaTEM) or the dual-box distributed path
/// (TEM2Go = dTEM board + embedded receiver; xTEM = dedicated dTEM + receiver boxes).
/// </summary>
public sealed record InstrumentClassification(InstrumentType ProductType, DownloadArchitecture Architecture, string DisplayName)
{
    public bool IsSingleBox => Architecture == DownloadArchitecture.SingleBox;

    /// <summary>
    /// Both dual-box architectures count as distributed. Unknown is neither single-box nor
    /// distributed.
    /// </summary>
    public bool IsDistributed => Architecture is
        DownloadArchitecture.DualBoxEmbeddedLinux or DownloadArchitecture.DualBoxDualLinux;
}
