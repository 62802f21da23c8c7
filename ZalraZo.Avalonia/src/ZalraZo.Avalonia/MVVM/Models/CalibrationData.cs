/*
 * Represents one protocol's calibration row for display and stores its values through
 * ViewModelBase's SetProperty. The constructor sets HasError when any of the four numeric inputs
 * equals 9999. The four display strings are recomputed on every read. They show the literal "9999"
 * when HasError is set or when their own value is 9999, and otherwise show a number formatted in
 * invariant culture.
 */
using System.Globalization;
using ZalraZo.Avalonia.MVVM.ViewModels;

namespace ZalraZo.Avalonia.MVVM.Models;

public class CalibrationData : ViewModelBase
{
    private string _protocolName = string.Empty;
    private string _calibrationID = string.Empty;
    private double _lmTimeShift;
    private double _hmTimeShift;
    private double _lmDataFactor;
    private double _hmDataFactor;
    private bool _hasError;

    public string ProtocolName
    {
        get => _protocolName;
        set => SetProperty(ref _protocolName, value);
    }

    public string CalibrationID
    {
        get => _calibrationID;
        set => SetProperty(ref _calibrationID, value);
    }

    public double LMTimeShift
    {
        get => _lmTimeShift;
        set => SetProperty(ref _lmTimeShift, value);
    }

    public double HMTimeShift
    {
        get => _hmTimeShift;
        set => SetProperty(ref _hmTimeShift, value);
    }

    public double LMDataFactor
    {
        get => _lmDataFactor;
        set => SetProperty(ref _lmDataFactor, value);
    }

    public double HMDataFactor
    {
        get => _hmDataFactor;
        set => SetProperty(ref _hmDataFactor, value);
    }

    public bool HasError
    {
        get => _hasError;
        set => SetProperty(ref _hasError, value);
    }

    // Formatted display properties
    public string LMTimeShiftDisplay =>
        !HasError && LMTimeShift != 9999 ?
        (LMTimeShift * 1_000_000).ToString("0.00", CultureInfo.InvariantCulture) + "E-6" :
        "9999";

    /// <summary>
    /// Time shifts are multiplied by one million and suffixed with E-6, so 0.0000123 becomes 12.3
    /// and prints "12.30E-6"; the LM property above follows the same rule.
    /// </summary>
    public string HMTimeShiftDisplay =>
        !HasError && HMTimeShift != 9999 ?
        (HMTimeShift * 1_000_000).ToString("0.00", CultureInfo.InvariantCulture) + "E-6" :
        "9999";

    /// <summary>
    /// Data factors are not scaled and keep three decimals, so 1.23456 prints "1.235".
    /// </summary>
    public string LMDataFactorDisplay =>
        !HasError && LMDataFactor != 9999 ?
        LMDataFactor.ToString("0.000", CultureInfo.InvariantCulture) :
        "9999";

    public string HMDataFactorDisplay =>
        !HasError && HMDataFactor != 9999 ?
        HMDataFactor.ToString("0.000", CultureInfo.InvariantCulture) :
        "9999";

    public CalibrationData(string protocolName, string calibrationID, double lmTimeShift, double hmTimeShift, double lmDataFactor, double hmDataFactor)
    {
        ProtocolName = protocolName;
        CalibrationID = calibrationID;
        LMTimeShift = lmTimeShift;
        HMTimeShift = hmTimeShift;
        LMDataFactor = lmDataFactor;
        HMDataFactor = hmDataFactor;
        // HasError is computed only here, after the setters run, so later changes through the
        // setters leave it unchanged. Once set, it forces all four display strings to "9999", even
        // for values that are not 9999.
        HasError = lmTimeShift == 9999 || hmTimeShift == 9999 || lmDataFactor == 9999 || hmDataFactor == 9999;
    }
}
