/*
 * Loads an ONNX model with its JSON metadata and builds a CPU or DirectML session. On GPU it adds
 * sessions whose audio length dimension is pinned to fixed sample counts. Predict pads the audio
 * with a mirrored tail and runs the shortest session that fits. It then turns the raw output rows
 * into per-frame arrays, shifted by the lookahead, plus optional CTC logits. All GPU runs share
 * one lock, and Dispose releases every session.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
namespace CwDecoder.Core;
public sealed class CwNet : IDisposable
{
    private readonly InferenceSession _session;
    private readonly InferenceSession? _fixed;   // GPU: symboliczny wymiar długości ustalony na stałe
    // GPU: sesje dla dodatkowych stałych długości (frames, session)
    private readonly List<(int Frames, InferenceSession Session)> _long = new();
    private readonly byte[]? _model;   // te same bajty co _session → kolejne sesje bez ponownego odczytu modelu
    private readonly string _onnxPath;
    private readonly string? _lenDim;
    private readonly int _threads;
    private readonly object _runLock = new();   // Run na GPU jest serializowane
    public ModelMeta Meta { get; }
    public bool Gpu { get; }
    public int FixedFrames { get; }   // długość stałego planu [frames]

    /// <summary>
    /// True only on Windows when ONNX Runtime lists the DirectML provider; the constructor itself
    /// does not check this.
    /// </summary>
    public static bool GpuAvailable =>
        OperatingSystem.IsWindows() && OrtEnv.Instance().GetAvailableProviders().Contains("DmlExecutionProvider");

    /// <summary>gpu: DirectML (nazwany wymiar długości ustalony na stałą). threads: tylko CPU.</summary>
    public CwNet(string onnxPath, int threads = 0, bool gpu = false)
    {
        // Metadata comes from the file beside the model with the same name and a .json extension.
        Meta = ModelMeta.Load(Path.ChangeExtension(onnxPath, ".json"));
        var model = ModelVault.Open(onnxPath);
        _model = model;
        _onnxPath = onnxPath;
        _threads = threads;
        using (var opt = Options(threads, gpu, null, 0))
            _session = model != null ? new InferenceSession(model, opt) : new InferenceSession(onnxPath, opt);
        Gpu = gpu;
        // On CPU the single dynamic-length session is used and FixedFrames stays 0.
        if (!gpu) return;
        // The pinned dimension is the symbolic name of the second axis of a two-axis "audio"
        // input. Without it, only the dynamic session exists and AddFixedLengths does nothing.
        string? lenDim = _session.InputMetadata.TryGetValue("audio", out var inp) && inp.SymbolicDimensions.Length == 2
            ? inp.SymbolicDimensions[1] : null;
        if (string.IsNullOrEmpty(lenDim)) return;
        _lenDim = lenDim;
        int frames = FixedFor(Meta);
        try
        {
            // The override pins the sample count to (frames + lookahead) × Frame, which is exactly
            // the buffer size Predict builds for this session.
            using var of = Options(threads, true, _lenDim, (frames + Meta.LookaheadFrames) * Meta.Frame);
            _fixed = model != null ? new InferenceSession(model, of) : new InferenceSession(onnxPath, of);
            FixedFrames = frames;
        }
        catch (Exception)
        {
            // brak stałego planu — zostaje sesja z dynamiczną długością
            _fixed = null;
        }
    }
    /// <summary>Przygotowuje sesje na wskazane długości nagrań (sekundy). Identyczne długości
    /// (klucz frames) współdzielą sesję. Zwraca posortowane długości przygotowanych sesji.</summary>
    public IReadOnlyList<int> AddFixedLengths(params double[] seconds)
    {
        // Returns empty on CPU or when no named length dimension was found.
        if (!Gpu || _lenDim == null) return Array.Empty<int>();
        // długość zaokrąglona w górę do wielokrotności pool CTC
        int T8step = Meta.CtcAlphabet != null ? Math.Max(1, Meta.CtcPool) : 1;
        foreach (var s in seconds.OrderBy(x => x))
        {
            // Converts seconds to frames at 8000 samples per second, then rounds up to a multiple
            // of the CTC pool. For example, 3 s with Frame 16 gives 1500 frames, and with pool 8
            // this becomes 1504.
            int frames = (int)Math.Ceiling(s * 8000 / Meta.Frame);
            frames = (frames + T8step - 1) / T8step * T8step;
            // Lengths already covered by the fixed plan or by an existing session are skipped, so
            // duplicates share one session.
            if (frames <= FixedFrames || _long.Any(l => l.Frames == frames)) continue;
            try
            {
                using var o = Options(_threads, true, _lenDim, (frames + Meta.LookaheadFrames) * (long)Meta.Frame);
                _long.Add((frames, _model != null ? new InferenceSession(_model, o) : new InferenceSession(_onnxPath, o)));
            }
            catch (Exception) { break; }
        }
        // Predict takes the first session whose length fits, so ascending order makes that the
        // shortest one.
        _long.Sort((x, y) => x.Frames.CompareTo(y.Frames));
        return _long.Select(l => l.Frames).ToList();
    }
    private static SessionOptions Options(int threads, bool gpu, string? fixedDim, long fixedSamples)
    {
        var o = new SessionOptions
        {
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL
        };
        // Thread settings apply only when threads is positive; zero leaves ONNX Runtime's
        // defaults.
        if (threads > 0) { o.IntraOpNumThreads = threads; o.InterOpNumThreads = 1; }
        if (gpu)
        {
            // DirectML sessions get memory pattern disabled and sequential execution, as ONNX
            // Runtime requires for that provider.
            o.EnableMemoryPattern = false;
            o.ExecutionMode = ExecutionMode.ORT_SEQUENTIAL;
            if (fixedDim != null)
                o.AddFreeDimensionOverrideByName(fixedDim, fixedSamples);
            o.AppendExecutionProvider_DML();
        }
        return o;
    }
    private static int FixedFor(ModelMeta m)
    {
        int rf = m.CtcAlphabet != null ? m.CtcRfFrames : 0;
        int pool = rf > 0 ? m.CtcPool : 1;
        // Sums the model's receptive field, PCEN length, CTC receptive field, lookahead and
        // constant margins, then rounds up to a multiple of the CTC pool. For example, a sum of
        // 3001 with pool 4 gives 3004. Without CTC the pool is 1 and no rounding happens.
        return ((m.ReceptiveFieldFrames + m.PcenLen + 256 + rf + m.LookaheadFrames + 2000 + pool - 1) / pool) * pool;
    }

    /// <summary>Uruchamia model na całym nagraniu. Wymaga len(audio) ≥ lookahead*frame + 2.
    /// Na GPU wybiera stały plan lub najkrótszą pasującą sesję długości, inaczej sesję dynamiczną.</summary>
    public Prediction Predict(ReadOnlySpan<float> audio)
    {
        int frame = Meta.Frame, L = Meta.LookaheadFrames;
        // T8 counts whole frames only, so trailing samples past the last full frame produce no
        // output frame.
        int T8 = audio.Length / frame, tailS = L * frame;
        if (audio.Length < tailS + 2)
            throw new ArgumentException($"nagranie za krótkie: potrzeba > {tailS + 2} próbek");
        // The fixed plan is used only for whole-frame audio no longer than FixedFrames. Shorter
        // audio leaves the rest of the buffer as zeros after the mirrored tail.
        bool exact = _fixed != null && audio.Length == T8 * frame && T8 <= FixedFrames;
        InferenceSession? inferSess = null; int inferN = 0;
        // Extra length sessions are tried only for whole-frame audio. Any other input runs on the
        // dynamic session sized to the audio plus the tail.
        if (!exact && audio.Length == T8 * frame)
            foreach (var (nn, s) in _long)
                if (T8 <= nn) { inferSess = s; inferN = nn; break; }
        var buf = new float[exact ? (FixedFrames + L) * frame
            : inferSess != null ? (inferN + L) * frame
            : audio.Length + tailS];
        audio.CopyTo(buf);
        // The L-frame tail mirrors the audio backwards from two samples before the end, so buf[n]
        // = audio[n-2] and buf[n+1] = audio[n-3]. The length check keeps every index non-negative.
        for (int i = 0; i < tailS; i++) buf[audio.Length + i] = audio[audio.Length - 2 - i];
        var t = new DenseTensor<float>(buf, new[] { 1, buf.Length });
        var t7 = LiveProfile.Now();
        // GPU runs go through RunLocked; the CPU session runs without the lock.
        using var res = Gpu
            ? RunLocked(exact ? _fixed! : inferSess ?? _session, [NamedOnnxValue.CreateFromTensor("audio", t)])
            : _session.Run([NamedOnnxValue.CreateFromTensor("audio", t)]);
        LiveProfile.Add(LiveProfile.Stage.Start, t7);
        t7 = LiveProfile.Now();
        // The "raw" output is read as five consecutive rows of cols values each: key, edge up,
        // edge down, frequency and confidence.
        var raw = Dense(res.First(r => r.Name == "raw").AsTensor<float>());
        int cols = raw.Dimensions[2];
        var src = raw.Buffer.Span;
        var key = new float[T8]; var up = new float[T8]; var dwn = new float[T8]; var freq = new float[T8]; var conf = new float[T8];
        float fs = Meta.FreqScale, fm = Meta.FreqMid, ss = Meta.SnrScale;
        for (int i = 0; i < T8; i++)
        {
            // Output frame i is read from column i + L, so the first L columns are skipped and the
            // result aligns with the input frames.
            int j = i + L;
            key[i] = Sigmoid(src[j]); up[i] = Sigmoid(src[cols + j]); dwn[i] = Sigmoid(src[2 * cols + j]);
            // Frequency is denormalised; for example, raw 0.5 with scale 200 and mid 600 gives 700
            // Hz. Confidence is only scaled.
            freq[i] = src[3 * cols + j] * fs + fm; conf[i] = src[4 * cols + j] * ss;
        }
        var ctcOut = res.FirstOrDefault(r => r.Name == "ctc");
        if (ctcOut == null) { LiveProfile.Add(LiveProfile.Stage.Predict, t7); return new Prediction(key, up, dwn, freq, conf); }
        var ctc = Dense(ctcOut.AsTensor<float>());
        // steps is capped at T8 / CtcPool so columns produced from padding are dropped. For
        // example, 1000 frames with pool 4 keeps at most 250 steps.
        int K = ctc.Dimensions[1], T = ctc.Dimensions[2], steps = Math.Min(T, T8 / Meta.CtcPool);
        var cv1 = new float[K * steps];
        var cSrc = ctc.Buffer.Span;
        // Copies the first steps columns of each of the K rows into a compact K × steps array.
        for (int k = 0; k < K; k++)
            cSrc.Slice(k * T, steps).CopyTo(cv1.AsSpan(k * steps, steps));
        LiveProfile.Add(LiveProfile.Stage.Predict, t7);
        return new Prediction(key, up, dwn, freq, conf) { CtcRaw = cv1, CtcK = K, CtcSteps = steps };
    }
    private static DenseTensor<float> Dense(Tensor<float> t) => t as DenseTensor<float> ?? t.ToDenseTensor();
    private static float Sigmoid(float x) => 1f / (1f + MathF.Exp(-x));
    /// <summary>GPU: wszystkie sesje serializowane pod wspólną blokadą.</summary>
    private IDisposableReadOnlyCollection<DisposableNamedOnnxValue> RunLocked(
        InferenceSession session, IReadOnlyCollection<NamedOnnxValue> inputs)
    {
        lock (_runLock) return session.Run(inputs);
    }
    public void Dispose()
    {
        // Releases every session; the held model bytes need no disposal.
        _fixed?.Dispose();
        foreach (var (_, l) in _long) l.Dispose();
        _session.Dispose();
    }
}
