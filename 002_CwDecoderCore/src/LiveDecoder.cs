/*
 * Turns a growing stream of native-rate audio into committed and provisional Morse text, with a
 * station label on each character. Feed resamples into a trimmed 8 kHz buffer. Update re-predicts
 * only the frames after the final boundary, splices them onto the cached prediction, decodes the
 * window and maps window-local stations to stable ids. It then commits characters that end before
 * Now minus the commit delay. Committed characters can be relabelled block by block through the
 * station memory, which measures tone and keying features from the buffered audio; all times here
 * are absolute seconds since the first fed sample.
 */
using CwDecoder.Core.Dsp;

namespace CwDecoder.Core;

/// <summary>
/// Streaming decoder built on Pipeline. Native-rate audio comes in and is resampled to 8 kHz per
/// source by a StreamResampler. The decoder re-runs over a sliding window on top of a cached prediction.
/// Text older than the commit delay is committed; the rest is provisional.
/// </summary>
public sealed class LiveDecoder : ILiveReader
{
    private readonly Pipeline _pipe;
    private readonly int _fs;
    private readonly double _window;
    private readonly double _delay;
    private readonly StreamResampler _rs;
    private long _bufS0;              // 8 kHz sample index of _buf[0]
    private long _n8;                 // 8 kHz samples fed so far
    private long _nTotal;             // native samples fed so far
    private Prediction? _cache;       // prediction from frame _cacheF0 on
    private long _cacheF0;
    private long _finalF;             // frames before this are final (past the lookahead)
    /// <summary>
    /// Frames at the end of each prediction that still depend on audio not yet fed; frames before
    /// endF minus this count are treated as final.
    /// </summary>
    private readonly int _la;
    /// <summary>
    /// Frames of context re-predicted before _finalF, so the fresh prediction at the final boundary
    /// sees its full receptive field.
    /// </summary>
    private readonly int _hist;
    private double _committedT;
    private bool _continues;
    private readonly int _pool;       // frames per CTC step
    private const int Frame = 16;     // 8 kHz samples per frame
    /// <summary>
    /// Last tone from ListenFromWindow with _offset added, or 0 when none could be measured.
    /// </summary>
    private double _listenHz;
    public const int KeyTailFrames = 3000;
    public const double LabelEveryS = 4d;
    /// <summary>
    /// Added to every tone this class reports, and to the tones that are tested against KeepTone.
    /// </summary>
    private double _offset;
    /// <summary>
    /// The last full state, the frame it ended at and the time it was made; the quiet skip in
    /// Update reuses them.
    /// </summary>
    private LiveState? _last;
    private long _lastFullE;
    private double _lastFullT;
    public const double MaxQuietSkipS = 10d;
    /// <summary>
    /// The open block's station memory id and last measured features; both stay null until
    /// MeasureSpan returns features for the block.
    /// </summary>
    private int? _blkStation;
    private StationMemory.Features? _blkFeat;
    /// <summary>
    /// Station of the last labelled block; it is used for spaces and for blocks whose audio was too
    /// short to measure.
    /// </summary>
    private int _lastStation;
    /// <summary>
    /// Whether StationMemory.Continues judged the open block to follow on from the previous one; it
    /// is passed to Assign.
    /// </summary>
    private bool _blkCont;
    private const double CharS = 0.15;
    /// <summary>
    /// Sum of queued tone shifts, read and reset under _shiftGate.
    /// </summary>
    private double _pendingShift;

    /// <summary>
    /// A new Stage2.Config is built on every access; CharS, the same 0.15 s used as the character
    /// length in MemoryLabels, is one of its values.
    /// </summary>
    public static Stage2.Config Config => new(
        -6, 2, .3, 8, 35,
        8, 64, .3, 25,
        .3, 1.5, false, false,
        true, true, 15,
        true, null, 1, 2,
        true, -.9, -.3, .25, .5,
        .95, true, .35, .6, .25, .1,
        true, .5, 6, .06,
        .32, true, CharS, true,
        3, 0, 0, false,
        1, 8, 2, null, 3, 10,
        .8, 3, 4, 2, 3,
        -15, 3, false);

    /// <summary>
    /// Absolute end time of the last committed character; a character must end more than 0.03 s
    /// after it to be committed.
    /// </summary>
    public double CommittedT => _committedT;
    /// <summary>Continues a transcript committed up to time t. Later committed text then follows on from it.</summary>
    public void ContinueAfter(double t) { if (t <= 0) return; _committedT = Math.Max(_committedT, t); _continues = true; }
    /// <summary>
    /// The native input rate; Now divides native samples by it.
    /// </summary>
    public int SampleRate => _fs;
    public double WindowS => _window;

    private float[] _buf = [];        // 8 kHz audio
    public string Committed { get; private set; } = "";   // stable text, only ever appended to
    private float[] _keyTail = [];    // last KeyTailFrames frames of the key
    private Dictionary<int, double> _wpm = new();   // global op → key speed: CwSpeed.PerOp over the window's chars
    // Operator identity = the Stage 2 gap pipeline's station (DecodedChar.Station), mapped to small stable ints.
    private int _lastGlobalOp = -1;   // most recent global op committed (continuity across windows)
    /// <summary>
    /// Global op ids in allocation order, always 0..n-1; OperatorMap reuses the lowest-listed id
    /// that no station in the current window holds.
    /// </summary>
    private readonly List<int> _globalOps = [];
    // Display ops come from DisplaySpans, re-run every LabelEveryS seconds.
    private List<(double T0, double T1, int Op)> _spans = [];
    /// <summary>
    /// Negative infinity forces DisplaySpans to run on the first Sequence call.
    /// </summary>
    private double _spansAt = double.NegativeInfinity;
    /// <summary>
    /// 8 kHz sample index of the last ToneOffsetHz change; MinValue never blocks a listen
    /// measurement.
    /// </summary>
    private long _offsetSince = long.MinValue;
    private bool _spansFresh;        // a final just added audio DisplaySpans hadn't seen — next Sequence recomputes

    /// <summary>Station memory: committed characters are bound to stations by the measured features of
    /// their audio, not by the window-local station ids. On by default.</summary>
    public bool UseStationMemory { get; set; } = true;
    private readonly StationMemory.Tracker _mem = new(StationMemory.Live);
    // The block of characters currently being collected for one station.
    private double _blkT0 = double.NaN, _blkLastT1 = double.NegativeInfinity;
    /// <summary>
    /// _prevBlkText keeps the closed block's text, so the next block's Continues test can use it.
    /// </summary>
    private string _blkText = "", _prevBlkText = "";
    private readonly object _shiftGate = new();

    public LiveDecoder(Pipeline pipeline, int fsIn, double windowS = 30, double commitDelayS = 8)
    {
        (_pipe, _fs, _window, _delay) = (pipeline, fsIn, windowS, commitDelayS);
        _rs = new StreamResampler(fsIn, 8000);
        _la = pipeline.Meta.LookaheadFrames;
        // Context in frames: receptive field plus PCEN length plus 256 spare frames.
        _hist = pipeline.Meta.ReceptiveFieldFrames + pipeline.Meta.PcenLen + 256;
        int ctcRf = pipeline.Meta.CtcAlphabet == null ? 0 : pipeline.Meta.CtcRfFrames;
        _pool = ctcRf > 0 ? pipeline.Meta.CtcPool : 1;
        // CTC context is added and the sum is rounded up to a multiple of _pool, e.g. 1101 frames
        // with pool 4 becomes 1104, so frame cuts line up with CTC steps.
        _hist = (_hist + ctcRf + _pool - 1) / _pool * _pool;
    }

    /// <summary>
    /// Seconds of native audio fed so far; the commit limit and the quiet skip are measured against
    /// it.
    /// </summary>
    public double Now => (double)_nTotal / _fs;

    public void Feed(ReadOnlySpan<float> x)
    {
        float[] resampled = _rs.Feed(x);
        _nTotal += x.Length;
        _n8 += resampled.Length;
        // Samples to keep: the window plus context, lookahead and 1000 spare frames of 16 samples
        // each.
        long keep = (long)(_window * 8000) + (_hist + _la + 1000) * (long)Frame;
        // The new buffer start is rounded down to a multiple of Frame times _pool, so _bufS0 stays
        // aligned to whole frames and CTC steps.
        long drop = Math.Max(0L, (_n8 - keep) / (Frame * _pool) * (Frame * _pool) - _bufS0);
        int cut = (int)Math.Min(drop, _buf.Length);
        int skip = (int)(drop - cut);
        var next = new float[_buf.Length - cut + resampled.Length - skip];
        Array.Copy(_buf, cut, next, 0, _buf.Length - cut);
        Array.Copy(resampled, skip, next, _buf.Length - cut, resampled.Length - skip);
        _buf = next;
        // _bufS0 moves by the full drop, so it keeps matching the index of _buf[0].
        _bufS0 += drop;
    }

    /// <summary>
    /// Returns the first keepN values of a followed by b from index bFrom.
    /// </summary>
    private static float[] Cat(float[] a, int keepN, float[] b, int bFrom)
    {
        var result = new float[keepN + b.Length - bFrom];
        Array.Copy(a, 0, result, 0, keepN);
        Array.Copy(b, bFrom, result, keepN, b.Length - bFrom);
        return result;
    }

    /// <summary>
    /// CTC output is k rows of steps columns, row by row; this keeps columns from `from` onward,
    /// e.g. k=3, steps=10, from=4 gives 3 rows of 6.
    /// </summary>
    private static float[] CtcFrom(float[] raw, int k, int steps, int from)
    {
        int n = steps - from;
        var result = new float[k * n];
        for (int row = 0; row < k; row++)
            Array.Copy(raw, row * steps + from, result, row * n, n);
        return result;
    }

    /// <summary>
    /// Joins two row-major CTC blocks row by row: the first keep columns of a, then all bSteps
    /// columns of b.
    /// </summary>
    private static float[] CtcCat(float[] a, int aSteps, int keep, float[] b, int bSteps, int k)
    {
        int width = keep + bSteps;
        var result = new float[k * width];
        for (int row = 0; row < k; row++)
        {
            Array.Copy(a, row * aSteps, result, row * width, keep);
            Array.Copy(b, row * bSteps, result, row * width + keep, bSteps);
        }
        return result;
    }

    /// <summary>
    /// Frame arrays are cut at frame `from` and CTC columns at from / pool; callers pass offsets
    /// that are multiples of pool, so both stay in step.
    /// </summary>
    private static Prediction Slice(Prediction p, int from, int pool) =>
        new(p.Key[from..], p.EdgeUp[from..], p.EdgeDown[from..], p.Freq[from..], p.Conf[from..])
        {
            CtcRaw = p.CtcRaw == null ? null : CtcFrom(p.CtcRaw, p.CtcK, p.CtcSteps, from / pool),
            CtcK = p.CtcK,
            CtcSteps = p.CtcRaw == null ? 0 : p.CtcSteps - from / pool,
        };

    /// <summary>Predicts the unfinished tail and splices it onto the cache; returns the cache trimmed to the
    /// window, with its first frame.</summary>
    private (Prediction, long) PredictWindow()
    {
        // Frames are 16 samples at 8 kHz, or 2 ms; endF counts the whole frames fed so far.
        long endF = _n8 / Frame;
        long bufF0 = _bufS0 / Frame;
        // Once a final boundary exists, prediction restarts _hist frames before it, not before the
        // buffer start; earlier frames come from the cache.
        long startF = _finalF > 0 ? Math.Max(bufF0, _finalF - _hist) : bufF0;
        float[] audio = _buf[(int)((startF - bufF0) * Frame)..(int)((endF - bufF0) * Frame)];
        Prediction full = _pipe.Predict(audio);
        long t = LiveProfile.Now();
        // Fresh output is only used from the final boundary on, because the frames before it had
        // their lookahead and no longer change.
        long fromF = Math.Max(_finalF, startF);
        Prediction fresh = Slice(full, (int)(fromF - startF), _pool);
        // The cache is dropped when it no longer reaches fromF in frames or in CTC steps, since
        // splicing would then leave a gap.
        if (_cache is not null
            && (fromF > _cacheF0 + _cache.Key.Length || _cache.CtcRaw != null && (fromF - _cacheF0) / _pool > _cache.CtcSteps))
            _cache = null;
        if (_cache is null)
        {
            _cache = fresh;
            _cacheF0 = fromF;
        }
        else
        {
            // Cached frames [_cacheF0, fromF) are kept and the fresh frames follow them, so the
            // result runs up to endF.
            int keep = (int)(fromF - _cacheF0);
            _cache = new Prediction(Cat(_cache.Key, keep, fresh.Key, 0), Cat(_cache.EdgeUp, keep, fresh.EdgeUp, 0),
                Cat(_cache.EdgeDown, keep, fresh.EdgeDown, 0), Cat(_cache.Freq, keep, fresh.Freq, 0), Cat(_cache.Conf, keep, fresh.Conf, 0))
            {
                CtcRaw = fresh.CtcRaw == null ? null : CtcCat(_cache.CtcRaw!, _cache.CtcSteps, keep / _pool, fresh.CtcRaw, fresh.CtcSteps, fresh.CtcK),
                CtcK = fresh.CtcK,
                CtcSteps = fresh.CtcRaw == null ? 0 : keep / _pool + fresh.CtcSteps,
            };
        }
        // Frames more than _la before the end become final, rounded down to a multiple of _pool;
        // _finalF never moves back.
        _finalF = Math.Max(_finalF, (endF - _la) / _pool * _pool);
        // 500 frames per second, so with a 30 s window the start is at most 15000 frames before
        // endF.
        long w0 = Math.Max(_cacheF0, endF - (long)(_window * 500));
        // Rounded up so the trim from _cacheF0 is a whole number of CTC steps.
        w0 = _cacheF0 + (w0 - _cacheF0 + _pool - 1) / _pool * _pool;
        int trim = (int)(w0 - _cacheF0);
        if (trim > 0)
        {
            _cache = Slice(_cache, trim, _pool);
            _cacheF0 = w0;
        }
        LiveProfile.Add(LiveProfile.Window, t);
        return (_cache, w0);
    }

    public float[] LastKeyTail => _keyTail;
    public (Prediction, double)? LastPrediction { get; private set; }
    /// <summary>Tone filter: words whose tone it rejects are dropped from the sequence.</summary>
    public Func<double, bool>? KeepTone { get; set; }

    /// <summary>
    /// Returns the buffered 8 kHz audio under the prediction starting at frame w0, or null when
    /// that frame is no longer in the buffer.
    /// </summary>
    private float[]? WindowAudio(Prediction p, long w0)
    {
        long at = w0 * Frame - _bufS0;
        if (at < 0 || at >= _buf.Length) return null;
        int n = (int)Math.Min(p.Frames * (long)Frame, _buf.Length - at);
        return _buf[(int)at..((int)at + n)];
    }

    /// <summary>
    /// Decodes the current window into a list of characters and spaces with absolute end times, and
    /// returns it with the 90th-percentile confidence.
    /// </summary>
    private (List<(char Ch, double? T, LiveChar? C)>, double) Sequence()
    {
        var (pred, w0) = PredictWindow();
        long t = LiveProfile.Now();
        DecodeResult r = _pipe.DecodePrediction(pred, null, true);
        if (_pipe.DisplayOpsFromGaps)
        {
            double start = w0 * Frame / 8000d;
            // Display spans are recomputed every LabelEveryS seconds, or right away after a final
            // update; they are kept in absolute seconds, so they keep their place while the window
            // slides.
            if (_spansFresh || Now - _spansAt >= LabelEveryS)
            {
                _spans = _pipe.DisplaySpans(pred, WindowAudio(pred, w0))
                    .Select(s => (s.Item1 + start, s.Item2 + start, s.Item3)).ToList();
                _spansAt = Now;
                _spansFresh = false;
            }
            r = Pipeline.Relabel(r, _spans.Select(s => (s.T0 - start, s.T1 - start, s.Op)).ToList());
        }
        LiveProfile.Add(LiveProfile.Stage2, t);
        t = LiveProfile.Now();
        double winStart = w0 * Frame / 8000d;
        // Window stations become stable global ids; the speed estimate and each LiveChar use those
        // ids, and unmapped stations pass through unchanged.
        Dictionary<int, int> map = OperatorMap(r.Chars, winStart);
        try
        {
            _wpm = CwSpeed.PerOp(r.Prediction.Key,
                r.Chars.Select(c => (map.TryGetValue(c.Station, out int g) ? g : c.Station, c.T1)).ToList(), 0.002, 1.5);
        }
        catch
        {
            _wpm = new();
        }
        Func<double, bool>? keep = KeepTone;
        // When no word is dropped, ForeignWords returns null, and spaces are then passed through
        // unchanged.
        HashSet<int>? foreign = keep != null ? ForeignWords(r, pred, w0, winStart, keep) : null;
        var seq = new List<(char Ch, double? T, LiveChar? C)>();
        int ci = 0;
        foreach (char ch in r.Text)
        {
            if (ch == ' ')
            {
                // With filtering on, a space is added only after a character, so dropped words
                // leave no runs of spaces or a leading space.
                if (foreign == null || seq.Count > 0 && seq[^1].Ch != ' ')
                    seq.Add((' ', null, null));
            }
            else if (ci < r.Chars.Count)
            {
                // ci moves only on non-space characters, so it indexes r.Chars while the loop
                // walks r.Text.
                int idx = ci;
                Stage2.DecodedChar dc = r.Chars[ci++];
                if (foreign == null || !foreign.Contains(idx))
                {
                    double t1 = winStart + dc.T1;
                    seq.Add((ch, t1, new LiveChar(ch, dc.Conf, map.TryGetValue(dc.Station, out int g) ? g : dc.Station, t1)));
                }
            }
        }
        LiveProfile.Add(LiveProfile.Chars, t);
        LastPrediction = (r.Prediction, winStart);
        float[] key = r.Prediction.Key;
        // The key tail is the last 3000 frames, 6 s at 2 ms per frame, or the whole key when it is
        // shorter.
        _keyTail = key.Length > KeyTailFrames ? key[^KeyTailFrames..] : key;
        t = LiveProfile.Now();
        _listenHz = ListenFromWindow(pred, w0);
        LiveProfile.Add(LiveProfile.Tone, t);
        float[] conf = r.Prediction.Conf;
        double confP90 = -30;
        if (conf.Length != 0)
        {
            // The confidence percentile covers at most the last 500 frames, about 1 s; with no
            // frames it stays at -30.
            int n = Math.Min(500, conf.Length);
            confP90 = Stats.Percentile(conf[^n..].Select(v => (double)v).ToArray(), 90);
        }
        return (seq, confP90);
    }

    /// <summary>Indices of the chars in not-yet-committed words whose tone KeepTone rejects.</summary>
    private HashSet<int>? ForeignWords(DecodeResult r, Prediction p, long w0, double winStart, Func<double, bool> keep)
    {
        // Words are half-open ranges of indices into r.Chars, split at spaces in r.Text.
        var words = new List<(int From, int To)>();
        int ci = 0, wordStart = -1;
        foreach (char ch in r.Text)
        {
            if (ch == ' ')
            {
                if (wordStart >= 0)
                {
                    words.Add((wordStart, ci));
                    wordStart = -1;
                }
            }
            else
            {
                if (ci >= r.Chars.Count) break;
                if (wordStart < 0) wordStart = ci;
                ci++;
            }
        }
        if (wordStart >= 0 && ci > wordStart) words.Add((wordStart, ci));
        HashSet<int>? drop = null;
        foreach (var (from, to) in words)
        {
            // Words ending by the commit point, with 0.03 s of slack, are already committed and
            // are never dropped.
            if (winStart + r.Chars[to - 1].T1 <= _committedT + 0.03) continue;
            var (hz, gated) = WordTone(p, w0, r.Chars[from].T0, r.Chars[to - 1].T1);
            if (hz <= 0) continue;
            // A tone from the Freq fallback is less exact, so it passes if it or a tone 40 Hz
            // either side is kept; a gated tone must pass as it is.
            if (keep(hz) || !gated && (keep(hz - 40) || keep(hz + 40))) continue;
            (drop ??= new()).UnionWith(Enumerable.Range(from, to - from));
        }
        return drop;
    }

    private (double Hz, bool Gated) WordTone(Prediction p, long w0, double t0, double t1)
    {
        // The word is padded by 0.3 s on each side; at 2 ms per frame, t0=1.0 and t1=1.4 give
        // frames 350 to 850.
        int f0 = Math.Max(0, (int)((t0 - 0.3) / 0.002));
        int f1 = Math.Min(p.Frames, (int)Math.Ceiling((t1 + 0.3) / 0.002));
        // Spans under 50 frames, 0.1 s, give no tone, and the word is kept.
        if (f1 - f0 < 50) return (0, false);
        long at = (w0 + f0) * Frame - _bufS0;
        if (at >= 0 && at + (f1 - f0) * (long)Frame <= _buf.Length)
        {
            double hz = ListenTone.Gated(_buf.AsSpan((int)at, (f1 - f0) * Frame), p.Key.AsSpan(f0, f1 - f0), 100, 2950);
            if (hz > 0) return (hz + _offset, true);
        }
        // Fallback: median predicted frequency over frames where the key is above 0.5, needing at
        // least 10 such frames.
        var freqs = new List<float>();
        for (int f = f0; f < f1; f++)
            if (p.Key[f] > 0.5f) freqs.Add(p.Freq[f]);
        if (freqs.Count < 10) return (0, false);
        freqs.Sort();
        return (freqs[freqs.Count / 2] + _offset, false);
    }

    private double ListenFromWindow(Prediction p, long w0)
    {
        int frames = p.Frames;
        // Measures over the last up to 1500 frames, 3 s, before the lookahead frames.
        int n = Math.Min(1500, frames - _la);
        int from = frames - _la - Math.Max(n, 0);
        // A span starting before the last offset change reports no tone, so an old tone is not
        // shown with the new offset.
        if ((w0 + from) * Frame < _offsetSince) return 0;
        double hz = 0;
        bool measured = false;
        // Gated measurement needs at least 250 frames, 0.5 s, of buffered audio; if it ran and
        // found nothing, the prediction fallback is skipped.
        if (n >= 250)
        {
            long at = (w0 + from) * Frame - _bufS0;
            if (at >= 0 && at + n * (long)Frame <= _buf.Length)
            {
                hz = ListenTone.Gated(_buf.AsSpan((int)at, n * Frame), p.Key.AsSpan(from, n), 100, 2950);
                measured = true;
            }
        }
        if (hz <= 0 && !measured) hz = p.ListenHz(1500, 25);
        return hz > 0 ? hz + _offset : 0;
    }

    public double ToneOffsetHz
    {
        get => _offset;
        set
        {
            // Changes of 0.5 Hz or less are ignored and do not reset _offsetSince.
            if (Math.Abs(value - _offset) <= 0.5) return;
            _offset = value;
            _offsetSince = _n8;
        }
    }

    /// <summary>
    /// Maps window station ids to global op ids, keeping the committed station's id on the window
    /// character nearest the commit point.
    /// </summary>
    private Dictionary<int, int> OperatorMap(List<Stage2.DecodedChar> chars, double winStart)
    {
        var map = new Dictionary<int, int>();
        if (_lastGlobalOp >= 0)
        {
            int best = -1;
            // Only a character ending within 0.2 s of the commit point can carry _lastGlobalOp
            // over.
            double bestDist = 0.2;
            for (int i = 0; i < chars.Count; i++)
            {
                double dist = Math.Abs(winStart + chars[i].T1 - _committedT);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = i;
                }
            }
            if (best >= 0) map[chars[best].Station] = _lastGlobalOp;
        }
        foreach (Stage2.DecodedChar c in chars)
        {
            if (map.ContainsKey(c.Station)) continue;
            // E.g. with _globalOps [0,1,2] and 1 taken, the next stations get 0 and then 2, and a
            // further one gets a new id, 3.
            int op = _globalOps.FirstOrDefault(x => !map.ContainsValue(x), -1);
            if (op < 0)
            {
                op = _globalOps.Count;
                _globalOps.Add(op);
            }
            map[c.Station] = op;
        }
        return map;
    }

    public int SkippedQuiet { get; private set; }

    public LiveState Update(bool final = false, bool skipQuiet = false)
    {
        // Below 24000 samples, 3 s of 8 kHz audio, nothing is decoded and an empty state is
        // returned.
        if (_n8 < 24000)
            return new LiveState("", Committed, "", -30, Array.Empty<LiveChar>(), Array.Empty<LiveChar>());
        // Quiet skip: within MaxQuietSkipS of the last full update, only the prediction is
        // refreshed, and the last state is reused if the new audio has no key.
        if (skipQuiet && !final && _last is not null && Now - _lastFullT < MaxQuietSkipS)
        {
            var (pred, _) = PredictWindow();
            long endF = _n8 / Frame;
            int frames = pred.Key.Length;
            int fresh = (int)Math.Min(frames, Math.Max(0L, endF - _lastFullE));
            bool quiet = true;
            // Only frames added since the last full update are checked, minus the lookahead
            // frames; with 100 new frames and a lookahead of 20, 80 are checked, and if fewer
            // frames than the lookahead are new, none are checked and the audio counts as quiet.
            for (int f = frames - fresh; f < frames - Math.Min(_la, fresh) && quiet; f++)
                quiet = pred.Key[f] < 0.4f;
            if (quiet)
            {
                SkippedQuiet++;
                _keyTail = frames > KeyTailFrames ? pred.Key[^KeyTailFrames..] : pred.Key;
                // A reused state reports no newly committed text, so callers don't append it
                // twice.
                return _last with { CommittedNew = "", CommittedNewChars = Array.Empty<LiveChar>(), KeyTail = _keyTail };
            }
        }
        LiveState state = Full(final);
        _last = state;
        _lastFullE = _n8 / Frame;
        _lastFullT = Now;
        return state;
    }

    private LiveState Full(bool final)
    {
        // A final update forces new display spans and, through an infinite limit, commits every
        // timed character.
        _spansFresh |= final;
        var (seq, confP90) = Sequence();
        long t = LiveProfile.Now();
        double limit = final ? double.PositiveInfinity : Now - _delay;
        var due = new List<int>();
        for (int i = 0; i < seq.Count; i++)
            if (seq[i].T is double ti && _committedT + 0.03 < ti && ti <= limit) due.Add(i);
        int? first = due.Count > 0 ? due[0] : null;
        int? last = due.Count > 0 ? due[^1] : null;
        string text = "";
        var chars = new List<LiveChar>();
        double newT = _committedT;
        IEnumerable<(char Ch, double? T, LiveChar? C)> rest;
        if (last is int lastIdx)
        {
            // Everything from the first to the last due index is committed, including the spaces
            // between them.
            for (int i = first!.Value; i <= lastIdx; i++)
            {
                text += seq[i].Ch;
                if (seq[i].C is LiveChar c) chars.Add(c);
            }
            newT = seq[lastIdx].T!.Value;
            rest = seq.Skip(lastIdx + 1);
        }
        else
        {
            // With nothing due, the characters already committed are left out of the provisional
            // text.
            rest = seq.Where(s => !s.T.HasValue || s.T.Value > limit);
        }
        var prov = rest.Where(s => !s.T.HasValue || s.T.Value > limit).ToList();
        string provisional = new string(prov.Select(s => s.Ch).ToArray());
        List<LiveChar> provChars = prov.Where(s => s.C.HasValue).Select(s => s.C!.Value).ToList();
        // Station memory labels are applied only when there is non-blank text to commit, and they
        // replace the ids from OperatorMap.
        if (UseStationMemory && _pipe.DisplayOpsFromGaps && text.Trim().Length > 0)
            (chars, provChars) = MemoryLabels(chars, provChars);
        if (text.Trim().Length > 0)
        {
            bool afterSpace = first is int f && f > 0 && seq[f - 1].Ch == ' ';
            // A space is prepended only when the seq entry before the first due one was a space
            // and Committed doesn't end in one, so words split across updates stay joined.
            if ((Committed.Length > 0 || _continues) && !Committed.EndsWith(' ') && afterSpace)
                text = " " + text;
            Committed += text;
            _committedT = newT;
            if (chars.Count > 0) _lastGlobalOp = chars[^1].Op;
        }
        else
        {
            // Whitespace-only text is dropped and _committedT stays put, so those spaces are tried
            // again later.
            text = "";
            chars.Clear();
        }
        LiveProfile.Add(LiveProfile.Rest, t);
        LiveProfile.CountUpdate();
        return new LiveState(text, Committed, provisional.Trim(), confP90, chars, provChars)
        {
            KeyTail = _keyTail,
            ListenHz = _listenHz,
            Wpm = _wpm,
            ProvisionalContinues = provisional.Length > 0 && provisional[0] != ' ' && Committed.Length > 0 && !Committed.EndsWith(' '),
        };
    }

    public LiveState Flush() => Update(true, false);

    /// <summary>Queues a tone shift for the station memory; applied on the next labelling pass.</summary>
    public void ShiftStationTones(double dHz)
    {
        // The lock pairs with the read-and-reset in MemoryLabels, so each queued shift is applied
        // exactly once.
        lock (_shiftGate) _pendingShift += dHz;
    }

    /// <summary>Labels the newly committed chars, block by block, with the station memory's stations. A gap
    /// of 0.9 s or more starts a new block. Provisional chars that continue the open block get its station.</summary>
    private (List<LiveChar>, List<LiveChar>) MemoryLabels(List<LiveChar> newChars, List<LiveChar> provChars)
    {
        double shift;
        lock (_shiftGate)
        {
            shift = _pendingShift;
            _pendingShift = 0;
        }
        // Queued shifts are applied to the station memory before any block is measured.
        if (shift != 0) _mem.ShiftTones(shift);

        var labelled = new List<LiveChar>(newChars.Count);
        int at = 0;
        while (at < newChars.Count)
        {
            LiveChar ch = newChars[at];
            if (ch.Ch == ' ')
            {
                // Spaces take the open block's station, or the last block's, and never open or
                // close a block.
                ch.Op = _blkStation ?? _lastStation;
                labelled.Add(ch);
                at++;
                continue;
            }
            // A character's start is taken as T1 minus CharS; a gap of 0.9 s or more opens a new
            // block, e.g. last end 10.0 and T1 11.1 give a gap of 0.95.
            if (double.IsNaN(_blkT0) || ch.T1 - CharS - _blkLastT1 >= StationMemory.BlockGapS)
            {
                double gap = double.IsNaN(_blkT0) ? double.PositiveInfinity : ch.T1 - CharS - _blkLastT1;
                if (!double.IsNaN(_blkT0)) _prevBlkText = _blkText;
                // A new block's continuation is judged from the previous block's text and the gap;
                // the first block never continues.
                _blkCont = !double.IsNaN(_blkT0) && StationMemory.Continues(_prevBlkText, gap, StationMemory.Live);
                _blkT0 = ch.T1 - CharS;
                _blkStation = null;
                _blkFeat = null;
                _blkText = "";
            }
            int end = at;
            double lastT1 = ch.T1;
            // The block extends over spaces and over characters starting under 0.9 s after the
            // previous end.
            while (end + 1 < newChars.Count
                   && (newChars[end + 1].Ch == ' ' || newChars[end + 1].T1 - CharS - lastT1 < StationMemory.BlockGapS))
            {
                end++;
                if (newChars[end].Ch != ' ') lastT1 = newChars[end].T1;
            }
            _blkLastT1 = lastT1;
            double spanT1 = lastT1;
            // When the block reaches the last committed character, the provisional characters that
            // follow on are measured too, giving the features more audio.
            if (end == newChars.Count - 1)
            {
                foreach (LiveChar p in provChars.Where(p => p.Ch != ' '))
                {
                    if (p.T1 - CharS - spanT1 >= StationMemory.BlockGapS) break;
                    spanT1 = Math.Max(spanT1, p.T1);
                }
            }
            StationMemory.Features? feat = MeasureSpan(_blkT0 - 0.05, spanT1 + 0.05);
            if (_blkStation is int station)
            {
                if (feat != null)
                {
                    // A block that already has a station updates that station's features in the
                    // memory, not assigning again.
                    _mem.Replace(station, _blkFeat ?? feat, feat);
                    _blkFeat = feat;
                }
            }
            else if (feat != null)
            {
                _blkStation = _mem.Assign(feat, _blkCont, _lastStation);
                _blkFeat = feat;
            }
            // When no station could be measured, the last station is reused.
            int op = _blkStation ?? _lastStation;
            _lastStation = op;
            for (int u = at; u <= end; u++)
            {
                LiveChar c = newChars[u];
                c.Op = op;
                labelled.Add(c);
            }
            _blkText += string.Concat(newChars.Skip(at).Take(end - at + 1).Select(q => q.Ch));
            at = end + 1;
        }

        var prov = new List<LiveChar>(provChars.Count);
        double prevT1 = _blkLastT1;
        // Block state persists across calls, so provisional characters keep the open block's
        // station until a gap of 0.9 s ends it.
        bool inBlock = _blkStation.HasValue;
        foreach (LiveChar p in provChars)
        {
            if (p.Ch != ' ')
            {
                if (p.T1 - CharS - prevT1 >= StationMemory.BlockGapS) inBlock = false;
                prevT1 = p.T1;
            }
            LiveChar c = p;
            if (inBlock) c.Op = _blkStation!.Value;
            prov.Add(c);
        }
        return (labelled, prov);
    }

    private StationMemory.Features? MeasureSpan(double t0, double t1)
    {
        // The span is clipped to the buffered audio; absolute seconds times 8000 give 8 kHz
        // indices comparable with _bufS0.
        long s0 = Math.Max(_bufS0, (long)(t0 * 8000));
        long s1 = Math.Min(_bufS0 + _buf.Length, (long)(t1 * 8000));
        // Under 4000 samples, 0.5 s, gives no features.
        if (s1 - s0 < 4000) return null;
        ReadOnlySpan<float> audio = _buf.AsSpan((int)(s0 - _bufS0), (int)(s1 - s0));
        // The current listen tone is used, or 600 Hz when none is known.
        double hz = _listenHz > 0 ? _listenHz : 600;
        float[] env = StationMemory.Envelope(audio, 8000, hz);
        return StationMemory.Measure(audio, 8000, env, 0, (s1 - s0) / 8000d, hz);
    }
}
