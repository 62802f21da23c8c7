/*
 * Holds per-record series in public arrays and lists. Each starts empty rather than null, so
 * callers can read Count or Length right away. Nothing here keeps their lengths in step; the code
 * that fills them decides how the indexes line up.
 */
using System;
using System.Collections.Generic;

namespace ConvertersCS.Writers;

public sealed class WorkbenchContinuousRecords
{
    public double[] TopoRxTxCen = Array.Empty<double>();
    public double[] WaterDepthRxTxCen = Array.Empty<double>();
    public double[] RxTxDistProc = Array.Empty<double>();
    public bool[] Inuse = Array.Empty<bool>();
    public List<DateTime> DTimeDatCen = new();
    public List<double> Lat = new();
    public List<double> Long = new();
    public List<double> GpsAlt = new();
    public List<double> GpsAlt_Tx = new();
    public List<double> Speed = new();
    public List<double> COG = new();
    public List<double> WaterDepth = new();
    public List<double> RxTxDistUwb = new();
    public List<double> RxTxDistCalc = new();
    public List<double> RxHeight = new();
    public List<double> TxHeight = new();
    public List<int> TxTemp = new();
    public List<double> TxVoltOn = new();
    public List<double> TxVoltBat = new();
    public List<int> Moment = new();
    public List<int> TxOn = new();
    public List<double> Current = new();
    /// <summary>
    /// Each entry in Dbdt and Std is a whole float array, one array per record.
    /// </summary>
    public List<float[]> Dbdt = new();
    public List<float[]> Std = new();
}
