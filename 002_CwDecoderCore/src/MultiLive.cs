/*
 * Fans one shared input stream out to several tone channels, each with its own band filter,
 * decoder and forked pipeline. It keeps a ring of recent input so that a channel added later
 * replays the buffered history. SetChannels reconciles the live channels with a new plan, and Feed
 * appends input and passes it to every channel. Results come either from Update and Due, called by
 * the feeding loop, or, when mainS is given, from one worker thread per channel that posts Result
 * records to Results. In threaded mode the feeding thread only enqueues chunks and bands, and each
 * worker alone touches its channel's filter and decoder.
 */
using System.Collections.Concurrent;
using CwDecoder.Core.Dsp;
using CwDecoder.Core.Settings;

namespace CwDecoder.Core;

/// <summary>
/// Dekodowanie wielu kanałów naraz: każdy wybrany kanał dostaje własne pasmo, okno i dekoder,
/// jak osobna instancja dekodera na swoim tonie.
///
/// Dzielone jest tylko wejście. Bufor wejścia trzymany jest tutaj przez najdłuższe okno, tak by
/// nowy kanał od razu dostał całą dotychczasową historię.
/// </summary>
public sealed class MultiLive(int fs, Func<int, Pipeline> rootFor, double windowS = 30, double commitDelayS = 8, Func<double>? mainS = null, double otherS = 3, Func<bool>? slow = null, Action? notify = null) : IDisposable
{
    private readonly int _fs = fs;
    private readonly double _window = windowS, _delay = commitDelayS;
    private readonly Func<int, Pipeline> _rootFor = rootFor;
    /// <summary>
    /// Threaded mode depends only on whether mainS was passed. Work runs only in that mode, so the
    /// fallback interval below is never read.
    /// </summary>
    private readonly bool _threads = mainS != null;
    private readonly Func<double> _mainS = mainS ?? (() => 1);
    private readonly double _otherS = otherS;
    private readonly Func<bool> _slow = slow ?? (() => false);
    private readonly Action? _notify = notify;
    private readonly Dictionary<int, Ch> _ch = [];
    private readonly List<Ch> _closing = [];
    /// <summary>
    /// The whole list is replaced on each SetChannels, sorted by slot, so a reader on another
    /// thread always sees one complete set.
    /// </summary>
    private volatile IReadOnlyList<Ch> _snapshot = [];   // czytane z innego wątku — wyłącznie do odczytu
    /// <summary>
    /// Holds recent input chunks, trimmed in Feed to about the window length and replayed into each
    /// new channel. _ringLen is their sample count; _nTotal counts every sample fed.
    /// </summary>
    private readonly LinkedList<float[]> _ring = [];
    private long _ringLen, _nTotal;
    private int _nextId;

    public ConcurrentQueue<Result> Results { get; } = new();

    // --- wątki --------------------------------------------------------------
    // Gdy podano <c>mainS</c>, każdy kanał liczy się na osobnym wątku.
    //
    // <paramref name="slow"/> (lub zaległa kolejka) każe dekoderowi pomijać ciche okna.
    // Pod wątkami tylko ONE dotykają pipeline’u kanału: nawias stroi pasmo nie przez
    // <c>ProgramFilter.Set</c> z wątku wołającego, lecz przez <see cref="Retune"/> wysłany w kolejce
    // i przyjęty tam, gdzie pipeline.

    /// <summary>
    /// Margines w Hz wokół pasma kanału, w którym dekoder przyjmuje znalezione tony.
    /// </summary>
    public const double ToneMarginHz = 30;

    public sealed class Ch
    {
        public required Dsp.Channel Def { get; set; }
        public required ProgramFilter Bp { get; init; }
        public required LiveDecoder Live { get; init; }
        public required Pipeline Pipe { get; init; }
        public LiveState Last { get; set; }
        public double StartAbs { get; init; }
        public int Id { get; init; }
        public double LastUpdate { get; set; } = double.NegativeInfinity;

        // --- wątek
        internal readonly ConcurrentQueue<float[]> In = new();
        internal readonly AutoResetEvent Wake = new(false);
        /// <summary>
        /// LastGrid is the last refresh step already decoded, and GridKey is the interval and
        /// offset it was computed with.
        /// </summary>
        internal double LastGrid = double.NegativeInfinity;
        /// <summary>
        /// Counts samples enqueued but not yet fed to the decoder.
        /// </summary>
        internal long Queued;
        /// <summary>
        /// Only the latest band is kept, so a newer retune overwrites one the worker has not
        /// applied yet.
        /// </summary>
        internal Band? Retune;
        /// <summary>
        /// Closing makes the worker drain its queue and publish a final result, while Stopping
        /// makes it return without flushing.
        /// </summary>
        internal volatile bool Closing;
        internal volatile bool Stopping;
        internal Thread? Worker;
        internal (double, double) GridKey;
    }

    internal sealed record Band(double Center, double Width);

    public sealed record Result(Ch Ch, int Slot, LiveState State, double DecodeS, bool Final);

    public int SampleRate => _fs;
    public double Now => (double)_nTotal / _fs;
    public IReadOnlyCollection<Ch> Channels => _snapshot;
    public Ch? Get(int slot) => _ch.GetValueOrDefault(slot);

    /// <summary>Uzgadnia zestaw kanałów z listą znalezioną w segmencie.</summary>
    /// Istniejący kanał na tym samym źródle i bliskim tonie zostaje przejęty przez plan — najbliższe
    /// pary pierwsze. Pozostałe są zamykane; nowe dostają własny pipeline odgałęziony od źródła,
    /// a ich wątek czeka na zakończenie poprzedniego wątku o tym samym numerze.
    public List<(int Slot, LiveState Final)> SetChannels(IReadOnlyList<Dsp.Channel> plan, double mainReadUntil = 0)
    {
        var finals = new List<(int, LiveState)>();
        var old = _ch.Values.ToList();
        _ch.Clear();
        // Pairs every plan entry with every old channel on the same root within 60 Hz, closest
        // first and by slot on ties.
        var pairs = (from p in plan
                     from o in old
                     where Math.Abs(o.Def.Hz - p.Hz) <= 60
                        && o.Pipe.Root == _rootFor(p.Slot)
                     orderby Math.Abs(o.Def.Hz - p.Hz), p.Slot
                     select (p, o)).ToList();
        foreach (var (p, c) in pairs)
        {
            // Remove both checks and claims the old channel. For example, an old channel at 700 Hz
            // with plan tones at 690 and 720 Hz goes to 690, and 720 gets a new channel.
            if (_ch.ContainsKey(p.Slot) || !old.Remove(c)) continue;
            // A kept channel may move to another slot; its decoder and history stay, and only Def
            // and the band change.
            c.Def = p;
            Retune(c, (p.LoHz + p.HiHz) / 2, p.WidthHz);
            _ch[p.Slot] = c;
        }
        // Only unclaimed channels are left in old here.
        foreach (var c in old)
        {
            // Bez wątków kanał kończy się tu; z wątkami kończy go jego własna pętla, gdy kolejka się opróżni.
            if (!_threads) finals.Add((c.Def.Slot, c.Live.Flush()));
            else { c.Closing = true; c.Wake.Set(); _closing.Add(c); }
        }
        foreach (var p in plan)
        {
            if (_ch.ContainsKey(p.Slot)) continue;
            var pipe = _rootFor(p.Slot).Fork();
            var c = new Ch
            {
                Def = p, Pipe = pipe,
                Bp = new ProgramFilter(_fs, (p.LoHz + p.HiHz) / 2, p.WidthHz),
                Live = new LiveDecoder(pipe, _fs, _window, _delay),
                Id = ++_nextId,
                StartAbs = Now - (double)_ringLen / _fs,
            };
            // The lambda reads c.Def at call time, so a later retune also moves the accepted tone
            // range.
            c.Live.KeepTone = hz => hz >= c.Def.LoHz - ToneMarginHz && hz <= c.Def.HiHz + ToneMarginHz;
            // ContinueAfter takes time relative to this decoder's start. For example,
            // mainReadUntil 100 s with StartAbs 70 s gives 30 s.
            if (p.Slot == 1) c.Live.ContinueAfter(mainReadUntil - c.StartAbs);
            foreach (var x in _ring) Post(c, x);
            if (_threads)
            {
                // The new worker first joins the unclaimed old worker of the same slot, so that
                // slot's final result is published before new ones.
                var before = old.FirstOrDefault(o => o.Def.Slot == p.Slot)?.Worker;
                c.Worker = new Thread(() => { before?.Join(); Work(c); }) { IsBackground = true, Name = $"kanał {c.Id}", Priority = ThreadPriority.BelowNormal };
                c.Worker.Start();
            }
            _ch[p.Slot] = c;
        }
        _snapshot = [.. _ch.Values.OrderBy(c => c.Def.Slot)];
        // Drops closing channels whose worker has ended or never existed.
        _closing.RemoveAll(c => c.Worker is not { IsAlive: true });
        return finals;
    }

    public void Feed(float[] x)
    {
        _nTotal += x.Length;
        _ring.AddLast(x); _ringLen += x.Length;
        // A front chunk is dropped only while the rest still covers the window. With fs 8000, a 30
        // s window and 4000-sample chunks, the first chunk goes once 244000 samples are held,
        // leaving 240000.
        while (_ring.First is { } f && _ringLen - f.Value.Length >= _window * _fs)
        { _ringLen -= f.Value.Length; _ring.RemoveFirst(); }
        foreach (var c in _ch.Values) Post(c, x);
    }

    /// <summary>Kolejkuje na wątek kanału, a sam nie liczy — wątek wołający nie może się zatkać na jednym z nich.</summary>
    private void Post(Ch c, float[] x)
    {
        // Without threads the work runs here on the caller, including during the replay in
        // SetChannels.
        if (!_threads) { FeedOne(c, x); return; }
        c.In.Enqueue(x);
        Interlocked.Add(ref c.Queued, x.Length);
        c.Wake.Set();
    }

    /// <summary>
    /// Gdy wątków nie ma, pipeline’u dotyka wątek karmiący <c>Feed</c>, więc pasmo ustawia się od razu.
    /// Inaczej nawias idzie do wątku kanału jako ostatnia wartość, którą ten przyjmuje przed karmieniem.
    /// </summary>
    private void Retune(Ch c, double center, double width)
    {
        if (!_threads) { c.Bp.Set(center, width); return; }
        Volatile.Write(ref c.Retune, new Band(center, width));
        c.Wake.Set();
    }

    private static void FeedOne(Ch c, float[] x)
    {
        var y = c.Bp.Process(x);
        // Przesunięcie tonu brane z filtra tego kanału tuż przed karmieniem dekodera,
        // żeby dekoder widział dokładnie to przesunięcie, które nałożył <c>Bp</c>.
        c.Live.ToneOffsetHz = c.Bp.OffsetHz;
        c.Live.Feed(y);
    }

    private void Work(Ch c)
    {
        while (!c.Stopping)
        {
            // The 100 ms timeout lets the refresh grid advance and the flags be seen even without
            // a Wake.
            c.Wake.WaitOne(100);
            if (c.Stopping) return;
            try
            {
                // The pending band is applied before any queued chunk is filtered in this pass.
                if (Interlocked.Exchange(ref c.Retune, null) is { } b) c.Bp.Set(b.Center, b.Width);
                while (c.In.TryDequeue(out var x)) { FeedOne(c, x); Interlocked.Add(ref c.Queued, -x.Length); }
                // Closing is checked only after draining, so the final result covers every chunk
                // posted before.
                if (c.Closing) { Publish(new(c, c.Def.Slot, c.Live.Flush(), 0, true)); return; }
                // Paused channels other than slot 1 still take input but skip decoding.
                if (c.Def is { Paused: true } && c.Def.Slot != 1) continue;
                var mainS = c.Def.Slot == 1 ? Math.Max(.5, _mainS()) : _otherS;
                // Other slots are staggered. With otherS 3 s, slots 2, 3 and 4 are offset by 0, 1
                // and 2 s, and slot 5 starts again at 0.
                var displace = c.Def.Slot == 1 ? 0 : ((c.Def.Slot - 2) % 3) * _otherS / 3;
                var now = c.StartAbs + c.Live.Now;
                // For example, slot 3 at now 10.5 s with otherS 3 gives floor((10.5-1)/3) = 3.
                var g = Math.Floor((now - displace) / mainS);
                // When the interval or offset changes, LastGrid is set just below the new step, so
                // the current step decodes once instead of being compared with old-grid numbers.
                if ((mainS, displace) != c.GridKey)
                {
                    // Przy pierwszym obrocie siatki poprzedni numer nie istnieje, więc go nie ustawiamy.
                    if (!double.IsNegativeInfinity(c.LastGrid)) c.LastGrid = g - 1;
                    c.GridKey = (mainS, displace);
                }
                if (g <= c.LastGrid) continue;
                c.LastGrid = g;
                // Quiet windows are skipped when slow says so or when more than one second of
                // samples is still queued.
                bool skipQuiet = _slow() || Interlocked.Read(ref c.Queued) > _fs;
                // Only the decode is timed, and its seconds go out as DecodeS.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var st = c.Live.Update(skipQuiet: skipQuiet);
                c.LastUpdate = now; c.Last = st;
                Publish(new(c, c.Def.Slot, st, sw.Elapsed.TotalSeconds, false));
            }
            catch (Exception e)
            {
                // Errors are logged and the loop continues, but a closing channel exits without
                // publishing a final result.
                AppLog.Add("multi", $"kanał {c.Def.Slot}: {e.Message}");
                if (c.Closing) return;
            }
        }
    }

    /// <summary>
    /// notify runs on the publishing worker's thread after each enqueue.
    /// </summary>
    private void Publish(Result r) { Results.Enqueue(r); _notify?.Invoke(); }

    // --- bez wątków ----------------------------------------------------------

    /// <summary>Bez wątków: okno i dekodowanie w pętli karmiącej.</summary>
    public LiveState Update(int slot, bool skipQuiet = false)
    {
        // An unknown slot throws from the dictionary indexer.
        if (_threads) throw new InvalidOperationException("z wątkami kanały liczą się same");
        var c = _ch[slot];
        var s = c.Live.Update(skipQuiet: skipQuiet);
        // LastUpdate is kept in input time, which is what Due compares against.
        c.LastUpdate = Now; c.Last = s; return s;
    }

    /// <summary>
    /// Kanały, którym minął ich odstęp odświeżenia, w kolejności numerów.
    /// </summary>
    public IEnumerable<int> Due(double mainS, double otherS) =>
        _ch.Values.Where(c => Now - c.LastUpdate >= (c.Def.Slot == 1 ? mainS : otherS) - 1e-6)
            .OrderBy(c => c.Def.Slot).Select(c => c.Def.Slot).ToList();

    public List<(int Slot, LiveState Final)> FlushAll()
    {
        // Without threads, each channel is flushed in slot order and stays in the set.
        if (!_threads) return _ch.Values.OrderBy(c => c.Def.Slot).Select(c => (c.Def.Slot, c.Live.Flush())).ToList();
        var all = _ch.Values.Concat(_closing).ToList();
        // Closing, not Stopping, lets each worker drain and publish its final Result; each join
        // waits up to 30 s.
        foreach (var c in all) { c.Closing = true; c.Wake.Set(); }
        foreach (var c in all) c.Worker?.Join(30_000);
        _ch.Clear(); _closing.Clear(); _snapshot = [];
        return [];   // stan ostateczny zgłasza wątek sam, jako <see cref="Result"/> z <see cref="Result.Final"/>
    }

    /// <summary>Wyłączenie wątków w trakcie pracy. Nie czeka na <see cref="LiveDecoder.Flush"/>.</summary>
    public void Dispose()
    {
        // Closing channels are included too. Stopping makes workers return at their next check,
        // and each join waits up to 3 s.
        var all = _ch.Values.Concat(_closing).ToList();
        foreach (var c in all) { c.Stopping = true; c.Wake.Set(); }
        foreach (var c in all) c.Worker?.Join(3_000);
        _ch.Clear(); _closing.Clear(); _snapshot = [];
    }
}
