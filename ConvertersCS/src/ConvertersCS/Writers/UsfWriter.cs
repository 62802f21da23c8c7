/*
 * Writes a sounding as USF text. WriteHeader writes a comment block and the sounding keys.
 * WriteSweepHeader writes one sweep's keys and WriteSweepData writes its gate table, and each
 * block ends with "/END". WriteNotes separately appends one summary row to a notes file. Every
 * line ends in a "\n" that is written explicitly, and numbers go through PrintfFormatter or an
 * invariant-culture ToString.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using ConvertersCS.Model;
using FileReaderNET.RALNEVAN;

namespace ConvertersCS.Writers;

using Math = System.Math;

/// <summary>
/// Holds the values WriteHeader needs that it does not read from the Header. The defaults are the
/// running version, EPSG 4326, unit V/AM2 and UsfSoftChannel.Dummy.
/// </summary>
public sealed class UsfHeaderInfo
{
    public string ExeVer = AppVersion.Current;
    public string RalnevanFilePath = string.Empty;
    public bool StationStack = true;
    public string Project = string.Empty;
    public string FileVersionStr = string.Empty;
    public string DatUnit = "V/AM2";
    public int Epsg = 4326;
    public int Dummy = UsfSoftChannel.Dummy;
    public DateTime TimeStart;
    public int LineNo;
    public int StationNo;
    public int NSweep;
    public int NActiveCh;
    public double LongCen;
    public double LatCen;
    public double Topo;
}

public static class UsfWriter
{
    public static void WriteHeader(TextWriter w, Header header, UsfHeaderInfo s)
    {
        var rx = header.RxTxSpecs;
        var inst = header.InstrumentInfo;

        w.Write("//Data from GarviTor instrument, GarviTor.com\n");
        w.Write($"//Created by TEM Data Manager version {s.ExeVer}\n");
        w.Write($"//ralnevan-file name: {s.RalnevanFilePath}\n");
        w.Write(s.StationStack ? "//StackType: StationStack by ralnevan2usf.exe\n" : "//StackType: RawStack\n");
        w.Write($"//InstrumentType: {inst.InstrumentType}\n");
        w.Write($"//InstrumentID: {inst.InstrumentID}\n");
        w.Write($"//ralnevan-FileVersion: {s.FileVersionStr}\n\n");
        w.Write("//USF: Universal Sounding Format\n");
        w.Write($"//SOUNDING_GROUP_NAME: {s.Project}\n");
        w.Write("//SOUNDINGS: 1\n");
        w.Write($"//EPSG: {s.Epsg.ToString(CultureInfo.InvariantCulture)}\n");
        w.Write($"//DUMMY: {s.Dummy.ToString(CultureInfo.InvariantCulture)}\n");
        w.Write("//END\n\n");

        w.Write($"/DATE: {s.TimeStart.ToString("yyyyMMdd", CultureInfo.InvariantCulture)}\n");
        // Time of day as decimal hours, e.g. 14:30:36 gives 14.51, written as "14.51000".
        double daytime = s.TimeStart.Hour + s.TimeStart.Minute / 60.0 + s.TimeStart.Second / 3600.0;
        w.Write($"/DAYTIME:  {PrintfFormatter.F(daytime, 5, 8)}\n");

        w.Write("/ARRAY: FIXED LOOP TEM\n");
        w.Write($"/LOOP_SIZE:  {PrintfFormatter.F(rx.TxLoop_XYLength.X, 3, 6)}, {PrintfFormatter.F(rx.TxLoop_XYLength.Y, 3, 6)}\n");
        w.Write($"/SOUNDING_NAME: Line{PrintfFormatter.Zfill(s.LineNo, 3)}_{PrintfFormatter.Zfill(s.StationNo, 3)}\n");
        // A station stack reports its active channel count as the sweep count, and a raw stack
        // reports NSweep.
        w.Write($"/SWEEPS: {(s.StationStack ? s.NActiveCh : s.NSweep).ToString(CultureInfo.InvariantCulture)}\n");
        w.Write($"/LOCATION:  {PrintfFormatter.F(s.LongCen, 7, 12)}, {PrintfFormatter.F(s.LatCen, 7, 12)}, {PrintfFormatter.F(s.Topo, 2, 8)}\n");
        w.Write($"/COIL_LOCATION:  {PrintfFormatter.F(rx.RxCoil_XYZPos.X, 2, 6)}, {PrintfFormatter.F(rx.RxCoil_XYZPos.Y, 2, 6)}\n");
        w.Write("/Z_DIRECTION: DOWN\n");
        w.Write("/LENGTH_UNITS: M\n");
        w.Write($"/VOLTAGE_UNITS: {s.DatUnit}\n\n");
    }

    public static void WriteSweepHeader(TextWriter w, Header header, UsfSoftChannel ch, int sweepNum, double current, int nskip)
    {
        double[] lpf = header.RxTxSpecs.LPFilter_1order;
        var wfTime = ch.Geo.WaveformTime;
        var wfAmp = ch.Geo.WaveformAmplitude;

        w.Write($"/SWEEP_NUMBER: {sweepNum.ToString(CultureInfo.InvariantCulture)}\n");
        w.Write($"/CURRENT:  {PrintfFormatter.F(current, 2, 6)}\n");
        w.Write($"/FREQUENCY:  {PrintfFormatter.F(ch.Geo.RepFreq, 2, 6)}\n");
        w.Write($"/SWEEP_IS_NOISE: {(ch.Noise ? 1 : 0).ToString(CultureInfo.InvariantCulture)}\n");
        w.Write($"/FIELD_SHIFT_FACTOR:  {PrintfFormatter.F(ch.Geo.FactorShift, 4, 8)}\n");
        w.Write($"/TIME_DELAY:  {PrintfFormatter.E(ch.Geo.TimeShift, 3, 8)}\n");
        // The ramp time is the last waveform time. So wfTime needs at least one entry, and wfAmp
        // needs at least as many entries as wfTime.
        w.Write($"/RAMP_TIME:  {PrintfFormatter.E(wfTime[^1], 6, 12)}\n");
        w.Write($"/TX_TURNONTIME: {UsfSoftChannel.Dummy.ToString(CultureInfo.InvariantCulture)}\n");
        w.Write($"/RAMP_TIME_ON: {UsfSoftChannel.Dummy.ToString(CultureInfo.InvariantCulture)}\n");
        w.Write("/TX_RAMP: ");
        // Every pair except the last is followed by a comma, which gives a comma-separated list of
        // time and amplitude pairs.
        for (int i = 0; i < wfTime.Length - 1; i++)
        {
            w.Write($" {PrintfFormatter.E(wfTime[i], 6, 13)}, {PrintfFormatter.F(wfAmp[i], 4, 7)},");
        }

        int last = wfTime.Length - 1;
        w.Write($" {PrintfFormatter.E(wfTime[last], 6, 13)}, {PrintfFormatter.F(wfAmp[last], 4, 7)}");
        w.Write("\n");
        // The point count leaves out the nskip skipped gates. It matches the rows WriteSweepData
        // writes when that call gets a gtCen of length NGates and the same nskip.
        w.Write($"/POINTS: {(ch.NGates - nskip).ToString(CultureInfo.InvariantCulture)}\n");
        // Needs at least two filter values. Each one is written with no decimals and paired with a
        // fixed 1.00.
        w.Write($"/LOW_PASS:  {PrintfFormatter.F(lpf[0], 0, 8)}, {PrintfFormatter.F(1.0, 2, 5)}, {PrintfFormatter.F(lpf[1], 0, 8)}, {PrintfFormatter.F(1.0, 2, 5)}\n");
        w.Write($"/CHANNEL: {ch.ChNum.ToString(CultureInfo.InvariantCulture)}\n");
        w.Write("/END\n\n");
    }

    public static void WriteSweepData(
        TextWriter w,
        double[] dbdt,
        double[] pstd,
        double[] gtCen,
        int nskip,
        bool stationStack,
        double[] gtOpen,
        double[] gtClose)
    {
        w.Write("        TIME,      VOLTAGE, ERROR_BAR, QUALITY,     TIMEOPEN,    TIMECLOSE\n");
        // The row count comes from gtCen, so dbdt, pstd, gtOpen and gtClose must each be at least
        // as long.
        int nGate = gtCen.Length;
        // Quality starts at 1 for every gate. Gates before nskip are neither checked nor written.
        int[] qual = new int[nGate];
        for (int i = 0; i < nGate; i++)
        {
            qual[i] = 1;
        }

        for (int g = nskip; g < nGate; g++)
        {
            // In a station stack, the first written gate with pstd above 50 and every gate after
            // it get quality 0. For example, pstd values of 10, 60 and 20 from gate 0 give
            // qualities of 1, 0 and 0.
            if (stationStack && pstd[g] > 50)
            {
                for (int k = g; k < nGate; k++)
                {
                    qual[k] = 0;
                }
            }

            w.Write(
                PrintfFormatter.E(gtCen[g], 5, 12) + ", " +
                PrintfFormatter.E(dbdt[g], 5, 12) + ", " +
                PrintfFormatter.F(pstd[g], 2, 8) + ",      " +
                qual[g].ToString(CultureInfo.InvariantCulture) + ",   " +
                PrintfFormatter.E(gtOpen[g], 5, 12) + ", " +
                PrintfFormatter.E(gtClose[g], 5, 12) + "\n");
        }

        w.Write("/END\n\n");
    }

    public static void WriteNotes(string notesPath, string notes, double longCen, double latCen, int lineNo, int stationNo, DateTime timeStart, DateTime timeEnd, string ralnevanFileName)
    {
        var sb = new StringBuilder();
        // The column header is added only when the file is new, so repeated calls append their
        // rows under a single header.
        if (!File.Exists(notesPath))
        {
            sb.Append(
                "X_Longitude   Y_Latitude   LineNo StationNo StackSize(s) FileName                UserNote \n");
        }

        // The stack size is the time span plus 3 seconds, rounded half to even. A span of 12.5 s
        // gives 15.5 and is written as 16, and a span of 13.5 s gives 16.5, which is also written
        // as 16.
        long tsSec = (long)Math.Round((timeEnd - timeStart).TotalSeconds + 3, MidpointRounding.ToEven);
        sb.Append(
            $"{PrintfFormatter.F(longCen, 7, 11)}  {PrintfFormatter.F(latCen, 7, 11)}   " +
            $"{PrintfFormatter.Zfill(lineNo, 3)}    {PrintfFormatter.Zfill(stationNo, 3)}       {PrintfFormatter.D(tsSec, 5)}         \"{ralnevanFileName}\"  \"{notes}\"\n");

        // Line ends become CRLF only after the text is built. The text is then appended as UTF-8
        // without a byte-order mark.
        string text = sb.ToString().Replace("\n", "\r\n");
        File.AppendAllText(notesPath, text, new UTF8Encoding(false));
    }
}
