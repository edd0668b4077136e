/*
 * Wraps the decoding chain behind one object: audio is resampled to 8 kHz, trimmed to whole
 * 16-sample frames and dithered. The network's Predict then yields key, confidence, frequency and
 * optional CTC outputs, and a Stage2 decoder turns these into text, words and repeat candidates.
 * Optional layers work on that result: a timing lock can replace uncertain words, display spans
 * can recolour chars and words, and CTC n-best lists give per-word alternatives. Forks share the
 * network, vocabulary and language models but get their own Stage2 decoders, and only the pipeline
 * that built the network disposes it.
 */
namespace CwDecoder.Core;

/// <summary>
/// The deployable contract: <see cref="Predict"/> + <see cref="DecodeResampled"/>.
/// Load once; thread-safe for concurrent Predict calls.
/// </summary>
public sealed class Pipeline : IDisposable
{
    private readonly CwNet _net;
    private readonly CharLm _clm;
    private readonly PhraseLm? _plm;
    private readonly Stage2.Config? _cfg;
    /// <summary>
    /// Main decoder, built with the caller's config after the model's rhythm backoff has been
    /// merged in; used by DecodePrediction and DisplaySpans.
    /// </summary>
    private readonly Stage2 _stage2;
    /// <summary>
    /// Always built with a default Config, so neither the caller's settings nor the model's rhythm
    /// backoff reach RepeatsOf.
    /// </summary>
    private readonly Stage2 _stage2Rep; // repeats evaluate raw n-gram context
    public Vocab Vocabulary { get; }
    /// <summary>
    /// The pipeline that loaded the network; every fork, including forks of forks, points back to
    /// it.
    /// </summary>
    public Pipeline Root { get; }
    public bool Gpu => _net.Gpu;

    /// <summary>Confidence below which the machine overrules the net's letters.</summary>
    public static double MachineKeepConf { get; set; } = 0.3;

    /// <summary>Machine passes over the signal in parallel inside lock regions.</summary>
    public int MachineThreads { get; set; } = 1;

    /// <summary>False for pipelines made by <see cref="Fork"/>: they share the
    /// ONNX session and do not dispose it.</summary>
    private readonly bool _ownsNet = true;

    public Pipeline(string modelDir,
                    Stage2.Config? config = null,
                    int netThreads = 0,
                    string? onnxPath = null,
                    bool gpu = false)   // Stage 1 on CUDA (CPU fallback)
    {
        // An explicit onnxPath replaces the default cwnet.onnx inside modelDir; vocab and language
        // models still come from modelDir.
        _net = new CwNet(onnxPath ?? Path.Combine(modelDir, "cwnet.onnx"), netThreads, gpu);
        Vocabulary = Vocab.Load(Path.Combine(modelDir, "vocab.json"));
        string clmPath = Path.Combine(modelDir, "char_lm.json");
        string plmPath = Path.Combine(modelDir, "phrase_lm.json");
        _clm = File.Exists(clmPath) ? CharLm.Load(clmPath) : null!;
        // A missing phrase model leaves _plm null, and both Stage2 decoders receive that null.
        _plm = File.Exists(plmPath) ? PhraseLm.Load(plmPath, Vocabulary) : null;
        // The language rhythm backoff rides with the model: a model shipped with
        // one gets it without the host plumbing it through (explicit configs pass).
        if (_net.Meta.RhythmBackoffS > 0 && (config?.RhythmBackoffS ?? 0) == 0)
            config = (config ?? new Stage2.Config()) with
                     { RhythmBackoffS = _net.Meta.RhythmBackoffS };
        // Here config carries the model's RhythmBackoffS whenever the caller gave none or 0. With
        // meta 0.5 and a null config, a default Config with 0.5 is made; a caller value of 0.3 is
        // kept as is.
        _cfg = config;
        _stage2 = new Stage2(_clm, Vocabulary, config, _plm);
        _stage2Rep = new Stage2(_clm, Vocabulary, new Stage2.Config(), _plm);
        Root = this;
    }

    /// <summary>
    /// Independent pipeline for concurrent inference on another thread:
    /// shares all immutable state (ONNX session, vocab, weights, language models)
    /// and only creates fresh stateful Stage-2s.
    /// Dispose frees nothing.
    /// </summary>
    public Pipeline Fork() => new(this);

    /// <summary>
    /// Copies MachineMode, MachineThreads and DisplayOpsFromGaps as they are at fork time; later
    /// changes on the source do not reach the fork. MachineKeepConf is static, so it is shared by
    /// all pipelines.
    /// </summary>
    private Pipeline(Pipeline src)
    {
        _net = src._net;
        _ownsNet = false;
        Vocabulary = src.Vocabulary;
        _clm = src._clm;
        _plm = src._plm;
        _cfg = src._cfg;
        // Fresh decoders per fork, so concurrent forks never share Stage2 instances.
        _stage2 = new Stage2(_clm, Vocabulary, _cfg, _plm);
        _stage2Rep = new Stage2(_clm, Vocabulary, new Stage2.Config(), _plm);
        MachineMode = src.MachineMode;
        MachineThreads = src.MachineThreads;
        DisplayOpsFromGaps = src.DisplayOpsFromGaps;
        Root = src.Root;
    }

    /// <summary>Walk up from the application directory to the repo's models/.</summary>
    public static string FindModelDir()
    {
        // Checks the base directory itself first, then each parent up to the root; the first
        // ancestor holding models/cwnet.onnx wins.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
        {
            string m = Path.Combine(d.FullName, "models");
            if (File.Exists(Path.Combine(m, "cwnet.onnx"))) return m;
        }
        // Reached only when no ancestor directory has models/cwnet.onnx.
        throw new DirectoryNotFoundException("nie znaleziono katalogu models/ z cwnet.onnx");
    }

    /// <summary>Any sample rate in, decodes at 8 kHz internally.</summary>
    public DecodeResult Decode(float[] audio, int sampleRate)
        => DecodeResampled(Dither(To8k(audio, sampleRate)));

    /// <summary>
    /// RX input hygiene (the operator-confirmed "silence dithering"). Disconnected SDR chains emit bit-exact 0.0 on empty
    /// spectrogram rows, and the conv stem pads 0.0 at its edges — the net
    /// memorized "an empty row means dashes". Filling pure zeros with low noise
    /// matching the recording's marginal statistics removes the shortcut.
    /// </summary>
    public static float[] Dither(float[] x8, double ditherDb = -30.0, int seed = 1)
    {
        // Inputs under 1600 samples, and in the next check inputs with fewer than 5% exact zeros,
        // come back as the same array, not a copy.
        if (x8.Length < 1600) return x8; // < 0.2 s
        int zeros = 0;
        foreach (float v in x8) if (v == 0f) zeros++;
        if (zeros < 0.05 * x8.Length) return x8; // not hard-muted: leave untouched
        // louder half of 16-sample frames → 95th pct of 10 ms RMS
        int nf = x8.Length / 16;
        // RMS per 16-sample block; any trailing partial block is ignored.
        var rms = new double[nf];
        for (int i = 0; i < nf; i++)
        {
            double s = 0;
            for (int j = 0; j < 16; j++) { double v = x8[i * 16 + j]; s += v * v; }
            rms[i] = Math.Sqrt(s / 16);
        }
        Array.Sort(rms);
        // The 95th percentile of block RMS after sorting; for 8000 samples, nf = 500 and the index
        // is (int)(0.95 * 499) = 474.
        double measured = rms[(int)(0.95 * (nf - 1))];
        // An all-zero loud part would give zero noise, so the input is returned unchanged.
        if (measured <= 0) return x8;
        // At the default -30 dB the noise standard deviation is about 0.0316 times the measured
        // level.
        double target = measured * Math.Pow(10.0, ditherDb / 20.0);
        // The fixed seed makes the same input always get the same noise.
        var rng = new Random(seed);
        var o = new float[x8.Length];
        // explicit Box–Muller
        for (int i = 0; i < x8.Length; i++)
        {
            // 1 - NextDouble lies in (0, 1], so Math.Log never sees zero.
            double a = 1.0 - rng.NextDouble(), b = rng.NextDouble();
            // Gaussian noise is added to every sample, nonzero ones included, into a new array.
            o[i] = (float)(x8[i] + target * Math.Sqrt(-2.0 * Math.Log(a)) * Math.Cos(2.0 * Math.PI * b));
        }
        return o;
    }

    /// <summary>Resample to 8 kHz and trim to whole 10 ms frames.</summary>
    public static float[] To8k(float[] audio, int sampleRate)
    {
        var x = Resampler.Resample(audio, sampleRate, 8000);
        // Trims to a multiple of 16 samples; 8010 resampled samples become 8000.
        return x[..(x.Length / 16 * 16)];
    }

    public ModelMeta Meta => _net.Meta;

    /// <summary>Add a fixed-length variant input (sorted seconds). Matching
    /// inputs are TensorRT capture engines — first CUDA run per shape builds
    /// an engine (minutes, use the Makefile's engine-build to prime the
    /// cache); subsequent runs load in ~1s. Returns accepted seconds; CPU
    /// sessions decline.</summary>
    public IReadOnlyList<int> AddFixedLengths(params double[] seconds)
        => _net.AddFixedLengths(seconds);

    /// <summary>Run the network once; reusable for the repronounced pass.</summary>
    public Prediction Predict(float[] audio8k) => _net.Predict(audio8k[..(audio8k.Length / 16 * 16)]);

    // Machine handling (a polish layer, not a mode). Note:
    // none of MTReader's documented tactics move live-band accuracy; gains come
    // from segmentation caveats (decode_audio must see the SAME segment).

    public bool MachineMode { get; set; }

    /// <summary>Display-only label change: keep the network's words and
    /// letters, but colour them from the auto-gap timing op map so decoy dits
    /// in dashes dips and lost-dah spans show as what the timing pass would
    /// flip. Exact metric lines stay on the aligned decode.</summary>
    public bool DisplayOpsFromGaps { get; set; }

    /// <summary>
    /// Passes audio8k to the network untrimmed; Decode reaches here with input already trimmed by
    /// To8k.
    /// </summary>
    public DecodeResult DecodeResampled(float[] audio8k)
    {
        var base_ = DecodePrediction(_net.Predict(audio8k), audio8k);
        // The timing lock runs only in machine mode and reuses the Prediction stored in the base
        // result.
        return MachineMode ? WithTimingLock(base_, audio8k) : base_;
    }

    /// <summary>
    /// Machine re-tightening outside mode: recompute a locked region's timing
    /// pass without paying for a second Stage-1 run — the neural timing
    /// replacement stays here as the operator's quality tier.
    /// </summary>
    public DecodeResult WithTimingLock(DecodeResult r, float[] audio8k)
    {
        var p = r.Prediction;
        // Takes no more samples than the network's frames cover (16 per frame), even if the audio
        // is longer.
        int nfr = Math.Min(audio8k.Length, p.Frames * 16);
        var audio = new double[nfr];
        for (int i = 0; i < nfr; i++) audio[i] = audio8k[i];
        TimingLock.Result? ctw;
        try
        {
            ctw = TimingLock.Decode(audio, p.Key.Select(v => (double)v).ToArray(), p.Freq.Select(v => (double)v).ToArray(),
                                    threads: MachineThreads);
        }
        catch (Exception)
        {
            // Any failure of the timing pass is absorbed; the result then carries a null Lock.
            ctw = null; // plain decode is a valid machine fallback
        }
        // Without a lock, text and words stay the network's; only Lock is set, possibly to null.
        if (ctw is null || !ctw.Locked) return r with { Lock = ctw };

        // Old-style replacement merge: automat words
        // overrule net letters only where the net was uncertain; confident net
        // spans keep their key signatures; everything sorted by timing.
        var (merged, n) = MergeMachine(r.Words, ctw.Words);
        // Text is rebuilt from the merged words, and MachineReplaced counts the net words that
        // were replaced.
        return r with
        {
            Text = string.Join(" ", merged.Select(w => w.Text)),
            Words = merged,
            Lock = ctw,
            MachineReplaced = n,
        };
    }

    /// <summary>Replacement merge (old-style mtLoop): confident net words
    /// (conf ≥ <see cref="MachineKeepConf"/>) stay; for uncertain ones the
    /// machine words whose midpoints fall in the net word's span take over,
    /// unless they spell the same text. Returns the merged words and the
    /// number of replaced net words.</summary>
    public static (List<Stage2.Word>, int) MergeMachine(IReadOnlyList<Stage2.Word> net,
                                                         IReadOnlyList<Stage2.Word> machine)
    {
        // Output follows net word order; machine words in no uncertain span are dropped.
        var mw = new List<Stage2.Word>();
        // The ±0.1 s margins of neighbouring net words can overlap, so used stops one machine word
        // from being taken twice.
        var used = new bool[machine.Count];
        int n = 0;
        foreach (var w in net)
        {
            // Words at or above the static threshold (0.3 by default) are kept as they are.
            if (w.Conf >= MachineKeepConf) { mw.Add(w); continue; }
            var sig = new List<int>();
            for (int j = 0; j < machine.Count; j++)
            {
                double c = (machine[j].T0 + machine[j].T1) / 2;
                // Example: net word 2.0–2.6 s, machine word 1.95–2.25 s; its midpoint 2.1 lies
                // within 1.9–2.7, so it is a candidate.
                if (!used[j] && c >= w.T0 - 0.1 && c <= w.T1 + 0.1) sig.Add(j);
            }
            string auto = string.Join(" ", sig.Select(i => machine[i].Text));
            // The net word stays when no machine word falls in its span or when the candidates
            // joined with spaces spell its text.
            if (sig.Count == 0 || auto == w.Text) { mw.Add(w); continue; }
            foreach (int i in sig)
            {
                used[i] = true;
                // Replacements take the net word's Conf and Op, keeping the colour and score of
                // the span they replace.
                mw.Add(machine[i] with { Conf = w.Conf, Src = "automat", Op = w.Op });
            }
            // One count per replaced net word, however many machine words replace it.
            n++;
        }
        return (mw, n);
    }

    /// <summary>Full-signal timing lock for learn():
    /// sits on full context where the scorer's clipped re-predictions took
    /// consensus rules. Null when the timing pass fails.</summary>
    public TimingLock.Result? MachineRead(float[] audio8k)
    {
        try
        {
            // Runs its own Stage-1 pass on the trimmed signal instead of reusing an existing
            // Prediction.
            var x = audio8k[..(audio8k.Length / 16 * 16)];
            var p = _net.Predict(x);
            int nfr = Math.Min(x.Length, p.Frames * 16);
            var audio = new double[nfr];
            for (int i = 0; i < nfr; i++) audio[i] = x[i];
            // Unlike WithTimingLock, the result is returned whether or not it locked.
            return TimingLock.Decode(audio, p.Key.Select(v => (double)v).ToArray(), p.Freq.Select(v => (double)v).ToArray(),
                                     threads: MachineThreads);
        }
        catch (Exception)
        {
            // Prediction failures also end here, not only timing failures.
            return null;
        }
    }

    /// <summary>
    /// n-best alternatives for one word's signal span: CTC
    /// hypotheses under the char LM, realigned. Empty when the model carries no
    /// CTC log-probs (char head only — SingleStage / sliced ensemble).
    /// </summary>
    public List<(string Text, double Score)> Alternatives(Prediction p, double t0, double t1, int k = 5)
    {
        // Needs both raw CTC outputs and an alphabet from the model metadata.
        if (p.CtcRaw is null || _net.Meta.CtcAlphabet is null) return new List<(string, double)>();
        // CTC steps are 8 ms apart; the window adds 0.1 s before and 0.15 s after. For t0 = 1.0
        // and t1 = 1.5, s0 = floor(112.5) = 112.
        int s0 = Math.Max(0, (int)Math.Floor((t0 - 0.1) / 0.008));
        // Same example: s1 = ceil(206.25) = 207, capped at CtcSteps, which gives W = 95.
        int s1 = Math.Min(p.CtcSteps, (int)Math.Ceiling((t1 + 0.15) / 0.008));
        // Windows under 3 steps give an empty list.
        if (s1 - s0 < 3) return new List<(string, double)>();
        int W = s1 - s0, K = p.CtcK;
        var sl = new float[K * W];
        // CtcRaw is laid out as K rows of CtcSteps; each row's slice s0..s1 is copied into a K by
        // W block.
        for (int j = 0; j < K; j++) Array.Copy(p.CtcRaw, j * p.CtcSteps + s0, sl, j * W, W);
        var lp = Ctc.LogSoftmax(sl, K, W);
        // Row 0 is lowered by CtcBlankPen at every step, the same penalty DecodePrediction passes
        // as blankPen.
        for (int t = 0; t < W; t++) lp[0][t] -= _net.Meta.CtcBlankPen;
        // Asks for 4k hypotheses, strips spaces, merges equal spellings under their best score and
        // returns the top k.
        return Ctc.NBest(lp, _net.Meta.CtcAlphabet, _clm,
                         lmW: _net.Meta.CtcLmW, hyps: 4 * k)
            .Select(x => (Text: x.Text.Replace(" ", ""), Score: x.Score))
            .GroupBy(x => x.Text)
            .Select(g => (g.Key, g.Max(x => x.Score)))
            .OrderByDescending(x => x.Item2)
            .Take(k)
            .ToList();
    }

    /// <summary>
    /// The CTC decoder is used when the model gives raw CTC outputs and an alphabet; otherwise
    /// Stage2's plain decode runs on key, confidence and frequency.
    /// </summary>
    public DecodeResult DecodePrediction(Prediction p, float[] audio8k = null!, bool noLabels = false)
    {
        var keyRaw = p.Key.Select(v => (double)v).ToArray();
        var confRaw = p.Conf.Select(v => (double)v).ToArray();
        var freqRaw = p.Freq.Select(v => (double)v).ToArray();
        var meta = _net.Meta;
        var r = p.CtcRaw is not null && meta.CtcAlphabet is not null
              ? _stage2.DecodeCtc(keyRaw, confRaw, freqRaw,
                                  Ctc.LogSoftmax(p.CtcRaw, p.CtcK, p.CtcSteps),
                                  meta.CtcAlphabet,
                                  blankPen: meta.CtcBlankPen, lmW: meta.CtcLmW, beam: meta.CtcBeam)
              : _stage2.Decode(keyRaw, confRaw, freqRaw);
        // RawText, Words and Repeats come from the same Stage2 result as Text.
        var result = new DecodeResult(r.Text, r.Chars, r.Timings, p)
                     { Words = r.Words, Repeats = r.Repeats, RawText = r.RawText };

        // Display labels from the auto timing rule — the aligned decode
        // stays for metrics.
        if (!DisplayOpsFromGaps || noLabels) return result;
        // audio8k is passed to DisplayOps as given, including when it was left as its null
        // default.
        var spans = _stage2.DisplayOps(keyRaw, confRaw, freqRaw, audio8k); // single timing pass
        return Relabel(result, spans);
    }

    /// <summary>Auto-op display map of a decode's signal:
    /// spans with per-element op codes, display-only input for Relabel.</summary>
    public List<(double T0, double T1, int Op)> DisplaySpans(Prediction p, float[] audio8k)
        => _stage2.DisplayOps(p.Key.Select(v => (double)v).ToArray(),
                              p.Conf.Select(v => (double)v).ToArray(),
                              p.Freq.Select(v => (double)v).ToArray(), audio8k);

    /// <summary>
    /// Crown display colours with the display op map: the
    /// op of the span holding each char/word midpoint, else of the nearest span.
    /// </summary>
    public static DecodeResult Relabel(DecodeResult r,
                                       List<(double T0, double T1, int Op)> spans)
    {
        // The first span in list order that contains t wins, ends included.
        int PickAt(double t, int old)
        {
            foreach (var (a, b, op) in spans)
                if (t >= a && t <= b) return op;
            // With no containing span, the span with the nearest endpoint is used: for spans
            // 1.0–1.4 and 2.0–2.3, a midpoint at 1.8 is 0.4 and 0.2 away, so the second wins. With
            // no spans at all, the old label stays.
            return spans.Count > 0 ? spans.MinBy(s => Math.Min(Math.Abs(t - s.T0), Math.Abs(t - s.T1))).Op : old;
        }
        return r with
        {
            Chars = r.Chars.Select(c => c with { Station = PickAt((c.T0 + c.T1) / 2, c.Station) }).ToList(),
            Words = r.Words.Select(w => w with { Op = PickAt((w.T0 + w.T1) / 2, w.Op) }).ToList(),
        };
    }

    /// <summary>
    /// Faithful repeat detection: same recurrence layer as the main pass, but
    /// n-gram evaluation uses RAW context (rep_ngram_context same-decoy memory,
    /// standalone re-decodes score and imitate their own conventions).
    /// </summary>
    public List<Stage2.RepeatCandidate> RepeatsOf(Prediction p)
    {
        // Always takes the plain decode path, never the CTC one, and keeps only the repeat
        // candidates.
        var r = _stage2Rep.Decode(p.Key.Select(v => (double)v).ToArray(),
                                  p.Conf.Select(v => (double)v).ToArray(),
                                  p.Freq.Select(v => (double)v).ToArray());
        return r.Repeats;
    }

    public DecodeResult DecodeWav(string path)
    {
        // Reads the file as mono along with its sample rate; Decode then resamples.
        var (audio, sr) = AudioFile.ReadMono(path);
        return Decode(audio, sr);
    }

    /// <summary>
    /// Forks leave the shared network to the pipeline that created it.
    /// </summary>
    public void Dispose() { if (_ownsNet) _net.Dispose(); }
}
