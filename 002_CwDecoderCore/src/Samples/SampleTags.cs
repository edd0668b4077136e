/*
 * Suggests the "Co słychać?" tags of a help sample from its own audio. The audio becomes dB
 * spectrum rows (Spectrum); KeyedStations finds the keyed stations in each 12 s window and the
 * most persistent one is taken as the main station. From there: its SNR in 500 Hz against the
 * noise beside it (weak), three or more stations keyed together (pileup), another station keyed
 * over it, crackles near it or a steady tone such as a carrier or hum (qrm), and turns between
 * two distinct senders split by pauses (qso). Detail lists the measured numbers for the log.
 */
using System.Globalization;
using CwDecoder.Core.Dsp;

namespace CwDecoder.Core.Samples;

/// <summary>Oznaczenia „Co słychać?” próbki i ich ocena z nagrania.</summary>
public static class SampleTags
{
    public sealed record Result(IReadOnlyList<string> Tags, string Detail);

    /// <summary>Klucze oznaczeń w kolejności okna próbki: kilka stacji naraz, słaby sygnał,
    /// zakłócenia, rozmowa dwóch stacji.</summary>
    public static readonly IReadOnlyList<string> All = ["pileup", "weak", "qrm", "qso"];

    const int RowsPerS = 25;
    const int WindowRows = 12 * RowsPerS;     // one station scan
    const int MinRows = 3 * RowsPerS;         // less audio says nothing
    const double LoHz = 150, HiHz = 2500;     // the keyed band scanned, as in the live view
    const double SameHz = 40;                 // one station's tone across windows
    const double SnrBandHz = 500;
    const double WeakSnrDb = 6;               // below this in 500 Hz the signal is weak
    const double NearDb = 12;                 // stations this close to the strongest compete
    const double OverMainDb = 15;             // another station this close to the main one disturbs it
    const double WindowShare = 0.25;          // share of windows a finding must hold in
    const double OnDb = 8;                    // keyed down: this far over the noise of the tone's bins
    const double TurnGapS = 1.5;              // a pause this long ends an over
    const double VoiceDb = 8;                 // level step between two senders on one tone
    const double CrackleDb = 8;               // noise floor jump counted as a crackle
    const double CracklesPerMin = 2;          // from this rate on (and at least 3) crackles are qrm
    const double SenderBelowDb = 25;          // tones quieter than the main one by more are not senders
    const double SteadyDb = 3;                // spread of a steady (unkeyed) tone
    const double CarrierBelowDb = 20;         // a steady tone matters within this of the main station
    /// <summary>p25 of exponentially distributed noise power lies 5.41 dB under its mean.</summary>
    const double P25ToMeanDb = 5.41;

    /// <summary>Ocena oznaczeń z dźwięku mono (x w [-1, 1], fs Hz); Tags ⊆ <see cref="All"/>.</summary>
    public static Result Estimate(float[] x, int fs)
    {
        var sp = new Spectrum(fs, HiHz + 100, RowsPerS);
        var rows = new List<float[]>();
        sp.Row += rows.Add;
        sp.Push(x);
        if (rows.Count < MinRows) return new Result([], "za mało dźwięku do oceny");
        double bin = sp.BinHz;
        int nb = sp.Bins, kLo = (int)Math.Ceiling(LoHz / bin), kHi = Math.Min(nb - 1, (int)(HiHz / bin));
        var (p25, p90) = Quantiles(rows, nb);

        // Stations per window, gathered into tones across the windows.
        int nWin = Math.Max(1, (int)Math.Round(rows.Count / (double)WindowRows));
        var wins = new List<List<float[]>>();
        var found = new List<List<KeyedStations.Station>>();
        for (int w = 0; w < nWin; w++)
        {
            int a = w * rows.Count / nWin, b = (w + 1) * rows.Count / nWin;
            var win = rows.GetRange(a, b - a);
            wins.Add(win);
            // The main-station follower's bar: dense keying leaves few key-up rows in a 256 ms
            // spectrum window, so the spread test of the multi-station scan would miss it.
            found.Add(KeyedStations.Dedup(KeyedStations.FromRows(win, bin, LoHz, HiHz, 80, Math.Min(150, win.Count),
                AutoStation.MinLevelDb, AutoStation.MinVarExcessDb), win, bin));
        }
        var tones = new List<Tone>();
        foreach (var (s, w) in found.SelectMany((f, w) => f.Select(s => (s, w))).OrderByDescending(p => p.s.LevelDb))
        {
            var t = tones.FirstOrDefault(t => Math.Abs(t.Hz - s.Hz) <= SameHz);
            if (t is null) tones.Add(t = new Tone(s.Hz, s.LevelDb));
            t.Windows.Add(w);
        }
        foreach (var t in tones) t.Measure(rows, p90, bin, kLo, kHi);
        // Noise inside a receiver's narrow filter can pass the scan; a station must also key down
        // clearly over the noise beside it, for a second at least.
        tones.RemoveAll(t => !t.Keyed);
        foreach (var f in found) f.RemoveAll(s => !tones.Any(t => Math.Abs(t.Hz - s.Hz) <= SameHz));
        if (tones.Count == 0) return new Result(["weak"], "nie słychać kluczowanej stacji");
        var main = tones.OrderByDescending(t => t.Windows.Count).ThenByDescending(t => t.LevelDb).First();

        // weak: the main station's key-down power against the noise in 500 Hz beside it.
        var on = main.LobeDb.Where(v => v >= main.NoiseLobeDb + OnDb).ToArray();
        double sig = Db2P(on.Length >= 5 ? Stats.Percentile(on, 75) : Stats.Percentile(main.LobeDb, 90))
                     - Db2P(main.NoiseLobeDb);
        double nBin = Db2P(main.NoiseLobeDb) / Tone.LobeBins;
        double snr = sig > 0 ? 10 * Math.Log10(sig / nBin * bin / SnrBandHz) : -99;

        // pileup / another station over the main one, window by window.
        int pile = 0, over = 0;
        for (int w = 0; w < nWin; w++)
        {
            var st = found[w];
            if (st.Count == 0) continue;
            var near = st.Where(s => s.LevelDb >= st.Max(y => y.LevelDb) - NearDb).ToList();
            if (near.Count >= 3 && KeyedStations.Competing(near, wins[w], bin, NearDb)) { pile++; continue; }
            var m = st.FirstOrDefault(s => Math.Abs(s.Hz - main.Hz) <= SameHz);
            if (m is not null && st.Any(s => s != m && s.LevelDb >= m.LevelDb - OverMainDb
                    && KeyedStations.Overlap(wins[w], bin, m.Hz, s.Hz) >= 0.15))
                over++;
        }
        double need = Math.Max(1, WindowShare * nWin);

        int crackles = Crackles(rows, main.K, bin, kLo, kHi);
        double? carrier = SteadyTone(p25, p90, main, bin, kHi);
        var (voices, turns) = Turns(tones.Where(t => t.LevelDb >= main.LevelDb - SenderBelowDb).ToList(), rows.Count);

        var tags = new List<string>();
        if (pile >= need) tags.Add("pileup");
        if (snr < WeakSnrDb) tags.Add("weak");
        if (over >= need && pile < need || crackles >= Math.Max(3, CracklesPerMin * rows.Count / (60.0 * RowsPerS)) || carrier is not null)
            tags.Add("qrm");
        if (voices >= 2 && turns >= 1) tags.Add("qso");

        var ci = CultureInfo.InvariantCulture;
        var detail = string.Format(ci,
            "SNR {0:0} dB w 500 Hz przy {1:0} Hz; stacje: {2}; pile-up w {3}/{4} okn., stacja na głównej w {5}/{4}; " +
            "nadawcy: {6}, zmiany: {7}; trzaski: {8}; ton ciągły: {9}; zaniki: {10:0} dB",
            snr, main.Hz, tones.Count, pile, nWin, over, voices, turns, crackles,
            carrier is { } c ? c.ToString("0", ci) + " Hz" : "brak", main.FadeDb());
        return new Result(tags, detail);
    }

    /// <summary>One station's tone across the windows, with its level series once measured.</summary>
    sealed class Tone(double hz, double levelDb)
    {
        public const int LobeBins = 5;        // Hann main lobe, ±2 bins
        public double Hz { get; } = hz;
        public double LevelDb { get; } = levelDb;
        public HashSet<int> Windows { get; } = [];
        public int K { get; private set; }
        /// <summary>Power in the tone's lobe bins per row, dB.</summary>
        public double[] LobeDb { get; private set; } = [];
        /// <summary>Mean noise power of the same bins, from the spectrum 40–150 Hz beside the tone.</summary>
        public double NoiseLobeDb { get; private set; }

        public void Measure(List<float[]> rows, double[] p90, double bin, int kLo, int kHi)
        {
            int k = (int)Math.Round(Hz / bin);
            K = Enumerable.Range(k - 2, 5).Where(j => j >= 2 && j < p90.Length - 2).DefaultIfEmpty(k).MaxBy(j => p90[j]);
            LobeDb = rows.Select(row =>
            {
                double s = 0;
                for (int j = K - 2; j <= K + 2; j++) s += Db2P(row[j]);
                return 10 * Math.Log10(s + 1e-30);
            }).ToArray();
            // Noise: the bins 40–150 Hz beside the tone in the rows where the tone is quietest, so
            // neither its keying sidebands nor a filter edge farther out bias it. The median of
            // exponentially distributed power lies 1.59 dB under its mean.
            int g = (int)Math.Round(40 / bin), r = (int)Math.Round(150 / bin);
            var side = Enumerable.Range(K - r, 2 * r + 1).Where(j => Math.Abs(j - K) >= g && j >= kLo && j <= kHi).ToArray();
            double quiet = Stats.Percentile(LobeDb, 20);
            var vals = Enumerable.Range(0, rows.Count).Where(i => LobeDb[i] <= quiet)
                .SelectMany(i => side.Select(j => (double)rows[i][j])).ToArray();
            double floorDb = vals.Length > 0 ? Stats.Median(vals) + 1.59 : LobeDb.Min() - 10 * Math.Log10(LobeBins);
            NoiseLobeDb = floorDb + 10 * Math.Log10(LobeBins);
        }

        /// <summary>QSB depth: spread (p90 − p10) of the 2 s blocks' key-down level.</summary>
        public double FadeDb()
        {
            var blocks = LobeDb.Chunk(2 * RowsPerS).Where(b => b.Length == 2 * RowsPerS)
                .Select(b => Stats.Percentile(b, 90)).Where(v => v >= NoiseLobeDb + OnDb).ToArray();
            return blocks.Length >= 5 ? Stats.Percentile(blocks, 90) - Stats.Percentile(blocks, 10) : 0;
        }

        public bool On(int row) => LobeDb[row] >= NoiseLobeDb + OnDb;

        /// <summary>Keyed down over its noise in at least 2 % of the rows and one second.</summary>
        public bool Keyed => Enumerable.Range(0, LobeDb.Length).Count(On) is var n && n >= RowsPerS && n >= 0.02 * LobeDb.Length;
    }

    static double Db2P(double db) => Math.Pow(10, db / 10);

    /// <summary>Per-bin 0.25 and 0.9 quantiles over all rows, dB.</summary>
    static (double[] P25, double[] P90) Quantiles(List<float[]> rows, int nb)
    {
        var p25 = new double[nb];
        var p90 = new double[nb];
        var col = new float[rows.Count];
        for (int k = 0; k < nb; k++)
        {
            for (int r = 0; r < rows.Count; r++) col[r] = rows[r][k];
            Array.Sort(col);
            p25[k] = col[(int)(0.25 * (col.Length - 1))];
            p90[k] = col[(int)(0.90 * (col.Length - 1))];
        }
        return (p25, p90);
    }

    /// <summary>
    /// Short jumps (at most 2 s) of the noise floor 100–400 Hz either side of the main tone: the
    /// per-row median of those bins rising CrackleDb over its usual level.
    /// </summary>
    static int Crackles(List<float[]> rows, int k, double bin, int kLo, int kHi)
    {
        int a = (int)Math.Round(100 / bin), b = (int)Math.Round(400 / bin);
        var bins = Enumerable.Range(k - b, 2 * b + 1).Where(j => Math.Abs(j - k) >= a && j >= kLo && j <= kHi).ToArray();
        if (bins.Length < 10) return 0;
        var floor = rows.Select(row => Stats.Median(bins.Select(j => (double)row[j]).ToArray())).ToArray();
        double usual = Stats.Median(floor);
        int events = 0, run = 0;
        foreach (var f in floor.Append(double.NegativeInfinity))
        {
            if (f > usual + CrackleDb) { run++; continue; }
            if (run > 0 && run <= 2 * RowsPerS) events++;
            run = 0;
        }
        return events;
    }

    /// <summary>Strongest unkeyed tone (hum, carrier) 40 Hz and up, within CarrierBelowDb of the
    /// main station's key-down level and 15 dB over its noise; null when none.</summary>
    static double? SteadyTone(double[] p25, double[] p90, Tone main, double bin, int kHi)
    {
        double mainDb = p90[main.K], floorDb = main.NoiseLobeDb - 10 * Math.Log10(Tone.LobeBins) - P25ToMeanDb;
        int best = -1;
        for (int j = (int)Math.Ceiling(40 / bin); j <= kHi; j++)
            if (Math.Abs(j - main.K) > 2 && p90[j] - p25[j] < SteadyDb
                && p25[j] >= mainDb - CarrierBelowDb && p25[j] >= floorDb + 15
                && (best < 0 || p25[j] > p25[best]))
                best = j;
        return best < 0 ? null : best * bin;
    }

    /// <summary>
    /// Overs: runs of keying on any of the tones, split by pauses of TurnGapS. Each over belongs to
    /// the tone keyed most in it, at its median level; overs on the same tone within VoiceDb (or
    /// twice their own spread) are one sender. Returns the senders holding at least 15 % of the
    /// keyed time and how often the turn passed between them.
    /// </summary>
    static (int Voices, int Turns) Turns(List<Tone> tones, int nRows)
    {
        int gap = (int)(TurnGapS * RowsPerS);
        var overs = new List<(int A, int B)>();
        int start = -1, last = -gap - 1;
        for (int r = 0; r < nRows; r++)
        {
            if (!tones.Any(t => t.On(r))) continue;
            if (r - last > gap)
            {
                if (start >= 0) overs.Add((start, last));
                start = r;
            }
            last = r;
        }
        if (start >= 0) overs.Add((start, last));

        var voices = new List<(Tone Tone, double Db, int Rows)>();
        var seq = new List<int>();
        foreach (var (a, b) in overs.Where(o => o.B - o.A + 1 >= gap))
        {
            var t = tones.MaxBy(t => Enumerable.Range(a, b - a + 1).Count(t.On))!;
            var lv = Enumerable.Range(a, b - a + 1).Where(t.On).Select(r => t.LobeDb[r]).ToArray();
            double db = Stats.Median(lv), spread = Stats.Percentile(lv, 75) - Stats.Percentile(lv, 25);
            int v = voices.FindIndex(x => x.Tone == t && Math.Abs(x.Db - db) <= Math.Max(VoiceDb, 2 * spread));
            if (v < 0) { voices.Add((t, db, 0)); v = voices.Count - 1; }
            voices[v] = voices[v] with { Rows = voices[v].Rows + lv.Length };
            seq.Add(v);
        }
        int total = voices.Sum(v => v.Rows);
        var major = Enumerable.Range(0, voices.Count).Where(i => voices[i].Rows >= 0.15 * total).ToHashSet();
        var main = seq.Where(major.Contains).ToList();
        int turns = main.Zip(main.Skip(1)).Count(p => p.First != p.Second);
        return (major.Count, turns);
    }
}
