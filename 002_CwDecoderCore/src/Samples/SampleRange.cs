/*
 * Turns caption timings into the audio to export. Pick pads, merges and caps the line ranges; Cut
 * removes transmission spans from the resulting list; Layout places the remaining pieces one after
 * another in the output, using sample counts from a caller-supplied function at 8000 samples per
 * second. Each function's output has the shape the next one takes, and none of them keep state.
 */
namespace CwDecoder.Core.Samples;

/// <summary>A piece of source audio (source seconds) and where it starts in the exported
/// audio.</summary>
public readonly record struct SampleSegment(double SrcT0, double SrcT1, double AudioT0)
{
    public double Length => SrcT1 - SrcT0;
}

/// <summary>Which buffered audio to put in a sample FLAC and where the captions sit in it:
/// the lines, padded and merged (source-time domain), capped at 10 min, then cut around
/// anything marked as transmission. Pure functions on caption data.</summary>
public static class SampleRange
{
    public const double PadS = 3.0;             // lead-in so the net is followable
    public const double MergeS = 20.0;          // gap bridged when stitching
    public const double MaxTotalS = 600.0;      // 10 min cap

    /// <summary>[(a,b,transmitting)] → merged ranges covering the lines, padded and clipped
    /// to <paramref name="lo"/>..<paramref name="hi"/>; when any line marks transmission,
    /// only those lines are used.</summary>
    public static List<(double From, double To)> Pick(
        IEnumerable<(double S, double E, bool Tx)> lines, double lo, double hi)
    {
        // Lines with zero or reversed length are dropped first.
        var all = lines.Where(l => l.E > l.S).ToList();
        var near = all.Any(l => l.Tx) ? all.Where(l => l.Tx).ToList() : all;

        var ranges = new List<(double From, double To)>();
        foreach (var l in near.OrderBy(l => l.S))
        {
            // Example: lines (10, 15) and (30, 40) pad to (7, 18) and (27, 43); the 9 s gap is
            // under MergeS, so they merge into (7, 43).
            double a = Math.Max(lo, l.S - PadS), b = Math.Min(hi, l.E + PadS);
            // A line lying outside lo..hi pads to an empty range and is skipped.
            if (b <= a) continue;
            // Lines are sorted by start, so only the last range can meet the next one; Math.Max
            // stops a longer earlier range from being shortened.
            if (ranges.Count > 0 && a - ranges[^1].To < MergeS)
                ranges[^1] = (ranges[^1].From, Math.Max(ranges[^1].To, b));
            else
                ranges.Add((a, b));
        }

        // Over the cap: keep the most recent part of a range (traffic continues, tail is
        // what the net hears right now).
        double total = 0; var capped = new List<(double From, double To)>();
        // Walks back from the newest range, keeping ranges while under the cap; the range that
        // crosses the cap is trimmed at its front, and older ranges are dropped. Example: (0, 500)
        // and (550, 750) keep (550, 750) and then (100, 500), for 600 s in total.
        for (var i = ranges.Count - 1; i >= 0 && total < MaxTotalS; i--)
        {
            var (a, b) = ranges[i];
            if (total + (b - a) > MaxTotalS) a = b - (MaxTotalS - total);
            capped.Insert(0, (a, b));
            total += b - a;
        }
        return capped;
    }

    /// <summary>Remove each transmission span (from 0.2 s before its start to 1 s after its
    /// end) from the segments, dropping pieces shorter than 1 s.</summary>
    public static List<(double A, double B)> Cut(
        List<(double A, double B)> segs, IEnumerable<(double A, double B)> tx)
    {
        // Each transmission span splits every segment into the part before a − 0.2 and the part
        // after b + 1. A part that does not exist comes out reversed or under 1 s and is filtered
        // out, and Distinct collapses identical pieces. Example: (0, 60) cut by (20, 25) leaves
        // (0, 19.8) and (26, 60).
        foreach (var (a, b) in tx)
            segs = segs.SelectMany(s => new[] { (s.A, Math.Min(s.B, a - 0.2)), (Math.Max(s.A, b + 1), s.B) })
                       .Where(s => s.Item2 - s.Item1 >= 1.0)
                       .Distinct().ToList();
        return segs;
    }

    /// <summary>Assign samples to segments, keeping each one's source coordinates.</summary>
    public static List<SampleSegment> Layout(IEnumerable<(double A, double B)> segs, Func<double, double, int> samplesOf)
    {
        var list = new List<SampleSegment>();
        double t = 0;
        foreach (var (a, b) in segs)
        {
            // samplesOf gives how many 8 kHz samples are available for (a, b); segments with none
            // are skipped.
            int n = samplesOf(a, b);
            if (n <= 0) continue;
            // The source end comes from the sample count rather than from b, so it matches the
            // audio actually taken, and AudioT0 is the running total. Example: 20000 samples for
            // (10, 13) give (10, 12.5, 0), and the next segment starts at 2.5 s.
            list.Add(new SampleSegment(a, a + n / 8000.0, t));
            t += n / 8000.0;
        }
        return list;
    }
}
