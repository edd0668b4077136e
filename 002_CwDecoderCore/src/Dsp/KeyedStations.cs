/*
 * Detects Morse-keyed stations in a window of spectrum rows and plans which of them hold decoder
 * channels over time. KeyedStations keeps no state: FromRows or FromBins rank bins by how keyed
 * they look, confirm each one against its neighbours with Tonal, and place it with HillCenter.
 * Dedup then uses KeyingCorr and Overlap to drop weaker stations that key in step with a stronger
 * one. MultiPlanner keeps state between calls. Each Tick folds the period's stations into
 * per-station history, admits the ones seen steadily or still holding a slot, and passes them to
 * ChannelPlan.Plan with a pairing test backed by its memory of stations keyed together.
 */
namespace CwDecoder.Core.Dsp;

// detection of keyed stations over a window of spectrum rows, no tracking state
public static class KeyedStations
{
    /// <summary>
    /// Tonal compares a peak's mean contrast over its nearby spectrum against this value, in dB.
    /// </summary>
    public const double MinToneContrastDb = 6; // same bar for a station and its tone

    // the keyed band these scans cover: measure the configured slots plus
    // their margin, clipped to the band
    public static (double Lo, double Hi) ScanRange(
        double lo, double hi, IEnumerable<double> manualHz,
        double marginHz = 120, double minHz = 150, double maxHz = 2500)
    {
        // Example: with lo 500, hi 900 and one slot at 300 Hz, the 120 Hz margin widens lo to 180.
        // A slot at 2450 Hz would push hi to 2570, which the return then clips to maxHz.
        foreach (var hz in manualHz) { lo = Math.Min(lo, hz - marginHz); hi = Math.Max(hi, hz + marginHz); }
        return (Math.Max(minHz, lo), Math.Min(hi, maxHz));
    }

    /// <summary>
    /// Tone in Hz, and the station's 0.9-quantile height in dB over the floor the detector used.
    /// </summary>
    public sealed record Station(double Hz, double LevelDb);

    // stations from just-measured bins over [loHz, hiHz]: bin Hz = k * binHz;
    // rows: oldest first. A bin is keyed rather than empty band when its
    // 0.9-quantile clears the median 0.25-quantile of the band by
    // minLevelDb, its spread (0.9-quantile minus 0.25-quantile) exceeds the
    // median spread by minVarExcessDb and is at least 6 dB, and it stands out
    // from the nearby spectrum in the frames it is keyed down
    public static List<Station> FromRows(
        IReadOnlyList<float[]> rows, double binHz,
        double loHz, double hiHz, double minSepHz = 80,
        int minRows = 150, double minLevelDb = 10, double minVarExcessDb = 4)
    {
        var outList = new List<Station>();
        // Too few rows make the quantiles meaningless, and a non-positive bin width would break
        // every Hz-to-bin conversion, so both cases return an empty list.
        if (rows.Count < minRows || binHz <= 0) return outList;
        int width = rows.Min(x => x.Length);
        // The fixed 150 and 2500 Hz limits apply even when loHz or hiHz lie outside them; the Max
        // below also keeps bin 0 out.
        int kMin = (int)Math.Ceiling(Math.Max(150, loHz) / binHz);
        int kMax = (int)Math.Floor(Math.Min(2500, hiHz) / binHz);
        kMin = Math.Max(1, kMin);
        kMax = Math.Min(width - 1, kMax);
        // Fewer than five bins leave too little band for the medians to mean anything.
        if (kMax - kMin < 4) return outList;
        int n = rows.Count;
        var p90 = new double[kMax - kMin + 1];
        var p25 = new double[p90.Length];
        var col = new float[n];
        for (int k = kMin; k <= kMax; k++)
        {
            for (int r = 0; r < n; r++) col[r] = rows[r][k];
            Array.Sort(col);
            // Quantiles are taken by index into the sorted column. With 200 rows the 0.9-quantile
            // is element 179 and the 0.25-quantile is element 49. A keyed tone has a high 0.9 and
            // a low 0.25, while a steady carrier is high in both.
            p90[k - kMin] = col[(int)(0.90 * (n - 1))];
            p25[k - kMin] = col[(int)(0.25 * (n - 1))];
        }
        // band floor: median of the per-bin 0.25-quantiles; spread reference:
        // median of the per-bin spreads
        var meanW = (double[])p25.Clone(); Array.Sort(meanW); double medW = meanW[p25.Length / 2];
        var vexc = p90.Zip(p25, (a, b) => a - b).ToArray();
        var vsorted = (double[])vexc.Clone(); Array.Sort(vsorted); double vmed = vsorted[p25.Length / 2];
        var level = new double[p90.Length];
        var ok = new bool[p90.Length];
        for (int i = 0; i < p90.Length; i++)
        {
            level[i] = p90[i] - medW; // height over the band floor
            // A steady carrier has a high level but a small spread, so the spread tests reject it.
            // The fixed 6 dB spread floor still holds when the band's median spread is near zero.
            ok[i] = level[i] >= minLevelDb && vexc[i] - vmed >= minVarExcessDb
                && vexc[i] >= 6;
        }
        // Exclusion half-width in bins: minSepHz 80 with 10 Hz bins gives 8, so once a station is
        // taken, no bin within 80 Hz of it can start another.
        int win = Math.Max(1, (int)Math.Round(minSepHz / binHz));
        var sent = new bool[p90.Length];
        // Strongest first, so each accepted peak claims its surroundings before weaker shoulders
        // of the same signal are reached.
        foreach (int i in Enumerable.Range(0, p90.Length).Where(i => ok[i]).OrderByDescending(i => level[i]))
        {
            if (sent[i]) continue;
            // a station must stand out from the nearby spectrum while keyed down
            if (!Tonal(rows, i + kMin, kMin, kMax, binHz, (p25[i] + p90[i]) / 2)) continue;
            // HillCenter gives an index relative to kMin that may fall on a half bin, so the tone
            // can lie between bins.
            outList.Add(new Station((HillCenter(p90, i, binHz) + kMin) * binHz, level[i]));
            for (int j = Math.Max(0, i - win); j <= Math.Min(p90.Length - 1, i + win); j++) sent[j] = true;
        }
        return outList;
    }


    // stations from the bin range [k0, k1] of rows: returns (center bin,
    // level dB) per station, the floor referenced per section of the range
    public static List<(double Bin, double LevelDb)> FromBins(
        IReadOnlyList<float[]> rows, double binHz, int k0, int k1,
        double minSepHz = 80, int minRows = 150, double localHz = 1500)
    {
        var outList = new List<(double, double)>();
        if (rows.Count < minRows || binHz <= 0) return outList;
        int width = rows.Min(x => x.Length);
        k0 = Math.Max(0, k0); k1 = Math.Min(width - 1, k1);
        if (k1 - k0 < 4) return outList;
        int n = rows.Count;
        var p90 = new double[k1 - k0 + 1];
        var p25 = new double[p90.Length];
        var col = new float[n];
        for (int k = k0; k <= k1; k++)
        {
            for (int r = 0; r < n; r++) col[r] = rows[r][k];
            Array.Sort(col);
            p90[k - k0] = col[(int)(0.90 * (n - 1))];
            p25[k - k0] = col[(int)(0.25 * (n - 1))];
        }
        // background-floor reference, per section of half localHz
        var meanW = (double[])p25.Clone();
        var vexc = p90.Zip(p25, (a, b) => a - b).ToArray();
        // Section size is half of localHz in bins, at least 8. With 10 Hz bins and localHz 1500
        // that is 75 bins, so a 200-bin range gives 3 sections.
        int hood = Math.Max(8, (int)Math.Round(localHz / 2 / binHz));
        int sections = (p90.Length + hood - 1) / hood;
        var floorSec = new double[sections]; // background floor per section
        var vmedSec = new double[sections];  // spectral-excess median per section
        for (int s = 0; s < sections; s++)
        {
            // Each section's reference spans itself plus one section on each side, clipped to the
            // range. With hood 75 and 200 bins, section 0 uses bins 0 to 149 and section 1 uses
            // bins 0 to 199.
            int a = Math.Max(0, (s - 1) * hood), b = Math.Min(p90.Length, (s + 2) * hood);
            // Array ranges copy, so sorting here leaves meanW and vexc in bin order for the
            // per-bin lookups below.
            var fsort = meanW[a..b]; Array.Sort(fsort);
            var vs = vexc[a..b]; Array.Sort(vs);
            floorSec[s] = fsort[fsort.Length / 2];
            vmedSec[s] = vs[vs.Length / 2];
        }
        var level = new double[p90.Length];
        var ok = new bool[p90.Length];
        for (int i = 0; i < p90.Length; i++)
        {
            level[i] = p90[i] - floorSec[i / hood];
            // The thresholds match the FromRows defaults but are fixed here. Each bin is judged
            // against its own section's floor and median spread, so a noisy part of the range does
            // not raise the bar elsewhere.
            ok[i] = level[i] >= 10 && vexc[i] - vmedSec[i / hood] >= 4
                && vexc[i] >= 6;
        }
        int win = Math.Max(1, (int)Math.Round(minSepHz / binHz));
        var sent = new bool[p90.Length];
        foreach (int i in Enumerable.Range(0, p90.Length).Where(i => ok[i]).OrderByDescending(i => level[i]))
        {
            if (sent[i]) continue;
            if (!Tonal(rows, i + k0, k0, k1, binHz, (p25[i] + p90[i]) / 2)) continue;
            // The centre is returned as a fractional bin index over the whole row, not in Hz.
            outList.Add((HillCenter(p90, i, binHz) + k0, level[i]));
            for (int j = Math.Max(0, i - win); j <= Math.Min(p90.Length - 1, i + win); j++) sent[j] = true;
        }
        return outList;
    }

    // center of the hill around a local maximum: walk out on each side while
    // the level stays within 6 dB of the top, at most 50 Hz per side
    private static double HillCenter(double[] p90, int i, double binHz)
    {
        // Example: with 10 Hz bins the walk goes at most 5 bins a side. If the level stays within
        // 6 dB for 2 bins left and 4 bins right of bin 20, the centre is (18 + 24) / 2 = 21.
        int maxExt = Math.Max(1, (int)Math.Round(50 / binHz));
        double floorLv = p90[i] - 6;
        int lo = i, hi = i;
        while (lo > 0 && i - lo < maxExt && p90[lo - 1] >= floorLv) lo--;
        while (hi < p90.Length - 1 && hi - i < maxExt && p90[hi + 1] >= floorLv) hi++;
        return (lo + hi) / 2.0;
    }

    // a peak that holds its level above the NEAR spectrum through the frames
    // it is keyed down; too few such frames to judge counts as a pass
    private static bool Tonal(
        IReadOnlyList<float[]> rows, int k, int k0, int k1,
        double binHz, double onLevel)
    {
        // With 10 Hz bins, guard is 6 and near is 15. Contrast is therefore measured against bins
        // 60 to 150 Hz away on either side, which skips the peak's own skirt.
        int guard = Math.Max(2, (int)Math.Round(60 / binHz));
        int near = Math.Max(guard + 2, (int)Math.Round(150 / binHz));
        var contrasts = new List<float>();
        double sum = 0; int cnt = 0;
        foreach (var row in rows)
        {
            if (row[k] < onLevel) continue; // not keyed down this frame: nothing to say
            contrasts.Clear();
            for (int j = k - near; j <= k + near; j++)
                if (Math.Abs(j - k) >= guard && j >= k0 && j <= k1 && j < row.Length)
                    contrasts.Add(row[j]);
            // Near the ends of the range fewer than 3 neighbours can remain, and those frames are
            // not counted.
            if (contrasts.Count < 3) continue;
            contrasts.Sort();
            // Contrast is taken against the neighbourhood median, so one loud neighbour cannot
            // sink it.
            sum += row[k] - contrasts[contrasts.Count / 2];
            cnt++;
        }
        // The mean contrast over counted frames must reach MinToneContrastDb: frames averaging 5
        // dB fail, and frames averaging 7 dB pass.
        return cnt < 5 || sum / cnt >= MinToneContrastDb;
    }

    // Pearson correlation of two levels over the window. Each series holds
    // the max of the +-1 bin neighbourhood, which stops jitter between
    // adjacent bins from reading as two stations. Independent noise reads
    // near 0; a station and its sidebands keyed at the same rate read near 1
    public static double KeyingCorr(
        IReadOnlyList<float[]> rows, double binHz, double hzA, double hzB)
    {
        double[] Series(double hz)
        {
            // Rounding picks the nearest bin, and only the first row's width bounds the
            // neighbourhood.
            int k = (int)Math.Round(hz / binHz);
            int width = rows[0].Length;
            var s = new double[rows.Count];
            for (int r = 0; r < rows.Count; r++)
            {
                float m = float.MinValue;
                for (int j = Math.Max(0, k - 1); j <= Math.Min(width - 1, k + 1); j++)
                    m = Math.Max(m, rows[r][j]);
                s[r] = m;
            }
            return s;
        }
        // With fewer than 20 rows, or with a flat series of zero variance, the result is 0, which
        // reads as unrelated.
        if (rows.Count < 20 || binHz <= 0) return 0;
        var a = Series(hzA); var b = Series(hzB);
        double ma = a.Average(), mb = b.Average();
        double dot = 0, va = 0, vb = 0;
        for (int i = 0; i < a.Length; i++)
        {
            double x = a[i] - ma, y = b[i] - mb;
            dot += x * y; va += x * x; vb += y * y;
        }
        return va > 0 && vb > 0 ? dot / Math.Sqrt(va * vb) : 0;
    }

    // fraction of the lesser station's keyed frames the other one also keys;
    // a frame is keyed above the midpoint of its 0.25- and 0.9-quantiles
    public static double Overlap(
        IReadOnlyList<float[]> rows, double binHz, double hzA, double hzB)
    {
        bool[] On(double hz)
        {
            int k = (int)Math.Round(hz / binHz);
            int width = rows[0].Length;
            var raw = new float[rows.Count];
            for (int r = 0; r < rows.Count; r++)
            {
                float m = float.MinValue;
                for (int j = Math.Max(0, k - 1); j <= Math.Min(width - 1, k + 1); j++)
                    m = Math.Max(m, rows[r][j]);
                raw[r] = m;
            }
            var sorted = (float[])raw.Clone(); Array.Sort(sorted);
            // The threshold is set per station, so a weak station and a strong one are each judged
            // against their own range.
            float thr = (sorted[(int)(0.25 * (sorted.Length - 1))] + sorted[(int)(0.90 * (sorted.Length - 1))]) / 2;
            return raw.Select(v => v > thr).ToArray();
        }
        if (rows.Count < 20 || binHz <= 0) return 0;
        var a = On(hzA); var b = On(hzB);
        int keyedA = a.Count(x => x), keyedB = b.Count(x => x);
        int both = a.Zip(b, (x, y) => x && y).Count(x => x);
        // Example: A keyed in 40 frames, B in 100, both in 30 gives 30 / 40 = 0.75. Dividing by
        // the lesser count means a short station keyed wholly inside a longer one's keying reads
        // 1.
        return Math.Min(keyedA, keyedB) > 0 ? (double)both / Math.Min(keyedA, keyedB) : 0;
    }


    // survivors in descending level order, so a station's sideband is
    // dropped, never a stronger neighbour
    public static List<Station> Dedup(
        IReadOnlyList<Station> st, IReadOnlyList<float[]> rows,
        double binHz, double sameCorr = 0.8)
    {
        // a station is dropped when its keying correlates with a stronger
        // survivor at sameCorr, or at 0.5 when that survivor is at least
        // 15 dB stronger or shares 85% of its keyed frames
        var outList = new List<Station>();
        // Each station is compared only with stations already kept, all at least as strong, so a
        // dropped station never causes another one to be dropped.
        foreach (var s in st.OrderByDescending(x => x.LevelDb))
            if (!outList.Any(k => KeyingCorr(rows, binHz, k.Hz, s.Hz) >= sameCorr
                || KeyingCorr(rows, binHz, k.Hz, s.Hz) >= 0.5
                    && (k.LevelDb - s.LevelDb >= 15 || Overlap(rows, binHz, k.Hz, s.Hz) >= 0.85))) outList.Add(s);
        return outList;
    }

    // at least two stations within withinDb of the strongest
    public static bool Competing(IReadOnlyList<Station> s, double withinDb = 12)
    {
        // With the default 12 dB, a strongest station at 20 dB and another at 10 dB compete; a
        // second station at 5 dB alone does not.
        return s.Count >= 2 && s.Count(x => x.LevelDb >= s.Max(y => y.LevelDb) - withinDb) >= 2;
    }

    // two stations within withinDb of the strongest that share at least
    // minOverlap of their keyed frames
    public static bool Competing(IReadOnlyList<Station> s, IReadOnlyList<float[]> rows, double binHz, double withinDb = 12, double minOverlap = 0.15)
    {
        // With an empty list the filter never evaluates Max, so the result is false.
        var near = s.Where(x => x.LevelDb >= s.Max(y => y.LevelDb) - withinDb).ToList();
        for (int i = 0; i < near.Count; i++)
            for (int j = i + 1; j < near.Count; j++)
                if (Overlap(rows, binHz, near[i].Hz, near[j].Hz) >= minOverlap) return true;
        return false;
    }
}

// plans which stations get a slot, with persistence: a station must be
// measured repeatedly to take a slot, and an occupant keeps its slot
// through a short silence before it yields
public sealed class MultiPlanner
{
    public const int NeedSeen = 2;       // measurements within SeenWindowS to qualify
    public const double SeenWindowS = 7; // measurement must repeat this close in time
    public const double DropAfterS = 12; // silence before a lingering occupant yields
    public const double DropAfterS1 = 30; // the longer grace for slot 1
    public const double TogetherHoldS = 60; // how long two stations keyed together stay a pair
    public const int ToneHistory = 5;    // tone readings to take the median over

    public MultiPlanner()
    {
    }

    // records this period's stations, keeps those measured steadily or still
    // holding a slot, and plans the channels
    public List<Channel> Tick(double now, IReadOnlyDictionary<int, double> manual, IReadOnlyList<KeyedStations.Station> stations, int maxChannels, double widthHz, Func<double, double, double> overlap = null, IReadOnlyDictionary<int, double> pinned = null, int hardMax = ChannelPlan.MaxChannels)
    {
        // Each measured station joins the first history entry within ChannelPlan.KeepHz of its tone, or
        // starts a new one. The entry's tone then moves to the median of its recent readings.
        foreach (var st in stations)
        {
            var entry = _seen.FirstOrDefault(e => Math.Abs(e.Hz - st.Hz) <= ChannelPlan.KeepHz);
            if (entry == null) _seen.Add(entry = new Seen());
            entry.AddTone(st.Hz); entry.LevelDb = st.LevelDb;
            entry.Times.Add(now);
        }

        // History is kept for the longer of the two windows, 30 s, so a slot-1 occupant's last
        // sighting survives its full grace.
        foreach (var e in _seen) e.Times.RemoveAll(t => t < now - Math.Max(SeenWindowS, DropAfterS1));
        // Entries with no sighting left in that span are removed along with their tone history.
        _seen.RemoveAll(e => e.Times.Count == 0);

        // candidates: measured steadily (NeedSeen times within SeenWindowS)
        // or still occupying a non-manual slot within its grace
        var candidates = new List<KeyedStations.Station>();
        foreach (var e in _seen)
        {
            bool steady = e.Times.Count(t => t >= now - SeenWindowS) >= NeedSeen;
            // Occupancy uses the entry's newest sighting. A slot-1 occupant last seen 20 s ago
            // stays a candidate, while an occupant of any other slot drops out after 12 s.
            bool occupied = Current.Any(c => !c.Manual && Math.Abs(c.Hz - e.Hz) <= ChannelPlan.KeepHz
                && e.Times.Max() >= now - (c.Slot == 1 ? DropAfterS1 : DropAfterS));
            // The candidate carries the filtered tone and the latest level.
            if (steady || occupied) candidates.Add(new KeyedStations.Station(e.Hz, e.LevelDb));
        }


        // pairs that key together keep their pairing for a while
        _together.RemoveAll(p => p.Last < now - TogetherHoldS);
        // Without an overlap function, no pairing test is passed to the planner.
        Func<double, double, bool> together = overlap == null ? null :
            (a, b) => Together(now, a, b, overlap);
        // The previous Current is passed to the planner and replaced by its result.
        Current = ChannelPlan.Plan(manual, candidates, maxChannels, widthHz, Current, overlap, pinned, hardMax, together);
        return Current;
    }

    /// <summary>
    /// Returns the newest sighting of any entry near hz, or negative infinity when there is none,
    /// so a caller can compare it with a time directly.
    /// </summary>
    public double LastSeen(double hz) => _seen.Where(e => Math.Abs(e.Hz - hz) <= ChannelPlan.KeepHz)
        .SelectMany(e => e.Times).DefaultIfEmpty(double.NegativeInfinity).Max();

    public void Forget(double hz)
    {
        _seen.RemoveAll(e => Math.Abs(e.Hz - hz) <= ChannelPlan.KeepHz);
        // Removes both the history and any current channel near hz, manual channels included, so
        // the station must qualify again from nothing.
        Current = Current.Where(c => Math.Abs(c.Hz - hz) > ChannelPlan.KeepHz).ToList();
    }

    public void Reset() { _seen.Clear(); _together.Clear(); Current = new List<Channel>(); }

    // per-station measurement, tone filtered over ToneHistory readings
    private sealed class Seen
    {
        public double Hz, LevelDb;
        // the station's tone is the median of the recent readings (mean of
        // the two middle values for an even count)
        public void AddTone(double hz)
        {
            _tones.Add(hz);
            // Only the last ToneHistory readings count. With readings 700, 702, 698 and 705 the
            // tone is (700 + 702) / 2 = 701.
            if (_tones.Count > ToneHistory) _tones.RemoveAt(0);
            var s = _tones.OrderBy(t => t).ToList();
            Hz = s.Count % 2 == 1 ? s[s.Count / 2] : (s[s.Count / 2 - 1] + s[s.Count / 2]) / 2.0;
        }
        /// <summary>
        /// Sighting times, added and pruned by Tick.
        /// </summary>
        public List<double> Times = new();
        private readonly List<double> _tones = new();
    }

    private bool Together(double now, double a, double b, Func<double, double, double> overlap)
    {
        // Ordering the two tones makes the lookup independent of argument order.
        if (a > b) (a, b) = (b, a);
        var existing = _together.FirstOrDefault(p =>
            Math.Abs(p.A - a) <= ChannelPlan.KeepHz && Math.Abs(p.B - b) <= ChannelPlan.KeepHz);
        // keyed together THIS snapshot refreshes the pair
        if (overlap(a, b) >= ChannelPlan.TogetherOverlap)
        {
            // A refresh stores the current tones, so the pair follows slow drift.
            if (existing == null) _together.Add(existing = new Pair());
            existing.A = a; existing.B = b; existing.Last = now;
        }
        // A pair that is not keyed together now still counts until TogetherHoldS after its last
        // refresh.
        return existing != null && existing.Last >= now - TogetherHoldS;
    }

    private sealed class Pair
    {
        public double A, B, Last;
    }

    private readonly List<Seen> _seen = new();
    private readonly List<Pair> _together = new();
    /// <summary>
    /// Replaced on every Tick, and also by Forget and Reset.
    /// </summary>
    public List<Channel> Current { get; private set; } = new();
}
