/*
 * Holds one calibration record: an integer ID plus a gate time shift and a data factor for each of
 * LM and HM, with the section's remaining lines kept in OtherLines. Each setter raises
 * PropertyChanged with its property's name only when the new value differs from the stored one.
 * OtherLines is changed in place and raises no notification.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace ZalraZo.Avalonia.MVVM.Models;

// Implement INotifyPropertyChanged for data binding

public class Calibration : INotifyPropertyChanged
{
    private int _calibrationID;
    private double _lmGateTimeShift;

    public int CalibrationID
    {
        get => _calibrationID;
        set
        {
            // Uses plain != comparison, so for the doubles a NaN never equals itself and assigning
            // NaN again raises the event each time.
            if (_calibrationID != value)
            {
                _calibrationID = value;
                OnPropertyChanged(nameof(CalibrationID));
            }
        }
    }

    public double LM_GateTimeShift
    {
        get => _lmGateTimeShift;
        set
        {
            if (_lmGateTimeShift != value)
            {
                _lmGateTimeShift = value;
                OnPropertyChanged(nameof(LM_GateTimeShift));
            }
        }
    }

    /// <summary>
    /// A new instance starts with both factors at 1.0 and both shifts at 0.
    /// </summary>
    private double _lmDataFactor = 1.0;
    public double LM_DataFactor
    {
        get => _lmDataFactor;
        set
        {
            if (_lmDataFactor != value)
            {
                _lmDataFactor = value;
                OnPropertyChanged(nameof(LM_DataFactor));
            }
        }
    }

    private double _hmGateTimeShift;
    public double HM_GateTimeShift
    {
        get => _hmGateTimeShift;
        set
        {
            if (_hmGateTimeShift != value)
            {
                _hmGateTimeShift = value;
                OnPropertyChanged(nameof(HM_GateTimeShift));
            }
        }
    }

    private double _hmDataFactor = 1.0;
    public double HM_DataFactor
    {
        get => _hmDataFactor;
        set
        {
            if (_hmDataFactor != value)
            {
                _hmDataFactor = value;
                OnPropertyChanged(nameof(HM_DataFactor));
            }
        }
    }

    /// <summary>The section's other keys and comments, as read from InstConfig.ini.</summary>
    public List<string> OtherLines { get; } = new();

    // INotifyPropertyChanged implementation
    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName)
    {
        // With no subscribers the null-conditional call does nothing, so setters work without any
        // binding attached.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
