/*
 * Times live decoding on this machine by feeding a fixed synthetic CW signal into LiveDecoder
 * instances: first a full window, then one-second chunks, timing each Update. Profile runs WarmUp
 * first so that start-up cost stays out of the numbers. It then uses Measure to get a median cost
 * for each model tier and device, and stores the results as LiveCost entries in a HardwareProfile.
 * ProfileMulti picks the single-channel plan from those costs and calls MeasureMulti repeatedly to
 * find how many Max models fit with 2–4 channels. ProfileWithGpuPart merges GPU costs taken from
 * an earlier GPU-only profile.
 */
using System.Diagnostics;
using System.Globalization;
using CwDecoder.Core.Settings;

namespace CwDecoder.Core;

/// <summary>
/// Bench trybu na żywo: jak długo jeden przebieg dekodera trwa na tym komputerze.
/// </summary>
public static class LiveBench
{
    /// <summary>
    /// Once a timed update exceeds this many milliseconds, Measure stops early. The first timed
    /// round may instead run up to 10000 ms.
    /// </summary>
    public const double SlowMs = 5000;
    /// <summary>
    /// Number of one-second update rounds used by both WarmUp and MeasureMulti.
    /// </summary>
    public const int WarmUpdates = 10;
    public const double WarmMaxS = 4;
    /// <summary>
    /// Fixed budget in milliseconds for the worst neighbour-channel average in ProfileMulti.
    /// </summary>
    public const double OtherBudgetMs = 800;

    /// <summary>
    /// Kilka kanałów naraz, każdy z własnym dekoderem (Fork korzenia), analizy równolegle:
    /// kanał 1 co <paramref name="iv1"/> s, pozostałe na zmianę co trzy sekundy.
    /// Zwraca średni czas analizy kanału 1 i najgorszą średnią sąsiada.
    /// </summary>
    public static (double Ch1, double Othr) MeasureMulti(
        IReadOnlyList<Pipeline> roots, double iv1, double windowS = 30)
    {
        // Each root is forked, so every channel keeps its own decoder state, all at 8000 Hz.
        var lives = roots.Select(r => new LiveDecoder(r.Fork(), 8000, windowS)).ToArray();
        int n = roots.Count;
        // Covers the window plus ten one-second chunks (rounds 0–9 end at n0 + 10·8000), with one
        // spare second.
        var x = Signal(windowS + WarmUpdates + 1);
        // step is how often, in rounds, channel 1 is analysed. iv1 = 2.6 gives 3, and anything
        // that rounds to 0 becomes 1.
        int n0 = (int)(windowS * 8000), step = Math.Max(1, (int)Math.Round(iv1));
        // Untimed priming of every channel with the full window, run in parallel.
        Parallel.For(0, n, i => { lives[i].Feed(x.AsSpan(0, n0)); lives[i].Update(); });
        var ch1 = new List<double>();
        var oth = Enumerable.Range(0, n).Select(_ => new List<double>()).ToArray();
        for (int r = 0; r < WarmUpdates; r++)
        {
            // Every decoder receives each second, even when it is not analysed this round, so all
            // windows advance together.
            foreach (var l in lives) l.Feed(x.AsSpan(n0 + r * 8000, 8000));
            // Neighbours at indices 1, 2 and 3 take rounds with r % 3 = 0, 1 and 2. For example,
            // with step 1 and r = 4, indices 0 and 2 are active.
            var act = Enumerable.Range(0, n)
                .Where(i => i == 0 ? r % step == 0 : r % 3 == (i - 1) % 3).ToList();
            var ms = new double[n];
            // The parallelism cap equals the active count, so all selected updates run
            // concurrently and contend as they would live.
            Parallel.ForEach(act, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, act.Count) },
                i => { var sw = Stopwatch.StartNew(); lives[i].Update(); ms[i] = sw.Elapsed.TotalMilliseconds; });
            // Round 0 is discarded as the first round after priming.
            if (r > 0)
            {
                // Channel 1 is counted only in rounds it shares with a neighbour, or always when
                // it is alone. With n = 2, rounds where r % 3 ≠ 0 are skipped for channel 1.
                if (act.Contains(0) && (act.Count > 1 || n == 1)) ch1.Add(ms[0]);
                foreach (var i in act.Where(i => i > 0)) oth[i].Add(ms[i]);
            }
        }
        // Each result is 0 when it has no samples. The neighbour value is the largest per-channel
        // average, excluding index 0.
        return (ch1.Count > 0 ? ch1.Average() : 0,
            oth.Skip(1).Where(l => l.Count > 0).Select(l => l.Average()).DefaultIfEmpty(0).Max());
    }

    /// <summary>Ile kanałów naraz (2–4) zmieści się na wybranym sprzęcie: dla każdej liczby
    /// kanałów szuka największej liczby modeli Max (najwyżej o jeden więcej niż poprzednio),
    /// przy której kanał 1 i sąsiedzi mieszczą się w budżecie.</summary>
    public static MultiCaps ProfileMulti(string modelDir, HardwareProfile prof,
        Action<string>? log = null)
    {
        // The single-channel plan fixes the device, thread count and interval used for every
        // multi-channel trial.
        var p = LivePlan.Choose(prof, ModelTier.Auto, Acceleration.Auto);
        bool gpu = p.Cost.Gpu; int th = p.Cost.Threads; double iv1 = p.IntervalS;
        // Default result with every mask entry set to -1. It is returned on the early exit and on
        // any exception.
        var caps = new MultiCaps(gpu, th, iv1, [-1, -1, -1]);
        var maxPath = ModelSelector.PathFor(modelDir, ModelTier.Max);
        var ekoPath = ModelSelector.PathFor(modelDir, ModelTier.Eko);
        // Nawet najlżejszy model za wolny na tej klasie → multi się nie ma skąd wziąć
        if (prof.Costs.Where(c => c.Gpu == gpu && (gpu || c.Threads == th))
            .Select(c => c.UpdateMs).DefaultIfEmpty(double.MaxValue).Min() > 400)
        {
            log?.Invoke($"multi: najlżejszy model {prof.Costs.Where(c => c.Gpu == gpu && (gpu || c.Threads == th)).Select(c => c.UpdateMs).DefaultIfEmpty(double.MaxValue).Min():0} ms na analizę — bez multi (jedna stacja naraz)");
            return caps;
        }
        Pipeline? maxRoot = null, ekoRoot = null;
        Pipeline Root(ModelTier t) => t == ModelTier.Max
            ? maxRoot ??= new Pipeline(modelDir, LiveDecoder.Config, th, maxPath!, gpu)
            : ekoRoot ??= new Pipeline(modelDir, LiveDecoder.Config, th, ekoPath!, gpu);
        try
        {
            // Starts at 1 when the single-channel plan uses Max. It caps the Max count tried at
            // the next channel count at one more than the previous choice.
            int prevK = p.Cost.Tier == ModelTier.Max ? 1 : 0;
            var mask = new List<int>();
            for (int total = 2; total <= 4; total++)
            {
                int chosen = -1;
                // Tries the most Max models first and keeps the first mix that fits. For example,
                // prevK = 1 and total = 2 tries km = 2, 1, 0.
                for (int km = Math.Min(total, prevK + 1); km >= 0; km--)
                {
                    if (km > 0 && maxPath == null) continue;
                    if (km < total && ekoPath == null) continue;
                    // Channel s gets Max when s ≤ km, so channel 1 is always the first to get Max.
                    var (a, b) = MeasureMulti(Enumerable.Range(1, total).Select(s =>
                        Root(s <= km ? ModelTier.Max : ModelTier.Eko)).ToList(), iv1);
                    // Channel 1 may use 400 ms per second of interval: iv1 = 1 gives 400 ms, iv1 =
                    // 2 gives 800 ms.
                    bool ok = a <= 400 * iv1 && b <= OtherBudgetMs;
                    log?.Invoke($"multi {total}: Max {km} + Eko {total - km} — kanał 1 {a:0} ms, sąsiad {b:0} ms{(ok ? "" : " — za wolno")}");
                    if (ok) { chosen = km; break; }
                }
                // One entry per channel count 2, 3 and 4, holding the Max count or -1. The first
                // failure stops the search.
                mask.Add(chosen);
                if (chosen < 0) break;
                prevK = chosen;
            }
            while (mask.Count < 3) mask.Add(-1);
            return new MultiCaps(gpu, th, iv1, mask);
        }
        catch (Exception e) { log?.Invoke($"multi: {e.Message}"); return caps; }
        finally { maxRoot?.Dispose(); ekoRoot?.Dispose(); }
    }

    /// <summary>
    /// Mierzy, zwraca zmierzony koszt (mediana) lub NaN (nie działa na tym sprzęcie).
    /// Koszt rośnie z długością okna, więc mierzymy na takim oknie, jakiego użyje LiveDecoder.
    /// </summary>
    public static double Measure(string modelDir, string onnxPath,
        bool gpu, int threads, double windowS = 30)
    {
        try
        {
            using var live = new Pipeline(modelDir, LiveDecoder.Config, threads, onnxPath, gpu);
            var dec = new LiveDecoder(live, 8000, windowS);
            // The window plus six one-second chunks.
            var x = Signal(windowS + 6);
            int n0 = (int)(windowS * 8000);
            dec.Feed(x.AsSpan(0, n0));
            // Untimed priming update.
            dec.Update();
            var slow = new List<double>();
            for (int i = 0; i < 6; i++)
            {
                dec.Feed(x.AsSpan(n0 + i * 8000, 8000));
                var sw = Stopwatch.StartNew();
                dec.Update();
                double ms = sw.Elapsed.TotalMilliseconds;
                // Round 0 is kept out of the median unless it ends the run.
                if (i > 0) slow.Add(ms);
                if (ms <= SlowMs) continue;
                // Pierwszy pomiar toleruje powolny start (ONNX/CUDA potrafi doliczyć kilka
                // sekund), każdy następny powyżej progu dowodzi wolnego modelu.
                if (i == 0 && ms <= 10000) continue;
                // Keeps the list non-empty and makes the median reflect the very slow first round.
                if (i == 0) slow.Add(ms);
                // For i > 0 the slow value is already in the list. For example, [900, 6000] yields
                // 6000.
                break;
            }
            slow.Sort();
            // Takes the middle element, the upper one for an even count.
            return slow[slow.Count / 2];
        }
        catch (Exception)
        {
            // Any exception yields NaN, which Profile leaves out of the costs.
            return double.NaN;
        }
    }

    /// <summary>
    /// Rozgrzewa ONNX na CPU (najpierw model Eko): pełne okno, a potem analizy co sekundę
    /// sygnału, aż do WarmUpdates albo <paramref name="maxS"/> sekund. Zwraca liczbę analiz.
    /// </summary>
    public static int WarmUp(string modelDir, int threads,
        double maxS = WarmMaxS, double windowS = 30)
    {
        int n = 0;
        try
        {
            // Prefers Eko and falls back to Max. With neither present, no warm-up runs.
            string? path = ModelSelector.PathFor(modelDir, ModelTier.Eko)
                ?? ModelSelector.PathFor(modelDir, ModelTier.Max);
            if (path == null) return 0;
            var sw = Stopwatch.StartNew();
            // Always runs on the CPU, whatever the later measurements use.
            using var w = new Pipeline(modelDir, LiveDecoder.Config, threads, path, gpu: false);
            var dec = new LiveDecoder(w, 8000, windowS);
            var x = LiveBench.Signal(windowS + WarmUpdates);
            int n0 = (int)(windowS * 8000);
            dec.Feed(x.AsSpan(0, n0));
            dec.Update();
            // The time limit also includes building the pipeline and priming, because the
            // stopwatch started before both.
            while (n < WarmUpdates && sw.Elapsed.TotalSeconds < maxS)
            {
                dec.Feed(x.AsSpan(n0 + n * 8000, 8000));
                dec.Update();
                n++;
            }
        }
        catch (Exception) { }
        // Returns the number of rounds completed, including when an exception ended the loop
        // early.
        return n;
    }

    /// <summary>
    /// Cała klasa sprzętu: rozgrzewka, pomiar modeli na GPU i CPU oraz profil multi,
    /// żeby LivePlan miał z czego dobierać.
    /// </summary>
    public static HardwareProfile Profile(string modelDir, Acceleration accel,
        int threads, int maxThreads, Action<string>? log = null, bool allowGpu = true)
        => Profile(modelDir, threads, maxThreads, log, allowGpu, cpu: true, multi: true);

    /// <summary>
    /// Measures only GPU costs (no CPU trials, maxThreads 0) and still profiles multi.
    /// </summary>
    public static HardwareProfile ProfileGpu(string modelDir, int threads, Action<string>? log = null)
        => Profile(modelDir, threads, 0, log, true, cpu: false, multi: true);

    /// <summary>
    /// CPU-only measurements combined with the GPU costs from gpuPart. Multi is re-profiled only
    /// when the chosen plan runs on the CPU; otherwise gpuPart's Multi is reused or a default is
    /// built.
    /// </summary>
    public static HardwareProfile ProfileWithGpuPart(string modelDir, int threads,
        int maxThreads, HardwareProfile? gpuPart, Action<string>? log = null)
    {
        var prof = Profile(modelDir, threads, maxThreads, log, false, true, false);
        // Only GPU entries are taken from gpuPart, so CPU costs are never duplicated.
        var all = prof.Costs.Concat(gpuPart?.Costs.Where(c => c.Gpu) ?? Enumerable.Empty<LiveCost>()).ToList();
        prof = prof with { Costs = all };
        // Without costs LivePlan has nothing to choose from.
        if (all.Count == 0) return prof;
        var plan = LivePlan.Choose(prof, ModelTier.Auto, Acceleration.Auto);
        var caps = !plan.Cost.Gpu ? ProfileMulti(modelDir, prof, log)
            : gpuPart?.Multi ?? new MultiCaps(true, 0, plan.IntervalS, [-1, -1, -1]);
        return prof with { Multi = caps };
    }

    static HardwareProfile Profile(string modelDir, int threads, int maxThreads,
        Action<string>? log, bool allowGpu, bool cpu, bool multi)
    {
        // Pierwsze przebiegi są najwolniejsze; resztę mierzymy PO rozgrzewce i jej nie wliczamy.
        var wsw = Stopwatch.StartNew();
        // Warm-up is always on the CPU, even for GPU-only profiling.
        int n = LiveBench.WarmUp(modelDir, threads);
        log?.Invoke($"rozgrzewka: {n} analiz, {wsw.Elapsed.TotalSeconds:0.0} s");
        var costs = new List<LiveCost>();
        foreach (var t in new[] { ModelTier.Max, ModelTier.Eko })
        {
            var path = ModelSelector.PathFor(modelDir, t);
            // GPU costs are stored with thread count 0. NaN results are logged but not stored.
            void Try(bool gpu, int th)
            {
                double ms = Measure(modelDir, path!, gpu, th);
                log?.Invoke($"{t} {(gpu ? "GPU" : $"CPU {th}")}: {ms:0} ms / analiza na żywo");
                if (!double.IsNaN(ms)) costs.Add(new LiveCost(t, gpu, gpu ? 0 : th, ms));
            }
            if (path == null) continue;
            // For each tier, Max first, the GPU is tried before the CPU.
            if (allowGpu && CwNet.GpuAvailable) Try(true, 0);
            if (!cpu) continue;
            Try(false, threads);
            // A second CPU trial runs only when maxThreads is larger than threads.
            if (maxThreads > threads) Try(false, maxThreads);
        }
        var prof = new HardwareProfile(HardwareProfile.CurrentFingerprint(modelDir),
            DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), costs);
        // Bez zmierzonego kosztu multi nie ma z czego dobierać.
        if (costs.Count == 0) return prof;
        return multi ? prof with { Multi = ProfileMulti(modelDir, prof, log) } : prof;
    }

    /// <summary>
    /// Sygnał CW z typową łącznością amatorską i szumem.
    /// </summary>
    public static float[] Signal(double seconds, int fs = 8000)
    {
        // Dit length in seconds, 480 samples at 8000 Hz.
        const double ditS = 0.06;
        const string text = "CQ CQ DE N0CALL N0CALL K  N0CALL DE DL1ABC UR RST 599 599 " +
                            "NAME HANS QTH BERLIN BK  ";
        // One entry per dit unit, true while the tone is on.
        var on = new List<bool>();
        foreach (char ch in text)
            if (ch == ' ') for (int i = 0; i < 4; i++) on.Add(false);
            else if (Morse.Table.TryGetValue(ch, out var sym))
            {
                foreach (char c in sym)
                {
                    // A dash lasts three units and a dot one, each followed by one silent unit.
                    // Characters missing from Morse.Table are skipped.
                    for (int i = 0, k = c == '-' ? 3 : 1; i < k; i++) on.Add(true);
                    on.Add(false);
                }
                // Two more silent units make a three-unit letter gap. A space adds four, giving
                // seven between words.
                on.Add(false); on.Add(false);
            }
        int total = (int)(seconds * fs), sampD = (int)(ditS * fs);
        var x = new float[total];
        // The fixed seed makes every run produce the same signal, so timings stay comparable.
        var rng = new Random(11);
        for (int i = 0; i < total; i++)
        {
            // The message repeats when the signal is longer than it.
            bool key = on[(i / sampD) % on.Count];
            // The sum of three uniform values minus 1.5, scaled by 0.08, gives zero-centred noise
            // within ±0.12.
            double noise = (rng.NextDouble() + rng.NextDouble() + rng.NextDouble() - 1.5) * 0.08;
            // A 600 Hz tone at amplitude 0.3 while the key is down, noise only otherwise.
            x[i] = (float)((key ? 0.3 * Math.Sin(2 * Math.PI * 600 * i / fs) : 0) + noise);
        }
        return x;
    }
}
