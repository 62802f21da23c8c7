/*
 * Shifts GPS track positions along the path by a per-sample lag distance, and cleans Rx-Tx
 * distance and altitude series. LagCorrectionsGps copies its inputs and can reverse them so that
 * the lag is taken toward later samples. It then walks back along summed step distances to find
 * the segment that holds each lagged point, and linearly interpolates position, topography and,
 * for one instrument type, water depth there. InterpUtmByTime resamples a track at new times.
 * ProcessRxTxDist fills missing distances from a second source and by interpolation over index,
 * and Alt13xToNegative rewrites altitudes whose integer text starts with 13. None of these methods
 * modify the arrays passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ConvertersCS.Math;

namespace ConvertersCS.Geo;

using Math = System.Math;

/// <summary>
/// Lag (GPS insertion) corrections.
/// </summary>
public static class Lag
{
    /// <summary>
    /// A step leaving a sample whose speed is below this value counts as zero distance, so a held
    /// GPS does not advance the lag walk.
    /// </summary>
    private const double HoldSpeedLimit = 0.4;
    /// <summary>
    /// Lagged points interpolated on a source segment longer than this are marked not in use.
    /// </summary>
    private const double MaxInterpDist = 30.0;

    /// <summary>
    /// Reorders the samples by ascending time through ArgSort, so the tables given to
    /// NumPyCompat.Interp are time-ordered, then interpolates X and Y separately at each requested
    /// time. All three input arrays must be the same length.
    /// </summary>
    public static (double[] interpX, double[] interpY) InterpUtmByTime(double[] timesIn, double[] utmXin, double[] utmYin, double[] timesOut)
    {
        var idx = NumPyCompat.ArgSort(timesIn);
        var t = new double[timesIn.Length];
        var x = new double[timesIn.Length];
        var y = new double[timesIn.Length];
        for (int i = 0; i < idx.Length; i++)
        {
            t[i] = timesIn[idx[i]];
            x[i] = utmXin[idx[i]];
            y[i] = utmYin[idx[i]];
        }
        var ix = NumPyCompat.Interp(timesOut, t, x);
        var iy = NumPyCompat.Interp(timesOut, t, y);
        return (ix, iy);
    }

    /// <summary>
    /// Corrected arrays, with one entry per input sample, in the caller's original order.
    /// </summary>
    public sealed class LagResult
    {
        public double[] UtmX = Array.Empty<double>();
        public double[] UtmY = Array.Empty<double>();
        public double[] Topo = Array.Empty<double>();
        public double[] WaterDepth = Array.Empty<double>();
        /// <summary>
        /// False where the lagged point lies on a segment longer than MaxInterpDist.
        /// </summary>
        public bool[] Inuse = Array.Empty<bool>();
    }

    /// <summary>
    /// Every input array must have at least n = utmX.Length entries. The lag is taken toward
    /// earlier samples. With forward true, all arrays are reversed first and the outputs are
    /// reversed back, so the lag reaches toward later samples instead. lagDist is used by absolute
    /// value, so its sign never picks the direction.
    /// </summary>
    public static LagResult LagCorrectionsGps(bool forward, double[] utmX, double[] utmY, double[] topo,
        double[] waterDepth, double[] speed, string instrumentType, double[] lagDist)
    {
        int n = utmX.Length;
        // The In copies are read as the source track and the Out copies receive the results, so
        // the caller's arrays stay untouched.
        var utmXin = (double[])utmX.Clone();
        var utmYin = (double[])utmY.Clone();
        var utmXout = (double[])utmX.Clone();
        var utmYout = (double[])utmY.Clone();
        var topoOut = (double[])topo.Clone();
        var topoIn = (double[])topo.Clone();
        var waterDepthOut = (double[])waterDepth.Clone();
        var waterDepthIn = (double[])waterDepth.Clone();
        var speedC = (double[])speed.Clone();
        var lagDistC = (double[])lagDist.Clone();

        if (forward)
        {
            utmXin = NumPyCompat.Flip(utmXin);
            utmYin = NumPyCompat.Flip(utmYin);
            utmXout = NumPyCompat.Flip(utmXout);
            utmYout = NumPyCompat.Flip(utmYout);
            topoOut = NumPyCompat.Flip(topoOut);
            topoIn = NumPyCompat.Flip(topoIn);
            waterDepthOut = NumPyCompat.Flip(waterDepthOut);
            waterDepthIn = NumPyCompat.Flip(waterDepthIn);
            speedC = NumPyCompat.Flip(speedC);
            lagDistC = NumPyCompat.Flip(lagDistC);
        }

        // utmDist[i] is the step from sample i to i + 1, giving n - 1 entries; it is empty when n
        // is 0 or 1.
        var utmDist = new double[Math.Max(0, n - 1)];
        for (int i = 0; i < n - 1; i++)
        {
            double dx = utmXin[i + 1] - utmXin[i];
            double dy = utmYin[i + 1] - utmYin[i];
            utmDist[i] = Math.Sqrt(dx * dx + dy * dy);
            if (speedC[i] < HoldSpeedLimit)
                utmDist[i] = 0;
        }

        var inuse = new bool[n];
        for (int i = 0; i < n; i++)
            inuse[i] = true;

        // Leading samples whose distance from the first sample is still short of their own lag are
        // pinned to the first position. Example: steps of 5 and a lag of 12 pin samples 0, 1 and 2
        // (at distances 0, 5 and 10) and stop at sample 3 (at 15).
        double posDist = 0;
        int nzero = 0;
        for (; nzero < utmDist.Length && posDist < Math.Abs(lagDistC[nzero]); posDist += utmDist[nzero], nzero++)
        {
            utmXout[nzero] = utmXin[0];
            utmYout[nzero] = utmYin[0];
        }

        // Water depth is interpolated only for this instrument type; otherwise the cloned input
        // depth is returned.
        bool floatEm = instrumentType.Trim().ToLowerInvariant() == "floatem";

        if (nzero < n - 1)
        {
            for (int k = nzero; k < n; k++)
            {
                double dist = 0;
                int nposdist = 0;
                // Walks back from k, adding step distances until they reach the lag. nposdist ends
                // as the number of steps taken and dist as their sum.
                while (dist < Math.Abs(lagDistC[k]))
                {
                    nposdist++;
                    if (k - nposdist < 0)
                        break;
                    dist += utmDist[k - nposdist];
                }

                // If the walk ran past the first sample, or the segment would end past the last
                // sample (zero lag at the last sample), the output keeps its cloned input value.
                if (k - nposdist < 0 || k - nposdist + 1 >= n)
                    continue;

                var xA = utmXin[k - nposdist];
                var yA = utmYin[k - nposdist];
                var tA = topoIn[k - nposdist];
                var xB = utmXin[k - nposdist + 1];
                var yB = utmYin[k - nposdist + 1];
                var tB = topoIn[k - nposdist + 1];
                // dist overshoots the lag by dist - lag, measured forward from A. Example: steps
                // of 5, lag 12, k = 5 walks back three steps to dist 15, so A = 2, B = 3 and frac
                // = 3 / 5 = 0.6, which is 12 back from sample 5.
                double frac = (dist - Math.Abs(lagDistC[k])) / utmDist[k - nposdist];
                utmXout[k] = xA + frac * (xB - xA);
                utmYout[k] = yA + frac * (yB - yA);
                topoOut[k] = tA + frac * (tB - tA);
                if (floatEm)
                {
                    double wA = waterDepthIn[k - nposdist];
                    double wB = waterDepthIn[k - nposdist + 1];
                    waterDepthOut[k] = wA + frac * (wB - wA);
                }

                // Uses the raw segment length, not the held step, so a long gap is flagged even
                // when low speed zeroed its step.
                double distIn = Math.Sqrt((xA - xB) * (xA - xB) + (yA - yB) * (yA - yB));
                if (distIn > MaxInterpDist)
                    inuse[k] = false;
            }
        }

        // Only the outputs go back to the caller, so only they are reversed back.
        if (forward)
        {
            utmXout = NumPyCompat.Flip(utmXout);
            utmYout = NumPyCompat.Flip(utmYout);
            topoOut = NumPyCompat.Flip(topoOut);
            waterDepthOut = NumPyCompat.Flip(waterDepthOut);
            inuse = FlipBool(inuse);
        }

        return new LagResult
        {
            UtmX = utmXout,
            UtmY = utmYout,
            Topo = topoOut,
            WaterDepth = waterDepthOut,
            Inuse = inuse,
        };
    }

    /// <summary>
    /// Returns a reversed copy, used for inuse because the Flip calls here take double arrays.
    /// </summary>
    private static bool[] FlipBool(bool[] v)
    {
        var r = new bool[v.Length];
        for (int i = 0; i < v.Length; i++)
            r[i] = v[v.Length - 1 - i];
        return r;
    }

    /// <summary>
    /// Builds one Rx-Tx distance per sample. It takes the UWB value first, the B-field value where
    /// UWB is NaN, and fills the remaining gaps by linear interpolation over sample index. When the
    /// two inputs are not both all-NaN, distBfield must be at least as long as distUwb.
    /// </summary>
    public static double[] ProcessRxTxDist(double[] distUwb, double[] distBfield, double rxTxDistSts)
    {
        var proc = (double[])distUwb.Clone();
        // Empty arrays also count as all NaN and return an empty copy; otherwise every entry
        // becomes rxTxDistSts.
        bool allNaN = distUwb.All(double.IsNaN);
        bool allNaN2 = distBfield.All(double.IsNaN);
        if (allNaN && allNaN2)
        {
            for (int i = 0; i < proc.Length; i++)
            {
                if (double.IsNaN(proc[i]))
                    proc[i] = rxTxDistSts;
            }
            return proc;
        }

        for (int i = 0; i < proc.Length; i++)
        {
            if (double.IsNaN(distUwb[i]))
                proc[i] = distBfield[i];
        }

        var indsVals = new List<int>();
        for (int i = 0; i < proc.Length; i++)
        {
            if (!double.IsNaN(proc[i]))
                indsVals.Add(i);
        }

        // When no index holds a value, the gaps stay NaN.
        if (indsVals.Count == 0)
            return proc;

        double vals0 = proc[indsVals[0]];
        double valsN = proc[indsVals[^1]];
        // A single value cannot give a slope, so it fills every gap.
        if (indsVals.Count == 1)
        {
            for (int i = 0; i < proc.Length; i++)
            {
                if (double.IsNaN(proc[i]))
                    proc[i] = vals0;
            }
            return proc;
        }

        var xi = indsVals.Select(i => (double)i).ToArray();
        var fp = indsVals.Select(i => proc[i]).ToArray();

        for (int i = 0; i < proc.Length; i++)
        {
            if (!double.IsNaN(proc[i]))
                continue;
            // Example: proc [NaN, 2, NaN, 4] gives xi [1, 3] and fp [2, 4], so index 2 gets 3.
            // vals0 and valsN are passed as the end values.
            proc[i] = NumPyCompat.Interp(i, xi, fp, vals0, valsN);
        }

        return proc;
    }

    /// <summary>
    /// Rewrites altitudes whose truncated integer text starts with 13 and has more digits,
    /// replacing them with minus the digits after 13: 137 becomes -7 and 1305 becomes -5. This
    /// happens only when serialNumber0 is 2 or less.
    /// </summary>
    public static double[] Alt13xToNegative(double[] altIn, int serialNumber0)
    {
        var altOut = (double[])altIn.Clone();
        try
        {
            if (serialNumber0 > 2)
                return altOut;

            // The cast truncates, so 137.8 gives "137"; negative values start with "-" and are
            // never flagged.
            var altStr = altIn.Select(a => ((int)a).ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            var shouldMakeNegative = new bool[altIn.Length];
            var negIdx = new List<int>();
            for (int i = 0; i < altStr.Length; i++)
            {
                shouldMakeNegative[i] = altStr[i].StartsWith("13", StringComparison.Ordinal) && altStr[i].Length > 2;
                if (shouldMakeNegative[i])
                    negIdx.Add(i);
            }

            if (negIdx.Count == 0)
                return altOut;

            // If any flagged value has five or more digits (13120 becomes -120), every flagged
            // value is converted without further checks.
            bool anyLongerThan4 = negIdx.Any(i => altStr[i].Length > 4);
            if (anyLongerThan4)
            {
                foreach (int i in negIdx)
                    altOut[i] = double.Parse("-" + altStr[i][2..], System.Globalization.CultureInfo.InvariantCulture);
                return altOut;
            }

            // With every sample flagged there are no neighbours to compare against. Uniform
            // lengths of 3 or of 4 digits are left as they are, and mixed lengths are converted.
            bool allShould = shouldMakeNegative.All(b => b);
            if (allShould)
            {
                bool allLen3 = negIdx.All(i => altStr[i].Length == 3);
                bool allLen4 = negIdx.All(i => altStr[i].Length == 4);
                if (allLen3 || allLen4)
                    return altOut;
                foreach (int i in negIdx)
                    altOut[i] = double.Parse("-" + altStr[i][2..], System.Globalization.CultureInfo.InvariantCulture);
                return altOut;
            }

            var nonNeg = new List<int>();
            for (int i = 0; i < altIn.Length; i++)
            {
                if (!shouldMakeNegative[i])
                    nonNeg.Add(i);
            }
            if (nonNeg.Count == 0)
                return altOut;

            var xi = nonNeg.Select(i => (double)i).ToArray();
            var fp = nonNeg.Select(i => altIn[i]).ToArray();
            double leftV = altIn[nonNeg[0]];
            double rightV = altIn[nonNeg[^1]];

            // Each flagged value keeps whichever of its original and converted forms lies closer
            // to the value interpolated from the unflagged samples. Example: unflagged 3 and 5 at
            // indices 0 and 2 give 4 at index 1; |135 - 4| = 131 exceeds |-5 - 4| = 9, so 135
            // becomes -5.
            foreach (int i in negIdx)
            {
                double interpVal = NumPyCompat.Interp(i, xi, fp, leftV, rightV);
                double negAlt = double.Parse("-" + altStr[i][2..], System.Globalization.CultureInfo.InvariantCulture);
                double diffAbs = Math.Abs(altIn[i] - interpVal);
                double difffAbsNeg = Math.Abs(negAlt - interpVal);
                if (diffAbs > difffAbsNeg)
                    altOut[i] = negAlt;
            }

            return altOut;
        }
        catch
        {
            // Any exception returns the caller's own array rather than the copy.
            return altIn;
        }
    }
}
