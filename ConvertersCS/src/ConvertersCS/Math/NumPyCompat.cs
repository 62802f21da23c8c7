/*
 * Provides NumPy-like statistics, interpolation and array helpers over read-only lists.
 * ModifiedZScore builds on Median, and Std builds on Mean. ModifiedZScoreFilter turns the scores
 * into a keep-mask. Empty input gives NaN for the scalar reductions and empty arrays for the array
 * results, and no method modifies its input.
 */
namespace ConvertersCS.Math;
/// <summary>
/// A small set of NumPy-style numeric helpers used by the converter pipelines.
/// </summary>
public static class NumPyCompat
{
    public static double Median(IReadOnlyList<double> data)
    {
        int count = data.Count;
        if (count == 0) return double.NaN;
        // Sorting a copy keeps the caller's list untouched; for an even count such as [4,1,3,2],
        // sorting gives [1,2,3,4] and mid=2, so the result is (2+3)/2 = 2.5.
        var arr = data.ToArray();
        Array.Sort(arr);
        int mid = count / 2;
        return count % 2 == 1 ? arr[mid] : (arr[mid - 1] + arr[mid]) / 2.0;
    }

    public static double Mean(IReadOnlyList<double> data)
    {
        int count = data.Count;
        if (count == 0) return double.NaN;
        double sum = 0.0;
        for (int i = 0; i < count; i++) sum += data[i];
        return sum / count;
    }

    public static double Std(IReadOnlyList<double> data)
    {
        int count = data.Count;
        if (count == 0) return double.NaN;
        double mean = Mean(data);
        double sumSq = 0.0;
        for (int i = 0; i < count; i++)
        {
            double d = data[i] - mean;
            sumSq += d * d;
        }
        // Divides by count, not count−1, so this is the population deviation.
        return System.Math.Sqrt(sumSq / count);
    }

    /// <summary>
    /// Modified (median‑absolute‑deviation) z‑scores: <c>0.6745 * (x - median) / mad</c>.
    /// </summary>
    public static double[] ModifiedZScore(IReadOnlyList<double> data)
    {
        int count = data.Count;
        var zscores = new double[count];
        if (count == 0) return zscores;

        double median = Median(data);
        var diff = new double[count];
        for (int i = 0; i < count; i++) diff[i] = System.Math.Abs(data[i] - median);
        double mad = Median(diff);
        // When over half the values equal the median, MAD is zero and every score stays 0, so the
        // filter keeps every point for any positive threshold.
        if (mad == 0.0) return zscores;

        const double scale = 0.6745;
        for (int i = 0; i < count; i++)
            zscores[i] = scale * (data[i] - median) / mad;
        return zscores;
    }

    /// <summary>Returns a boolean mask: <c>true</c> where the absolute z‑score is below threshold.</summary>
    public static bool[] ModifiedZScoreFilter(IReadOnlyList<double> data, double threshold = 3.5)
    {
        var z = ModifiedZScore(data);
        var mask = new bool[z.Length];
        for (int i = 0; i < z.Length; i++) mask[i] = System.Math.Abs(z[i]) < threshold;
        return mask;
    }

    /// <summary>1‑D linear interpolation; outside the range of xp, left/right or the end values are returned.</summary>
    public static double Interp(double x, double[] xp, double[] fp,
                                double? left = null, double? right = null)
    {
        int count = xp.Length;
        if (count == 0) return double.NaN;
        if (x <= xp[0]) return left ?? fp[0];
        if (x >= xp[count - 1]) return right ?? fp[count - 1];
        int lo = 0, hi = count - 1;
        // Binary search keeps xp[lo] <= x < xp[hi], which needs xp to be ascending. With one point
        // the end checks always return, so the loop is never reached.
        while (hi - lo > 1)
        {
            int mid = (lo + hi) / 2;
            if (xp[mid] <= x) lo = mid; else hi = mid;
        }
        // For xp=[0,10], fp=[0,100] and x=2.5, t is 0.25 and the result is 25.
        double t = (x - xp[lo]) / (xp[hi] - xp[lo]);
        return fp[lo] + t * (fp[hi] - fp[lo]);
    }

    public static double[] Interp(IReadOnlyList<double> x, double[] xp, double[] fp,
                                   double? left = null, double? right = null)
    {
        var result = new double[x.Count];
        for (int i = 0; i < x.Count; i++) result[i] = Interp(x[i], xp, fp, left, right);
        return result;
    }

    /// <summary>Argsort ascending; returns indices such that data[idx[0]] is the smallest.</summary>
    public static int[] ArgSort(IReadOnlyList<double> data)
    {
        var indices = new int[data.Count];
        for (int i = 0; i < indices.Length; i++) indices[i] = i;
        // OrderBy is a stable sort, so equal values keep their original index order.
        return indices.OrderBy(i => data[i]).ToArray();
    }

    public static double[] Diff(IReadOnlyList<double> data)
    {
        int count = data.Count;
        // Fewer than two values have no neighbour pairs, so the result is empty rather than NaN.
        if (count <= 1) return Array.Empty<double>();
        var result = new double[count - 1];
        for (int i = 0; i < count - 1; i++) result[i] = data[i + 1] - data[i];
        return result;
    }

    /// <summary>Returns a new array with the elements in reverse order.</summary>
    public static double[] Flip(IReadOnlyList<double> data)
    {
        int n = data.Count;
        var result = new double[n];
        for (int i = 0; i < n; i++) result[i] = data[n - 1 - i];
        return result;
    }
}
