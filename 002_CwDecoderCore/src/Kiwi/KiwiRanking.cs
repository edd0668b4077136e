/*
 * Remembers remote Kiwi receivers between runs in one JSON file. Each fresh public list refreshes
 * them through Learn, and the on-air test adds its outcome per receiver: Recorded counts a good
 * recording under its band and the day part at the receiver, Fail notes the time and reason.
 * IsBad sets aside a receiver that failed recently with no success since, Score ranks receivers
 * for the picker, and Known stands in for the list when neither the server nor its copy answers.
 * One lock guards all state, so the UI and a worker may share an instance.
 */
using System.Text.Json;

namespace CwDecoder.Core.Kiwi;

/// <summary>
/// Ranking of remote Kiwi receivers, kept in a JSON file and keyed by Host:Port.
/// </summary>
public sealed class KiwiRanking
{
    /// <summary>This many failures within BadWindow, with no success after them, make a receiver bad.</summary>
    const int BadFails = 2;
    /// <summary>
    /// How long a failure counts for IsBad; a bad receiver comes back once its older failures
    /// drop out of the window.
    /// </summary>
    static readonly TimeSpan BadWindow = TimeSpan.FromDays(7);
    /// <summary>Learn forgets a receiver missing from the fresh lists for this long.</summary>
    static readonly TimeSpan ForgetAfter = TimeSpan.FromDays(60);

    /// <summary>
    /// One receiver as stored: the last known entry, when it was last seen, good recordings by
    /// "band/DayPart", the failure times still inside BadWindow and the failure total.
    /// </summary>
    sealed class Entry
    {
        public KiwiReceiver R { get; set; } = null!;
        public DateTime Seen { get; set; }
        public DateTime? LastOk { get; set; }
        public Dictionary<string, int> Ok { get; set; } = [];
        public List<DateTime> Fails { get; set; } = [];
        public int FailCount { get; set; }
        public string? LastWhy { get; set; }
    }

    readonly string _path;
    readonly object _lock = new();
    readonly Dictionary<string, Entry> _byKey = [];

    KiwiRanking(string path) => _path = path;

    /// <summary>Reads the file; a missing or unreadable one gives an empty ranking bound to the path.</summary>
    public static KiwiRanking Load(string path)
    {
        var k = new KiwiRanking(path);
        try
        {
            foreach (var e in JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(path)) ?? [])
                if (e?.R != null) k._byKey[e.R.ToString()] = e;
        }
        catch
        {
            k._byKey.Clear();
        }
        return k;
    }

    /// <summary>
    /// Writes the file through a temporary one, so a cut-off write never leaves it half-written.
    /// IO errors are swallowed; the ranking in memory stays as it is.
    /// </summary>
    public void Save()
    {
        // Serialising and writing under the same lock keeps an older snapshot from overwriting a
        // newer one when two saves overlap.
        lock (_lock)
        {
            try
            {
                string tmp = _path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(_byKey.Values));
                File.Move(tmp, _path, true);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Takes in a freshly downloaded list: each receiver is stored (newest data) and marked seen
    /// now; receivers not seen for ForgetAfter are dropped.
    /// </summary>
    public void Learn(List<KiwiReceiver> fresh)
    {
        var now = DateTime.UtcNow;
        lock (_lock)
        {
            foreach (var r in fresh)
            {
                var e = At(r, now);
                e.R = r;
                e.Seen = now;
            }
            foreach (var key in _byKey.Where(kv => now - kv.Value.Seen > ForgetAfter).Select(kv => kv.Key).ToList())
                _byKey.Remove(key);
        }
    }

    /// <summary>
    /// Remembered receivers that are not bad at utc, most recently seen first. Users is reset to 0
    /// like on the list's disk copy: an old occupancy says nothing now.
    /// </summary>
    public List<KiwiReceiver> Known(DateTime utc)
    {
        lock (_lock)
            return _byKey.Values.Where(e => !Bad(e, utc))
                .OrderByDescending(e => e.Seen)
                .Select(e => e.R with { Users = 0 })
                .ToList();
    }

    /// <summary>
    /// True when the receiver failed at least BadFails times within BadWindow before utc and has
    /// not recorded well since the failures counted.
    /// </summary>
    public bool IsBad(KiwiReceiver r, DateTime utc)
    {
        lock (_lock)
            return _byKey.TryGetValue(r.ToString(), out var e) && Bad(e, utc);
    }

    /// <summary>Amateur band of a frequency in Hz ("40m"), "" outside the bands; the rig's band table.</summary>
    public static string BandOf(double hz) => new RigStatus(hz, "", 0).Band;

    /// <summary>
    /// Higher is better, 0 for a receiver with no history, within (-0.5, 0.5). Good recordings on
    /// this band and day part count in full, on this band at another part by half, on other bands
    /// by a quarter; all failures count against them.
    /// </summary>
    public double Score(KiwiReceiver r, string band, string dayPart)
    {
        lock (_lock)
        {
            if (!_byKey.TryGetValue(r.ToString(), out var e)) return 0;
            double here = 0, onBand = 0, all = 0;
            foreach (var (key, n) in e.Ok)
            {
                all += n;
                if (!key.StartsWith(band + "/", StringComparison.Ordinal)) continue;
                onBand += n;
                if (key == band + "/" + dayPart) here += n;
            }
            double ok = here + 0.5 * (onBand - here) + 0.25 * (all - onBand);
            // Laplace-smoothed success share minus one half: 1 good and 0 failed gives 0.17, 0 good
            // and 1 failed gives -0.17.
            return (ok + 1) / (ok + e.FailCount + 2) - 0.5;
        }
    }

    /// <summary>Notes a failed recording at utc (default now) with its reason.</summary>
    public void Fail(KiwiReceiver r, string why, DateTime? utc = null)
    {
        var t = utc ?? DateTime.UtcNow;
        lock (_lock)
        {
            var e = At(r, t);
            // Only failures IsBad can still count are kept as times.
            e.Fails.RemoveAll(f => t - f >= BadWindow);
            e.Fails.Add(t);
            e.FailCount++;
            e.LastWhy = why;
        }
    }

    /// <summary>
    /// Notes a good recording on a band at utc (default now). The day part is the picker's one at
    /// the receiver's position, since the caller's locator is not known here.
    /// </summary>
    public void Recorded(KiwiReceiver r, string band, DateTime? utc = null)
    {
        var t = utc ?? DateTime.UtcNow;
        string key = band + "/" + KiwiPicker.PartOf(t, r.Lon, r.Lat);
        lock (_lock)
        {
            var e = At(r, t);
            // A receiver that just recorded evidently exists, so it counts as seen.
            if (e.Seen < t) e.Seen = t;
            if (e.LastOk is not { } ok || ok < t) e.LastOk = t;
            e.Ok[key] = e.Ok.GetValueOrDefault(key) + 1;
        }
    }

    /// <summary>The entry of a receiver; a new one is added as seen at the given time. Call under the lock.</summary>
    Entry At(KiwiReceiver r, DateTime seen)
    {
        if (!_byKey.TryGetValue(r.ToString(), out var e))
            _byKey[r.ToString()] = e = new Entry { R = r, Seen = seen };
        return e;
    }

    static bool Bad(Entry e, DateTime utc) =>
        e.Fails.Count(t => t <= utc && utc - t < BadWindow && (e.LastOk is not { } ok || ok < t)) >= BadFails;
}
