/*
 * Keeps spots in one list guarded by a single lock. Add merges new spots and removes duplicates,
 * Prune trims the list by age and count, and Near and Hint query it by frequency and age. Save and
 * Load persist the list as JSON.
 */
using System.Text.Json;

namespace CwDecoder.Core;

/// <summary>
/// Pamięć spotów: skupienia zbierane z faktycznie zdekodowanych sesji
/// (jak w CW Skimmer) + opcjonalnie pobrane z POTA/SOTA/DXSummit.
/// </summary>
public sealed class SpotStore
{
    /// <summary>
    /// Every read or write of _spots happens under this lock; Prune and Load can replace the list
    /// itself.
    /// </summary>
    readonly object _lock = new();
    List<Spot> _spots = new();

    /// <summary>
    /// MaxAge and MaxEntries are only enforced in Prune, which runs from Add and Load, so changing
    /// them does not trim the list immediately.
    /// </summary>
    public TimeSpan MaxAge { get; set; } = TimeSpan.FromHours(24);
    public int MaxEntries { get; set; } = 5000;
    public int Count { get { lock (_lock) return _spots.Count; } }

    /// <summary>Pomija spoty z przyszłości względem now (margines 5 min); ten sam znak w ±1 kHz — wygrywa świeższy.</summary>
    public void Add(IEnumerable<Spot> spots, DateTime nowUtc)
    {
        lock (_lock)
        {
            foreach (var s in spots)
            {
                // With now at 12:00, a spot stamped 12:06 is dropped and one stamped 12:04 is
                // kept.
                if (s.TimeUtc > nowUtc.AddMinutes(5)) continue;
                // A spot counts as a duplicate when the call matches exactly and the frequencies
                // are within 1 kHz inclusive: 14025.0 merges with 14026.0 but not with 14026.1.
                // Spots from the same batch also merge, because earlier ones are already in the
                // list; on equal times the existing spot stays.
                int i = _spots.FindIndex(o => o.Call == s.Call && Math.Abs(o.FreqKhz - s.FreqKhz) <= 1.0);
                if (i < 0) _spots.Add(s);
                else if (s.TimeUtc > _spots[i].TimeUtc) _spots[i] = s;   // świeższy spot wygrywa
            }
            // Pruning runs once after the whole batch, not per spot.
            Prune(nowUtc);
        }
    }

    void Prune(DateTime nowUtc)
    {
        _spots.RemoveAll(s => nowUtc - s.TimeUtc > MaxAge);
        // When over the limit, only the newest MaxEntries spots survive.
        if (_spots.Count > MaxEntries)
            _spots = _spots.OrderByDescending(s => s.TimeUtc).Take(MaxEntries).ToList();
    }

    /// <summary>Skupienie w pobliżu podanej częstotliwości: najpierw odległość, potem czas.</summary>
    public List<Spot> Near(double freqKhz, double spanKhz, TimeSpan maxAge, DateTime nowUtc)
    {
        // Returns a new list ordered closest first, with ties broken newest first; both limits are
        // inclusive.
        lock (_lock)
            return _spots.Where(s => Math.Abs(s.FreqKhz - freqKhz) <= spanKhz && nowUtc - s.TimeUtc <= maxAge)
                         .OrderBy(s => Math.Abs(s.FreqKhz - freqKhz))
                         .ThenByDescending(s => s.TimeUtc).ToList();
    }

    public List<Spot> All() { lock (_lock) return _spots.ToList(); }
    public void Clear() { lock (_lock) _spots.Clear(); }

    public void Save(string path)
    {
        // The snapshot is taken under the lock so the file write happens outside it.
        List<Spot> copy; lock (_lock) copy = _spots.ToList();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(copy));
    }

    public void Load(string path, DateTime nowUtc)
    {
        // A missing file leaves the current spots untouched.
        if (!File.Exists(path)) return;
        try
        {
            var list = JsonSerializer.Deserialize<List<Spot>>(File.ReadAllText(path)) ?? new();
            // The loaded list replaces the current spots entirely before pruning.
            lock (_lock) { _spots = list; Prune(nowUtc); }
        }
        catch { /* uszkodzony plik — zaczynamy od zera */ }
    }

    /// <summary>
    /// Znak z bazy pobliskich skupisk odpowiadający źle zdekodowanemu znakowi,
    /// najbliższy w sensie odległości na symbolach Morse'a.
    /// null => brak kandydata zbliżonego (> maxDist symboli).
    /// </summary>
    public (Spot Spot, double Dist)? Hint(string decodedCall, double freqKhz, DateTime nowUtc,
        double spanKhz = 1.5, double maxDist = 2.0, int maxAgeMin = 30)
    {
        // Calls shorter than three characters get no hint, matching the minimum FetchAsync
        // applies.
        if (decodedCall.Length < 3) return null;
        var seq = Corrector.MorseSeq(decodedCall.ToUpperInvariant());
        // Candidates are spots within 1.5 kHz and 30 minutes by default. Each is scored by
        // MorseDist on the Morse sequences, and those above maxDist are dropped. The lowest
        // distance wins, then the newest; because OrderBy is stable, remaining ties keep Near's
        // closest-frequency order.
        var best = Near(freqKhz, spanKhz, TimeSpan.FromMinutes(maxAgeMin), nowUtc)
            .Select(x => (Spot: x, Dist: Corrector.MorseDist(seq, Corrector.MorseSeq(x.Call))))
            .Where(x => x.Dist <= maxDist)
            .OrderBy(x => x.Dist).ThenByDescending(x => x.Spot.TimeUtc)
            .FirstOrDefault();
        // When no candidate remains, FirstOrDefault yields a tuple with a null Spot, which is
        // turned into null here.
        return best.Spot != null ? (best.Spot, best.Dist) : null;
    }
}
