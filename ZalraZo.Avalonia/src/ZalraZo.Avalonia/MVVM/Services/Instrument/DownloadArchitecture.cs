namespace ZalraZo.Avalonia.MVVM.Services.Instrument;

/// <summary>
/// Describes the download variant used for a TEM instrument family.
/// </summary>
public enum DownloadArchitecture
{
    /// <summary>
    /// Variant is not known yet.
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// Single RX workflow. Used for STEM, STEMp, TTEM and xTEM.
    /// </summary>
    SingleBox,

    /// <summary>
    /// Separate TX and RX hosts, each running full Linux. Used for dTEM.
    /// </summary>
    DualBoxDualLinux,

    /// <summary>
    /// Separate TX and RX hosts with TX running embedded Linux. Currently unused.
    /// </summary>
    DualBoxEmbeddedLinux
}
