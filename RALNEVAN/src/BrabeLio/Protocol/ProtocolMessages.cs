/*
 * Turns named sections of a protocol file, read through a ProtocolReader, into plain data objects
 * for timing, gates, processing, tapering, Rx/Tx specs, processed gate times and instrument info.
 * Each class has a constructor that pulls its section's keys through the reader's TryGet calls and
 * assigns each returned message to a ProtocolMessageCollection, and a second constructor that
 * takes every value directly. When one collection is passed to several constructors, it gathers
 * the results of all those sections in call order. Version checks on the reader decide which
 * missing keys are forgiven for older files, and some sections convert or rebuild old-format
 * values so the fields follow the newer layout.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Runtime.Intrinsics.X86;

namespace BrabeLio.Protocol
{
    /// <summary>
    /// Values of the Timing section, kept as two parallel groups under the LM_ and HM_ prefixes
    /// with the same set of keys in each group.
    /// </summary>
    public class ProtocolTiming
    {
        public int LM_StackSize;
        public int LM_OnTime;
        public int LM_PeriodTime;
        /// <summary>
        /// The array length comes from the file. Nothing here checks that the ChA and ChB arrays
        /// match in length or match the stack size.
        /// </summary>
        public int[] LM_FG_ChA_Time;
        public int[] LM_FG_ChB_Time;
        public int LM_SW_ChA_Time;
        public int LM_SW_ChB_Time;
        /// <summary>
        /// Damper times are float, read through the generic TryGet. They are the only Timing keys
        /// that may be missing without an error for files older than 4.2.
        /// </summary>
        public float LM_Damper_TimeOn;
        public float LM_Damper_TimeOff;
        public int HM_StackSize;
        public int HM_OnTime;
        public int HM_PeriodTime;
        public int[] HM_FG_ChA_Time;
        public int[] HM_FG_ChB_Time;
        public int HM_SW_ChA_Time;
        public int HM_SW_ChB_Time;
        public float HM_Damper_TimeOn;
        public float HM_Damper_TimeOff;

        /// <summary>
        /// Reads the section key by key in a fixed order. Each TryGet fills its field through the
        /// out parameter, and its returned message goes to messages.Message, so a missing or
        /// malformed key becomes an entry in the collection instead of stopping construction. When
        /// messages is null, a private collection is made and its entries are lost to the caller.
        /// </summary>
        public ProtocolTiming(ProtocolReader reader, ProtocolMessageCollection? messages = null)
        {
            string section = "Timing";

            if (messages == null)
                messages = new ProtocolMessageCollection();

            // The section error is added before ThrowErrros is called so that it is among the
            // messages that call handles. The key reads below only run if that call returns.
            if (!reader.HasSection(section))
            {
                messages.Add(ProtocolMessage.SectionError(section));
                messages.ThrowErrros();
            }

            messages.Message = reader.TryGetInteger(section, "LM_StackSize", out LM_StackSize);
            messages.Message = reader.TryGetInteger(section, "LM_OnTime", out LM_OnTime);
            messages.Message = reader.TryGetInteger(section, "LM_PeriodTime", out LM_PeriodTime);
            messages.Message = reader.TryGetArray(section, "LM_FG_ChA_Time", out LM_FG_ChA_Time);
            messages.Message = reader.TryGetArray(section, "LM_FG_ChB_Time", out LM_FG_ChB_Time);
            messages.Message = reader.TryGetInteger(section, "LM_SW_ChA_Time", out LM_SW_ChA_Time);
            messages.Message = reader.TryGetInteger(section, "LM_SW_ChB_Time", out LM_SW_ChB_Time);
            messages.Message = reader.TryGet(section, "LM_Damper_TimeOn", out LM_Damper_TimeOn);
            // This check has to follow its TryGet directly. RemoveLastIfError acts on the newest
            // entry, which at this point is the LM_Damper_TimeOn result. A read placed in between
            // would make it act on a different key. For example, a 4.1 file without this key ends
            // with no error for it, while a 4.2 file without it keeps the error.
            if (reader.VersionOlderThan(4, 2))
                messages.RemoveLastIfError();
            // This key gets the same pattern: read it, then forgive a failure right away for files
            // older than 4.2.
            messages.Message = reader.TryGet(section, "LM_Damper_TimeOff", out LM_Damper_TimeOff);
            if (reader.VersionOlderThan(4, 2))
                messages.RemoveLastIfError();
            // The HM group repeats the LM keys in the same order, and its two damper keys get the
            // same 4.2 exception.
            messages.Message = reader.TryGetInteger(section, "HM_StackSize", out HM_StackSize);
            messages.Message = reader.TryGetInteger(section, "HM_OnTime", out HM_OnTime);
            messages.Message = reader.TryGetInteger(section, "HM_PeriodTime", out HM_PeriodTime);
            messages.Message = reader.TryGetArray(section, "HM_FG_ChA_Time", out HM_FG_ChA_Time);
            messages.Message = reader.TryGetArray(section, "HM_FG_ChB_Time", out HM_FG_ChB_Time);
            messages.Message = reader.TryGetInteger(section, "HM_SW_ChA_Time", out HM_SW_ChA_Time);
            messages.Message = reader.TryGetInteger(section, "HM_SW_ChB_Time", out HM_SW_ChB_Time);
            messages.Message = reader.TryGet(section, "HM_Damper_TimeOn", out HM_Damper_TimeOn);
            if (reader.VersionOlderThan(4, 2))
                messages.RemoveLastIfError();
            messages.Message = reader.TryGet(section, "HM_Damper_TimeOff", out HM_Damper_TimeOff);
            if (reader.VersionOlderThan(4, 2))
                messages.RemoveLastIfError();
        }

        /// <summary>
        /// Stores each argument as given. The arrays are kept by reference, so this object and the
        /// caller share them.
        /// </summary>
        public ProtocolTiming(int lM_StackSize, int lM_OnTime, int lM_PeriodTime, int[] lM_FG_ChA_Time, int[] lM_FG_ChB_Time, int lM_SW_ChA_Time, int lM_SW_ChB_Time, float lM_Damper_TimeOn, float lM_Damper_TimeOff, int hM_StackSize, int hM_OnTime, int hM_PeriodTime, int[] hM_FG_ChA_Time, int[] hM_FG_ChB_Time, int hM_SW_ChA_Time, int hM_SW_ChB_Time, float hM_Damper_TimeOn, float hM_Damper_TimeOff)
        {
            LM_StackSize = lM_StackSize;
            LM_OnTime = lM_OnTime;
            LM_PeriodTime = lM_PeriodTime;
            LM_FG_ChA_Time = lM_FG_ChA_Time;
            LM_FG_ChB_Time = lM_FG_ChB_Time;
            LM_SW_ChA_Time = lM_SW_ChA_Time;
            LM_SW_ChB_Time = lM_SW_ChB_Time;
            LM_Damper_TimeOn = lM_Damper_TimeOn;
            LM_Damper_TimeOff = lM_Damper_TimeOff;
            HM_StackSize = hM_StackSize;
            HM_OnTime = hM_OnTime;
            HM_PeriodTime = hM_PeriodTime;
            HM_FG_ChA_Time = hM_FG_ChA_Time;
            HM_FG_ChB_Time = hM_FG_ChB_Time;
            HM_SW_ChA_Time = hM_SW_ChA_Time;
            HM_SW_ChB_Time = hM_SW_ChB_Time;
            HM_Damper_TimeOn = hM_Damper_TimeOn;
            HM_Damper_TimeOff = hM_Damper_TimeOff;
        }

        /// <summary>
        /// Every number stays at its default of zero. The four FG arrays are set to empty arrays,
        /// so code that walks them does not meet null.
        /// </summary>
        public ProtocolTiming()
        {
            LM_FG_ChA_Time = Array.Empty<int>();
            LM_FG_ChB_Time = Array.Empty<int>();
            HM_FG_ChA_Time = Array.Empty<int>();
            HM_FG_ChB_Time = Array.Empty<int>();
        }
    }
    /// <summary>
    /// Gate counts and gate index arrays for the LM and HM groups on channels A and B. Every key is
    /// required, whatever the file version.
    /// </summary>
    public class ProtocolGate
    {
        public int LM_ChA_GateNum;
        public int LM_ChB_GateNum;
        public int HM_ChA_GateNum;
        public int HM_ChB_GateNum;
        /// <summary>
        /// Each Index0 and Index1 array is read on its own. Nothing here checks that their lengths
        /// agree with each other or with the GateNum counts.
        /// </summary>
        public int[] LM_ChA_GateIndex0;
        public int[] LM_ChA_GateIndex1;
        public int[] LM_ChB_GateIndex0;
        public int[] LM_ChB_GateIndex1;
        public int[] HM_ChA_GateIndex0;
        public int[] HM_ChA_GateIndex1;
        public int[] HM_ChB_GateIndex0;
        public int[] HM_ChB_GateIndex1;

        /// <summary>
        /// Follows the same pattern as the Timing reader: the section check comes first, then each
        /// key's result goes to the collection in declaration order. None of these keys has a
        /// version exception.
        /// </summary>
        public ProtocolGate(ProtocolReader reader, ProtocolMessageCollection? messages = null)
        {
            string section = "Gate";
            if (messages == null)
                messages = new ProtocolMessageCollection();

            if (!reader.HasSection(section))
            {
                messages.Add(ProtocolMessage.SectionError(section));
                messages.ThrowErrros();
            }
            messages.Message = reader.TryGetInteger(section, "LM_ChA_GateNum", out LM_ChA_GateNum);
            messages.Message = reader.TryGetInteger(section, "LM_ChB_GateNum", out LM_ChB_GateNum);
            messages.Message = reader.TryGetInteger(section, "HM_ChA_GateNum", out HM_ChA_GateNum);
            messages.Message = reader.TryGetInteger(section, "HM_ChB_GateNum", out HM_ChB_GateNum);
            messages.Message = reader.TryGetArray(section, "LM_ChA_GateIndex0", out LM_ChA_GateIndex0);
            messages.Message = reader.TryGetArray(section, "LM_ChA_GateIndex1", out LM_ChA_GateIndex1);
            messages.Message = reader.TryGetArray(section, "LM_ChB_GateIndex0", out LM_ChB_GateIndex0);
            messages.Message = reader.TryGetArray(section, "LM_ChB_GateIndex1", out LM_ChB_GateIndex1);
            messages.Message = reader.TryGetArray(section, "HM_ChA_GateIndex0", out HM_ChA_GateIndex0);
            messages.Message = reader.TryGetArray(section, "HM_ChA_GateIndex1", out HM_ChA_GateIndex1);
            messages.Message = reader.TryGetArray(section, "HM_ChB_GateIndex0", out HM_ChB_GateIndex0);
            messages.Message = reader.TryGetArray(section, "HM_ChB_GateIndex1", out HM_ChB_GateIndex1);
        }

        /// <summary>
        /// Stores each argument as given, with the arrays kept by reference and not copied.
        /// </summary>
        public ProtocolGate(int lM_ChA_GateNum, int lM_ChB_GateNum, int hM_ChA_GateNum, int hM_ChB_GateNum, int[] lM_ChA_GateIndex0, int[] lM_ChA_GateIndex1, int[] lM_ChB_GateIndex0, int[] lM_ChB_GateIndex1, int[] hM_ChA_GateIndex0, int[] hM_ChA_GateIndex1, int[] hM_ChB_GateIndex0, int[] hM_ChB_GateIndex1)
        {
            LM_ChA_GateNum = lM_ChA_GateNum;
            LM_ChB_GateNum = lM_ChB_GateNum;
            HM_ChA_GateNum = hM_ChA_GateNum;
            HM_ChB_GateNum = hM_ChB_GateNum;
            LM_ChA_GateIndex0 = lM_ChA_GateIndex0;
            LM_ChA_GateIndex1 = lM_ChA_GateIndex1;
            LM_ChB_GateIndex0 = lM_ChB_GateIndex0;
            LM_ChB_GateIndex1 = lM_ChB_GateIndex1;
            HM_ChA_GateIndex0 = hM_ChA_GateIndex0;
            HM_ChA_GateIndex1 = hM_ChA_GateIndex1;
            HM_ChB_GateIndex0 = hM_ChB_GateIndex0;
            HM_ChB_GateIndex1 = hM_ChB_GateIndex1;
        }

    }
    /// <summary>
    /// Filter coefficients and raw-transient skip counts for each group and channel, plus
    /// sign-detection and monitoring settings.
    /// </summary>
    public class ProtocolProcessing
    {
        public double[] LM_ChA_FiltCof;
        public double[] HM_ChA_FiltCof;
        public int LM_ChA_NSkipRawTrans;
        public int HM_ChA_NSkipRawTrans;
        public double[] LM_ChB_FiltCof;
        public double[] HM_ChB_FiltCof;
        public int LM_ChB_NSkipRawTrans;
        public int HM_ChB_NSkipRawTrans;
        public string AutoSignDetection;
        public double UniStd;
        public double PowerLineMonitorFreq;
        public double PowerLineMonitorGateTime;
        /// <summary>
        /// Every key except AutoSignDetection records a message. After the section check, a missing
        /// key here is reported for every file version.
        /// </summary>
        public ProtocolProcessing(ProtocolReader reader, ProtocolMessageCollection? messages = null)
        {
            string section = "Processing";
            if (messages == null)
                messages = new ProtocolMessageCollection();

            if (!reader.HasSection(section))
            {
                messages.Add(ProtocolMessage.SectionError(section));
                messages.ThrowErrros();
            }
            // The generic TryGetArray is chosen by the out type, so these keys come back as
            // double[], while the Timing and Gate arrays come back as int[].
            messages.Message = reader.TryGetArray(section, "LM_ChA_FiltCof", out LM_ChA_FiltCof);
            messages.Message = reader.TryGetArray(section, "HM_ChA_FiltCof", out HM_ChA_FiltCof);
            messages.Message = reader.TryGetInteger(section, "LM_ChA_NSkipRawTrans", out LM_ChA_NSkipRawTrans);
            messages.Message = reader.TryGetInteger(section, "HM_ChA_NSkipRawTrans", out HM_ChA_NSkipRawTrans);
            messages.Message = reader.TryGetArray(section, "LM_ChB_FiltCof", out LM_ChB_FiltCof);
            messages.Message = reader.TryGetArray(section, "HM_ChB_FiltCof", out HM_ChB_FiltCof);
            messages.Message = reader.TryGetInteger(section, "LM_ChB_NSkipRawTrans", out LM_ChB_NSkipRawTrans);
            messages.Message = reader.TryGetInteger(section, "HM_ChB_NSkipRawTrans", out HM_ChB_NSkipRawTrans);

            // Read with Get and a fallback of "Off", and no message is recorded. A missing
            // AutoSignDetection is therefore never reported and simply reads as "Off".
            AutoSignDetection = reader.Get(section, "AutoSignDetection", "Off");
            // The generic TryGet takes its element type from the field, which is double for these
            // three keys.
            messages.Message = reader.TryGet(section, "UniStd", out UniStd);
            messages.Message = reader.TryGet(section, "PowerLineMonitorFreq", out PowerLineMonitorFreq);
            messages.Message = reader.TryGet(section, "PowerLineMonitorGateTime", out PowerLineMonitorGateTime);
        }

        /// <summary>
        /// Stores each argument as given, with the coefficient arrays kept by reference.
        /// </summary>
        public ProtocolProcessing(double[] lM_ChA_FiltCof, double[] hM_ChA_FiltCof, int lM_ChA_NSkipRawTrans, int hM_ChA_NSkipRawTrans, double[] lM_ChB_FiltCof, double[] hM_ChB_FiltCof, int lM_ChB_NSkipRawTrans, int hM_ChB_NSkipRawTrans, string autoSignDetection, double uniStd, double powerLineMonitorFreq, double powerLineMonitorGateTime)
        {
            LM_ChA_FiltCof = lM_ChA_FiltCof;
            HM_ChA_FiltCof = hM_ChA_FiltCof;
            LM_ChA_NSkipRawTrans = lM_ChA_NSkipRawTrans;
            HM_ChA_NSkipRawTrans = hM_ChA_NSkipRawTrans;
            LM_ChB_FiltCof = lM_ChB_FiltCof;
            HM_ChB_FiltCof = hM_ChB_FiltCof;
            LM_ChB_NSkipRawTrans = lM_ChB_NSkipRawTrans;
            HM_ChB_NSkipRawTrans = hM_ChB_NSkipRawTrans;
            AutoSignDetection = autoSignDetection;
            UniStd = uniStd;
            PowerLineMonitorFreq = powerLineMonitorFreq;
            PowerLineMonitorGateTime = powerLineMonitorGateTime;
        }
    }


    /// <summary>
    /// Tapering settings for each channel. The start times are split into LM and HM, while gates
    /// per decade, overlap, window function and its parameter, and the SymLog flag are shared
    /// across both groups of a channel.
    /// </summary>
    public class ProtocolTapering
    {
        public double LM_ChA_TapStartTime;
        public double HM_ChA_TapStartTime;
        public int ChA_GatePerDecade;
        public double ChA_GateOverlap;
        public int ChA_WinFunc;
        public double ChA_WinFuncPar1;
        public int ChA_GateSymLog;
        public double LM_ChB_TapStartTime;
        public double HM_ChB_TapStartTime;
        public int ChB_GatePerDecade;
        public double ChB_GateOverlap;
        public int ChB_WinFunc;
        public double ChB_WinFuncPar1;
        public int ChB_GateSymLog;

        /// <summary>
        /// Reads all fourteen keys with the explicit TryGetDouble and TryGetInteger calls. None of
        /// them has a version exception, so any missing key stays an error.
        /// </summary>
        public ProtocolTapering(ProtocolReader reader, ProtocolMessageCollection? messages = null)
        {
            string section = "Tapering";
            if (messages == null)
                messages = new ProtocolMessageCollection();
            if (!reader.HasSection(section))
            {
                messages.Add(ProtocolMessage.SectionError(section));
                messages.ThrowErrros();
            }

            messages.Message = reader.TryGetDouble(section, "LM_ChA_TapStartTime", out LM_ChA_TapStartTime);
            messages.Message = reader.TryGetDouble(section, "HM_ChA_TapStartTime", out HM_ChA_TapStartTime);
            messages.Message = reader.TryGetInteger(section, "ChA_GatePerDecade", out ChA_GatePerDecade);
            messages.Message = reader.TryGetDouble(section, "ChA_GateOverlap", out ChA_GateOverlap);
            messages.Message = reader.TryGetInteger(section, "ChA_WinFunc", out ChA_WinFunc);
            messages.Message = reader.TryGetDouble(section, "ChA_WinFuncPar1", out ChA_WinFuncPar1);
            messages.Message = reader.TryGetInteger(section, "ChA_GateSymLog", out ChA_GateSymLog);
            messages.Message = reader.TryGetDouble(section, "LM_ChB_TapStartTime", out LM_ChB_TapStartTime);
            messages.Message = reader.TryGetDouble(section, "HM_ChB_TapStartTime", out HM_ChB_TapStartTime);
            messages.Message = reader.TryGetInteger(section, "ChB_GatePerDecade", out ChB_GatePerDecade);
            messages.Message = reader.TryGetDouble(section, "ChB_GateOverlap", out ChB_GateOverlap);
            messages.Message = reader.TryGetInteger(section, "ChB_WinFunc", out ChB_WinFunc);
            messages.Message = reader.TryGetDouble(section, "ChB_WinFuncPar1", out ChB_WinFuncPar1);
            messages.Message = reader.TryGetInteger(section, "ChB_GateSymLog", out ChB_GateSymLog);
        }

        /// <summary>
        /// Stores each argument as given.
        /// </summary>
        public ProtocolTapering(double lM_ChA_TapStartTime, double hM_ChA_TapStartTime, int chA_GatePerDecade, double chA_GateOverlap, int chA_WinFunc, double chA_WinFuncPar1, int chA_GateSymLog, double lM_ChB_TapStartTime, double hM_ChB_TapStartTime, int chB_GatePerDecade, double chB_GateOverlap, int chB_WinFunc, double chB_WinFuncPar1, int chB_GateSymLog)
        {
            LM_ChA_TapStartTime = lM_ChA_TapStartTime;
            HM_ChA_TapStartTime = hM_ChA_TapStartTime;
            ChA_GatePerDecade = chA_GatePerDecade;
            ChA_GateOverlap = chA_GateOverlap;
            ChA_WinFunc = chA_WinFunc;
            ChA_WinFuncPar1 = chA_WinFuncPar1;
            ChA_GateSymLog = chA_GateSymLog;
            LM_ChB_TapStartTime = lM_ChB_TapStartTime;
            HM_ChB_TapStartTime = hM_ChB_TapStartTime;
            ChB_GatePerDecade = chB_GatePerDecade;
            ChB_GateOverlap = chB_GateOverlap;
            ChB_WinFunc = chB_WinFunc;
            ChB_WinFuncPar1 = chB_WinFuncPar1;
            ChB_GateSymLog = chB_GateSymLog;
        }
    }

    /// <summary>
    /// Receiver coil and transmitter loop geometry, filter constants, the LM and HM waveforms,
    /// target currents and a calibration id.
    /// </summary>
    public class ProtocolRxTxSpecs
    {
        /// <summary>
        /// The Vector3 and Vector2 fields come from System.Numerics and have float components.
        /// Values stored here have float precision even though the other numbers are double.
        /// </summary>
        public Vector3 RxCoil_XYZPos;
        public double RxCoil_AreaChA;
        public double RxCoil_AreaChB;
        public Vector3 TxLoop_XYZPos;
        public Vector2 TxLoop_XYLength;
        public int TxLoop_NTurns;
        public double[] LPFilter_1order;
        public double[] LM_Waveform_Time;
        public double[] LM_Waveform_Amplitude;
        public double[] HM_Waveform_Time;
        public double[] HM_Waveform_Amplitude;
        public double LM_Tx_TargetCurrent;
        public double HM_Tx_TargetCurrent;
        public int Calibration_ID;

        /// <summary>
        /// Besides plain reads, this constructor handles three format differences: an alternate
        /// spelling of the loop-length key, the old two-key filter layout for major version 1 or
        /// lower, and the old waveform time scale for files older than 3.2.
        /// </summary>
        public ProtocolRxTxSpecs(ProtocolReader reader, ProtocolMessageCollection? messages = null)
        {
            string section = "RxTxSpecs";
            if (messages == null)
                messages = new ProtocolMessageCollection();

            if (!reader.HasSection(section))
            {
                messages.Add(ProtocolMessage.SectionError(section));
                messages.ThrowErrros();
            }

            messages.Message = reader.TryGetVector3(section, "RxCoil_XYZPos", out RxCoil_XYZPos);
            messages.Message = reader.TryGetDouble(section, "RxCoil_AreaChA", out RxCoil_AreaChA);
            messages.Message = reader.TryGetDouble(section, "RxCoil_AreaChB", out RxCoil_AreaChB);
            messages.Message = reader.TryGetVector3(section, "TxLoop_XYZPos", out TxLoop_XYZPos);
            
            // The first result is held back instead of being recorded. It is added only when the
            // lower-case "l" spelling also fails, so a file using either spelling gives no error,
            // and the fallback's own message is never recorded. When the fallback runs, its out
            // value overwrites TxLoop_XYLength.
            var xyLengthMessage = reader.TryGetVector2(section, "TxLoop_XYLength", out TxLoop_XYLength);
            if (xyLengthMessage.IsError() && !reader.TryGetVector2(section, "TxLoop_XYlength", out TxLoop_XYLength)) //addresses possible naming issue (l" instead of "L")
                messages.Add(xyLengthMessage);

            messages.Message = reader.TryGetInteger(section, "TxLoop_NTurns", out TxLoop_NTurns);

            // Files with major version 1 or lower store the filter as two Vector2 keys. Only their
            // Y components are kept, and they are widened from float to double.
            if (reader.Meta.Version_Major <= 1)
            {
                messages.Message = reader.TryGetVector2(section, "LPFilter_RxCoil", out var lPFilter_RxCoil);
                messages.Message = reader.TryGetVector2(section, "LPFilter_RxInst", out var lPFilter_RxInst);
                // This looks at the two entries just recorded, so it must come straight after the
                // two reads. For example, LPFilter_RxCoil (1, 2e5) and LPFilter_RxInst (1, 3e5)
                // give {2e5, 3e5}. If either read fails, the field becomes an empty array instead.
                if (messages.LastSucceeded(2))
                    LPFilter_1order = new double[] { lPFilter_RxCoil.Y, lPFilter_RxInst.Y };
                else
                    LPFilter_1order = Array.Empty<double>();
            }
            else
            {
                // Newer files store the filter constants directly as one array.
                messages.Message = reader.TryGetArray(section, "LPFilter_1order", out LPFilter_1order);
            }
            messages.Message = reader.TryGetArray(section, "LM_Waveform_Time", out LM_Waveform_Time);
            messages.Message = reader.TryGetArray(section, "LM_Waveform_Amplitude", out LM_Waveform_Amplitude);
            messages.Message = reader.TryGetArray(section, "HM_Waveform_Time", out HM_Waveform_Time);
            messages.Message = reader.TryGetArray(section, "HM_Waveform_Amplitude", out HM_Waveform_Amplitude);
            messages.Message = reader.TryGetDouble(section, "LM_Tx_TargetCurrent", out LM_Tx_TargetCurrent);
            // Target currents and Calibration_ID may be missing without an error only for files
            // older than 4.3. As in Timing, each check must follow its own TryGet so that
            // RemoveLastIfError sees that key's entry.
            if (reader.VersionOlderThan(4, 3))
                messages.RemoveLastIfError();
            messages.Message = reader.TryGetDouble(section, "HM_Tx_TargetCurrent", out HM_Tx_TargetCurrent);
            if (reader.VersionOlderThan(4, 3))
                messages.RemoveLastIfError();
            messages.Message = reader.TryGetInteger(section, "Calibration_ID", out Calibration_ID);
            if (reader.VersionOlderThan(4, 3))
                messages.RemoveLastIfError();

            // This runs after all reads, so it rescales whatever values the reads produced. For
            // files older than 3.2, each time is multiplied by 1e6, so 2.5e-5 becomes 25. New
            // arrays replace the fields rather than the old ones being changed in place. The
            // amplitude arrays are left unscaled.
            if (reader.VersionOlderThan(3,2))
            {
                LM_Waveform_Time = LM_Waveform_Time.Select(t => t * 1e6d).ToArray();
                HM_Waveform_Time = HM_Waveform_Time.Select(t => t * 1e6d).ToArray();
            }
        }

        /// <summary>
        /// Stores each argument as given. No version conversion happens here, so the waveform times
        /// must already be on the scale the reader constructor produces.
        /// </summary>
        public ProtocolRxTxSpecs(Vector3 rxCoil_XYZPos, double rxCoil_AreaChA, double rxCoil_AreaChB, Vector3 txLoop_XYZPos, Vector2 txLoop_XYLength, int txLoop_NTurns, double[] lPFilter_1order, double[] lM_Waveform_Time, double[] lM_Waveform_Amplitude, double[] hM_Waveform_Time, double[] hM_Waveform_Amplitude, double lM_Tx_TargetCurrent, double hM_Tx_TargetCurrent, int calibration_ID)
        {
            RxCoil_XYZPos = rxCoil_XYZPos;
            RxCoil_AreaChA = rxCoil_AreaChA;
            RxCoil_AreaChB = rxCoil_AreaChB;
            TxLoop_XYZPos = txLoop_XYZPos;
            TxLoop_XYLength = txLoop_XYLength;
            TxLoop_NTurns = txLoop_NTurns;
            LPFilter_1order = lPFilter_1order;
            LM_Waveform_Time = lM_Waveform_Time;
            LM_Waveform_Amplitude = lM_Waveform_Amplitude;
            HM_Waveform_Time = hM_Waveform_Time;
            HM_Waveform_Amplitude = hM_Waveform_Amplitude;
            LM_Tx_TargetCurrent = lM_Tx_TargetCurrent;
            HM_Tx_TargetCurrent = hM_Tx_TargetCurrent;
            Calibration_ID = calibration_ID;
        }
    }

    /// <summary>
    /// Open, center and close times of the processed gates for each group and channel. Only the
    /// channels named as active are read from the file.
    /// </summary>
    public class ProtocolProcessedGateTimes
    {
        public double[] LM_ChA_OpenTime;
        public double[] LM_ChA_CenterTime;
        public double[] LM_ChA_CloseTime;
        public double[] HM_ChA_OpenTime;
        public double[] HM_ChA_CenterTime;
        public double[] HM_ChA_CloseTime;
        public double[] LM_ChB_OpenTime;
        public double[] LM_ChB_CenterTime;
        public double[] LM_ChB_CloseTime;
        public double[] HM_ChB_OpenTime;
        public double[] HM_ChB_CenterTime;
        public double[] HM_ChB_CloseTime;

        /// <summary>
        /// There is no HasSection check here, so nothing is thrown for a missing section. Any
        /// failure shows up only as per-key messages for the active channels.
        /// </summary>
        public ProtocolProcessedGateTimes(ProtocolReader reader, ProtocolMessageCollection? messages = null)
        {
            string section = "ProcessedGateTimes";
            if (messages == null)
                messages = new ProtocolMessageCollection();
            // ActiveChannel is matched by character and case-sensitively. "AB" reads both
            // channels, while "B" reads only channel B and leaves channel A empty.
            if (reader.Aux.ActiveChannel.Contains('A'))
            {
                messages.Message = reader.TryGetArray(section, "LM_ChA_OpenTime", out LM_ChA_OpenTime);
                messages.Message = reader.TryGetArray(section, "LM_ChA_CenterTime", out LM_ChA_CenterTime);
                messages.Message = reader.TryGetArray(section, "LM_ChA_CloseTime", out LM_ChA_CloseTime);
                messages.Message = reader.TryGetArray(section, "HM_ChA_OpenTime", out HM_ChA_OpenTime);
                messages.Message = reader.TryGetArray(section, "HM_ChA_CenterTime", out HM_ChA_CenterTime);
                messages.Message = reader.TryGetArray(section, "HM_ChA_CloseTime", out HM_ChA_CloseTime);
            }
            else
            {
                // An inactive channel gets empty arrays, not null, and records no messages. Code
                // that reads these fields can rely on them being non-null in this branch.
                LM_ChA_OpenTime = Array.Empty<double>();
                LM_ChA_CenterTime = Array.Empty<double>();
                LM_ChA_CloseTime = Array.Empty<double>();
                HM_ChA_OpenTime = Array.Empty<double>();
                HM_ChA_CenterTime = Array.Empty<double>();
                HM_ChA_CloseTime = Array.Empty<double>();
            }
            // This check is independent of the channel A check. A value holding neither letter
            // leaves all twelve arrays empty without recording any messages.
            if (reader.Aux.ActiveChannel.Contains('B'))
            {
                messages.Message = reader.TryGetArray(section, "LM_ChB_OpenTime", out LM_ChB_OpenTime);
                messages.Message = reader.TryGetArray(section, "LM_ChB_CenterTime", out LM_ChB_CenterTime);
                messages.Message = reader.TryGetArray(section, "LM_ChB_CloseTime", out LM_ChB_CloseTime);
                messages.Message = reader.TryGetArray(section, "HM_ChB_OpenTime", out HM_ChB_OpenTime);
                messages.Message = reader.TryGetArray(section, "HM_ChB_CenterTime", out HM_ChB_CenterTime);
                messages.Message = reader.TryGetArray(section, "HM_ChB_CloseTime", out HM_ChB_CloseTime);
            }
            else
            {
                LM_ChB_OpenTime = Array.Empty<double>();
                LM_ChB_CenterTime = Array.Empty<double>();
                LM_ChB_CloseTime = Array.Empty<double>();
                HM_ChB_OpenTime = Array.Empty<double>();
                HM_ChB_CenterTime = Array.Empty<double>();
                HM_ChB_CloseTime = Array.Empty<double>();
            }
        }

        /// <summary>
        /// Stores each argument as given, with the arrays kept by reference.
        /// </summary>
        public ProtocolProcessedGateTimes(double[] lM_ChA_OpenTime, double[] lM_ChA_CenterTime, double[] lM_ChA_CloseTime, double[] hM_ChA_OpenTime, double[] hM_ChA_CenterTime, double[] hM_ChA_CloseTime, double[] lM_ChB_OpenTime, double[] lM_ChB_CenterTime, double[] lM_ChB_CloseTime, double[] hM_ChB_OpenTime, double[] hM_ChB_CenterTime, double[] hM_ChB_CloseTime)
        {
            LM_ChA_OpenTime = lM_ChA_OpenTime;
            LM_ChA_CenterTime = lM_ChA_CenterTime;
            LM_ChA_CloseTime = lM_ChA_CloseTime;
            HM_ChA_OpenTime = hM_ChA_OpenTime;
            HM_ChA_CenterTime = hM_ChA_CenterTime;
            HM_ChA_CloseTime = hM_ChA_CloseTime;
            LM_ChB_OpenTime = lM_ChB_OpenTime;
            LM_ChB_CenterTime = lM_ChB_CenterTime;
            LM_ChB_CloseTime = lM_ChB_CloseTime;
            HM_ChB_OpenTime = hM_ChB_OpenTime;
            HM_ChB_CenterTime = hM_ChB_CenterTime;
            HM_ChB_CloseTime = hM_ChB_CloseTime;
        }
    }

    /// <summary>
    /// Per-group gate time shift and data factor, plus instrument identity, sample rate, ADC
    /// scaling and software version strings.
    /// </summary>
    public class ProtocolInstrumentInfo
    {
        public double LM_GateTimeShift;
        public double LM_DataFactor;
        public double HM_GateTimeShift;
        public double HM_DataFactor;
        public string InstrumentID;
        public string InstrumentType;
        public double SampleRateInMHz;
        public double ADC2Volt;
        public double LateTimeGateAmpFactor;
        public string SAPIVersion;
        public string ControllerVersion;


        /// <summary>
        /// There is no HasSection check in this constructor. Default values are requested first,
        /// and then every field is read through the generic TryGet, whose type follows the field.
        /// </summary>
        public ProtocolInstrumentInfo(ProtocolReader reader, ProtocolMessageCollection? messages = null)
        {
            string section = "InstrumentInfo";
            if (messages == null)
                messages = new ProtocolMessageCollection();

            //default intialised when protocol created from scratch
            reader.GetDouble(section, "LM_GateTimeShift", 0d);
            // The return values of these calls are discarded; only the calls themselves matter,
            // and they must run before the TryGet reads below. The data factors use 1.0 and the
            // other numbers use 0. SampleRateInMHz, SAPIVersion and ControllerVersion get no such
            // call.
            reader.GetDouble(section, "LM_DataFactor", 1.0d);
            reader.GetDouble(section, "HM_GateTimeShift", 0d);
            reader.GetDouble(section, "HM_DataFactor", 1.0d);
            reader.Get(section, "InstrumentID", "");
            reader.Get(section, "InstrumentType", "");
            reader.GetDouble(section, "ADC2Volt", 0d);
            reader.GetDouble(section, "LateTimeGateAmpFactor", 0d);

            // The generic TryGet infers double for the shifts, factors, sample rate and scaling
            // values, and string for the id, type and version keys.
            messages.Message = reader.TryGet(section, "LM_GateTimeShift", out LM_GateTimeShift);
            messages.Message = reader.TryGet(section, "LM_DataFactor", out LM_DataFactor);
            messages.Message = reader.TryGet(section, "HM_GateTimeShift", out HM_GateTimeShift);
            messages.Message = reader.TryGet(section, "HM_DataFactor", out HM_DataFactor);
            messages.Message = reader.TryGet(section, "InstrumentID", out InstrumentID);
            messages.Message = reader.TryGet(section, "InstrumentType", out InstrumentType);
            // No default was requested for SampleRateInMHz, so its result depends only on what the
            // file holds.
            messages.Message = reader.TryGet(section, "SampleRateInMHz", out SampleRateInMHz);
            messages.Message = reader.TryGet(section, "ADC2Volt", out ADC2Volt);
            messages.Message = reader.TryGet(section, "LateTimeGateAmpFactor", out LateTimeGateAmpFactor);
            // The SAPIVersion and ControllerVersion strings have no default call either, and
            // neither has a version exception.
            messages.Message = reader.TryGet(section, "SAPIVersion", out SAPIVersion);
            messages.Message = reader.TryGet(section, "ControllerVersion", out ControllerVersion);
        }

        /// <summary>
        /// Stores each argument as given, with no defaults applied.
        /// </summary>
        public ProtocolInstrumentInfo(double lM_GateTimeShift, double lM_DataFactor, double hM_GateTimeShift, double hM_DataFactor, string instrumentID, string instrumentType, double sampleRateInMHz, double aDC2Volt, double lateTimeGateAmpFactor, string sAPIVersion, string controllerVersion)
        {
            LM_GateTimeShift = lM_GateTimeShift;
            LM_DataFactor = lM_DataFactor;
            HM_GateTimeShift = hM_GateTimeShift;
            HM_DataFactor = hM_DataFactor;
            InstrumentID = instrumentID;
            InstrumentType = instrumentType;
            SampleRateInMHz = sampleRateInMHz;
            ADC2Volt = aDC2Volt;
            LateTimeGateAmpFactor = lateTimeGateAmpFactor;
            SAPIVersion = sAPIVersion;
            ControllerVersion = controllerVersion;
        }

    }
}
