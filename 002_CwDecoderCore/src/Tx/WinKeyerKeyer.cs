/*
 * Sends Morse text through a K1EL WinKeyer (WK2/WK3 protocol, also K3NG and other emulators) on an
 * IWinKeyerPort. The keyer times every element itself; the program only hands it the characters,
 * at most Ahead of them beyond the last one the keyer has echoed, so its buffer never fills and a
 * Stop has little to throw away. Send checks the text and the time limit, opens the keyer on first
 * use (host open, answered by a version byte) with serial echo on, sets the speed and starts Follow
 * on a background thread. The keyer echoes each character as it starts keying it: Follow raises
 * Progress on that echo and Key from the plan, anchored to the echo of each character. Finished
 * carries null on success or the reason. Stop clears the keyer's buffer (0x0A), which also cuts
 * the character on air. With AskOwn and Hand (the program's own ESP32 key), each character goes
 * with its own buffered speed (0x1C), so the tempo drifts like a hand while the keyer still times
 * the elements.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace CwDecoder.Core.Tx;

/// <summary>Nadawanie CW przez WinKeyer: tekst idzie do bufora klucza, który sam odmierza kropki i kreski;
/// echo nadanych znaków mówi, co już poszło w eter.</summary>
public sealed class WinKeyerKeyer : ICwKeyer
{
    /// <summary>Ile znaków najwyżej czeka w buforze klucza przed ostatnim echem (z prędkościami
    /// buforowanymi do 24 bajtów — mieści się też w małych buforach emulatorów).</summary>
    const int Ahead = 8;

    // Status byte flags (0xC0 | flags); 0x08 marks a pushbutton byte in WK2 mode, so such bytes
    // are not status.
    const int StXoff = 0x01, StBreakIn = 0x02, StBusy = 0x04, StButtons = 0x08;

    readonly IWinKeyerPort _port;
    /// <summary>Limit of one transmission in seconds, clamped to 5–600 like the sibling keyers.</summary>
    readonly double _maxS;
    /// <summary>Serialises writes, so a Stop's 0x0A never lands inside a two-byte command.</summary>
    readonly object _wlock = new();
    int _busy;
    /// <summary>Set under _wlock by Stop; Feed checks it under the same lock, so nothing is sent
    /// after the clear.</summary>
    volatile bool _stopReq;
    /// <summary>Host open done; cleared after a failure, so the next Send opens again.</summary>
    volatile bool _open;
    /// <summary>A write has failed: the port is gone and is not touched again (a serial port
    /// whose write failed can hang the next write).</summary>
    volatile bool _broken;
    int _hand;
    Thread? _thread;

    // Filled from the port's thread by OnBytes.
    volatile int _status = 0xC0;
    /// <summary>Paddle break-in seen since Send: latched, because the keyer may report it only for
    /// a moment.</summary>
    volatile bool _breakIn;
    volatile bool _helloing;
    int _cand = -1;
    readonly ManualResetEventSlim _hello = new(false);
    readonly ConcurrentQueue<(long At, char Ch)> _echo = new();

    /// <summary>Klucz to nasza wersja na ESP32 (ustawienie TxWkOwn): tylko wtedy nadaje stylem
    /// „ręka” (<see cref="Hand"/>); inaczej zawsze równo.</summary>
    public bool AskOwn { get; set; }

    /// <summary>Styl „ręka”, 0–20 %: każdy znak i odstęp po nim idzie z prędkością zmienioną losowo
    /// o ±Hand % (buforowana zmiana prędkości przed znakiem), więc tempo pływa, a elementy nadal odmierza
    /// klucz. Kropki i kreski wewnątrz znaku zostają równe — protokół WinKeyera nie daje do nich dostępu;
    /// prędkość jest w całych WPM, więc bardzo mały rozrzut przy małej prędkości nic nie zmienia.</summary>
    public int Hand { get => _hand; set => _hand = Math.Clamp(value, 0, 20); }

    /// <summary>Wymusza równy rytm: bez odchyłek ręki.</summary>
    public bool ForceEven { get; set; }

    /// <summary>Czy nadawanie trwa (musi być false przed następnym Send).</summary>
    public bool Busy => Volatile.Read(ref _busy) != 0;
    /// <summary>Tekst po zamianie na znaki klucza (jak w Progress).</summary>
    public event Action<string>? Started;
    /// <summary>Indeks znaku (w tekście ze Started), którego echo właśnie przyszło.</summary>
    public event Action<int>? Progress;
    public event Action<string?>? Finished;
    /// <summary>Z planu, zakotwiczonego w echu każdego znaku — do podsłuchu.</summary>
    public event Action<bool>? Key;

    /// <summary>Klucz przejmuje port: Dispose zamyka sesję hosta i port.</summary>
    public WinKeyerKeyer(IWinKeyerPort port, double maxTxS = 120)
    {
        _port = port;
        _maxS = Math.Clamp(maxTxS, 5, 600);
        _port.Received += OnBytes;
    }

    /// <summary>Rozpoczyna nadawanie; czeka na odpowiedź klucza przy pierwszym użyciu (do kilku sekund),
    /// więc wołać poza wątkiem UI. true = tekst idzie do klucza; dalej mówią zdarzenia.</summary>
    public bool Send(string text, int wpm, out string? why)
    {
        why = null;
        if (string.IsNullOrWhiteSpace(text)) { why = "pusty tekst"; return false; }
        if (Interlocked.Exchange(ref _busy, 1) == 1) { why = "trwa nadawanie"; return false; }
        _stopReq = false;
        _status = 0xC0;   // a stale busy or break-in from before must not count
        _breakIn = false;
        // Only table characters and single spaces remain, so each character of text is one byte
        // for the keyer and one echo back; <AR> and <BT> become + and =, other prosigns letters.
        text = CwSchedule.PlainProsigns(CwSchedule.Clean(text));
        if (text.Length == 0) { Release(); why = "pusty tekst"; return false; }
        wpm = Math.Clamp(wpm, 5, 99);   // the keyer's speed range
        bool hand = AskOwn && !ForceEven && _hand > 0;
        var speeds = Speeds(text.Length, wpm, hand ? _hand : 0);
        var (plan, start) = Plan(text, speeds);
        if (CwSchedule.DurationMs(plan) / 1000.0 > _maxS)
        {
            Release();
            why = $"tekst za długi — nadawanie trwałoby dłużej niż limit {_maxS:0} s";
            return false;
        }
        try
        {
            if (!_open)
            {
                if (!Hello()) { Release(); why = _stopReq ? "przerwane" : "WinKeyer nie odpowiada — sprawdź port klucza"; return false; }
                // Mode register: serial echo on; iambic B, no paddle swap, no autospace.
                Write(0x0E, 0x04);
                _open = true;
            }
            // Speed now, then a buffered cancel of any speed left from an earlier hand-style send.
            if (!Feed([0x02, (byte)wpm, 0x1E])) { Release(); why = "przerwane"; return false; }
        }
        catch (Exception e) { _open = false; Release(); why = e.Message; return false; }
        _echo.Clear();
        var t = _thread = new Thread(() => Follow(text, speeds, hand, plan, start))
            { IsBackground = true, Name = "keyer WinKeyer" };
        t.Start();
        return true;
    }

    /// <summary>Prędkość każdego znaku: równa albo zmieniona losowo o ±<paramref name="hand"/> %.</summary>
    static int[] Speeds(int n, int wpm, int hand)
    {
        var rng = hand > 0 ? new Random() : null;
        var s = new int[n];
        for (int i = 0; i < n; i++)
            s[i] = rng is null ? wpm
                : Math.Clamp((int)Math.Round(wpm * (1 + (rng.NextDouble() * 2 - 1) * hand / 100.0)), 5, 99);
        return s;
    }

    /// <summary>
    /// Plan as the keyer times it: each character's elements at its own speed, then 3 dots of
    /// letter gap at that speed; a space adds 4 dots at its speed (7 in all). Start holds, for each
    /// character, the plan time of its first element (for a space, where it begins).
    /// </summary>
    static (List<KeyElement> Plan, double[] Start) Plan(string text, int[] speeds)
    {
        var plan = new List<KeyElement>();
        var start = new double[text.Length];
        double t = 0;
        for (int i = 0; i < text.Length; i++)
        {
            start[i] = t;
            double dot = CwSchedule.DotMs(speeds[i]);
            if (text[i] == ' ') { t += 4 * dot; continue; }
            foreach (var e in CwSchedule.Plan(text[i].ToString(), speeds[i]))
                plan.Add(new KeyElement(t + e.OnMs, t + e.OffMs, i));
            t = plan[^1].OffMs + 3 * dot;
        }
        return (plan, start);
    }

    /// <summary>
    /// Host open as WinKeyerKeyLines does it: three 0x13 to resync, then 0x00 0x02 every 0.4 s
    /// until the same version byte comes twice, with one soft reset (DTR/RTS) after 2 s of silence.
    /// Unlike WinKeyerKeyLines it leaves the port open on failure, so a later Send can try again.
    /// </summary>
    bool Hello()
    {
        _cand = -1;
        _hello.Reset();
        _helloing = true;
        try
        {
            var end = DateTime.UtcNow.AddSeconds(4.0);
            var resetAt = DateTime.UtcNow.AddSeconds(2.0);
            Write(0x13, 0x13, 0x13);
            while (!_hello.IsSet && DateTime.UtcNow < end && !_stopReq)
            {
                if (DateTime.UtcNow >= resetAt)
                {
                    resetAt = DateTime.MaxValue;
                    if (_port.ResetRun()) { end = DateTime.UtcNow.AddSeconds(3.0); Thread.Sleep(1200); }
                }
                Write(0x00, 0x02);
                _hello.Wait(TimeSpan.FromSeconds(0.4));
            }
            return _hello.IsSet && !_stopReq;
        }
        finally { _helloing = false; }
    }

    /// <summary>
    /// Runs on the port's thread. Status bytes (11xxxxxx) update _status, speed-pot bytes
    /// (10xxxxxx) are ignored, a version byte counts only during Hello, and anything printable is
    /// an echo, queued with its arrival time for Follow.
    /// </summary>
    void OnBytes(byte[] data)
    {
        long now = Stopwatch.GetTimestamp();
        foreach (var b in data)
        {
            if ((b & 0xC0) == 0xC0)
            {
                if ((b & StButtons) != 0) continue;
                _status = b;
                if ((b & StBreakIn) != 0) _breakIn = true;
            }
            else if (b >= 0x80) { }
            else if (_helloing)
            {
                if (b < 0x0A || b >= 0x40) continue;
                if (_cand == b) _hello.Set(); else _cand = b;
            }
            else if (b >= 0x20) _echo.Enqueue((now, char.ToUpperInvariant((char)b)));
        }
    }

    void Write(params byte[] b) { lock (_wlock) Put(b); }

    /// <summary>Writes unless Stop came first; false = stopped, nothing written.</summary>
    bool Feed(byte[] b)
    {
        lock (_wlock)
        {
            if (_stopReq) return false;
            Put(b);
            return true;
        }
    }

    /// <summary>The only place that writes to the port; call under _wlock.</summary>
    void Put(byte[] b)
    {
        const string gone = "port WinKeyera przestał działać (klucz odłączony?)";
        if (_broken) throw new IOException(gone);
        try { _port.Write(b); }
        catch (Exception e) { _broken = true; throw new IOException(gone + ": " + e.Message, e); }
    }

    /// <summary>Przebieg TX (wątek roboczy): dosyła znaki, śledzi echo, podaje postęp i klucz.</summary>
    void Follow(string text, int[] speeds, bool hand, List<KeyElement> plan, double[] start)
    {
        string? why = null;
        bool down = false;
        FineTimer.Begin();
        try
        {
            Started?.Invoke(text);
            long t0 = Stopwatch.GetTimestamp();
            double Ms(long ts) => (ts - t0) * 1000.0 / Stopwatch.Frequency;
            // Stopwatch ms of each character's echo: NaN = not yet, -inf = skipped (its echo never
            // came but a later one did, so its elements are not played).
            var anchor = new double[text.Length];
            Array.Fill(anchor, double.NaN);
            int sent = 0, echoed = 0, p = 0;
            double firstEcho = double.NaN, lastEcho = 0;
            // Longest quiet time between echoes: the longest character ('0', 22 dots with its gap)
            // plus a word gap at the slowest speed used, and 3 s for PTT lead-in and the link.
            double stallMs = 3000 + 30 * CwSchedule.DotMs(speeds.Min());
            double doneAt = double.NaN;
            while (true)
            {
                if (_stopReq) { why = "przerwane"; break; }
                // A paddle touch makes the keyer drop its buffer and report break-in.
                if (_breakIn) { why = "przerwane"; Clear(); break; }
                double now = Ms(Stopwatch.GetTimestamp());
                if (!double.IsNaN(firstEcho) && now - firstEcho > _maxS * 1000) { why = "limit czasu nadawania"; Clear(); break; }

                // Echoes: each one is matched to the next sent character that has it, so a lost
                // echo (or an unechoed space) does not stall the count.
                while (_echo.TryDequeue(out var ev))
                {
                    int k = echoed;
                    while (k < sent && text[k] != ev.Ch) k++;
                    if (k == sent) continue;   // not ours
                    for (int j = echoed; j < k; j++) anchor[j] = double.NegativeInfinity;
                    anchor[k] = Ms(ev.At);
                    if (double.IsNaN(firstEcho)) firstEcho = anchor[k];
                    lastEcho = now;
                    for (int j = echoed; j <= k; j++) if (text[j] != ' ') Progress?.Invoke(j);
                    echoed = k + 1;
                }

                // Feed: keep up to Ahead characters in the keyer beyond the last echo, none while
                // the keyer says its buffer is filling (XOFF).
                if (sent < text.Length && sent - echoed < Ahead && (_status & StXoff) == 0)
                {
                    int n = Math.Min(text.Length, echoed + Ahead) - sent;
                    var b = new List<byte>(n * 3);
                    for (int i = sent; i < sent + n; i++)
                    {
                        if (hand) { b.Add(0x1C); b.Add((byte)speeds[i]); }
                        b.Add((byte)text[i]);
                    }
                    if (!Feed(b.ToArray())) { why = "przerwane"; break; }
                    if (sent == 0) lastEcho = now;   // the quiet-time clock starts with the first byte
                    sent += n;
                }

                // Key: the plan's elements in order, each character shifted to its own echo.
                while (p < plan.Count)
                {
                    var e = plan[p];
                    double a = anchor[e.CharIndex];
                    if (double.IsNaN(a)) break;
                    if (double.IsNegativeInfinity(a)) { p++; continue; }
                    double shift = a - start[e.CharIndex];
                    if (!down)
                    {
                        if (now < e.OnMs + shift) break;
                        down = true; Key?.Invoke(true);
                    }
                    if (now < e.OffMs + shift) break;
                    down = false; Key?.Invoke(false);
                    p++;
                }

                if (echoed == text.Length && p == plan.Count)
                {
                    // Done once the keyer reports idle (it still keys the last letter gap), or
                    // after 3 dots and half a second if it sends no status.
                    if (double.IsNaN(doneAt)) doneAt = now;
                    if ((_status & StBusy) == 0 || now - doneAt > 3 * CwSchedule.DotMs(speeds[^1]) + 500) break;
                }
                else if (echoed < sent && now - lastEcho > stallMs)
                {
                    why = "WinKeyer nie potwierdza nadawanych znaków (brak echa)";
                    Clear();
                    break;
                }
                Thread.Sleep(2);
            }
        }
        // A failed write (port gone) or a throwing handler: the next Send opens the keyer again.
        catch (Exception e) { _open = false; why = e.Message; Clear(); }
        finally
        {
            FineTimer.End();
            if (down) try { Key?.Invoke(false); } catch { }
            Release();
            try { Finished?.Invoke(why); } catch { }
        }
    }

    /// <summary>Czyści bufor klucza; błąd portu pomija (powód jest już znany).</summary>
    void Clear() { try { Write(0x0A); } catch { } }

    void Release() => Interlocked.Exchange(ref _busy, 0);

    /// <summary>Przerywa nadawanie od razu: czyści bufor klucza (ucina też znak w eterze).</summary>
    public void Stop()
    {
        if (!Busy) return;
        lock (_wlock)
        {
            _stopReq = true;
            try { Put([0x0A]); } catch { }
        }
    }

    /// <summary>Zatrzymuje nadawanie, zamyka sesję hosta (klucz wraca do pracy samodzielnej) i port.</summary>
    public void Dispose()
    {
        Stop();
        var t = _thread;
        if (t is { IsAlive: true } && !ReferenceEquals(Thread.CurrentThread, t)) t.Join(500);
        _port.Received -= OnBytes;
        if (_open && !_broken) try { Write(0x00, 0x03); } catch { }
        try { _port.Dispose(); } catch { }
        _hello.Dispose();
    }
}
