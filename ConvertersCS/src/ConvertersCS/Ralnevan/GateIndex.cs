namespace ConvertersCS.Ralnevan;

/// <summary>
/// Converts RALNEVAN gate pair indices (1-based, sample units of 250 ns) into gate times
/// relative to the trigger.
/// </summary>
public static class GateIndex
{
    /// <summary>
    /// Index 1 maps to time 0 before onTime is subtracted. Example: index 41 with onTime 0 gives 40
    /// × 250 ns = 10 µs.
    /// </summary>
    public static (double[] timeStart, double[] timeEnd, double[] time, double[] gateWidth) GateIdx2GateTime(
        int[] idxBegin, int[] idxEnd, double onTime)
    {
        const double sampleInterval = 250e-9;
        int n = idxBegin.Length;
        var tstart = new double[n];
        var tend = new double[n];
        var time = new double[n];
        var width = new double[n];

        for (int i = 0; i < n; i++)
        {
            tstart[i] = (idxBegin[i] - 1) * sampleInterval - onTime;
            tend[i] = (idxEnd[i] - 1) * sampleInterval - onTime;
            width[i] = tend[i] - tstart[i];
            // The geometric mean needs non-negative times, so gates starting before zero use the
            // arithmetic midpoint instead. Example: 10 µs and 40 µs give 20 µs.
            time[i] = tstart[i] < 0.0 ? (tstart[i] + tend[i]) * 0.5 : System.Math.Sqrt(tstart[i] * tend[i]);
        }
        return (tstart, tend, time, width);
    }
}
