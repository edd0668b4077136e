/*
 * Sends Morse text to a radio's own keyer by issuing short text commands to rigctld over TCP, one
 * connection per command, and mirrors the expected keying locally. Send checks the input and the
 * radio state, builds a timed plan with ChunkPlan, sends the first chunk itself and hands the rest
 * to Follow on a background thread. Follow posts each further chunk when the stopwatch reaches its
 * planned start and raises Key and Progress from the plan. It then raises Finished with null on
 * success or with a reason. The _busy flag, taken in Send and released on every exit path, allows
 * one transmission at a time, and Stop cancels it through _stopReq, \stop_morse and the token
 * source.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace CwDecoder.Core.Tx;

/// <summary>Nadawanie CW przez rigctld (Hamlib) — keyer w radiu.</summary>
public sealed class HamlibKeyer : ICwKeyer, IDisposable
{
    /// <summary>Najwięcej znaków w jednym poleceniu <c>b</c>.</summary>
    public const int ChunkLen = 50;
    /// <summary>Przerwa między paczkami, w kropkach.</summary>
    public const double ChunkGapDots = 3;
    private readonly string _host;
    private readonly int _port;
    /// <summary>
    /// Transmission length limit in seconds, clamped to 5–600 in the constructor; Send rejects any
    /// text whose planned duration is longer.
    /// </summary>
    private readonly double _maxS;
    /// <summary>
    /// Extra seconds Follow waits after the planned end before it polls the radio for a return to
    /// receive.
    /// </summary>
    private readonly double _extraS;
    private CancellationTokenSource? _cts;
    private volatile bool _stopReq;
    /// <summary>
    /// 1 while a transmission runs and 0 otherwise; it is changed only through Interlocked, so two
    /// Send calls cannot both take it.
    /// </summary>
    private int _busy;

    /// <summary>Najdłuższe oczekiwanie na powrót radia do odbioru po nadawaniu, w sekundach.</summary>
    public const double MaxWaitRxS = 5.0;

    /// <summary>Wywołanie rigctld. Do testów można je podmienić.</summary>
    internal Func<string, string?> Command;

    /// <summary>Czy nadawanie trwa (musi być false przed następnym Send).</summary>
    public bool Busy => Volatile.Read(ref _busy) != 0;
    public event Action<string>? Started;
    /// <summary>
    /// Progress carries a character index into the text after Ascii and PlainProsigns, which can
    /// differ from the text the caller passed to Send.
    /// </summary>
    public event Action<int>? Progress;
    public event Action<string?>? Finished;
    public event Action<bool>? Key;

    public HamlibKeyer(string host, int port, double maxTxS = 120, double extraS = 0.6)
    {
        _host = host; _port = port;
        // For example, 2 becomes 5 and 900 becomes 600.
        _maxS = Math.Clamp(maxTxS, 5, 600);
        _extraS = extraS;
        // The default, Rigctld, checks every command against Allowed before it connects.
        Command = Rigctld;
    }

    /// <summary>Wolno wysyłać tylko odczyt trybu i nadawania, break-in, prędkość keyera i tekst CW.
    /// <code>
    /// Jedyne polecenia: b &lt;znaki&gt;, m, t, u/U SBKIN/FBKIN, \stop_morse, L KEYSPD 5–60
    /// </code></summary>
    internal static bool Allowed(string cmd) =>
        cmd == "\\stop_morse" || cmd == "t" || cmd == "m" ||
        cmd == "u SBKIN" || cmd == "u FBKIN" || cmd == "U SBKIN 1" || cmd == "U FBKIN 1" ||
        (cmd.StartsWith("L KEYSPD ") && int.TryParse(cmd[9..], NumberStyles.None, CultureInfo.InvariantCulture, out var w)
            && w >= 5 && w <= 60) ||
        (cmd.StartsWith("b ") && cmd.Length > 2 && cmd.Length <= ChunkLen + 2 &&
            cmd[2..].All(c => c == ' ' || CwSchedule.Table.ContainsKey(c)));

    /// <summary>Dzieli tekst na paczki po najwyżej <see cref="ChunkLen"/> znaków; gdy się da,
    /// tnie przed ostatnią spacją w paczce.</summary>
    public static List<string> Chunks(string text)
    {
        var c = new List<string>();
        int i = 0;
        while (i < text.Length)
        {
            int n = Math.Min(ChunkLen, text.Length - i);
            // The last piece fits whole and is taken without looking for a space.
            if (i + n < text.Length)
            {
                // Searches backwards from the window's last index over n-1 characters, so index i
                // is never considered; a space there would give an empty chunk and stall the loop.
                // Example: in a 60-character text whose last space within the first 50 is at index
                // 45, the first chunk is indices 0–44 and the second starts with that space; a
                // 50-character run with no space is cut at 50.
                int sp = text.LastIndexOf(' ', i + n - 1, n - 1);
                if (sp > i) n = sp - i;
            }
            c.Add(text.Substring(i, n));
            i += n;
        }
        return c;
    }

    private string? Rigctld(string cmd)
    {
        // Rejected commands throw before any connection is made.
        if (!Allowed(cmd)) throw new InvalidOperationException("polecenie niedozwolone");
        using var c = new TcpClient();
        // Returns null when the connection cannot be made within 1500 ms.
        if (!TcpConnect.Try(c, _host, _port, 1500)) return null;
        c.ReceiveTimeout = c.SendTimeout = 3000;
        using var s = c.GetStream();
        var b = Encoding.ASCII.GetBytes(cmd + "\n");
        s.Write(b, 0, b.Length);
        // Reads one byte at a time up to the first newline or the end of the stream, so only the
        // first reply line is returned, trimmed; a read timeout throws IOException.
        var sb = new StringBuilder();
        var ch = new byte[1];
        while (s.Read(ch, 0, 1) == 1 && ch[0] != '\n') sb.Append((char)ch[0]);
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Returns the failed check and the value seen, or null when the radio is ready or its state
    /// cannot be read (no reply from rigctld, or any exception, which the catch swallows).
    /// </summary>
    public (string Field, string Value)? NotReady(bool needBreakIn, bool keyer = false)
    {
        try
        {
            var m = Command("m");
            if (m is null) return null;     // brak połączenia z rigctld — inna przyczyna
            // An empty mode or an RPRT error reply does not block; any other mode not starting
            // with CW, e.g. USB, comes back as ("mode", "USB").
            if (m.Length > 0 && !m.StartsWith("RPRT") && !m.StartsWith("CW", StringComparison.OrdinalIgnoreCase))
                return ("mode", m);
            // With keyer set, the KeyerBreakInOff rule applies; otherwise break-in counts as off
            // only when both SBKIN and FBKIN read exactly "0".
            if (needBreakIn && (keyer ? KeyerBreakInOff() : Command("u SBKIN") == "0" && Command("u FBKIN") == "0"))
                return ("bkin", m);
        }
        catch { }
        return null;
    }

    /// <summary>Break-in w radiu wyłączony? Tak, gdy SBKIN albo FBKIN zwraca 0, a żaden nie zwraca 1.</summary>
    public bool KeyerBreakInOff()
    {
        var sb = Command("u SBKIN");
        var fb = Command("u FBKIN");
        // Example: SBKIN "0" with an RPRT error for FBKIN gives true; SBKIN "0" with FBKIN "1"
        // gives false; two null replies give false.
        return (sb is "0" || fb is "0") && sb is not "1" && fb is not "1";
    }

    /// <summary>Czytelny stan SBKIN/FBKIN do paska stanu.</summary>
    public string? BreakInState()
    {
        // A null reply shows as "brak"; an exception message replaces the whole state text.
        try { return $"SBKIN={Command("u SBKIN") ?? "brak"}, FBKIN={Command("u FBKIN") ?? "brak"}"; }
        catch (Exception e) { return e.Message; }
    }

    /// <summary>Włącza break-in (najpierw SBKIN, potem FBKIN); true, gdy radio potwierdziło.</summary>
    public bool EnableBreakIn()
    {
        // Short-circuit: FBKIN is tried only when setting or reading back SBKIN fails, and each
        // path needs both the "RPRT 0" acknowledgement and a readback of "1".
        try { return Command("U SBKIN 1") == "RPRT 0" && Command("u SBKIN") == "1"
                  || Command("U FBKIN 1") == "RPRT 0" && Command("u FBKIN") == "1"; }
        catch { return false; }
    }

    /// <summary>
    /// Used on failure paths, where a further exception must not hide the reason already found.
    /// </summary>
    private void StopQuietly() { try { Command("\\stop_morse"); } catch { } }

    /// <summary>Rozpoczyna nadawanie. true = nadawanie rozpoczęto; o błędzie i zakończeniu
    /// powiadamiają zdarzenia (nadawanie toczy się w osobnym wątku).</summary>
    public bool Send(string text, int wpm, out string? why)
    {
        why = null;
        if (string.IsNullOrWhiteSpace(text)) { why = "pusty tekst"; return false; }
        // Takes the busy flag atomically; from here every return false must reset _busy to 0, as
        // each branch below does.
        if (Interlocked.Exchange(ref _busy, 1) == 1) { why = "trwa nadawanie"; return false; }
        // Clears a stop left from an earlier run; Stop sets it again if called during the checks
        // below.
        _stopReq = false;
        text = CwSchedule.PlainProsigns(CwSchedule.Ascii(text));
        var (plan, sends) = ChunkPlan(text, wpm);
        double dur = CwSchedule.DurationMs(plan) / 1000.0;
        if (dur > _maxS)
        {
            Interlocked.Exchange(ref _busy, 0);
            why = $"tekst za długi — nadawanie trwałoby dłużej niż limit {_maxS:0} s";
            return false;
        }
        bool started = false;
        try
        {
            // Speed is clamped to 5–60 so it passes Allowed; a null reply means rigctld was
            // unreachable, so no more commands are tried.
            if (Command($"L KEYSPD {Math.Clamp(wpm, 5, 60)}") is null)
            {
                Interlocked.Exchange(ref _busy, 0);
                why = "brak połączenia z rigctld";
                return false;
            }
            if (KeyerBreakInOff()) { Interlocked.Exchange(ref _busy, 0); why = "radio ma wyłączony break-in (BK-IN) — włącz go w radiu, inaczej keyer radia gra tylko podsłuch"; return false; }
            // Catches a Stop that arrived during the checks above, before anything was keyed.
            if (_stopReq) { Interlocked.Exchange(ref _busy, 0); why = "przerwane"; return false; }
            // From here a failure must also stop the radio's keyer, because text may already be
            // queued.
            started = true;
            // The first chunk goes out here, in the caller's thread, so a rejection reaches the
            // caller through why; Follow therefore starts at sends[1].
            var resp = Command("b " + sends[0].Text);
            if (resp != "RPRT 0") { StopQuietly(); Interlocked.Exchange(ref _busy, 0);
                why = "radio nie przyjęło tekstu CW przez Hamlib (" + (resp ?? "brak odpowiedzi") + ")"; return false; }
        }
        catch (Exception e) { if (started) StopQuietly(); Interlocked.Exchange(ref _busy, 0); why = e.Message; return false; }
        // Each run gets a new token source; Stop cancels whichever one is current.
        var cts = _cts = new CancellationTokenSource();
        // A Stop that arrived while the first chunk was being sent found no current token source.
        if (_stopReq) cts.Cancel();
        new Thread(() => Follow(text, plan, sends, dur, cts.Token))
            { IsBackground = true, Name = "keyer Hamlib" }.Start();
        return true;
    }

    /// <summary>Plan kluczowania całego tekstu oraz chwile wysłania kolejnych paczek;
    /// między paczkami przerwa <see cref="ChunkGapDots"/> kropek.</summary>
    public static (List<KeyElement> Plan, List<(double StartMs, string Text)> Sends) ChunkPlan(string text, int wpm)
    {
        var plan = new List<KeyElement>();
        var sends = new List<(double StartMs, string Text)>();
        double df = CwSchedule.DotMs(wpm);
        int baseIdx = 0;
        foreach (var ch in Chunks(text))
        {
            // Each chunk starts ChunkGapDots dots after the previous chunk's last element ends; if
            // that element ends at 9000 ms, the next chunk starts at 9000 + 3·df.
            double start = plan.Count == 0 ? 0 : plan[^1].OffMs + ChunkGapDots * df;
            sends.Add((start, ch));
            // Elements of a chunk are shifted by start and their CharIndex by baseIdx, so times
            // and indices refer to the whole text; after a 45-character first chunk, the second
            // chunk's indices begin at 45.
            foreach (var e in CwSchedule.Plan(ch, wpm, 0, null, ChunkGapDots, ChunkGapDots))
                plan.Add(new KeyElement(e.OnMs + start, e.OffMs + start, e.CharIndex + baseIdx));
            baseIdx += ch.Length;
        }
        return (plan, sends);
    }

    /// <summary>Przebieg TX (wątek roboczy): dosyłanie kolejnych paczek, zdarzenia klucza
    /// i postępu; całość trwa tyle, ile plan, plus zapas.</summary>
    private void Follow(string text, List<KeyElement> plan, List<(double StartMs, string Text)> sends, double durS, CancellationToken ct)
    {
        // null = powodzenie
        string? why = null;
        // Paired with FineTimer.End in the finally block, so it is ended on every exit.
        FineTimer.Begin();
        try
        {
            Started?.Invoke(text);
            var sw = Stopwatch.StartNew();
            int last = -1;
            int next = 1;   // sends[0] wysłane w Send przed startem wątku
            // Sprawdza przerwanie i dosyła paczki, których czas nadszedł.
            void Tick()
            {
                // A Stop shows up as OperationCanceledException at the next tick.
                ct.ThrowIfCancellationRequested();
                // Sends every chunk whose planned start has passed; several can go in one tick if
                // the loop fell behind.
                while (next < sends.Count && sw.Elapsed.TotalMilliseconds >= sends[next].StartMs)
                {
                    string? rr;
                    // A thrown command error becomes the reply text, so it ends the run through
                    // the same IOException path.
                    try { rr = Command("b " + sends[next].Text); } catch (Exception e) { rr = e.Message; }
                    if (rr != "RPRT 0") throw new IOException("radio nie przyjęło dalszej części tekstu CW przez Hamlib (" + (rr ?? "brak odpowiedzi") + ")");
                    next++;
                }
            }
            foreach (var e in plan)
            {
                // Key events follow the local plan, not a readback from the radio; polling every 2
                // ms through Tick keeps sending chunks and checking for cancellation even during
                // long elements.
                while (sw.Elapsed.TotalMilliseconds < e.OnMs) { Tick(); Thread.Sleep(2); }
                Key?.Invoke(true);
                while (sw.Elapsed.TotalMilliseconds < e.OffMs) { Tick(); Thread.Sleep(2); }
                Key?.Invoke(false);

                int cur = e.CharIndex;
                // Progress fires once per character, when the first element with a new CharIndex
                // ends.
                if (cur != last)
                {
                    last = cur;
                    Progress?.Invoke(cur);
                }
            }

            // Waits until the planned duration plus _extraS, still running Tick, then gives the
            // radio up to 5 s to report receive; the result of WaitRx is not checked.
            while (sw.Elapsed.TotalSeconds < durS + _extraS) { Tick(); Thread.Sleep(20); }
            WaitRx(MaxWaitRxS);
        }
        catch (OperationCanceledException)
        {
            why = "przerwane";
            // Key false is raised so listeners are not left in key-down after an abort.
            Key?.Invoke(false);
            WaitRx(2);
        }
        catch (IOException e)
        {
            why = e.Message;
            Key?.Invoke(false);
            // The radio may still be sending earlier chunks, so its keyer is stopped explicitly.
            StopQuietly();
            WaitRx(2);
        }
        finally
        {
            FineTimer.End();
            // The flag is released before Finished, so a handler can call Send again.
            Interlocked.Exchange(ref _busy, 0);
            // Exceptions from Finished handlers are caught so they do not leave this worker
            // thread.
            try { Finished?.Invoke(why); } catch { }
        }
    }

    /// <summary>Czy radio nadaje (polecenie <c>t</c>); null, gdy nie wiadomo.</summary>
    public bool? IsTransmitting()
    {
        // Any other reply, such as an RPRT error, gives null, as does an exception.
        try { return Command("t") switch { "1" => true, "0" => false, _ => null }; }
        catch { return null; }
    }

    /// <summary>Czeka (pollując <c>t</c>), aż radio wróci do odbioru. False, gdy upłynie
    /// <paramref name="maxS"/> albo brak poprawnej odpowiedzi.</summary>
    public bool WaitRx(double maxS)
    {
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed.TotalSeconds < maxS)
        {
            string? r;
            try { r = Command("t"); } catch { return false; }
            // A missing or RPRT reply ends the wait at once with false instead of polling until
            // maxS.
            if (r is null || r.StartsWith("RPRT")) return false;
            if (r == "0") return true;
            // Polls every 200 ms, so maxS of 5 allows about 25 queries.
            Thread.Sleep(200);
        }
        return false;
    }

    public void Stop()
    {
        // Does nothing when idle, so Dispose on an idle keyer sends no command.
        if (Volatile.Read(ref _busy) == 0) return;
        // Seen by Send's check before the first chunk when Stop arrives while Send is still
        // checking.
        _stopReq = true;
        try { Command("\\stop_morse"); } catch { }
        // Cancelling makes Follow's next Tick throw; the token source is not disposed here.
        try { _cts?.Cancel(); } catch { }
    }

    public void Dispose() => Stop();
}
