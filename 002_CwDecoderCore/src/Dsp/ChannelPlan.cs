/*
 * Plan builds a map from slot to tone in fixed stages, then turns that map into channels. The
 * stages are clicked tones first, then pinned tones, then last cycle's automatic slots, then a
 * slot-1 swap to a much louder station, then moving slot 2 off slot 1's signal, then filling open
 * slots from the loudest uncovered stations. Click produces the manual dictionary that Plan reads.
 * The local helpers read the map as it stands, so what a stage may place depends on every stage
 * before it. Band edges are then worked out in frequency order and the channels are returned by
 * slot.
 */
namespace CwDecoder.Core.Dsp;

/// <summary>How a channel sits against its nearest neighbour: Uncertain when one is closer than UncertainHz, Together when one is closer than GroupHz.</summary>
public enum ChannelKind { Normal, Uncertain, Together }

/// Picks the decode channels for one cycle from the keyed stations around the manual tunings.
public static class ChannelPlan
{
    public const int MaxChannels = 4;    // the most slots there can be

    public const double GroupHz = 40;    // neighbours closer than this make a channel Together
    public const double UncertainHz = 80; // neighbours closer than this make a channel Uncertain
    public const double SnapHz = 40;     // a click this close to another manual tone replaces it
    public const double MinHalfHz = 30;    // a channel never goes narrower than this on either side
    public const double KeepHz = 30;
    public const double SwapDb = 10;     // how much stronger a station must be to take slot 1 from the one it holds
    public const double AutoSepHz = 60;    // a station this close to a placed tone already counts as covered
    public const double SameStationHz = 60; // a tone this close to a station's tone belongs to the same station
    public const double NarrowFreeHz = 100; // neighbours this far apart split their shared span; closer ones narrow each side
    public const double TogetherOverlap = 0.15; // overlap at or above this means two tones share one signal

    public const double StillHz = 15; // below this a tone counts as not having moved

    /// <summary>Apply a click: the slot gets the tone, and any other manual tone within SnapHz of it is dropped.</summary>
    public static Dictionary<int, double> Click(
        IReadOnlyDictionary<int, double> manual, int slot, double hz)
    {
        // Both the slot's old entry and any other manual tone within SnapHz are dropped. For
        // example, with {1:700, 2:720}, a click on slot 3 at 710 gives {3:710}; a tone exactly 40
        // Hz away is kept.
        var r = manual.Where(kv => kv.Key != slot && Math.Abs(kv.Value - hz) >= SnapHz)
            .ToDictionary(kv => kv.Key, kv => kv.Value);
        r[slot] = hz;
        return r;
    }

    /// <summary>Places the channels for one cycle: manual tones first, then pinned ones, then last cycle's slots where their station is still there, then the strongest uncovered stations.</summary>
    public static List<Channel> Plan(
        IReadOnlyDictionary<int, double> manual,
        IReadOnlyList<KeyedStations.Station> stations,
        int maxChannels,
        double widthHz,
        IReadOnlyList<Channel>? previous = null,
        Func<double, double, double>? overlap = null,
        IReadOnlyDictionary<int, double>? pinned = null,
        int hardMax = MaxChannels,      // the host's channel limit; it may lower MaxChannels, never raise it
        Func<double, double, bool>? together = null)   // decides whether two close tones share a signal; otherwise overlap does
    {
        pinned ??= new Dictionary<int, double>();
        // maxChannels is clamped after hardMax, so maxChannels 10 with hardMax 3 becomes 3.
        hardMax = Math.Clamp(hardMax, 1, MaxChannels);
        maxChannels = Math.Clamp(maxChannels, 1, hardMax);

        var tones = new SortedDictionary<int, (double Hz, bool Manual)>();   // tones we've decided on, by slot
        foreach (var (slot, hz) in manual)
            if (slot >= 1 && slot <= hardMax) tones[slot] = (hz, true);      // clicked tones, even past maxChannels
        // A pinned tone within AutoSepHz of a clicked tone is skipped, because Landed sees the
        // tones placed so far.
        foreach (var (slot, hz) in pinned)
            if (slot >= 1 && slot <= hardMax && !tones.ContainsKey(slot) && !Landed(hz))
                tones[slot] = (hz, false);   // pinned tones fill slots the operator hasn't clicked
        // Loudest first, so FirstOrDefault here and below picks the loudest match, not the
        // nearest.
        var byLevel = stations.OrderByDescending(s => s.LevelDb).ToList();

        // Keep last cycle's automatic slots where a station is still there, so a tone doesn't hop to another number.
        if (previous != null)
            foreach (var p in previous.Where(c => !c.Manual && c.Slot <= maxChannels && !tones.ContainsKey(c.Slot)))
            {
                // Slots above maxChannels are not carried over. A drift of StillHz or less keeps
                // the old tone, so small jitter doesn't move the channel.
                var near = byLevel.FirstOrDefault(s => Math.Abs(s.Hz - p.Hz) <= KeepHz);
                if (near != null && !Landed(near.Hz))
                    tones[p.Slot] = (Math.Abs(near.Hz - p.Hz) <= StillHz ? p.Hz : near.Hz, false);
            }

        // Slot 1 moves to the strongest station once it is SwapDb louder than what slot 1 holds.
        if (!Fixed(1) && tones.TryGetValue(1, out var t1))
        {
            var best = byLevel.FirstOrDefault();
            // This is -infinity when nothing is heard near slot 1's tone, and then any station
            // more than 30 Hz away passes the SwapDb test.
            var heldTop = byLevel.Where(s => Math.Abs(s.Hz - t1.Hz) <= 30).Select(s => s.LevelDb)
                .DefaultIfEmpty(double.NegativeInfinity).Max();
            // For example, slot 1's station at -40 dB and the best at -28 dB differ by 12, so the
            // swap happens unless an operator tone already sits on the best station.
            if (best != null && best.LevelDb >= heldTop + SwapDb && Math.Abs(best.Hz - t1.Hz) > 30
                && !tones.Any(t => manual.ContainsKey(t.Key) && Math.Abs(t.Value.Hz - best.Hz) < SameStationHz))
            {
                // A default pair has key 0, and slots start at 1, so Key 0 means no automatic slot
                // was already on the best station.
                var free = tones.FirstOrDefault(t => t.Key != 1 && !manual.ContainsKey(t.Key)
                    && Math.Abs(t.Value.Hz - best.Hz) < SameStationHz);
                if (free.Key != 0)
                    tones[free.Key] = t1;                       // the slot that held the station takes slot 1's old tone
                else
                    tones.Remove(1);
                tones[1] = (best.Hz, false);
                // When no slot swapped with it, slot 1's old tone moves to the first open slot up
                // to maxChannels, unless something already covers it.
                if (free.Key == 0 && !tones.Values.Any(v => Math.Abs(v.Hz - t1.Hz) < AutoSepHz))
                    for (int r = 2; r <= maxChannels; r++) if (!tones.ContainsKey(r)) { tones[r] = t1; break; }
            }
        }

        // Slot 2 sharing slot 1's signal swaps with a later automatic slot that doesn't.
        if (overlap != null && tones.TryGetValue(1, out var tt1) && tones.TryGetValue(2, out var tt2)
            && !Fixed(2) && overlap(tt1.Hz, tt2.Hz) >= TogetherOverlap)
        {
            // Only slots above 2 that aren't clicked or pinned can trade places with slot 2.
            var loose = tones.Where(t => t.Key > 2 && !Fixed(t.Key) && overlap(tt1.Hz, t.Value.Hz) < TogetherOverlap)
                .OrderBy(t => t.Key).FirstOrDefault();
            if (loose.Key != 0) { tones[loose.Key] = tt2; tones[2] = loose.Value; }
        }

        // An open slot goes to the strongest station not already covered by a slot.
        for (int slot = 1; slot <= maxChannels; slot++)
        {
            if (!tones.ContainsKey(slot))
            {
                var candidates = byLevel.Where(s => !Landed(s.Hz)).ToList();
                // Once every station is covered, the remaining slots stay empty.
                if (candidates.Count == 0) break;   // every station already has a channel
                var pick = candidates[0];
                if (slot == 2 && overlap != null && tones.TryGetValue(1, out var one))
                    pick = candidates.FirstOrDefault(s => overlap(one.Hz, s.Hz) < TogetherOverlap) ?? pick;
                tones[slot] = (pick.Hz, false);
            }
        }

        // Without slot 1, the loudest automatic tone takes it.
        if (!tones.ContainsKey(1))
        {
            // Clicked slots are never moved into slot 1, and slot 1 stays empty when only clicked
            // tones exist.
            var fill = tones.Where(t => !manual.ContainsKey(t.Key) && t.Value.Hz > 0).OrderByDescending(t => ToneLevel(t.Value.Hz)).FirstOrDefault();
            if (fill.Key != 0) { tones.Remove(fill.Key); tones[1] = fill.Value; }
        }

        // Edges are worked out in frequency order, against each tone's neighbours.
        var tones2 = tones.OrderBy(t => t.Value.Hz).ToList();
        var list = new List<Channel>();
        for (int i = 0; i < tones2.Count; i++)
        {
            var hz = tones2[i].Value.Hz;
            var halfLo = widthHz / 2;   // reach below the tone
            var halfHi = widthHz / 2;   // reach above the tone
            var span = widthHz / 2;     // reach both ways where a neighbour splits the band
            var gap = double.MaxValue;
            if (i > 0)
            {
                var prev = tones2[i - 1].Value.Hz;
                var g = hz - prev;
                // For example, width 200 with neighbours at 700 and 760 gives g 60 and cut 30. If
                // they don't share a signal, only the facing sides shrink, giving bands 600–730
                // and 730–860. If they do share one, both sides shrink, giving 670–730 and
                // 730–790.
                var cut = Math.Max(MinHalfHz, g / 2);
                gap = Math.Min(gap, g);
                if (g >= NarrowFreeHz || CloseSplit(hz, prev)) { span = Math.Min(span, cut); }
                else halfLo = Math.Min(halfLo, cut);
            }
            if (i < tones2.Count - 1)
            {
                var next = tones2[i + 1].Value.Hz;
                var g = next - hz;
                var cut = Math.Max(MinHalfHz, g / 2);
                gap = Math.Min(gap, g);
                if (g >= NarrowFreeHz || CloseSplit(hz, next)) { span = Math.Min(span, cut); }
                else halfHi = Math.Min(halfHi, cut);
            }
            var low = hz - Math.Min(halfLo, span);
            var high = hz + Math.Min(halfHi, span);
            // The smallest gap to either neighbour decides the kind: 35 Hz gives Together, 60
            // gives Uncertain, and a lone tone keeps MaxValue and is Normal.
            var kind = gap < GroupHz ? ChannelKind.Together
                : gap < UncertainHz ? ChannelKind.Uncertain : ChannelKind.Normal;
            // The slot's strongest station, falling back to the previous cycle's level for this tone.
            var prevLevel = previous?.FirstOrDefault(p => Math.Abs(p.Hz - hz) <= MinHalfHz)?.LevelDb;
            // Only stations within MinHalfHz of the tone count.
            var level = stations.Where(s => Math.Abs(s.Hz - hz) <= MinHalfHz).Select(s => s.LevelDb)
                .DefaultIfEmpty(prevLevel.GetValueOrDefault()).Max();
            list.Add(new Channel(tones2[i].Key, hz,
                Math.Max(50, low), high, tones2[i].Value.Manual, kind, level, false));
        }
        // Edges were worked out in frequency order, but callers get the channels in slot order.
        return list.OrderBy(c => c.Slot).ToList();

        // Fixed slots are never moved by the slot-1 or slot-2 swaps.
        bool Fixed(int slot) => manual.ContainsKey(slot) || pinned.ContainsKey(slot);

        bool Landed(double hz) => tones.Values.Any(t => Math.Abs(t.Hz - hz) < AutoSepHz);

        double ToneLevel(double hz) => stations.Where(s => Math.Abs(s.Hz - hz) <= 30).Select(s => s.LevelDb)
            .DefaultIfEmpty(double.NegativeInfinity).Max();

        // Without a together delegate, close tones are treated as sharing a signal when no overlap
        // function is given.
        bool CloseSplit(double a, double b) =>
            together != null ? together(a, b) : overlap == null || overlap(a, b) >= TogetherOverlap;
    }
}
