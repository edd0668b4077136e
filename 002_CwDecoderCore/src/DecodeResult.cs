/*
 * Packages one decode's text, characters, timings and per-window predictions into a record whose
 * optional extras are set by initializer. Lines and the confidence percentiles are recomputed on
 * every access from Words and Prediction.Conf.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static CwDecoder.Core.Stage2;

namespace CwDecoder.Core;

/// <summary>Full V3 result: text + per-character timings + per-window probabilities.</summary>
public sealed record DecodeResult(
    string Text,
    List<DecodedChar> Chars,
    Dictionary<int, Timing> Timings,
    Prediction Prediction)
{
    /// <summary>Word-grouped characters and detected repeats.</summary>
    public List<Word> Words { get; init; } = new();
    /// <summary>
    /// Starts as an empty list rather than null, so readers can enumerate it when no repeats were
    /// set.
    /// </summary>
    public List<RepeatCandidate> Repeats { get; init; } = new();

    /// <summary>The decoder's raw output BEFORE the Stage 5 Viterbi / replacement-word pass ran (empty if the pass isn't applicable).</summary>
    public string RawText { get; init; } = "";

    /// <summary>The <c>TimingLock</c> result from the up-front hint-estimation pass (null when no such pass ran).</summary>
    public TimingLock.Result? Lock { get; init; }

    /// <summary>How many positions the Stage 5 Viterbi / replacement-word pass overrode (diagnostic).</summary>
    public int MachineReplaced { get; init; }

    /// <summary>Word-level text lines — the natural lines of the message (a pause > 2.5 s breaks a line).</summary>
    public List<(int Op, string Text)> Lines() => Stage2.TextLines(Words, Stage2.LinePauseS);

    /// <summary>Median per-window confidence.</summary>
    public double ConfP50 => Percentile(Prediction.Conf, 50);
    /// <summary>90th-percentile per-window confidence.</summary>
    public double ConfP90 => Percentile(Prediction.Conf, 90);

    /// <summary>
    /// Picks the element at index round(q/100 × (n−1)); for five values and q = 90, 3.6 rounds to
    /// index 4, the largest.
    /// </summary>
    private static double Percentile(float[] x, double q)
    {
        // Sorts a new double array, leaving Prediction.Conf in its original order.
        var a = x.Select(v => (double)v).ToArray(); Array.Sort(a);
        // An empty input yields NaN, and Min keeps the index within the array.
        return a.Length == 0 ? double.NaN : a[(int)Math.Min(a.Length - 1, Math.Round(q / 100 * (a.Length - 1)))];
    }
}
