/*
 * Builds the eight soft channels of a RALNEVAN recording from its header. FromHeader converts
 * microsecond header timing into seconds and Hz. Then SetGeo gives each channel its gate geometry.
 * Low and high moment are each paired with receiver A or B, and each pair has a noise twin that
 * reuses the same geometry. The per-record lists and Nrec start empty or zero here, and
 * GetNumActive totals the Nrec values currently held.
 */
namespace ConvertersCS.Model;

/// <summary>
/// Geometry of a single soft channel.
/// All time fields are in seconds.
/// </summary>
public sealed class UsfGeo
{
    /// <summary>
    /// Arrays default to empty rather than null, so consumers can read Length on an unset channel.
    /// </summary>
    public double[] GateCenTime = Array.Empty<double>();
    public double[] GateOpenTime = Array.Empty<double>();
    public double[] GateCloseTime = Array.Empty<double>();
    public double FactorShift;   // LM_DataFactor or HM_DataFactor
    public double TimeShift;     // gate time shift (s)
    public double FrontGate;     // front gate time minus on-time (s)
    public double RepFreq;       // Hz
    public double[] WaveformTime = Array.Empty<double>();
    public double[] WaveformAmplitude = Array.Empty<double>();
}

/// <summary>One soft channel.</summary>
public sealed class UsfSoftChannel
{
    public int ChNum;
    public bool Noise;
    public int NGates;
    public UsfGeo Geo = new();
    public readonly List<float[]> Dbdt = new();   // per-record dB/dt
    public readonly List<float[]> Std = new();    // per-record STD
    public readonly List<double> Current = new(); // per-record current
    public int Nrec;                              // active record count
    public double CurMean = 1.0;

    public const int Dummy = 99999;
}

/// <summary>The eight soft channels, low and high moment, receiver channels A and B.</summary>
public sealed class UsfChannels
{
    /// <summary>Index 1..8 (index 0 unused).</summary>
    public readonly UsfSoftChannel[] Ch = new UsfSoftChannel[9];

    public UsfChannels()
    {
        // Only indices 1..8 are filled; Ch[0] stays null and must not be accessed.
        for (int i = 1; i <= 8; i++) Ch[i] = new UsfSoftChannel();
    }

    /// <summary>1-based accessor.</summary>
    public UsfSoftChannel this[int n] => Ch[n];

    /// <summary>
    /// Always returns a new array, so the header's own gate arrays are never changed by scaling.
    /// </summary>
    private static double[] Scale(double[] v, double f)
    {
        var r = new double[v.Length];
        for (int i = 0; i < v.Length; i++) r[i] = v[i] * f;
        return r;
    }

    public static UsfChannels FromHeader(FileReaderNET.RALNEVAN.Header header)
    {
        var result = new UsfChannels();
        var ii = header.InstrumentInfo;             // protocol data fields, µs
        var t = header.Timing;
        var g = header.ProcessedGateTimes;
        var rx = header.RxTxSpecs;

        double lmShift = ii.LM_GateTimeShift * 1e-6;
        double hmShift = ii.HM_GateTimeShift * 1e-6;
        // The period is converted from µs to s and inverted; a 1000 µs period gives 0.001 s and
        // 1000 Hz, while a zero period yields infinity.
        double lmRep = 1.0 / (t.LM_PeriodTime * 1e-6);
        double hmRep = 1.0 / (t.HM_PeriodTime * 1e-6);
        // Front gate is element [2] of the front-gate time array minus on-time; for example, 150
        // µs − 100 µs gives 5e-5 s.
        double lmFrontA = (t.LM_FG_ChA_Time[2] - t.LM_OnTime) * 1e-6;
        double hmFrontA = (t.HM_FG_ChA_Time[2] - t.HM_OnTime) * 1e-6;
        double lmFrontB = (t.LM_FG_ChB_Time[2] - t.LM_OnTime) * 1e-6;
        double hmFrontB = (t.HM_FG_ChB_Time[2] - t.HM_OnTime) * 1e-6;

        // One scaled time array is shared by the four channels of that moment, while the amplitude
        // arrays are the header's own arrays, unscaled and shared.
        var lmWfT = Scale(rx.LM_Waveform_Time, 1e-6);
        var lmWfA = rx.LM_Waveform_Amplitude;
        var hmWfT = Scale(rx.HM_Waveform_Time, 1e-6);
        var hmWfA = rx.HM_Waveform_Amplitude;

        // LM channels A (1, 3 noise)
        SetGeo(result[1], ii.LM_DataFactor, lmShift, lmFrontA, g.LM_ChA_CenterTime, g.LM_ChA_OpenTime, g.LM_ChA_CloseTime, lmRep, lmWfT, lmWfA, 1, noise: false);
        // The noise channel receives exactly the same geometry as its signal partner and differs
        // only in ChNum and the Noise flag.
        SetGeo(result[3], ii.LM_DataFactor, lmShift, lmFrontA, g.LM_ChA_CenterTime, g.LM_ChA_OpenTime, g.LM_ChA_CloseTime, lmRep, lmWfT, lmWfA, 3, noise: true);
        // HM channels A (2, 4 noise)
        SetGeo(result[2], ii.HM_DataFactor, hmShift, hmFrontA, g.HM_ChA_CenterTime, g.HM_ChA_OpenTime, g.HM_ChA_CloseTime, hmRep, hmWfT, hmWfA, 2, noise: false);
        SetGeo(result[4], ii.HM_DataFactor, hmShift, hmFrontA, g.HM_ChA_CenterTime, g.HM_ChA_OpenTime, g.HM_ChA_CloseTime, hmRep, hmWfT, hmWfA, 4, noise: true);
        // LM channels B (5, 7 noise)
        SetGeo(result[5], ii.LM_DataFactor, lmShift, lmFrontB, g.LM_ChB_CenterTime, g.LM_ChB_OpenTime, g.LM_ChB_CloseTime, lmRep, lmWfT, lmWfA, 5, noise: false);
        SetGeo(result[7], ii.LM_DataFactor, lmShift, lmFrontB, g.LM_ChB_CenterTime, g.LM_ChB_OpenTime, g.LM_ChB_CloseTime, lmRep, lmWfT, lmWfA, 7, noise: true);
        // HM channels B (6, 8 noise)
        SetGeo(result[6], ii.HM_DataFactor, hmShift, hmFrontB, g.HM_ChB_CenterTime, g.HM_ChB_OpenTime, g.HM_ChB_CloseTime, hmRep, hmWfT, hmWfA, 6, noise: false);
        SetGeo(result[8], ii.HM_DataFactor, hmShift, hmFrontB, g.HM_ChB_CenterTime, g.HM_ChB_OpenTime, g.HM_ChB_CloseTime, hmRep, hmWfT, hmWfA, 8, noise: true);

        return result;
    }

    private static void SetGeo(UsfSoftChannel ch, double factor, double shift, double front,
        double[] cen, double[] open, double[] close, double rep, double[] wfT, double[] wfA,
        int chNum, bool noise)
    {
        ch.ChNum = chNum;
        ch.Noise = noise;
        ch.Geo.FactorShift = factor;
        ch.Geo.TimeShift = shift;
        ch.Geo.FrontGate = front;
        // Gate times are copied and scaled to seconds, but the waveform arrays below are stored by
        // reference.
        ch.Geo.GateCenTime = Scale(cen, 1e-6);
        ch.Geo.GateOpenTime = Scale(open, 1e-6);
        ch.Geo.GateCloseTime = Scale(close, 1e-6);
        ch.Geo.RepFreq = rep;
        ch.Geo.WaveformTime = wfT;
        ch.Geo.WaveformAmplitude = wfA;
    }

    /// <summary>Clears the record counts of channels 5..8, then counts channels with records. Returns (nchan, numrec).</summary>
    public (int nChan, int numRec) GetNumActive()
    {
        // Zeroing channels 5..8 first means only channels 1..4 can contribute, and the B-channel
        // counts are lost; for Nrec 10,0,5,0 on channels 1–4 the result is (2, 15).
        Ch[5].Nrec = 0;
        Ch[6].Nrec = 0;
        Ch[7].Nrec = 0;
        Ch[8].Nrec = 0;
        int nChan = 0, numRec = 0;
        for (int i = 1; i <= 8; i++)
            if (Ch[i].Nrec > 0) { nChan++; numRec += Ch[i].Nrec; }
        return (nChan, numRec);
    }
}
