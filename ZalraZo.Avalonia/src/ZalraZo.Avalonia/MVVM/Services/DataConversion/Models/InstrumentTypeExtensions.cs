using ZalraZo.Avalonia.MVVM.Services.Instrument;

namespace ZalraZo.Avalonia.MVVM.Services.DataConversion.Models;

/// <summary>
/// Parsing and capability-query extensions for <see cref="InstrumentType"/>, kept as the single source of truth for what each instrument supports.
/// </summary>
public static class InstrumentTypeExtensions
{
    /// <summary>Parses a LIN header instrument name into an <see cref="InstrumentType"/> through the shared architecture classifier.</summary>
    public static InstrumentType FromString(string instrumentType) =>
        InstrumentArchitectureClassifier.FromHeader(instrumentType);

    /// <summary>True for the SMARTem-lineage instruments that record a station file and so support USF output.</summary>
    public static bool IsStemFamily(this InstrumentType instrumentType) =>
        instrumentType is InstrumentType.STEM or InstrumentType.STEMp or InstrumentType.xTEM;

    /// <summary>True for tTEM and TEM2Go, whose AGS Workbench input is each RALNEVAN file.</summary>
    public static bool IsTtemOrTem2Go(this InstrumentType instrumentType) =>
        instrumentType is InstrumentType.TTEM or InstrumentType.TEM2Go;

    /// <summary>True for the instruments that support AGS Workbench output.</summary>
    public static bool AllowsAgsWorkbench(this InstrumentType instrumentType) =>
        instrumentType is InstrumentType.STEM or InstrumentType.STEMp or InstrumentType.TTEM
            or InstrumentType.FloaTEM or InstrumentType.TEM2Go or InstrumentType.xTEM;

    /// <summary>True for the instruments that support USF output; alias of <see cref="IsStemFamily"/>.</summary>
    public static bool AllowsUsf(this InstrumentType instrumentType) => instrumentType.IsStemFamily();

    /// <summary>True when generic XYZ output is defined for the instrument, which is everything except Unknown.</summary>
    public static bool AllowsGeneralXyz(this InstrumentType instrumentType) => instrumentType != InstrumentType.Unknown;

    /// <summary>
    /// True when the instrument's LIN file must be validated before its data are converted.
    /// </summary>
    public static bool RequiresLinFileValidation(this InstrumentType instrumentType) =>
        instrumentType is InstrumentType.TTEM or InstrumentType.TEM2Go or InstrumentType.xTEM or InstrumentType.dTEM;

    /// <summary>True when the given instrument supports the given output format, delegating each format test to the matching instrument predicate; TEMimage files are never converted, so it is always false.</summary>
    public static bool SupportsConversionFormat(this InstrumentType instrumentType, OutputFormat format) =>
        format switch
        {
            OutputFormat.TEMimage => false,
            OutputFormat.AgsWorkbench => instrumentType.AllowsAgsWorkbench(),
            OutputFormat.AgsSpiaUsf => instrumentType.AllowsUsf(),
            OutputFormat.UsfRaw => instrumentType.AllowsUsf(),
            OutputFormat.XyzFile => instrumentType.AllowsGeneralXyz(),
            _ => false
        };

    /// <summary>Human-readable instrument name for messages and dialogs, delegating to the shared architecture classifier so identification and display stay aligned.</summary>
    public static string ToDisplayName(this InstrumentType instrumentType) =>
        InstrumentArchitectureClassifier.DisplayName(instrumentType);
}
