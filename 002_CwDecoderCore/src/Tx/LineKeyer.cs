/*
 * Drives a radio's key and transmit (PTT) lines through an IKeyLines from a plan of key-down and
 * key-up offsets, timed on a dedicated background thread. Send checks the text, claims the busy
 * flag, builds the plan with CwSchedule and starts Run. Run raises PTT, waits out the lead,
 * switches the key at each absolute mark, and then either keeps PTT up or waits the tail and drops
 * both lines. Stop, ReleasePtt and the hold timer act from other threads, so the busy flag, PTT
 * timestamp and pending edge go through Volatile or Interlocked, and ReleasePtt shares a lock with
 * Send. Each switch is measured by RecordSwitch, and Run publishes the totals as LastTiming.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace CwDecoder.Core.Tx;

/// <summary>
/// Nadawanie CW przez linie sterujące (<see cref="IKeyLines"/>): jedna kluczuje, druga podnosi PTT.
///
/// <para>Osobny wątek odmierza elementy planu od absolutnych znaczników Stopwatcha, a nie przez
/// sumowanie opóźnień. Czeka krótkimi <c>Sleep</c>, a resztę do znacznika dokręca <c>SpinWait</c>.</para>
///
/// <para>Opóźnienia przełączeń, liczba odśmiecań i najgorsze zdarzenia z ostatniego nadawania trafiają
/// do <see cref="LastTiming"/>.</para>
/// </summary>
public sealed class LineKeyer : ICwKeyer
{
    // Stopwatch-ticks na milisekundę.
    static readonly double TicksPerMs = Stopwatch.Frequency / 1000.0;

    // Ile Sleep zwykle zaspał ponad żądany czas (ms); o tyle wcześniej przechodzimy na SpinWait.
    static double _sleepLateMs = 2.0; // cheap, approximate cell (lost updates are harmless)

    /// <summary>
    /// The keyer owns these lines: Dispose disposes them after stopping.
    /// </summary>
    readonly IKeyLines _lines;
    /// <summary>
    /// All three are clamped in the constructor. Lead is waited after raising PTT, tail after the
    /// last element, and hand goes to the plan unless ForceEven is set.
    /// </summary>
    readonly int _leadMs, _tailMs, _hand;
    readonly double _maxS;
    /// <summary>
    /// A new source is made for each send, and Stop cancels whichever is current.
    /// </summary>
    CancellationTokenSource? _cts;
    Thread? _thread;
    /// <summary>
    /// 0 when idle, 1 from a successful claim in Send until Run's finally block.
    /// </summary>
    int _busy;

    long _pttSince; // Stopwatch-timestamp podniesienia PTT przez ten nadajnik; 0 = PTT opuszczone
    Timer? _holdGuard; // zwalnia przytrzymane PTT po czasie
    long _nextSwitch;         // Stopwatch-ticks of the pending edge (0 = nothing pending)
    volatile bool _down;      // is the key currently pressed? (own line state, not the caller's state)

    public bool Busy => Volatile.Read(ref _busy) != 0;

    public event Action<string>? Started;
    public event Action<string?>? Finished;
    public event Action<int>? Progress; // index in the source text

    /// <summary>
    /// True is raised after the key line goes down and false after it goes up. SafeOff also raises
    /// false, including from the thread that calls Stop.
    /// </summary>
    public event Action<bool>? Key;

    /// <summary>
    /// Pytane na końcu nadawania: <c>true</c> zwalnia klucz, ale zostawia PTT podniesione
    /// (opuści je <see cref="ReleasePtt"/> albo zegar).
    /// </summary>
    public Func<bool>? HoldPtt { get; set; }

    /// <summary>
    /// Czy PTT zostało podniesione po skończonym nadawaniu.
    /// </summary>
    public bool PttHeld => Volatile.Read(ref _pttSince) != 0 && !Busy;

    /// <summary>
    /// Pomiar czasów ostatniego nadawania; nadpisywany przy każdym nadawaniu.
    /// </summary>
    public KeyerTiming? LastTiming { get; private set; }

    /// <inheritdoc/>
    public bool KeyDownFor(double ms)
    { if (!Busy || !_down) return false; var at = Volatile.Read(ref _nextSwitch); return at != 0 && (at - Stopwatch.GetTimestamp()) / TicksPerMs >= ms; }

    /// <summary>Wymusza równy rytm: plan bez odchyłek ręki.</summary>
    public bool ForceEven { get; set; }

    /// <summary>
    /// Out-of-range settings are pulled in rather than rejected. For example, maxTxS 1 becomes 5 s,
    /// and leadMs 5000 becomes 1000.
    /// </summary>
    public LineKeyer(IKeyLines lines, int leadMs, int tailMs, int hand, double maxTxS)
    { _lines = lines; _leadMs = Math.Clamp(leadMs, 0, 1000); _tailMs = Math.Clamp(tailMs, 0, 1000);
      _hand = Math.Clamp(hand, 0, 20); _maxS = Math.Clamp(maxTxS, 5, 600); }

    public bool Send(string text, int wpm, out string? why)
    {
        why = null;
        // Rejected before the busy flag is claimed, so an empty request never blocks a later one.
        if (string.IsNullOrWhiteSpace(text)) { why = "pusty tekst"; return false; }
        // 0→1 CAS pod tą samą blokadą co ReleasePtt.
        lock (_pttLock)
            if (Interlocked.Exchange(ref _busy, 1) == 1) { why = "trwa nadawanie"; return false; }
        // Hand 0 gives an even rhythm.
        var plan = CwSchedule.Plan(text, wpm, ForceEven ? 0 : _hand);
        // Example: a 20000 ms plan with lead 100 and tail 200 gives 20.3 s. That is refused if
        // _maxS is 20.
        var total = CwSchedule.DurationMs(plan) / 1000.0 + (_leadMs + _tailMs) / 1000.0;
        if (total > _maxS)
        { Interlocked.Exchange(ref _busy, 0);   // nothing was started — give the inhibit back
          why = $"tekst za długi — nadawanie trwałoby dłużej niż limit {_maxS:0} s"; return false; }
        // The token is captured in a local, so the thread keeps its own token even if a later Send
        // replaces _cts.
        var cts = _cts = new CancellationTokenSource();
        _thread = new Thread(() => Run(text, plan, cts.Token))
        { IsBackground = true, Priority = ThreadPriority.AboveNormal, Name = "keyer CW" };
        _thread.Start();
        return true;
    }

    /// <summary>
    /// Czeka do znacznika <paramref name="t"/>: Sleep, dopóki do celu zostało wyraźnie więcej niż typowe
    /// zaspanie, a resztę SpinWait.
    /// </summary>
    static void WaitUntil(long t, CancellationToken ct)
    {
        // Cancellation is checked on every pass, so a cancelled send throws out of whatever wait
        // it is in.
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var now = Stopwatch.GetTimestamp();
            var remaining = t - now;
            if (remaining <= 0) break;
            var msR = remaining / TicksPerMs;
            var late = Volatile.Read(ref _sleepLateMs);
            // Example: with late 2 and 10 ms remaining, 10 > 4.5, so it sleeps (int)(10-2-2) = 6
            // ms. With 4 ms remaining it spins instead.
            if (msR > late + 2.5)
            {
                var sleepMs = Math.Clamp((int)(msR - late - 2), 1, 20);
                Thread.Sleep(sleepMs);
                // Zaspanie tego Sleep; szacunek rośnie od razu, a maleje powoli.
                var elapsed2 = (Stopwatch.GetTimestamp() - now) / TicksPerMs;
                var overRun = elapsed2 - sleepMs;
                // Example: late 2 and a 3 ms overrun give max(1.99, 3) = 3. A 0.5 ms overrun gives
                // 1.99. The result always stays between 1 and 25 ms.
                Volatile.Write(ref _sleepLateMs, Math.Clamp(Math.Max(late * 0.995, overRun), 1.0, 25.0));
            }
            else Thread.SpinWait(20); // tight poll for the edge without the per-iteration ReadTimeStampCounter cost
        }
    }

    /// <summary>
    /// Runs on the keyer thread only, and always ends through the finally block. That block
    /// releases the lines, publishes LastTiming, clears the busy flag and raises Finished with the
    /// reason, or null on success.
    /// </summary>
    void Run(string text, List<KeyElement> plan, CancellationToken ct)
    {
        string? why = null;
        var heldAfter = false;          // klucz odpuścił, PTT zostało
        // Paired with FineTimer.End in the finally block, so it is ended even on failure or
        // cancellation.
        FineTimer.Begin();
        _switches = 0;
        _lateN = _lineN = 0;
        _lateMax = _lineMax = 0;
        // Provisional start for event times; it is moved to the end of the lead once that is
        // known.
        _tStart = Stopwatch.GetTimestamp();
        _worst = new KeyerTiming.Event[40];
        _worstN = 0;
        // Snapshots that are subtracted in the finally block to count collections during this send
        // only.
        var gc0 = GC.CollectionCount(0);
        var gc1 = GC.CollectionCount(1);
        var gc2 = GC.CollectionCount(2);
        var gcMs = GC.GetTotalPauseDuration();
        try
        {
            // An exception from a Started handler lands in the general catch and becomes the
            // reason.
            Started?.Invoke(text);
            // A hold timer left from the previous send must not drop PTT in the middle of this
            // one.
            _holdGuard?.Dispose(); _holdGuard = null;
            var tOff = Stopwatch.GetTimestamp();
            // PTT jeszcze nie podniesione: podnieś i odczekaj wyprzedzenie.
            if (Volatile.Read(ref _pttSince) == 0)
            {
                // Lead is added only when this send raises PTT. If PTT is still held from a
                // previous send, keying starts at once.
                _lines.Ptt(true);
                Volatile.Write(ref _pttSince, tOff);
                tOff += (long)(_leadMs * TicksPerMs);
            }
            // The limit counts from when PTT went up. With PTT held 3 s from a previous send and
            // _maxS 60, this send gets about 57 s.
            var tPttHardOff = Volatile.Read(ref _pttSince) + (long)(_maxS * 1000 * TicksPerMs);
            WaitUntil(tOff, ct);
            var lastChar = -1;
            _tStart = tOff;

            foreach (var e in plan)
            {
                // Marks are offsets from tOff. OnMs 120 means tOff + 120 ms however late the
                // previous edge was.
                var target = tOff + (long)(e.OnMs * TicksPerMs);
                Volatile.Write(ref _nextSwitch, target);
                WaitUntil(target, ct);

                // Checked before key-down, so the limit never starts a new element. The break
                // leaves the reason set, and the finally block drops both lines.
                if (Stopwatch.GetTimestamp() > tPttHardOff) { why = "limit czasu nadawania"; break; }

                var before = Stopwatch.GetTimestamp();
                Volatile.Write(ref _nextSwitch, tOff + (long)(e.OffMs * TicksPerMs));
                _lines.Key(true); _down = true;
                // before and after bracket the line call, splitting lateness from the time the
                // line took to set.
                RecordSwitch(true, target, before, Stopwatch.GetTimestamp());
                Key?.Invoke(true);
                var tOffTarget = tOff + (long)(e.OffMs * TicksPerMs);
                WaitUntil(tOffTarget, ct);
                before = Stopwatch.GetTimestamp();
                _down = false;
                _lines.Key(false);
                RecordSwitch(false, tOffTarget, before, Stopwatch.GetTimestamp());
                Key?.Invoke(false);

                // Progress fires once per source character, on its first element.
                if (e.CharIndex != lastChar) { lastChar = e.CharIndex; Progress?.Invoke(lastChar); }
            }
            if (why == null)
            {
                bool hold = false;
                // A throwing HoldPtt counts as no hold.
                try { hold = HoldPtt?.Invoke() == true; } catch { }
                // Holding is allowed only while still inside the transmit limit.
                var held = hold && Stopwatch.GetTimestamp() < tPttHardOff;
                if (held)
                {
                    // No tail wait here: PTT stays up, so only the end of the last element
                    // matters.
                    WaitUntil(tOff + (long)(CwSchedule.DurationMs(plan) * TicksPerMs), ct);
                    heldAfter = true;
                    // Zegar zwalniający przytrzymane PTT: 7 długości pierwszego elementu (najwyżej 400 ms) + 2 s.
                    var firstMs = plan.Count > 0 ? Math.Max(20, plan[0].OffMs - plan[0].OnMs) : 60;
                    // Example: first element 60 ms gives 7 × 60 + 2000 = 2420 ms. 500 ms is capped
                    // to 400 and gives 4800 ms. An empty plan uses 60.
                    _holdGuard = new Timer(_ => ReleasePtt(), null, (int)(7 * Math.Min(firstMs, 400)) + 2000, Timeout.Infinite);
                }
                else
                    WaitUntil(tOff + (long)((CwSchedule.DurationMs(plan) + _tailMs) * TicksPerMs), ct);
            }
        }
        catch (OperationCanceledException) { why = "przerwane"; }
        catch (Exception ex) { why = ex.Message; }
        finally
        {
            FineTimer.End();
            // KeyDownFor reports false from here on.
            _down = false; Volatile.Write(ref _nextSwitch, 0);
            // Worst is cut to the filled part and sorted by time, so event order does not depend
            // on replacement order.
            LastTiming = new KeyerTiming(_switches, _lateN, Math.Round(_lateMax, 1),
                                         _lineN, Math.Round(_lineMax, 1),
                                         GC.CollectionCount(0) - gc0, GC.CollectionCount(1) - gc1,
                                         GC.CollectionCount(2) - gc2,
                                         Math.Round((GC.GetTotalPauseDuration() - gcMs).TotalMilliseconds, 1),
            _worst[.._worstN].OrderBy(e => e.AtMs).ToArray());
            // Only a completed, held send keeps PTT. Any error, limit or cancel goes through
            // SafeOff.
            if (heldAfter && why == null)
            {
                // PTT zostaje podniesione; zwalniamy tylko klucz.
                try { _lines.Key(false); } catch { }
                try { Key?.Invoke(false); } catch { }
            }
            else SafeOff();
            // Cleared before Finished, so a Finished handler sees Busy false and can start another
            // send.
            Interlocked.Exchange(ref _busy, 0);
            try { Finished?.Invoke(why); } catch { }
        }
    }

    /// <summary>
    /// Each step is guarded on its own, so a failing key line still lets PTT drop and the timestamp
    /// clear. The key goes first, so PTT never drops under a pressed key.
    /// </summary>
    void SafeOff()
    {
        try { _lines.Key(false); } catch { } // no keyed tone may survive
        try { Key?.Invoke(false); } catch { }
        try { _lines.Ptt(false); } catch { }
        Volatile.Write(ref _pttSince, 0);
    }

    private readonly object _pttLock = new();

    /// <summary>
    /// Under the lock shared with Send, this either runs before a send claims the busy flag or sees
    /// Busy and does nothing.
    /// </summary>
    public void ReleasePtt()
    {
        lock (_pttLock)
        {
            if (Busy || Volatile.Read(ref _pttSince) == 0) return; // nadawanie trwa albo PTT już opuszczone
            _holdGuard?.Dispose(); _holdGuard = null;
            SafeOff();
        }
    }

    /// <summary>
    /// Cancels first, then forces the lines off without waiting for the thread.
    /// </summary>
    public void Stop()
    {
        _holdGuard?.Dispose(); _holdGuard = null;
        try { _cts?.Cancel(); } catch { }
        SafeOff();
        try
        {
            var t = _thread;
            // It does not join its own thread, e.g. when called from a Key or Progress handler.
            // Otherwise it waits at most 300 ms.
            if (t is { IsAlive: true } && !ReferenceEquals(Thread.CurrentThread, t)) t.Join(300);
        }
        catch { }
        // Repeated because the thread can switch a line between the first SafeOff and its next
        // cancellation check.
        SafeOff();
    }

    /// <summary>
    /// Lines are disposed only after Stop has released them.
    /// </summary>
    public void Dispose()
    {
        Stop();
        _lines.Dispose();
    }

    // Pomiar bieżącego nadawania — jedno nadawanie naraz, jeden wątek.
    int _switches, _lateN, _lineN;
    double _lateMax, _lineMax;
    long _tStart;
    KeyerTiming.Event[] _worst = [];
    int _worstN;

    // Zapisuje jedno przełączenie: spóźnienie względem znacznika i czas ustawienia linii.
    void RecordSwitch(bool on, long target, long before, long after)
    {
        // Counts both edges, so a full element adds two.
        _switches++;
        var late = (before - target) / TicksPerMs;   // how long after the mark the key actually moved
        var line = (after - before) / TicksPerMs;    // how long setting the line took
        // 10 ms is the threshold for a switch being noted.
        if (late > 10) _lateN++;
        if (line > 10) _lineN++;
        _lateMax = Math.Max(_lateMax, late); _lineMax = Math.Max(_lineMax, line);
        if (late <= 10 && line <= 10) return; // zwykłe przełączenie — nie zapisujemy
        var ev = new KeyerTiming.Event(Math.Round((before - _tStart) / TicksPerMs, 1), on,
                                       Math.Round(late, 1), Math.Round(line, 1));
        var evMax = Math.Max(late, line);
        // Up to 40 events are kept.
        if (_worstN < _worst.Length) { _worst[_worstN++] = ev; return; }
        // Tablica pełna: nowe zdarzenie zastępuje najłagodniejsze, jeśli jest od niego gorsze.
        var minI = 0;
        // Severity is the larger of the two delays.
        for (var i = 1; i < _worstN; i++)
            if (Math.Max(_worst[i].LateMs, _worst[i].LineMs) < Math.Max(_worst[minI].LateMs, _worst[minI].LineMs)) minI = i;
        // An event no worse than the mildest kept one is dropped.
        if (evMax > Math.Max(_worst[minI].LateMs, _worst[minI].LineMs)) _worst[minI] = ev;
    }
}
