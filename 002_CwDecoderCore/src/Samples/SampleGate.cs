/*
 * Decides whether a recorded sample may be sent and, when only time stands in the way, how long to
 * wait. Limits come from the server's JSON document or from the Default and Tester sets. Check
 * applies the minimums and then the daily and spacing limits, taking its wait time from NextSlot.
 * CheckNoFix applies the tags-less rules with its own daily count.
 */
namespace CwDecoder.Core.Samples;

using System;
using System.Linq;
using System.Text.Json;

/// <summary>Mirrors the collector's submission gates; these are checked on its worker.</summary>
public sealed record SampleLimits(int GapMin, int PerDay, int MinCorrections, double MinAudioS, int MinWords)
{
    /// <summary>
    /// Fallback for hosts that predate the limits endpoint. The numbers were
    /// fixed before the server gave them out and can only drift, so a live
    /// host always overrides them.
    /// </summary>
    public static readonly SampleLimits Default = new(2, 30, 3, 20, 10);

    /// <summary>
    /// A tester's own allowance: no gap between sends, a large daily cap and
    /// no correction minimum.
    /// </summary>
    public static readonly SampleLimits Tester = new(0, 200, 0, 5, 3);

    /// <summary>
    /// A missing key or a non-object value returns def unchanged; negative numbers become 0, which
    /// switches the gap and daily limits off in Check.
    /// </summary>
    internal static SampleLimits Parse(JsonElement root, string key, SampleLimits def)
    {
        if (!root.TryGetProperty(key, out var o) || o.ValueKind != JsonValueKind.Object)
            return def;
        int I(string k, int d) => o.TryGetProperty(k, out var v) && v.TryGetInt32(out var n) ? Math.Max(0, n) : d;
        double D(string k, double d) => o.TryGetProperty(k, out var v) && v.TryGetDouble(out var n) ? Math.Max(0, n) : d;
        return new(I("gap_min", def.GapMin), I("per_day", def.PerDay), I("min_corrections", def.MinCorrections),
            D("min_audio_s", def.MinAudioS), I("min_words", def.MinWords));
    }
}

/// <summary>
/// Check never returns NeedTags; only CheckNoFix does.
/// </summary>
public enum GateKind { Ok, FewCorrections, TooShort, FewWords, TooSoon, DayLimit, NeedTags }

/// <summary>
/// Wait stays zero except for TooSoon and DayLimit.
/// </summary>
public sealed record GateResult(GateKind Kind, TimeSpan Wait = default)
{
    /// <summary>True when the only barrier to sending is time, and waiting helps.</summary>
    public bool IsLimit => Kind is GateKind.TooSoon or GateKind.DayLimit;
    public bool Ok => Kind == GateKind.Ok;
}

public static class SampleGate
{
    /// <summary>
    /// The minimums are checked first, then the daily cap, then spacing, and the first one that
    /// fails is reported.
    /// </summary>
    public static GateResult Check(SampleLimits l, int corrections, double audioS, int words,
        System.Collections.Generic.IEnumerable<DateTime> sends, DateTime nowUtc)
    {
        if (corrections < l.MinCorrections)
            return new(GateKind.FewCorrections);
        if (audioS < l.MinAudioS)
            return new(GateKind.TooShort);
        if (words < l.MinWords)
            return new(GateKind.FewWords);

        // The history is read once because it is used by several queries and by NextSlot.
        var all = sends.ToList();
        // A send counts for the day if it is under 24 hours old and at most one minute ahead of
        // now.
        var today = all.Where(s => s <= nowUtc.AddMinutes(1) && nowUtc - s < TimeSpan.FromDays(1)).ToList();
        // The wait comes from NextSlot, so it covers the gap rule as well as the day window.
        if (l.PerDay > 0 && today.Count >= l.PerDay)
            return new(GateKind.DayLimit, NextSlot(l, all, nowUtc) - nowUtc);

        // Duration makes the gap apply on both sides, so a send stamped slightly in the future
        // also blocks.
        if (l.GapMin > 0 && all.Any(s => (nowUtc - s).Duration() < TimeSpan.FromMinutes(l.GapMin)))
            return new(GateKind.TooSoon, NextSlot(l, all, nowUtc) - nowUtc);

        return new(GateKind.Ok);
    }

    /// <summary>Give up rather than defer a sample by more than this.</summary>
    public static readonly TimeSpan MaxDefer = TimeSpan.FromDays(2);

    /// <summary>
    /// A shorter allowance for tags-less recordings, which the collector keeps
    /// taking but at a sixth of the load.
    /// </summary>
    public const int NoFixPerDay = 5;

    /// <summary>
    /// The tags-less rule, for a recording sent without corrections. It still
    /// needs tags or a note, enough audio and enough words.
    /// </summary>
    public static GateResult CheckNoFix(SampleLimits l, double audioS, int words, bool tagsOrNote,
        System.Collections.Generic.IEnumerable<DateTime> sends,
        System.Collections.Generic.IEnumerable<DateTime> noFixSends, DateTime nowUtc)
    {
        if (!tagsOrNote)
            return new(GateKind.NeedTags);
        if (audioS < l.MinAudioS)
            return new(GateKind.TooShort);
        if (words < l.MinWords)
            return new(GateKind.FewWords);

        // Without a correction minimum (the tester policy) the allowance is the
        // regular daily cap, but never below the tags-less one.
        int allowance = l.MinCorrections == 0 ? Math.Max(NoFixPerDay, l.PerDay) : NoFixPerDay;
        // Only tags-less sends count toward this allowance, newest first.
        var noFixToday = noFixSends.Where(s => s <= nowUtc.AddMinutes(1) && nowUtc - s < TimeSpan.FromDays(1))
            .OrderByDescending(x => x).ToList();
        if (noFixToday.Count >= allowance)
            return new(GateKind.DayLimit, noFixToday[allowance - 1] + TimeSpan.FromDays(1) - nowUtc);

        var all = sends.Where(s => s <= nowUtc.AddMinutes(1)).OrderByDescending(x => x).ToList();
        // Spacing counts from the newest regular send: with a 2-minute gap and a send 30 seconds
        // ago, the wait is 90 seconds.
        if (l.GapMin > 0 && all.Count > 0 && nowUtc - all[0] < TimeSpan.FromMinutes(l.GapMin))
            return new(GateKind.TooSoon, all[0] + TimeSpan.FromMinutes(l.GapMin) - nowUtc);
        return new(GateKind.Ok);
    }

    /// <summary>Earliest moment the sends history clears both limits.</summary>
    public static DateTime NextSlot(SampleLimits l, System.Collections.Generic.IEnumerable<DateTime> sends, DateTime nowUtc)
    {
        // Sending times are sorted from oldest to newest, so one pass can push t forward through a
        // run of sends that are close together.
        var all = sends.OrderBy(x => x).ToList();
        var gap = TimeSpan.FromMinutes(l.GapMin);
        var t = nowUtc;
        for (int guard = 0; guard < 1000; guard++)   // keeps a bad clock from hanging the page
        {
            bool pushed = false;
            if (l.GapMin > 0)
                foreach (var s in all)
                    if ((t - s).Duration() < gap) { t = s + gap; pushed = true; }

            if (l.PerDay > 0)
            {
                var day = all.Where(x => x <= t && t - x < TimeSpan.FromDays(1)).OrderByDescending(x => x).ToList();
                // t moves to the moment the PerDay-th newest send in the window turns 24 hours
                // old, and the loop runs again to recheck spacing.
                if (day.Count >= l.PerDay) { t = day[l.PerDay - 1] + TimeSpan.FromDays(1); pushed = true; }
            }
            if (!pushed)
                return t;
        }
        // After 1000 passes the latest candidate is returned, even if it does not yet clear both
        // limits.
        return t;
    }
}
