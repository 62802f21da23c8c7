/*
 * Builds protocol text and writes small binary .ralnevan files with RALNEVANWriter for the tests
 * to read back. Each file has a header (version bytes, version string, protocol, save type and
 * fixed instrument fields) followed by one record per Stack. The number of GPS blocks, the aux
 * values and the coordinate width depend on minorVersion. Tests pass Protocol's output to Write,
 * sometimes edited first with string Replace.
 */
using System.Text;
using BrabeLio.RALNEVAN;
using FileReaderNET.RALNEVAN;

namespace Program.Tests;

/// <summary>Writes small version 4.4 (or 4.0) .ralnevan files (save type 2) with RALNEVAN's RALNEVANWriter, field by field in the order the reader reads them.</summary>
public static class RalnevanData
{
    /// <summary>
    /// Channel 'B' is written as the B flag, and any other character counts as channel A. GpsLock,
    /// Latitude and Longitude have defaults that tests read back, such as latitude 56.1.
    /// </summary>
    public record Stack(bool HighMoment, char Channel, DateTime Time, float[] Data, bool GpsLock = true, double Latitude = 56.1, double Longitude = 10.2);

    /// <summary>
    /// Builds INI-style protocol text joined with newlines; the final empty string adds a trailing
    /// newline. Every channel and moment has three gates, matching the three-value data arrays the
    /// tests pass. Passing "AB" as activeChannel turns on both channels, and txPos is placed
    /// verbatim in TxLoop_XYZPos.
    /// </summary>
    public static string Protocol(string instrumentType, string activeChannel = "A", string txPos = "0,0,0") => string.Join("\n",
        "[Meta]", "Version_Major=2", "Version_Minor=0",
        "[Aux]", "SaveStackType=2", "ActiveChannel=" + activeChannel, "GPS_InUse=1", "TxOnSequence=1,1", "MomentSequence=0,1",
        "GPS0_XYZPos=0,0,1.5", "GPS1_XYZPos=0,0,0", "GPS2_XYZPos=0,0,0", "AuxDevice1_XYZPos=0,0,0", "AuxDevice2_XYZPos=0,0,0",
        "[Timing]", "LM_StackSize=10", "LM_OnTime=100", "LM_PeriodTime=400", "LM_Damper_TimeOn=1", "LM_Damper_TimeOff=1",
        "HM_StackSize=10", "HM_OnTime=1000", "HM_PeriodTime=4000", "HM_Damper_TimeOn=1", "HM_Damper_TimeOff=1",
        "LM_FG_ChA_Time=95,100,104", "LM_FG_ChB_Time=95,100,104", "LM_SW_ChA_Time=102", "LM_SW_ChB_Time=102",
        "HM_FG_ChA_Time=995,1000,1006", "HM_FG_ChB_Time=995,1000,1006", "HM_SW_ChA_Time=1002", "HM_SW_ChB_Time=1002",
        "[Gate]", "LM_ChA_GateNum=3", "LM_ChB_GateNum=3", "HM_ChA_GateNum=3", "HM_ChB_GateNum=3",
        "LM_ChA_GateIndex0=10,20,40", "LM_ChA_GateIndex1=19,39,79", "LM_ChB_GateIndex0=10,20,40", "LM_ChB_GateIndex1=19,39,79",
        "HM_ChA_GateIndex0=10,20,40", "HM_ChA_GateIndex1=19,39,79", "HM_ChB_GateIndex0=10,20,40", "HM_ChB_GateIndex1=19,39,79",
        "[Processing]", "LM_ChA_FiltCof=1", "HM_ChA_FiltCof=1", "LM_ChA_NSkipRawTrans=0", "HM_ChA_NSkipRawTrans=0", "LM_ChB_FiltCof=1",
        "HM_ChB_FiltCof=1", "LM_ChB_NSkipRawTrans=0", "HM_ChB_NSkipRawTrans=0", "UniStd=0.03", "PowerLineMonitorFreq=50", "PowerLineMonitorGateTime=0.02",
        "[Tapering]", "LM_ChA_TapStartTime=8", "HM_ChA_TapStartTime=16", "ChA_GatePerDecade=10", "ChA_GateOverlap=0", "ChA_WinFunc=0",
        "ChA_WinFuncPar1=0", "ChA_GateSymLog=1", "LM_ChB_TapStartTime=8", "HM_ChB_TapStartTime=16", "ChB_GatePerDecade=10",
        "ChB_GateOverlap=0", "ChB_WinFunc=0", "ChB_WinFuncPar1=0", "ChB_GateSymLog=1",
        "[RxTxSpecs]", "RxCoil_XYZPos=0,0,0.5", "RxCoil_AreaChA=100", "RxCoil_AreaChB=100", "TxLoop_XYZPos=" + txPos,
        "TxLoop_XYLength=40,40", "TxLoop_NTurns=1", "LM_Waveform_Time=-1e-4,0", "LM_Waveform_Amplitude=0,1",
        "HM_Waveform_Time=-1e-3,0", "HM_Waveform_Amplitude=0,1", "LM_Tx_TargetCurrent=2", "HM_Tx_TargetCurrent=20", "Calibration_ID=1", "LPFilter_1order=300000,450000",
        "[ProcessedGateTimes]", "LM_ChA_OpenTime=2.5,5,10", "LM_ChA_CenterTime=3.75,7.5,15", "LM_ChA_CloseTime=5,10,20",
        "HM_ChA_OpenTime=2.5,5,10", "HM_ChA_CenterTime=3.75,7.5,15", "HM_ChA_CloseTime=5,10,20",
        "LM_ChB_OpenTime=2.5,5,10", "LM_ChB_CenterTime=3.75,7.5,15", "LM_ChB_CloseTime=5,10,20",
        "HM_ChB_OpenTime=2.5,5,10", "HM_ChB_CenterTime=3.75,7.5,15", "HM_ChB_CloseTime=5,10,20",
        "[InstrumentInfo]", "InstrumentID=T042", "InstrumentType=" + instrumentType, "SampleRateInMHz=4", "SAPIVersion=1.2.3",
        "LM_GateTimeShift=0", "LM_DataFactor=1", "HM_GateTimeShift=0", "HM_DataFactor=1", "ADC2Volt=1e-06", "LateTimeGateAmpFactor=1", "ControllerVersion=1.0", "");

    public static void Write(string path, string protocol, char txRx, IEnumerable<Stack> stacks, byte minorVersion = 4)
    {
        // File.Create overwrites any existing file at path.
        using var writer = new RALNEVANWriter(File.Create(path));
        // Writes major version 4 and the minor byte, then the same version as text.
        writer.Write((byte)4);
        writer.Write(minorVersion);
        writer.WriteString($"VERSION 4.{minorVersion}");
        writer.WriteString(protocol);
        // Save stack type 2, which reads back as SaveStackType.
        writer.Write(2u);
        writer.Write((byte)1);
        // 'T' or 'R' marks a transmitter or receiver file; merged files read back as 'B'.
        writer.Write(txRx);
        writer.Write(Encoding.ASCII.GetBytes("T0420001"));
        writer.Write(1.5f);
        writer.Write(new byte[4]);
        foreach (var s in stacks)
        {
            writer.Write(s.HighMoment);
            // Only the B flag is stored: true for 'B', false for any other channel.
            writer.Write(s.Channel == 'B');
            // The data length is written as the gate count, so both float arrays below have
            // exactly that many values.
            writer.Write((uint)s.Data.Length);
            writer.Write(10u);
            writer.Write(true);
            writer.Write(12.5f);
            // There are two GPS blocks below minor version 3 and four from 3 on, and each block
            // carries the same time and position.
            for (int g = 0; g < (minorVersion < 3 ? 2 : 4); g++)
            {
                // Stored as microseconds since the Unix epoch, cast to ulong, so Time must be
                // after the epoch.
                writer.Write((ulong)(s.Time - DateTime.UnixEpoch).TotalMicroseconds);
                writer.Write(1f); writer.Write(90f); writer.Write(s.GpsLock); writer.Write((byte)1);
                // Minor version 0 stores coordinates as float; later versions store them as
                // double.
                if (minorVersion < 1) { writer.Write((float)s.Latitude); writer.Write((float)s.Longitude); }
                else { writer.Write(s.Latitude); writer.Write(s.Longitude); }
                writer.Write(30f);
                // These two bytes end every block from minor version 3 on, but only the second
                // block below it.
                if (minorVersion >= 3 || g == 1) { writer.Write((byte)9); writer.Write((byte)1); }
            }
            // Four zero doubles, written only from minor version 3 on.
            for (int a = 0; a < (minorVersion < 3 ? 0 : 4); a++) writer.Write(0d);
            writer.Write(7u);
            writer.Write(new byte[4]);
            writer.Write(24f); writer.Write(24f); writer.Write(24f); writer.Write(s.HighMoment ? 20f : 2f);
            writer.Write(10u);
            writer.WriteFloats(s.Data);
            // A second array of the same length, each value a tenth of Data: 30 becomes 3.
            writer.WriteFloats(s.Data.Select(v => v / 10).ToArray());
            // The end tag closes the record, and the next stack follows directly.
            writer.WriteEndTag();
        }
    }
}
