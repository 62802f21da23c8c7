using ZalraZo.Avalonia.MVVM.ViewModels;

namespace ZalraZo.Avalonia.MVVM.Models;

/// <summary>
/// A protocol (.sts) file on the instrument with the calibration ID it refers to.
/// </summary>
public class Protocol : ViewModelBase
{
    private bool _isFromInstrument;
    private bool _isNewlyUploaded;

    /// <summary>
    /// FileName, CalibrationID and Description are fixed here. Only the two flags change later and
    /// notify bindings.
    /// </summary>
    public Protocol(string fileName, string calibrationId, string description)
    {
        FileName = fileName;
        CalibrationID = calibrationId;
        Description = description;
    }

    public string FileName { get; }
    public string CalibrationID { get; }
    public string Description { get; }

    /// <summary>True when the protocol was read from the instrument.</summary>
    public bool IsFromInstrument
    {
        get => _isFromInstrument;
        // Raises PropertyChanged only when the flag actually changes.
        set => SetProperty(ref _isFromInstrument, value);
    }

    /// <summary>True when the protocol was uploaded in this session.</summary>
    public bool IsNewlyUploaded
    {
        get => _isNewlyUploaded;
        set => SetProperty(ref _isNewlyUploaded, value);
    }
}
