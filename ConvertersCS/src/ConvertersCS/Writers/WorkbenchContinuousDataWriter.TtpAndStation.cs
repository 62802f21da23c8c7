/*
 * Writes a column-mapping settings text for the .xyz data matrix and defines a per-station
 * aggregate record. WriteTtp takes the start and end offsets that WriteHeader returns, and the
 * same selected-channel list, and numbers each column to match the header WriteHeader emits. That
 * header has 18 fixed columns, then one current column per channel, then each channel's dbdt block
 * followed by its std block.
 */
using System.Text;
using FileReaderNET.RALNEVAN;

namespace ConvertersCS.Writers;

public static partial class WorkbenchContinuousDataWriter
{
    public static void WriteTtp(StringBuilder sb, Header header, int[] start, int[] end,
        List<int> sch, string exeVer)
    {
        var instr = header.InstrumentInfo;
        // The trimmed, lowercased type selects the optional mappings below, while the DataType
        // line keeps the original casing.
        string instrType = instr.InstrumentType.Trim().ToLowerInvariant();
        int nCh = start.Length;

        sb.Append($";Created by TEM Data Manager version {exeVer}\n\n");
        sb.Append("[General]\n");
        sb.Append("DataType=          " + instr.InstrumentType.Trim() + "\n");
        sb.Append("DataUnit=          V\n");
        sb.Append("Normalization=     Rx area\n");
        sb.Append("TimeImportMode=    From file\n");
        sb.Append("DateFormat=        yyyy/mm/dd\n");
        sb.Append("TimeFormat=        hh:nn:ss.zzz\n");
        sb.Append("CurrentImportMode= From file\n");
        sb.Append("DummyValue=        nan\n");
        sb.Append("Commentline=       /\n");
        sb.Append("DelimiterIndex=    2\n");
        sb.Append("Decimation=        1\n");
        sb.Append("FromEPSG=          4326\n\n");

        sb.Append("[ColumnMapping]\n");
        sb.Append("Date=              1\n");
        sb.Append("Time=              2\n");
        sb.Append("Y=                 3\n");
        sb.Append("X=                 4\n");
        sb.Append("Topography=        5\n");
        sb.Append("Speed=             6\n");
        sb.Append("COG=               7\n");
        // WriteData writes columns 8 to 11 in every row; only the instrument types named here get
        // mappings for them, and the later column numbers stay the same either way.
        if (instrType == "floatem") sb.Append("WaterDepth=        8\n");
        if (instrType == "tem2go")
        {
            sb.Append("RxTxDist=          9\n");
            sb.Append("RxHeight=         10\n");
            sb.Append("TxHeight=         11\n");
        }
        sb.Append("TxTemperature=    12\n");
        sb.Append("TxVoltOn=         13\n");
        sb.Append("TxVoltBat=        14\n\n");

        // Current columns begin right after the 18 fixed columns (Date through Ngates in
        // WriteHeader), so with two channels they land on 19 and 20.
        int countr = 19;
        int endpno = 0;
        for (int chNum = 0; chNum < nCh; chNum++)
        {
            // sch holds zero-based channel indices, so channel 0 is labeled Ch01 and channel 3 is
            // labeled Ch04.
            sb.Append("Current_Ch0" + (sch[chNum] + 1) + "=     " + (countr + chNum) + "\n");
            endpno = chNum;
        }
        sb.Append("\n");
        // endpno ends as nCh - 1, so countr becomes the last current column. Two channels give 19
        // + 1 = 20, and the first gate column is then 20 + 1 = 21.
        countr += endpno;

        int gateCounter = 0;
        for (int i = 0; i < nCh; i++)
        {
            // WriteHeader adds 2 per gate, so end - start halves to the channel's gate count; 20
            // gates give a span of 40 and a len of 20.
            int len = (end[i] - start[i]) / 2;
            for (int j = 0; j < len; j++)
            {
                gateCounter++;
                sb.Append("Gate_Ch0" + (sch[i] + 1) + "_" + PrintfFormatter.Zfill(j + 1, 2) + "=     " + PrintfFormatter.Zfill(gateCounter + countr, 2) + "\n");
            }
            // gateCounter still advances when no STD line is written, so the std columns stay
            // reserved and the next channel's gate numbers keep matching the data layout.
            for (int j = 0; j < len; j++)
            {
                gateCounter++;
                if (instrType is "ttem" or "floatem")
                {
                    sb.Append("STD_Ch0" + (sch[i] + 1) + "_" + PrintfFormatter.Zfill(j + 1, 2) + "=      " + PrintfFormatter.Zfill(gateCounter + countr, 2) + "\n");
                }
            }
        }
    }
}

/// <summary>Per-line/station aggregate.</summary>
public sealed class WorkbenchStation
{
    public int LineNo;
    public int StationNo;
    public string Project = string.Empty;
    public string RalnevanName = string.Empty;
    public double Lat, Long, Topo;
    public DateTime DTime;
    public string Notes = string.Empty;
    /// <summary>
    /// The four dictionaries share the same int key type and are readonly references, so entries
    /// can be added or replaced but the dictionary objects themselves cannot be reassigned.
    /// </summary>
    public readonly Dictionary<int, double[]> Dbdt = new();
    public readonly Dictionary<int, double[]> Std = new();
    public readonly Dictionary<int, double> Current = new();
    public readonly Dictionary<int, int> NGates = new();
}
