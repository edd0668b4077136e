/*
 * Records how fast each decoding model ran on this machine and saves that record as a single line
 * of text. HardwareProfile carries the per-model costs plus an optional MultiCaps, which holds the
 * measured number of stations that fit at once. Each Parse reverses its own Serialize. Callers
 * compare CurrentFingerprint against the saved profile through MeasureReason to decide whether to
 * measure again. LivePlan.Choose then reads the costs to pick a model and analysis interval.
 */
using System.Text;

namespace CwDecoder.Core;

/// <summary>Pomiar, do ilu stacji naraz starcza sprzęt: K[n-2] = najwięcej stacji na Max przy n = 2..4
/// stacjach.</summary>
public sealed record MultiCaps(bool Gpu, int Threads, double Interval1, IReadOnlyList<int> K)
{
    /// <summary>
    /// Produces text like "gpu/8/3/2,1,0". Interval1 is rounded to a whole number, so fractions are
    /// lost on a round trip.
    /// </summary>
    public string Serialize() =>
        $"{(Gpu ? "gpu" : "cpu")}/{Threads}/{Interval1.ToString("0", System.Globalization.CultureInfo.InvariantCulture)}/" +
        string.Join(",", K);

    /// <summary>
    /// Returns null unless there are exactly four fields and exactly three K values. Any first
    /// field other than "gpu" is read as CPU.
    /// </summary>
    public static MultiCaps? Parse(string s)
    {
        var f = s.Split('/');
        if (f.Length != 4 || !int.TryParse(f[1], out int th) ||
            !double.TryParse(f[2], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var i1))
            return null;
        var k = new List<int>();
        foreach (var v in f[3].Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!int.TryParse(v, out int x)) return null;
            k.Add(x);
        }
        return k.Count == 3 ? new MultiCaps(f[0] == "gpu", th, i1, k) : null;
    }

    /// <summary>Najwięcej stacji naraz dla n ≥ 2; -1 = nie mieści się albo niezmierzone.</summary>
    public int MaxSlots(int n) => n <= 1 ? 1 : n - 2 < K.Count ? K[n - 2] : -1;

    /// <summary>(NetAllowed, AutoAllowed) dla trybu i ekonomii jednostacji.</summary>
    public (int Net, int Auto) Limits(Settings.ModelTier mode, bool ekoSingle)
    {
        bool eko = mode == Settings.ModelTier.Eko || ekoSingle;
        int net = 1, auto = 1;
        // Raises net for each n while that n still fits, and stops at the first n that fails.
        // Example in a mode other than Eko or Max, with K=[2,1,0]: at n=2, 2 slots gives net=2 and
        // auto=2; at n=3, 1 slot gives net=3 while auto stays 2; at n=4, 0 slots breaks. The
        // result is (3,2).
        for (int n = 2; n <= 4; n++)
        {
            int slots = MaxSlots(n);
            if (!(eko ? slots >= 0 : mode == Settings.ModelTier.Max ? slots == n : slots >= 1)) break;
            net = n;
            if (eko || slots == n) auto = n;
        }
        return (net, auto);
    }

    /// <summary>Slot 1..max → model.</summary>
    public Settings.ModelTier TierFor(int slot, int n, Settings.ModelTier mode, bool ekoSingle)
    {
        if (mode == Settings.ModelTier.Eko || ekoSingle) return Settings.ModelTier.Eko;
        // With K=[2,1,0] and n=3, slot 1 runs Max and slots 2 and 3 run Eko. When MaxSlots is 0 or
        // -1, slot 1 still gets Max.
        if (mode != Settings.ModelTier.Max)
            return slot <= Math.Max(1, MaxSlots(n)) ? Settings.ModelTier.Max : Settings.ModelTier.Eko;
        return Settings.ModelTier.Max;
    }
}

public sealed record HardwareProfile(string Fingerprint, string MeasuredUtc, IReadOnlyList<LiveCost> Costs)
{
    public const int MaxUnfinished = 3;

    /// <summary>Pojemność pamięci do wielu stacji naraz — opcjonalna: profile z wersji sprzed
    /// pomiaru żyją dalej, do NeedsMeasure.</summary>
    public MultiCaps? Multi { get; init; }
    /// <summary>Pomiar padł, bo karta była zajęta (gra); gdy karta jest znowu wolna, MeasureReason
    /// każe zmierzyć na nowo.</summary>
    public bool GpuBusy { get; init; }

    /// <summary>
    /// Writes fields separated by ';'. When GpuBusy is set but Multi is null, an empty fourth field
    /// is emitted so that "gpubusy" still lands in the fifth position that Parse checks.
    /// </summary>
    public string Serialize() =>
        $"{Fingerprint};{MeasuredUtc};" +
        string.Join(",", Costs.Select(c =>
            $"{c.Tier}/{(c.Gpu ? "gpu" : "cpu")}/{c.Threads}/{c.UpdateMs.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}")) +
        (Multi != null ? ";" + Multi.Serialize() : GpuBusy ? ";" : "") + (GpuBusy ? ";gpubusy" : "");

    /// <summary>
    /// Returns null on an empty string, a wrong field count, any bad cost entry, or no costs at
    /// all. A malformed Multi field only leaves Multi null and keeps the profile.
    /// </summary>
    public static HardwareProfile? Parse(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var p = s.Split(';');
        if (p.Length is not (3 or 4 or 5)) return null;
        var costs = new List<LiveCost>();
        foreach (var c in p[2].Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var f = c.Split('/');
            if (f.Length != 4 || !Enum.TryParse<Settings.ModelTier>(f[0], out var tier) ||
                !int.TryParse(f[2], out var th) || !double.TryParse(f[3],
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var ms))
                return null;
            costs.Add(new LiveCost(tier, f[1] == "gpu", th, ms));
        }
        return costs.Count == 0 ? null : new HardwareProfile(p[0], p[1], costs)
        {
            Multi = p.Length >= 4 && p[3].Length > 0 ? MultiCaps.Parse(p[3]) : null,
            GpuBusy = p.Length == 5 && p[4] == "gpubusy",
        };
    }

    /// <summary>Obniża koszt zmierzonego wariantu, gdy zaobserwowany czas jest wyraźnie (poniżej 80%)
    /// krótszy od zapisanego.</summary>
    public HardwareProfile Learn(Settings.ModelTier tier, bool gpu, int threads, double observedMs,
        out bool changed)
    {
        changed = false;
        var list = Costs.ToList();
        // GPU entries match whatever their thread count is; CPU entries must also match threads.
        int i = list.FindIndex(c => c.Tier == tier && c.Gpu == gpu && (gpu || c.Threads == threads));
        // Costs only go down, and only below 80% of the stored value. With 500 stored, 390 is
        // saved as 390.0 and 420 is ignored. When nothing changes, the same instance is returned.
        if (i < 0 || observedMs <= 0 || observedMs >= 0.8 * list[i].UpdateMs) return this;
        list[i] = list[i] with { UpdateMs = Math.Round(observedMs, 1) };
        changed = true;
        return this with { Costs = list };
    }

    /// <summary>Klucz CPU+liczba rdzeni+GPU+OS+arch+rozmiary modeli Max/Eko+dostępność GPU, skrót sha256 —
    /// zmiana któregokolwiek składnika unieważnia profil.</summary>
    public static string CurrentFingerprint(string modelDir)
    {
        // A file that cannot be read counts as size 0, so a missing model still yields a
        // fingerprint.
        long Size(string f)
        {
            try { return new FileInfo(Path.Combine(modelDir, f)).Length; }
            catch { return 0; }
        }
        string key = string.Join("|",
            ModelSelector.CpuName(),
            Environment.ProcessorCount,
            ModelSelector.GpuName(),
            System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture,
            Size("cwnet.onnx"),
            Size("cwnet_eko.onnx"),
            CwNet.GpuAvailable);
        // Keeps the first 16 hex characters, which are 8 bytes of the hash.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(key)))[..16];
    }

    /// <summary>Czy profil trzeba zmierzyć na nowo (MeasureReason zwraca powód).</summary>
    public static bool NeedsMeasure(HardwareProfile? prof, string fingerprint, Settings.Acceleration accel,
        bool gpuAvailable, bool gpuBlocked, int netThreads, int maxThreads, bool multiMode,
        bool gpuFreeNow = false, bool gpuUnusable = false) =>
        MeasureReason(prof, fingerprint, accel, gpuAvailable, gpuBlocked, netThreads, maxThreads, multiMode,
            gpuFreeNow, gpuUnusable) != null;

    /// <summary>Powód ponownego pomiaru albo null, gdy profil wystarcza.</summary>
    public static string? MeasureReason(HardwareProfile? prof, string fingerprint, Settings.Acceleration accel,
        bool gpuAvailable, bool gpuBlocked, int netThreads, int maxThreads, bool multiMode,
        bool gpuFreeNow = false, bool gpuUnusable = false)
    {
        // The checks run in order and the first match wins, so a fingerprint change is reported
        // before any GPU or thread reason.
        if (prof == null) return "brak zapisanego pomiaru";
        if (prof.Fingerprint != fingerprint) return "inny sprzęt, system albo pliki modeli";
        // Pomiar trafił na zajętą kartę, teraz wolna.
        if (prof.GpuBusy && accel == Settings.Acceleration.Auto && gpuAvailable && !gpuBlocked && gpuFreeNow)
            return "poprzedni pomiar trafił na zajętą kartę, teraz wolna";
        // gpuUnusable suppresses only this check, not the busy-card check above.
        if (accel == Settings.Acceleration.Auto && gpuAvailable && !gpuBlocked && !gpuUnusable &&
            !prof.Costs.Any(c => c.Gpu)) return "karta graficzna jeszcze niezmierzona";
        // A netThreads of 0 or less skips this check. A CPU cost passes if its threads equal
        // either netThreads or maxThreads.
        if (prof.Costs.Any(c => !c.Gpu && netThreads > 0 && c.Threads != netThreads && c.Threads != maxThreads))
            return $"ręcznie ustawione wątki ({netThreads}) inne niż zmierzone";
        // Profiles saved without the multi field trigger this only when multiMode is asked for.
        if (multiMode && prof.Multi == null) return "brak pomiaru kilku stacji naraz (multi)";
        return null;
    }

    /// <summary>Profil zastępczy bez pomiaru: bardzo wysokie koszty na CPU, bez pojemności
    /// kilku stacji.</summary>
    public static HardwareProfile Fallback(string fingerprint, int threads, bool eko, bool max) =>
        new(fingerprint, "",
            Enumerable.Concat(
                eko ? new[] { new LiveCost(Settings.ModelTier.Eko, false, threads, 99999) } : [],
                max ? new[] { new LiveCost(Settings.ModelTier.Max, false, threads, 199999) } : [])
                .ToList())
        {
            // With every K at -1, Limits returns (1,1) in any mode, so only one station is
            // allowed. The huge costs never fit the budget in Choose, even at 3 s, so Choose
            // always takes its fallback branch. If both eko and max are false, the cost list is
            // empty and Choose throws.
            Multi = new MultiCaps(false, threads, 3.0, [-1, -1, -1]),
        };
}

/// <summary>Wybór modelu i tempa analizy z kosztów profilu: pierwsze tempo, przy którym koszt mieści
/// się w budżecie czasu analizy; inaczej najszybszy dostępny model co 3 s.</summary>
public sealed record LivePlan(LiveCost Cost, double IntervalS, string Why)
{
    /// <summary>
    /// This is the share of each analysis interval that one update may use. Choose applies the same
    /// 0.4 as 400 ms per second of interval.
    /// </summary>
    public const double Budget = 0.4;

    /// <summary>Koszt jednego odświeżenia przy danym oknie analizy: +12% na każdą sekundę
    /// powyżej 1 s.</summary>
    public static double CostAt(LiveCost c, double intervalS) =>
        c.UpdateMs * (1.0 + 0.12 * (intervalS - 1.0));

    /// <summary>
    /// Tries the tiers in the order given by the setting, taking the cheapest allowed cost within
    /// each tier. Example: Auto with Max at 500 ms gives 500 &gt; 400 at 1 s, then 560 ≤ 800 at 2
    /// s, so the result is Max every 2 s.
    /// </summary>
    public static LivePlan Choose(HardwareProfile p, Settings.ModelTier tier,
        Settings.Acceleration accel, double minIntervalS = 1.0)
    {
        // Max never falls back to Eko. Eko may fall back to Max, and any other setting prefers
        // Max.
        Settings.ModelTier[] order = tier switch
        {
            Settings.ModelTier.Max => [Settings.ModelTier.Max],
            Settings.ModelTier.Eko => [Settings.ModelTier.Eko, Settings.ModelTier.Max],
            _ => [Settings.ModelTier.Max, Settings.ModelTier.Eko],
        };
        // GPU costs are considered only when acceleration is Auto; otherwise only CPU entries
        // count.
        IEnumerable<LiveCost> For(Settings.ModelTier t) =>
            p.Costs.Where(c => c.Tier == t && (accel == Settings.Acceleration.Auto || !c.Gpu))
                .OrderBy(c => c.UpdateMs);
        // Tempo analizy od minIntervalS (1..3 s) w górę; wygrywa pierwsze mieszczące się w budżecie.
        double minI = Math.Clamp(Math.Round(minIntervalS), 1, 3);
        foreach (var t in order)
        {
            if (For(t).FirstOrDefault() is not { } c) continue;
            for (double I = minI; I <= 3; I++)
                if (CostAt(c, I) <= Budget * 1000 * I)
                    return new LivePlan(c, I, tier == Settings.ModelTier.Auto
                        ? $"{t} {c.UpdateMs:0} ms na analizę — analiza co {I:0} s"
                        : $"ustawienie ręczne — analiza co {I:0} s");
        }
        // Nic nie mieści się w budżecie: najszybszy dostępny model, analiza co 3 s.
        var any = order.SelectMany(For).OrderBy(c => c.UpdateMs).ToList();
        // Thrown when no cost of the allowed tiers passes the GPU filter, for example when only
        // GPU costs exist and acceleration is not Auto.
        if (any.Count == 0) throw new InvalidOperationException("brak zmierzonego modelu");
        return new LivePlan(any[0], 3, "słaby sprzęt — najszybszy dostępny, analiza co 3 s");
    }
}
