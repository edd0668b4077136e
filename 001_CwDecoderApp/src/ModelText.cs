/*
 * Builds the localized texts that describe hardware performance and decide which accuracy tiers
 * are offered. Every string comes from T, which looks a key up in this class's section with a
 * Polish fallback. Verdict and Multi both ask LivePlan.Choose for a plan with the factor 1.0, and
 * Plan formats that result. MultiVerdict turns Multi's stream limits into one sentence. Allowed
 * filters tiers by the measured costs in the profile.
 */
using CwDecoder.Core;
using Settings = CwDecoder.Core.Settings;

namespace CwDecoder.App;

/// <summary>Opisy wydajności sprzętu i dostępnych poziomów dokładności.</summary>
public static class ModelText
{
    private const string Sect = "ModelText";
    /// <summary>
    /// Returns the App.Lang entry for the key in the "ModelText" section, with def as the default
    /// text.
    /// </summary>
    private static string T(string key, string def) => App.Lang.Get(Sect, key, def);

    /// <summary>Opis planu analizy na żywo: poziom, procesor albo karta, czas i odstęp.</summary>
    public static string Plan(LivePlan p)
    {
        // Only the CPU label carries the thread count; the GPU label has none.
        string accel = p.Cost.Gpu ? T("gpu", "karta graficzna")
            : T("cpu", "procesor") + $" ({p.Cost.Threads} {T("threads", "wątków")})";
        return $"{p.Cost.Tier} · {accel} — {T("live", "analiza na żywo")} {p.Cost.UpdateMs:0} ms, {T("every", "co")} {p.IntervalS:0} s";
    }

    /// <summary>Ocena komputera dla poziomu Auto i jej plan.</summary>
    public static string Verdict(HardwareProfile prof, Settings.Acceleration accel)
    {
        var live = LivePlan.Choose(prof, Settings.ModelTier.Auto, accel, 1.0);
        // There are four outcomes. Max with an interval of 1 s or less gives vMax, and slower Max
        // gives vMaxSlow. Any other tier gives vEko when the interval is 2 s or less, otherwise
        // vWeak. For example, Max at 1.5 s gives vMaxSlow.
        string v = live.Cost.Tier == Settings.ModelTier.Max
            ? (live.IntervalS <= 1.0 ? T("vMax", "ten komputer: Max (najdokładniejszy) z zapasem")
                                      : T("vMaxSlow", "ten komputer: Max, z rzadszą analizą (tekst pojawia się o 1–2 s później)"))
            : (live.IntervalS <= 2.0 ? T("vEko", "ten komputer: Eko (lżejszy model)") : T("vWeak", "słaby komputer — Eko z rzadką analizą"));
        return v + "\n" + Plan(live);
    }

    /// <summary>Ile stacji naraz dopuszcza poziom dokładności według pomiaru multi;
    /// null: jeszcze nie zmierzono albo pomiar dotyczy innego sprzętu.</summary>
    public static (int Streams, int Cap)? Multi(HardwareProfile prof, Settings.ModelTier mode,
        Settings.Acceleration accel)
    {
        var caps = prof.Multi;
        if (caps is null) return null;               // jeszcze nie zmierzono
        LivePlan plan;
        // An InvalidOperationException from Choose is treated the same as having no measurement.
        try { plan = LivePlan.Choose(prof, mode, accel, 1.0); } catch (InvalidOperationException) { return null; }
        // The GPU flag must match, and thread counts are compared only for CPU measurements. A GPU
        // measurement is accepted whatever the thread count.
        if (caps.Gpu != plan.Cost.Gpu || (!caps.Gpu && caps.Threads != plan.Cost.Threads))
            return null;                             // pomiar z innym sprzętem albo liczbą wątków
        // Limits is told whether the chosen plan actually landed on Eko, which can happen even
        // when mode is Auto.
        return caps.Limits(mode, plan.Cost.Tier == Settings.ModelTier.Eko);
    }

    /// <summary>Jedno zdanie multi do okienka „wydajność sprzętu" (dla poziomu Auto).</summary>
    public static string MultiVerdict(HardwareProfile prof,
        Settings.Acceleration accel)
    {
        if (Multi(prof, Settings.ModelTier.Auto, accel) is not { } m)
            return T("mvNone", "multi: jeszcze nie zmierzono — pomiar przy następnym starcie nasłuchu");
        if (m.Streams < 2)
            return T("mvOne", "multi: niedostępne — ten komputer czyta jedną stację naraz");
        string text = T("mvAll", "multi: do # stacji naraz").Replace("#", $"{m.Streams}");
        if (m.Cap < m.Streams)                        // nie wszystkie stacje zmieszczą się na Max
        {
            // The null-forgiving operator holds because Multi returned a value, and it only does
            // so when prof.Multi is not null. For example, Streams 4 and Cap 2 call MaxSlots(4),
            // and a positive result appends the mixed note.
            int mix = prof.Multi!.MaxSlots(m.Streams);
            if (mix > 0) text += " " + T("mvMix", "(na Max #, reszta Eko)").Replace("#", $"{mix}");
        }
        return text;
    }

    public static string GpuBlockedNote =>
        T("gpuOff", "Karta graficzna wyłączona: pomiar z kartą zakończył się awarią (zwykle wina sterownika). Wszystko liczy procesor. Po aktualizacji sterownika program sam spróbuje karty przy następnym uruchomieniu; „Zmierz wydajność sprzętu” próbuje od razu.");

    public static string GpuBusyNote =>
        T("gpuBusyNote", "Podczas pomiaru kartę graficzną zajmował inny program, więc jej wynik może być zaniżony. Program zmierzy ponownie przy uruchomieniu, gdy karta będzie wolna.");

    public static IReadOnlyList<Settings.ModelTier> Allowed(HardwareProfile? prof,
        Settings.Acceleration accel)
    {
        // Auto always comes first and Classic always comes last; only Max and Eko depend on the
        // measurements.
        var list = new List<Settings.ModelTier>
        {
            Settings.ModelTier.Auto,
        };
        // Without a profile, all four tiers are offered unfiltered.
        if (prof is null) { list.Add(Settings.ModelTier.Max); list.Add(Settings.ModelTier.Eko); list.Add(Settings.ModelTier.Classic); return list; }
        foreach (var tier in new[] { Settings.ModelTier.Max, Settings.ModelTier.Eko })
        {
            // Takes the cheapest cost, the one with the lowest UpdateMs, for the tier. GPU costs
            // count only when acceleration is Auto.
            var cost = prof.Costs
                .Where(x => x.Tier == tier && (accel == Settings.Acceleration.Auto || !x.Gpu))
                .OrderBy(x => x.UpdateMs).FirstOrDefault();
            // A tier with no matching cost entry is left out. For example, CPU-only acceleration
            // with only GPU measurements drops that tier.
            if (cost is null) continue;
            // poziom inny niż Eko tylko wtedy, gdy jedno odświeżenie mieści się w 1200 ms
            if (tier != Settings.ModelTier.Eko && LivePlan.CostAt(cost, 3.0) > 1200.0) continue;
            list.Add(tier);
        }
        list.Add(Settings.ModelTier.Classic);
        return list;
    }
}
