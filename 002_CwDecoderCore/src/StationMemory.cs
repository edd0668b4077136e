/*
 * Measures blocks of Morse keying from raw samples and sorts them into stations. Envelope mixes
 * the signal down at a given pitch into a level track sampled every FrameS. Measure thresholds
 * that track into marks and gaps, fits a dot length on a 1:3 lattice, refines the pitch with
 * GatedTone and returns a Features record. Blocks cuts timed elements into blocks, and EndsOver
 * and Continues flag blocks that follow an unfinished exchange. Online or Whole assign each
 * block's Features to a station through a Tracker, compared by Distance against Profile averages,
 * and Fill spreads the block labels back onto elements.
 */
using System.Numerics;

namespace CwDecoder.Core;

/// <summary>
/// Tells stations apart in a keyed recording. Each block of keying is
/// measured into a small record:
///   Tone       the pitch its carrier sits at (Hz)
///   LevelDb    the median strength of its marks (dB)
///   Unit       its keying dot length, in seconds
///   DashRatio  its dash:dot ratio, 3.0 if it keys by the book
/// Each block is assigned to the station whose profile it is nearest to.
/// A new station opens when a block looks like nobody. A block that
/// follows an unfinished exchange closely is kept with the previous
/// block's station when it plausibly belongs there.
/// </summary>
public static class StationMemory
{
  public const double BlockGapS = 0.9;
  /// <summary>
  /// Envelope frame step. Measure turns seconds into envelope indices with it, so its env must come
  /// from Envelope with the same fs.
  /// </summary>
  const double FrameS = 0.002;
  /// <summary>
  /// Largest mean lattice residual Measure accepts. Lattice caps each term at 0.6, so 0.45 means
  /// most durations sit far from both 1 and 3 dots.
  /// </summary>
  const double MaxFit = 0.45;

  // ---------- level envelope (complex smear -> node level) ----------

  public static float[] Envelope(ReadOnlySpan<float> x, int fs, double tone)
  {
    int n = x.Length;
    int box = Math.Max(1, (int)Math.Round(0.004 * fs));
    double stepn = FrameS * fs;
    var re = new double[n]; var im = new double[n];
    double w = 2 * Math.PI * tone / fs;
    for (int i = 0; i < n; i++) { re[i] = x[i] * Math.Cos(w * i); im[i] = -x[i] * Math.Sin(w * i); }
    Box(re, box); Box(im, box); Box(re, box); Box(im, box);
    // Ceiling division, so a partial last frame still gets a value: n=100 and stepn=16 give 7
    // frames, the last read at sample 96.
    int nf = (int)Math.Ceiling(n / stepn);
    var env = new float[nf];
    for (int t = 0; t < nf; t++)
    {
      int i = Math.Min(n - 1, (int)(t * stepn));
      env[t] = (float)Math.Sqrt(re[i] * re[i] + im[i] * im[i]);
    }
    return env;
  }

  static void Box(double[] a, int m)
  {
    // In-place moving average built on a prefix sum, so its cost does not grow with m. Index i
    // averages i-hi..i+lo; for m=4, lo=1 and hi=2, so a[i] covers a[i-2..i+1]. Windows clipped at
    // the ends are still divided by m, so the edges taper toward zero.
    int n = a.Length;
    var pre = new double[n + 1];
    for (int i = 0; i < n; i++) pre[i + 1] = pre[i] + a[i];
    int lo = (m - 1) / 2, hi = m - 1 - lo;
    for (int i = 0; i < n; i++)
    {
      int p = i - hi, q = i + lo;
      int pc = Math.Max(0, p), qc = Math.Min(n - 1, q);
      a[i] = (pre[qc + 1] - pre[pc]) / m;
    }
  }

  // ---------- features from ONE block ----------

  static double Pct(float[] sorted, double p)
  {
    // Interpolates between order statistics of a sorted, non-empty array: for 11 values and p=15,
    // k=1.5, giving the midpoint of sorted[1] and sorted[2].
    double k = p / 100.0 * (sorted.Length - 1); int lo = (int)k; double f = k - lo;
    return lo + 1 < sorted.Length ? sorted[lo] * (1 - f) + sorted[lo + 1] * f : sorted[lo];
  }

  static double Median(List<double> v)
  {
    if (v.Count == 0) return double.NaN;
    var s = v.OrderBy(q => q).ToList(); int n = s.Count;
    return n % 2 == 1 ? s[n / 2] : (s[n / 2 - 1] + s[n / 2]) / 2;
  }

  /// <summary>Measures one block (t0..t1 seconds) of the envelope. Returns
  /// null when the block is too short, too flat, has fewer than four marks,
  /// or does not fit a dot/dash lattice.</summary>
  public static Features? Measure(ReadOnlySpan<float> x, int fs, float[] env, double t0, double t1, double tone)
  {
    // A t1 past the envelope is clipped. Fewer than 50 frames, 0.1 s, is too short to measure.
    int f0 = Math.Max(0, (int)(t0 / FrameS));
    int f1 = Math.Min(env.Length, (int)(t1 / FrameS));
    if (f1 - f0 < 50) return null;
    var seg = env[f0..f1];
    var sorted = (float[])seg.Clone();
    Array.Sort(sorted);
    // The floor is the 15th percentile and the peak the 97th, with the threshold halfway between
    // them. A peak under three times the floor, about 9.5 dB, shows no clear on/off keying.
    double floor = Pct(sorted, 15), peak = Pct(sorted, 97);
    if (peak < 3 * floor || peak <= 0) return null;
    double thr = floor + 0.5 * (peak - floor);

    // A mark already on at the first frame rises at index 0, so ups and downs pair in order. A
    // mark still on at the end is closed at seg.Length.
    var ups = new List<int>(); var downs = new List<int>();
    for (int i = 0; i < seg.Length; i++)
    {
      bool on = seg[i] > thr, was = i > 0 && seg[i - 1] > thr;
      if (on && !was) ups.Add(i);
      if (!on && was) downs.Add(i);
    }
    if (downs.Count < ups.Count) downs.Add(seg.Length);

    // marks shorter than 12 ms are clicks, not keying
    var starts = new List<int>(); var ends = new List<int>();
    // Marks under 6 frames are dropped. Starts and ends are shifted by f0 back to whole-envelope
    // frames, because the level loop below reads env, not seg.
    for (int i = 0; i < ups.Count; i++)
      if ((downs[i] - ups[i]) * FrameS >= 0.012) { starts.Add(ups[i] + f0); ends.Add(downs[i] + f0); }
    if (starts.Count < 4) return null;

    // Durations in seconds; gaps has one entry fewer than marks.
    var marks = starts.Select((q, i) => (ends[i] - q) * FrameS).ToArray();
    var gaps = Enumerable.Range(1, starts.Count - 1).Select(i => (starts[i] - ends[i - 1]) * FrameS).ToArray();
    var (u0, fit) = Unit(marks, gaps);
    if (fit > MaxFit) return null;

    // Marks longer than two coarse dots count as dashes. Gaps under two dots are spaces inside a
    // character, and the refined unit averages the median dot and the median space.
    var dashes = marks.Where(q => q > 2 * u0).ToList();
    var dots = marks.Where(q => q <= 2 * u0).ToList();
    var spaces = gaps.Where(q => q < 2 * u0).ToList();
    double unit = dots.Count >= 2 && spaces.Count >= 2 ? (Median(dots) + Median(spaces)) / 2 : u0;
    // The ratio adds the dot's offset from the unit back onto the median dash. With unit 0.06,
    // median dot 0.07 and median dash 0.19, the ratio is (0.19-0.01)/0.06 = 3.0.
    double ratio = dashes.Count >= 2 && dots.Count >= 2 ? (Median(dashes) + (unit - Median(dots))) / unit : double.NaN;

    // Takes the mean envelope level over each mark, then the median of those means in dB; the 1e-9
    // keeps Log10 finite at zero.
    var levels = new List<double>();
    for (int z = 0; z < starts.Count; z++)
    {
      double sum = 0;
      for (int i = starts[z]; i < ends[z]; i++) sum += env[i];
      levels.Add(sum / Math.Max(1, ends[z] - starts[z]));
    }
    double levelDb = 20 * Math.Log10(Median(levels) + 1e-9);
    return new Features(GatedTone(x, fs, starts, ends, tone), levelDb, unit, ratio, starts.Count, fit);
  }

  /// <summary>Picks the dot length from the grid that best puts marks (and
  /// gaps under half a second) on a 1:3 lattice. Returns the dot and its
  /// mean residual.</summary>
  static (double Unit, double Fit) Unit(double[] marks, double[] gaps)
  {
    // Residual of one duration against dot u is the relative miss from 1 unit or from 3 units,
    // whichever is smaller, capped at 0.6. For v=0.13 and u=0.04: |3.25-1|=2.25 and
    // |3.25-3|/3≈0.083, giving 0.083.
    static double Lattice(double v, double u) =>
      Math.Min(0.6, Math.Min(Math.Abs(v / u - 1), Math.Abs(v / u - 3) / 3));

    // Only gaps under half a second count, so pauses between words do not pull the dot. These gaps
    // weigh half as much as marks, and with none the cost comes from marks alone. On ties, strict
    // < keeps the shortest grid dot.
    var inner = gaps.Where(q => q < 0.5).ToArray();
    double best = double.MaxValue, bestU = double.NaN;
    foreach (double u in UGrid)
    {
      double cm = 0;
      foreach (double l in marks) cm += Lattice(l, u);
      double cg = 0;
      foreach (double g in inner) cg += Lattice(g, u);
      double cost = cm / marks.Length + 0.5 * (inner.Length != 0 ? cg / inner.Length : 0);
      if (cost < best) { best = cost; bestU = u; }
    }
    return (bestU, best);
  }

  /// <summary>Refines the block's pitch from its keyed marks only: a 1 Hz
  /// scan of ±150 Hz, then a 0.1 Hz scan of ±6 Hz where marks close in time
  /// are summed coherently, then a parabolic peak fit.</summary>
  static double GatedTone(ReadOnlySpan<float> x, int fs, List<int> starts, List<int> ends, double tone)
  {
    // Turns mark frames into sample ranges, clipped to x, and drops empty ranges. Under 64 keyed
    // samples in total, the given tone is returned unchanged.
    var segs = new List<(int A, int B)>();
    for (int i = 0; i < starts.Count; i++)
    {
      int a = (int)(starts[i] * FrameS * fs);
      int b = Math.Min(x.Length, (int)(ends[i] * FrameS * fs));
      if (b > a) segs.Add((a, b));
    }
    if (segs.Sum(q => q.B - q.A) < 64) return tone;
    // Copied because a ReadOnlySpan cannot be captured by the local functions below.
    var xa = x.ToArray();

    // per-mark power, each mark on its own phase
    double Power(double hz)
    {
      // Single-bin DFT of each mark with the oscillator restarted at phase zero, then the squared
      // magnitudes are summed. Marks add incoherently, so phase jumps between them do not matter.
      // The oscillator is advanced by rotation instead of Cos/Sin per sample.
      double w = 2 * Math.PI * hz / fs, c = Math.Cos(w), s = Math.Sin(w), t = 0;
      foreach (var (lo, hi) in segs)
      {
        double re = 0, im = 0, cr = 1, sr = 0;
        for (int n = lo; n < hi; n++)
        {
          re += xa[n] * cr; im -= xa[n] * sr;
          double nc = cr * c - sr * s; sr = cr * s + sr * c; cr = nc;
        }
        t += re * re + im * im;
      }
      return t;
    }

    double bh = tone, bv = -1;
    // The coarse scan has 301 points at 1 Hz.
    for (double hz = tone - 150; hz <= tone + 150; hz += 1) { double v = Power(hz); if (v > bv) { bv = v; bh = hz; } }

    // marks within 3 s of a chunk's first mark share one phase reference
    var chunks = new List<List<(int A, int B)>>();
    foreach (var seg in segs)
    {
      // A chunk keeps growing while each new mark ends within 3 s of the chunk's first sample.
      if (chunks.Count > 0 && seg.B - chunks[^1][0].A <= 3 * fs) chunks[^1].Add(seg);
      else chunks.Add(new List<(int, int)> { seg });
    }
    double Tally(double hz)
    {
      double t = 0;
      foreach (var g in chunks)
      {
        double re = 0, im = 0;
        foreach (var (lo, hi) in g)
        {
          double c = Math.Cos(2 * Math.PI * hz / fs), s = Math.Sin(2 * Math.PI * hz / fs);
          // Starting the oscillator at phase hz*lo rather than zero keeps one time reference
          // across the chunk. Its marks then add in phase only when hz matches the carrier, and
          // the longer coherent span narrows the peak.
          double cl = Math.Cos(2 * Math.PI * hz / fs * lo), sl = Math.Sin(2 * Math.PI * hz / fs * lo);
          for (int n = lo; n < hi; n++)
          { re += xa[n] * cl; im -= xa[n] * sl;              // rotate toward baseband
            double nc = cl * c - sl * s; sl = cl * s + sl * c; cl = nc; }
        }
        t += re * re + im * im;
      }
      return t;
    }

    double coarse = bh, bt = -1;
    var locs = new List<(double Run, double Tot)>();
    // The 1e-9 lets coarse+6 be reached despite rounding in the repeated 0.1 additions.
    for (double hz = coarse - 6; hz <= coarse + 6 + 1e-9; hz += 0.1)
    { double v = Tally(hz); locs.Add((hz, v)); if (v > bt) { bt = v; bh = hz; } }
    // Exact equality finds the step again, since bh was taken from that same Run value.
    int pk = locs.FindIndex(q => q.Run == bh);
    if (pk > 0 && pk < locs.Count - 1)              // parabolic peak interpolation below the 0.1 Hz grid
    {
      // Fits a parabola through the peak and its two neighbours; den < 0 means they curve
      // downward. With yl=8, y0=10 and yr=9: den=-3 and the shift is 0.05*(-1)/(-3) ≈ +0.017 Hz,
      // toward the larger neighbour.
      double yl = locs[pk - 1].Tot, y0 = locs[pk].Tot, yr = locs[pk + 1].Tot; double den = yl - 2 * y0 + yr;
      if (den < 0) bh = bh + 0.05 * (yl - yr) / den;
    }

    return bh;
  }

  /// <summary>Tuning for the whole-file pass.</summary>
  public static readonly Params WholeFile = new(NoNewInCont: true, ContGapS: 1.5);
  /// <summary>Tuning for the live pass: a slightly looser join.</summary>
  public static readonly Params Live = new(Join: 4.5, NoNewInCont: true, ContGapS: 1.5);

  // candidate dot lengths: 25 ms to 150 ms, log-spaced
  static readonly double[] UGrid =
    Enumerable.Range(0, 120)
              .Select(i => Math.Exp(Math.Log(0.025) + (Math.Log(0.15) - Math.Log(0.025)) * i / 119.0))
              .ToArray();

  /// <summary>
  /// N weights a block in Profile and widens its sigmas in Distance. Profile sets Fit to 0.
  /// </summary>
  public sealed record Features(
      double Tone,     // Hz
      double LevelDb,  // dB
      double Unit,     // s  the dot length
      double DashRatio,// dash:dot (3.0 = by the book), NaN when unmeasured
      int    N,        // marks measured in this block
      double Fit);     // lattice residual: small = fits the dash-dot lattice

  /// <summary>Tuning of the station clustering.</summary>
  public sealed record Params(
      double SigmaTone = 3,
      double SigmaLevel = 4,
      double SigmaUnit = 0.02,
      double SigmaRatio = 0.12,
      double Join = 4,
      int MinNew = 12,
      double NRef = 40,
      double Merge = 1.5,
      int Small = 50,
      double ContGapS = 1.5,
      double ContJoin = 2,
      bool NoNewInCont = true,
      double ContToneHz = 15);

  /// <summary>
  /// Compared without regard to case, after EndsOver trims '=', ',' and '.'.
  /// </summary>
  static readonly HashSet<string> OverEnds = new(
      new[] { "K", "KN", "BK", "SK", "AR", "TU", "QRZ", "QRZ?", "<KN>", "<SK>", "<AR>", "<BK>", "+", "73", "CL", "KK" },
      StringComparer.OrdinalIgnoreCase);

  /// <summary>Did this block's text END the exchange? (K, KN, BK, SK, AR, TU,
  /// a trailing ?, + ... -- or empty text, which counts as ended).</summary>
  public static bool EndsOver(string text)
  {
    // Empty text counts as ended, so a block with no decoded text never pulls the next block onto
    // its station. Only the last word decides: 'RST 599 K.' trims to K and ends the exchange,
    // while 'TU 599' ends on 599 and does not.
    if (string.IsNullOrWhiteSpace(text)) return true;
    var last = text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)[^1]
                   .Trim('=', ',', '.');
    return OverEnds.Contains(last) || last.EndsWith('?');
  }

  /// <summary>CONTINUATION PRIOR: a block arriving within ContGapS of the
  /// previous one, where that one did NOT end the exchange, was most likely
  /// sent by the same operator. Returns true when so.</summary>
  public static bool Continues(string prevText, double gapS, Params p) =>
    gapS < p.ContGapS && !EndsOver(prevText);

  /// <summary>Splits timed elements into blocks wherever the gap between
  /// two elements reaches <paramref name="gap"/> seconds.</summary>
  public static List<(int a, int b)> Blocks(
      IReadOnlyList<(double Start, double End)> times, double gap = BlockGapS)
  {
    // Returns inclusive index ranges into times. A gap at or above gap splits, so 1.0 s splits at
    // the default and 0.5 s does not. Empty input yields no blocks.
    var o = new List<(int, int)>();
    if (times.Count == 0) return o;
    int s = 0;
    for (int i = 1; i < times.Count; i++)
      if (times[i].Start - times[i - 1].End >= gap) { o.Add((s, i - 1)); s = i; }
    o.Add((s, times.Count - 1));
    return o;
  }

  public static Features Profile(IReadOnlyList<Features> fs)
  {
    // Averages weighted by mark count; the dot is a weighted geometric mean, matching Distance's
    // log-ratio comparison. Only blocks with a measured ratio enter the ratio average, which is
    // NaN if none has one. Callers pass non-empty lists.
    double n = fs.Sum(f => f.N);
    double tone = fs.Sum(f => f.Tone * f.N) / n;
    double lev = fs.Sum(f => f.LevelDb * f.N) / n;
    double unit = Math.Exp(fs.Sum(f => Math.Log(f.Unit) * f.N) / n);   // geometric -- the dot scale
    var fit = fs.Where(f => double.IsFinite(f.DashRatio)).ToList();
    double ratio = fit.Count > 0
        ? fit.Sum(f => f.DashRatio * f.N) / fit.Sum(f => f.N) : double.NaN;
    return new Features(tone, lev, unit, ratio, (int)n, 0);
  }

  /// <summary>The tone gate: the pitch stays within ContToneHz.</summary>
  public static bool ToneKeeps(Features f, Features s, Params p) =>
      Math.Abs(f.Tone - s.Tone) <= p.ContToneHz;

  /// <summary>Feature distance. Blocks with few marks get wider sigmas; the
  /// dash ratio counts only when both sides have one.</summary>
  public static double Distance(Features f, Features s, Params p)
  {
    // Each sigma is widened by sqrt(NRef/N) for blocks under NRef marks. With the defaults a
    // 10-mark block gets factor 2, so a 6 Hz miss counts 1.0 instead of 2.0. A 10% longer dot adds
    // ln(1.1)/0.02 ≈ 4.8 before widening. Only f's N widens the sigmas, so swapping the arguments
    // can change the result.
    double Sq(double v) => v * v;
    double widen = Math.Max(1.0, Math.Sqrt(p.NRef / Math.Max(f.N, 1)));
    double d2 =
        Sq((f.Tone    - s.Tone)    / (p.SigmaTone  * widen)) +
        Sq((f.LevelDb - s.LevelDb) / (p.SigmaLevel * widen)) +
        Sq(Math.Log(f.Unit / s.Unit) / (p.SigmaUnit * widen));  // the dot, as a RATIO
    if (double.IsFinite(f.DashRatio) && double.IsFinite(s.DashRatio))
      d2 += Sq((f.DashRatio - s.DashRatio) / (p.SigmaRatio * widen));
    return Math.Sqrt(d2);
  }

  /// <summary>ONLINE mode: one walk forward, decisions immutable.</summary>
  public static int?[] Online(IReadOnlyList<Features> blocks, Params? p = null)
  {
    // Each block is judged once with no continuation hint, using Live unless other tuning is
    // passed; a null block yields null.
    var t = new Tracker(p ?? StationMemory.Live);
    return blocks.Select(f => t.Assign(f)).ToArray();
  }

  /// <summary>Whole-file search over per-block feature records. Blocks with
  /// no evidence (f == null) stay unassigned.</summary>
  public static int?[] Whole(IReadOnlyList<Features> blocks, Params? p = null,
                         IReadOnlyList<bool>? cont = null)
  {
    // The first pass runs the Tracker in order. It passes each block's continuation flag and the
    // last non-null station, so a continuing block can stay where the one before it went.
    p ??= WholeFile;
    var trk = new Tracker(p);
    int? lastKey = null;
    for (int i = 0; i < blocks.Count; i++)
    {
      // a continuing block is offered to the station of the last assigned block
      bool c = cont != null && i < cont.Count && cont[i];
      var v = trk.Assign(blocks[i], c, lastKey);
      if (v != null) lastKey = v;
    }

    // ---- merge pass: join the closest stations, and fold small ones into
    // their nearest neighbour ----
    var groups = trk.Groups.Where(g => g.Count > 0).Select(g => g.ToList()).ToList();
    // Each round merges the closest pair if they are within Merge. Otherwise it folds the station
    // with the fewest marks into its nearest other station if that station has under Small marks,
    // and otherwise it stops. Every round removes one group, so the loop ends.
    while (groups.Count > 1)
    {
      var profs = groups.Select(StationMemory.Profile).ToList();
      double best = double.MaxValue; int a = -1, b = -1;
      for (int i = 0; i < groups.Count; i++)
        for (int j = i + 1; j < groups.Count; j++)
        {
          // distance is measured from the smaller station
          var (m1, m2) = profs[i].N > profs[j].N ? (profs[j], profs[i]) : (profs[i], profs[j]);
          // The pair is ordered so the smaller station's N sets the sigma widening.
          double d = Distance(m1, m2, p);
          if (d < best) { best = d; a = i; b = j; }
        }
      int small = Enumerable.Range(0, groups.Count).MinBy(i => profs[i].N);
      if (best <= p.Merge)
      { groups[a].AddRange(groups[b]); groups.RemoveAt(b); }
      else if (profs[small].N < p.Small)
      {
        int k = Enumerable.Range(0, groups.Count).Where(k => k != small).MinBy(k => Distance(profs[small], profs[k], p));
        groups[k].AddRange(groups[small]); groups.RemoveAt(small);
      }
      else break;
    }

    // Final labels come from the nearest final profile, so a block can land on a different station
    // than the group it was merged with. Null blocks stay null.
    var fin = groups.Select(StationMemory.Profile).ToList();
    var labels = blocks.Select(f =>
        f is null ? (int?)null : Enumerable.Range(0, fin.Count).MinBy(k => Distance(f, fin[k], p))).ToArray();

    // ---- forward continuation: a continuing block takes the previous
    // labelled block's station when its record is compatible with it ----
    int? last = null;
    // Continuation runs again on the final labels. last holds the label after any override, so a
    // run of continuing blocks chains onto one station, and null blocks do not reset it.
    for (int i = 0; i < labels.Length; i++)
    {
      if (labels[i] == null) continue;
      if (cont != null && i < cont.Count && cont[i] && last != null)
      { int k = last.Value;
        var f = blocks[i];
        if (f is not null && ToneKeeps(f, fin[k], p) && Distance(f, fin[k], p) <= p.Join * p.ContJoin)
          labels[i] = k;
      }
      last = labels[i];
    }

    // ---- renumber by first use ----
    var map = new Dictionary<int, int>();
    // The first labelled block becomes station 0, the next new station 1, and so on.
    for (int i = 0; i < labels.Length; i++)
      if (labels[i] is int k && !map.ContainsKey(k)) map[k] = map.Count;
    return labels.Select(k => k is null ? (int?)null : map[k.Value]).ToArray();
  }

  /// <summary>Forward fill: each block's elements take the block's label, or
  /// the last label before it when it has none. Leading unassigned blocks take 0.</summary>
  public static int[] Fill(IReadOnlyList<(int A, int B)> blocks,
                       IReadOnlyList<int?> labels, int count)
  {
    // count is the number of elements, and blocks are inclusive ranges into them; elements outside
    // every block stay 0. Labels [null, 2, null] fill their blocks with 0, 2 and 2.
    var sample = new int[count];
    int cur = 0;
    for (int b = 0; b < blocks.Count; b++)
    {
      int lab = labels[b] ?? cur; cur = lab;
      for (int i = blocks[b].A; i <= blocks[b].B; i++) sample[i] = lab;
    }
    return sample;
  }

  // ---------- the live tracker: same model as Whole, run online ----------

  /// <summary>A live tracker: one list of block records per station. Each
  /// arriving block is judged on arrival against every station's profile.
  /// Mutable by design; not thread-safe.</summary>
  public sealed class Tracker
  {
    readonly Params _p;
    /// <summary>
    /// Every list holds at least one record, since a station is only created with its first block.
    /// </summary>
    readonly List<List<Features>> _st = new();   // one list of block records per station

    public Tracker(Params p) => _p = p;
    public int Count => _st.Count;
    /// <summary>
    /// Profiles are recomputed on every read.
    /// </summary>
    public IReadOnlyList<Features> Stations => _st.Select(Profile).ToList();

    public int? Assign(StationMemory.Features f, bool cont = false, int? prev = null)
    {
      // If the previous station's profile is within ContToneHz and within Join*ContJoin (8 with
      // the defaults), the block joins it without being compared with other stations.
      if (f is null) return null;
      // CONTINUATION: stay where the previous block sat, when it still plausibly is that station.
      if (cont && prev is int pv && pv >= 0 && pv < _st.Count)
      { var pp = Profile(_st[pv]);
        if (ToneKeeps(f, pp, _p) && Distance(f, pp, _p) <= _p.Join * _p.ContJoin)
        { _st[pv].Add(f); return pv; } }
      if (_st.Count > 0)
      {
        // Without that, the nearest station takes the block when it lies within Join, when the
        // block has under MinNew marks, or when it continues an exchange and NoNewInCont is set.
        // Otherwise the block founds a new station, and the first block always founds station 0.
        int best = 0; double bd = double.MaxValue;
        for (int i = 0; i < _st.Count; i++)
        { double d = Distance(f, Profile(_st[i]), _p);
          if (d < bd) { bd = d; best = i; } }
        if (bd <= _p.Join || f.N < _p.MinNew || (cont && _p.NoNewInCont))
        { _st[best].Add(f); return best; }
      }
      _st.Add(new List<Features>{ f });
      return _st.Count - 1;
    }

    /// <summary>Shifts every recorded tone by the tuner's offset.</summary>
    public void ShiftTones(double dHz)
    {
      // Records are rebuilt with 'with', so Profile follows the shifted pitch on its next call.
      foreach (var chain in _st)
        for (int i = 0; i < chain.Count; i++)
          chain[i] = chain[i] with { Tone = chain[i].Tone + dHz };
    }

    /// <summary>Replaces a block's record in a station, in place; adds it
    /// when the old record is not found.</summary>
    public void Replace(int station, Features old, Features now)
    {
      // IndexOf uses record value equality, so the first record with equal fields is the one
      // replaced.
      var chain = _st[station];
      int i = chain.IndexOf(old);
      if (i >= 0) chain[i] = now; else chain.Add(now);
    }

    /// <summary>
    /// Hands the live lists to Whole, whose merge pass copies each one before regrouping.
    /// </summary>
    internal List<List<Features>> Groups => _st;
  }
}
