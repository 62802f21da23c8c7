/*
 * Rewrites and derives transmitter waveform and gate-time arrays. ConversionWaveform replaces the
 * low- and high-moment waveform arrays in the header. Files with major version 1 or lower are
 * first cut to one half-cycle by Reduce2Single, and MakeAlternating then prepends a negated copy
 * shifted back by one period. Since the header arrays are overwritten, running it twice on one
 * header would double them again. AdjustTimeOpenClose separately narrows gate windows.
 */
using FileReaderNET.RALNEVAN;
using ConvertersCS.Ralnevan;

namespace ConvertersCS.Waveform;

using Math = System.Math;

internal static class ConversionWaveform
{
    public static void ApplyAlternatingWaveform(Header header)
    {
        var rxtx = header.RxTxSpecs;
        double[] lmTime = rxtx.LM_Waveform_Time;
        double[] lmAmp = rxtx.LM_Waveform_Amplitude;
        double[] hmTime = rxtx.HM_Waveform_Time;
        double[] hmAmp = rxtx.HM_Waveform_Amplitude;

        // Version 1 files store an alternating waveform; reduce it to one half-cycle first.
        if (header.Meta.Version_Major <= 1)
        {
            (lmTime, lmAmp) = WaveformBuilder.Reduce2Single(lmTime, lmAmp, header.Timing.LM_OnTime);
            (hmTime, hmAmp) = WaveformBuilder.Reduce2Single(hmTime, hmAmp, header.Timing.HM_OnTime);
        }

        (rxtx.LM_Waveform_Time, rxtx.LM_Waveform_Amplitude) = WaveformBuilder.MakeAlternating(lmTime, lmAmp, header.Timing.LM_PeriodTime);
        (rxtx.HM_Waveform_Time, rxtx.HM_Waveform_Amplitude) = WaveformBuilder.MakeAlternating(hmTime, hmAmp, header.Timing.HM_PeriodTime);
    }
}

/// <summary>
/// Waveform post-processing helpers used by XYZ conversion.
/// </summary>
public static class WaveformBuilder
{
    /// <summary>
    /// Keep only first half-cycle for LM/HM waveform when old alternating waveform is stored.
    /// </summary>
    public static (double[] Time, double[] Amplitude) Reduce2Single(double[] wTime, double[] wAmplitude, int onTimeUs)
    {
        if (wTime.Length == 0)
            return (wTime, wAmplitude);

        // Only waveforms starting more than 5% before the on-time are cut. Example: onTimeUs 1000
        // with times -3000, -2000, -1000, 0: since -3000 < -1050 and exactly one time rounds to
        // -1000, the result starts at index 2.
        if (wTime[0] < -onTimeUs * 1.05)
        {
            int count = 0;
            int last = -1;
            for (int i = 0; i < wTime.Length; i++)
            {
                if (Math.Round(wTime[i]) == -onTimeUs)
                {
                    count++;
                    last = i;
                }
            }

            int start;
            if (count == 1)
            {
                start = last;
            }
            else
            {
                // With zero or several matches, the cut starts one sample before the first
                // positive amplitude; with no positive amplitude this gives -2, which the clamp
                // below turns into 0.
                int firstPositive = -1;
                for (int i = 0; i < wAmplitude.Length; i++)
                {
                    if (wAmplitude[i] > 0.0)
                    {
                        firstPositive = i;
                        break;
                    }
                }

                start = firstPositive - 1;
            }

            if (start < 0)
                start = 0;

            // Range slicing copies, so the input arrays stay unchanged.
            return (wTime[start..], wAmplitude[start..]);
        }

        return (wTime, wAmplitude);
    }

    /// <summary>
    /// Narrow each gate's open/close times by alfa/4 of its width, in log (tapSymLog == 1) or linear scale.
    /// </summary>
    public static (double[] Open, double[] Close) AdjustTimeOpenClose(
        double[] open, double[] close, double[] center, int tapSymLog, double alfa)
    {
        int n = open.Length;
        var newOpen = new double[n];
        var newClose = new double[n];

        for (int i = 0; i < n; i++)
        {
            if (tapSymLog == 1)
            {
                // Log mode moves both ends inward by the same log step, which keeps the geometric
                // centre. Example: open 10, close 1000, alfa 1 gives delta 2 and adjust 0.5, so
                // 31.6 and 316.2. Non-positive times give NaN or -Infinity.
                double delta = Math.Log10(close[i]) - Math.Log10(open[i]);
                double adjust = alfa / 4.0 * delta;
                newOpen[i] = Math.Pow(10.0, Math.Log10(open[i]) + adjust);
                newClose[i] = Math.Pow(10.0, Math.Log10(close[i]) - adjust);
            }
            else
            {
                // Linear mode keeps the arithmetic midpoint: open 10, close 30, alfa 1 gives 15
                // and 25.
                double delta = close[i] - open[i];
                double adjust = alfa / 4.0 * delta;
                newOpen[i] = open[i] + adjust;
                newClose[i] = close[i] - adjust;
            }
        }

        return (newOpen, newClose);
    }

    /// <summary>
    /// Build full alternating waveform [-half then +half] with period shift on negative branch.
    /// </summary>
    public static (double[] Time, double[] Amplitude) MakeAlternating(double[] singleTime, double[] singleAmplitude, int periodTimeUs)
    {
        int n = singleTime.Length;
        var time = new double[n * 2];
        var amp = new double[n * 2];

        for (int i = 0; i < n; i++)
        {
            // Example: times 0, 100 with amplitudes 1, 0.5 and period 500 give times -500, -400,
            // 0, 100 and amplitudes -1, -0.5, 1, 0.5.
            time[i] = singleTime[i] - periodTimeUs;
            amp[i] = -singleAmplitude[i];
        }

        for (int i = 0; i < n; i++)
        {
            time[n + i] = singleTime[i];
            amp[n + i] = singleAmplitude[i];
        }

        return (time, amp);
    }
}
