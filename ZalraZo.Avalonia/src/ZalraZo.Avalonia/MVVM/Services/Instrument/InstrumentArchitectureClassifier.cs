using ZalraZo.Avalonia.MVVM.Services.DataConversion.Models;
using ProductType = ZalraZo.Avalonia.MVVM.Services.DataConversion.Models.InstrumentType;

namespace ZalraZo.Avalonia.MVVM.Services.Instrument;

/// <summary>
/// Single source of truth for which download architecture an instrument type uses. The instrument type is named in
/// the .stm/.project header and is the reliable signal; board .ver values are firmware revisions and are not used.
/// </summary>
public static partial class InstrumentArchitectureClassifier
{
    /// <summary>
    /// Types not in this table, Unknown included, fall back to DownloadArchitecture.Unknown and the
    /// name "Unknown".
    /// </summary>
    private static readonly Dictionary<ProductType, (DownloadArchitecture Architecture, string DisplayName)> Table =
        new Dictionary<ProductType, (DownloadArchitecture, string)>
        {
            [ProductType.STEM] = (DownloadArchitecture.SingleBox, "sTEM"),
            [ProductType.STEMp] = (DownloadArchitecture.SingleBox, "sTEMp"),
            [ProductType.TTEM] = (DownloadArchitecture.SingleBox, "tTEM"),
            [ProductType.FloaTEM] = (DownloadArchitecture.SingleBox, "floaTEM"),
            [ProductType.TEM2Go] = (DownloadArchitecture.DualBoxEmbeddedLinux, "TEM2Go"),
            [ProductType.xTEM] = (DownloadArchitecture.DualBoxDualLinux, "xTEM"),
            [ProductType.dTEM] = (DownloadArchitecture.DualBoxDualLinux, "dTEM"),
        };

    /// <summary>
    /// Maps a header <c>FM_INST_TYPE</c> value (e.g. "xTEM - TEM1") to the enum.
    /// </summary>
    public static ProductType FromHeader(string? instrumentType)
    {
        var normalized = Normalize(instrumentType);
        // Null, blank or normalized-to-empty input gives Unknown. The checks below compare
        // lower-case literals with ordinal Contains, and the first match wins.
        if (normalized.Length == 0)
        {
            return ProductType.Unknown;
        }

        // "groundtemtrek" contains "dtem", so TEM2Go is checked before xTEM/dTEM.
        if (normalized.Contains("groundtemtrek") || normalized.Contains("tem2go"))
        {
            return ProductType.TEM2Go;
        }
        if (normalized.Contains("xtem"))
        {
            return ProductType.xTEM;
        }
        if (normalized.Contains("dtem"))
        {
            return ProductType.dTEM;
        }
        if (normalized.Contains("floatem"))
        {
            return ProductType.FloaTEM;
        }
        if (normalized.Contains("ttem"))
        {
            return ProductType.TTEM;
        }
        // "stemp" also contains "stem", so sTEMp is told apart first.
        if (normalized.Contains("stemp") || normalized.Contains("stem"))
        {
            // Example: "stemp" gives STEMp, while plain "stem" gives STEM.
            return normalized.Contains("stemp") ? ProductType.STEMp : ProductType.STEM;
        }

        return ProductType.Unknown;
    }

    /// <summary>
    /// Any type missing from Table maps to Unknown, so a new enum value needs a Table entry to be
    /// routed.
    /// </summary>
    public static DownloadArchitecture Architecture(ProductType instrumentType)
        => Table.TryGetValue(instrumentType, out var info) ? info.Architecture : DownloadArchitecture.Unknown;

    public static string DisplayName(ProductType instrumentType)
        => Table.TryGetValue(instrumentType, out var info) ? info.DisplayName : "Unknown";

    /// <summary>Classifies a header instrument-type string into its product type, download architecture and display name.</summary>
    public static InstrumentClassification Classify(string? instrumentType)
    {
        var productType = FromHeader(instrumentType);
        return new InstrumentClassification(productType, Architecture(productType), DisplayName(productType));
    }

    /// <summary>
    /// True when the header names a single-owner, directly connected instrument type (sTEM/sTEMp/tTEM/floaTEM).
    /// </summary>
    public static bool IsSingleBoxInstrumentType(string? instrumentType)
        => Architecture(FromHeader(instrumentType)) == DownloadArchitecture.SingleBox;

    /// <summary>
    /// True when the header names a dual-box product (TEM2Go, xTEM or dTEM).
    /// </summary>
    public static bool IsDistributedInstrumentType(string? instrumentType)
        => Classify(instrumentType).IsDistributed;

    /// <summary>
    /// True for TEM2Go, whose receiver lives on an embedded Linux board beside the dTEM transmitter firmware.
    /// </summary>
    public static bool UsesEmbeddedReceiverProfile(string? instrumentType)
        => Architecture(FromHeader(instrumentType)) == DownloadArchitecture.DualBoxEmbeddedLinux;

    /// <summary>True for xTEM, whose transmitter and receiver are separate Linux boxes.</summary>
    public static bool UsesDualLinuxProfile(string? instrumentType)
        => Architecture(FromHeader(instrumentType)) == DownloadArchitecture.DualBoxDualLinux;

    /// <summary>True for xTEM.</summary>
    public static bool IsXTemInstrumentType(string? instrumentType)
        => FromHeader(instrumentType) == ProductType.xTEM;
}
