/*
 * Drives a radio through the line-based text protocol of rigctld over TCP. Each public operation
 * opens its own connection, reads frequency and mode, lets a Plan method decide without touching
 * the radio, then writes the change and reads it back. The Plan methods return a finished
 * TuneResult when nothing should be sent (a refusal or already done) and null when the change is
 * feasible, so the network methods return any non-null plan unchanged. Every outgoing command
 * passes through Query or Write, which check it against Read or AllowedWrite before Send.
 */
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace CwDecoder.Core;

/// <summary>Dostrojenie radia do sygnału — odczyt i ustawienie przez hamlib rigctld.</summary>
public static class RigTuner
{
    /// <summary>
    /// Used by Plan: a correction larger than this in either direction, such as 3,200 Hz, is
    /// refused.
    /// </summary>
    public const double MaxShiftHz = 3_000;   // daleko poza filtrem — to raczej nie ten sam sygnał

    /// <summary>Największy skok VFO bez zgody na przeskok pasma.</summary>
    public const double MaxStepHz = 1_000_000;

    /// <summary>Częstotliwość dostrojona do sygnału: ton wejściowy ma wpaść w pitch dekodera,
    /// czyli VFO trzeba przesunąć o (ton − pitch). Dla LSB odwrotnie. Inny tryb — null.</summary>
    public static double? Target(RigStatus st, double toneHz, double pitchHz)
    {
        // Sign of the correction is +1 where the heard tone rises with the VFO (CW, USB, PKTUSB),
        // −1 for the inverted ones, and 0 for anything else, which yields null. Example: CW at
        // 7,020,000 Hz with tone 750 Hz and pitch 600 Hz gives 7,020,150 Hz, while LSB gives
        // 7,019,850 Hz.
        var sign = st.Mode.ToUpperInvariant() switch
        { "CW" or "USB" or "PKTUSB" => 1, "CWR" or "LSB" or "PKTLSB" => -1, _ => 0 };
        return sign == 0 ? null : Math.Round(st.FreqHz + sign * (toneHz - pitchHz));
    }

    /// <summary>Podgląd dostrojenia — czy i dokąd, bez dotykania radia.</summary>
    public static TuneResult Plan(RigStatus st, double toneHz, double pitchHz)
    {
        // A null target means an unsupported mode, which is refused with zero frequencies.
        if (Target(st, toneHz, pitchHz) is not { } target)
            return new TuneResult(false, $"tryb {st.Mode} — „Dostrój” działa w CW / CWR / USB / LSB", 0, 0);
        var shift = target - st.FreqHz;
        // Under 5 Hz counts as success without any write.
        if (Math.Abs(shift) < 5)
            return new TuneResult(true, "już dostrojone", st.FreqHz, st.FreqHz);
        if (Math.Abs(shift) > MaxShiftHz)
            return new TuneResult(false, $"za duże przesunięcie ({shift:+0;-0} Hz)", st.FreqHz, target);
        // A copy of the status moved to the target must report the same Band as now, and an empty
        // current Band is refused too, so a tune neither leaves a band nor starts outside one.
        if (st with { FreqHz = target } is var t && (t.Band != st.Band || st.Band == ""))
            return new TuneResult(false, "poza pasmem", st.FreqHz, target);
        // Null means feasible, so callers must test for null before writing.
        return null!;   // wykonalne — rzecz dla Tune
    }

    /// <summary>
    /// Exact strings accepted by Query; arguments are part of the entry, so l can read only
    /// CWPITCH.
    /// </summary>
    private static readonly HashSet<string> Read = ["f", "m", "v", "s", "l CWPITCH", "\\dump_caps"];

    /// <summary>Dozwolone zapisy: F (częstotliwość), M (bezpieczny tryb z szerokością -1 albo
    /// tryb filtra z szerokością w zakresie) i V (VFOA / VFOB).</summary>
    private static bool AllowedWrite(string cmd)
    {
        // Splits on single spaces, so doubled spaces produce empty parts that fail the checks
        // below.
        var p = cmd.Split(' ');
        // Examples: "F 7020150" passes, but "F -5" fails because NumberStyles.None forbids a sign.
        // "M CW -1" passes through SafeModes, "M CW 500" through FilterModes and the 50–4000
        // range, and "M AM 500" fails. Because && binds tighter than ||, each mode list is paired
        // with its own width rule.
        return p[0] switch
        {
            "F" => p.Length == 2 && long.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out _),
            "M" => p.Length == 3 && (SafeModes.Contains(p[1]) && p[2] == "-1"
                 || FilterModes.Contains(p[1]) && int.TryParse(p[2], NumberStyles.None, CultureInfo.InvariantCulture, out var w)
                    && w >= MinFilterHz && w <= MaxFilterHz),
            // Przełączenie VFO — tylko A albo B.
            "V" => p.Length == 2 && p[1] is "VFOA" or "VFOB",
            _ => false,
        };
    }

    /// <summary>
    /// Rounds to whole hertz with invariant formatting, so 7020150.4 becomes "F 7020150", which
    /// AllowedWrite accepts.
    /// </summary>
    private static bool Set(NetworkStream s, double hz) => Write(s, "F " + ((long)Math.Round(hz)).ToString(CultureInfo.InvariantCulture));

    private static bool Write(NetworkStream s, string cmd)
    {
        // Throws instead of returning false, so a rejected command reaches the caller's catch as a
        // failed result.
        if (!AllowedWrite(cmd)) throw new InvalidOperationException("polecenie niedozwolone: " + cmd);
        Send(s, cmd);
        // True only for exactly one reply line equal to "RPRT 0"; any other report or a missing
        // line gives false.
        return ReadLines(s, 1) is [var r] && r == "RPRT 0";
    }

    private static string[] Query(NetworkStream s, string cmd, int lines)
    {
        if (!Read.Contains(cmd)) throw new InvalidOperationException("polecenie niedozwolone");
        Send(s, cmd);
        var l = ReadLines(s, lines);
        // An error report in place of data yields an empty array, which callers detect by its
        // length.
        return l.Length > 0 && l[0].StartsWith("RPRT") ? [] : l;
    }

    /// <summary>
    /// The newline ends the command; ASCII encoding matches the whitelisted text.
    /// </summary>
    private static void Send(NetworkStream s, string cmd)
    { var b = Encoding.ASCII.GetBytes(cmd + "\n"); s.Write(b, 0, b.Length); }

    /// <remarks>Jeden znak na raz, aż <paramref name="lines"/> linii — odpowiedzi nie mają
    /// stałego rozmiaru, a czytanie bez bufora nie zabiera bajtów następnej odpowiedzi.
    /// Paragon błędu (RPRT) kończy czytanie od razu.</remarks>
    private static string[] ReadLines(NetworkStream s, int lines)
    {
        var result = new List<string>();
        var b = new StringBuilder();
        var one = new byte[1];
        // Stops after the requested number of lines or when Read returns 0 at end of stream. The
        // ReceiveTimeout set in Connect surfaces as an exception to the caller. Bytes after the
        // last newline are dropped.
        while (result.Count < lines && s.Read(one, 0, 1) == 1)
        {
            // Trim strips a trailing \r and surrounding spaces; each byte is taken as one
            // character.
            if (one[0] == '\n') { result.Add(b.ToString().Trim()); b.Clear(); }
            else b.Append((char)one[0]);
            // Checked only while exactly one line is held, so a later RPRT line is kept as data.
            if (result.Count == 1 && result[0].StartsWith("RPRT")) break;   // paragon błędu — tyle wolno
        }
        return result.ToArray();
    }

    /// <summary>Samo tworzenie połączenia, z limitem czasu — bez niego połączenie z hostem,
    /// na którym rigctld nie słucha, czekałoby tak długo, jak system pozwala. Ten sam limit
    /// obowiązuje potem przy odczycie i zapisie.</summary>
    private static TcpClient Connect(string host, int port, int timeoutMs)
    {
        var c = new TcpClient();
        // Disposed here on failure because the client never reaches the caller's using.
        if (!TcpConnect.Try(c, host, port, timeoutMs)) { c.Dispose(); throw new IOException("brak połączenia z rigctld"); }
        // The same limit then bounds every Read and Write on the stream.
        c.ReceiveTimeout = c.SendTimeout = timeoutMs;
        return c;
    }

    /// <summary>Jedno połączenie dostrajania: odczyt, wyliczenie, ustawienie i weryfikacja.
    /// Zwraca wynik zamiast rzucać.</summary>
    public static TuneResult Tune(string host, int port, double toneHz, double pitchHz, int timeoutMs = 1500)
    {
        // Any exception, whether from the connection, a timeout, parsing or the whitelist, becomes
        // a failed result carrying its message and zero frequencies.
        try
        {
            using var c = Connect(host, port, timeoutMs);
            using var s = c.GetStream();
            // Frequency is one line and mode two (name, then passband); a short or error reply
            // stops before any write.
            var fTxt = Query(s, "f", 1);
            var mTxt = Query(s, "m", 2);
            if (fTxt.Length < 1 || mTxt.Length < 2) return new TuneResult(false, "brak odczytu z radia", 0, 0);

            // A frequency that does not parse throws into the outer catch, while an unreadable
            // passband becomes 0.
            var st = new RigStatus(double.Parse(fTxt[0], CultureInfo.InvariantCulture), mTxt[0], int.TryParse(mTxt[1], out var p) ? p : 0);
            var target = Target(st, toneHz, pitchHz);
            // Plan is non-null both for refusals and for "already tuned", so only a feasible
            // change goes on. At that point Target was non-null, which the ! below relies on.
            if (Plan(st, toneHz, pitchHz) is { } refusal) return refusal;
            var shift = target!.Value - st.FreqHz;
            if (!Set(s, target!.Value)) return new TuneResult(false, "radio nie przyjęło częstotliwości", st.FreqHz, target!.Value);

            // Weryfikacja z radia, nie z naszych wyliczeń — kosztuje jeden odczyt.
            var shownTxt = Query(s, "f", 1);
            // A missing reply gives NaN, and any comparison with NaN is false, so the result falls
            // into the failure branch.
            var shown = shownTxt.Length == 1 ? double.Parse(shownTxt[0], CultureInfo.InvariantCulture) : double.NaN;
            // Up to 20 Hz away from the target still counts as tuned.
            return Math.Abs(shown - target!.Value) <= 20
                ? new TuneResult(true, $"dostrojone {shift:+0;-0} Hz", st.FreqHz, target!.Value)
                : new TuneResult(false, $"radio stoi na {shown / 1e3:0.00} kHz zamiast {target.Value / 1e3:0.00} kHz", st.FreqHz, target!.Value);
        }
        catch (Exception ex) { return new TuneResult(false, ex.Message, 0, 0); }
    }

    /// <summary>Pasma HF do szybkiego przeskoku z listy, z częstotliwością startową.</summary>
    public static readonly (string band, double hz)[] HfBands =
    [
        ("160m", 1.830e6), ("80m", 3.530e6), ("40m", 7.020e6), ("30m", 10.115e6),
        ("20m", 14.030e6), ("17m", 18.080e6), ("15m", 21.030e6), ("12m", 24.900e6), ("10m", 28.030e6),
    ];

    /// <summary>Skok VFO na podaną częstotliwość — bez tonu stacji i trybu. Granice: pasmo
    /// amatorskie i <see cref="MaxStepHz"/>, chyba że bandJump (przeskok z listy pasm).</summary>
    public static TuneResult PlanTo(RigStatus st, double toHz, bool bandJump = false)
    {
        // Rounded like the later write, so a request within 1 Hz counts as already tuned.
        var shift = Math.Round(toHz) - st.FreqHz;
        if (Math.Abs(shift) < 1)
            return new TuneResult(true, "już dostrojone", st.FreqHz, st.FreqHz);
        // Example: going from 7,020,000 to 14,030,000 Hz is a 7,010 kHz step, refused unless
        // bandJump is set, as for an entry of HfBands.
        if (Math.Abs(shift) > MaxStepHz && !bandJump)
            return new TuneResult(false, $"za duży skok ({shift / 1e3:+0.0;-0.0} kHz)", st.FreqHz, toHz);
        // Even a band jump must land where Band is non-empty; unlike Plan, changing band is
        // allowed.
        if (st with { FreqHz = toHz } is var t && t.Band == "")
            return new TuneResult(false, "poza pasmem amatorskim", st.FreqHz, toHz);
        return null!;   // wykonalne — rzecz dla TuneTo
    }

    /// <summary>Tryby, które wolno ustawić z programu (z szerokością filtra wybraną przez radio).</summary>
    public static readonly string[] SafeModes = ["CW", "CWR", "USB", "LSB", "AM", "FM"];

    /// <summary>Podgląd ustawienia trybu: czy i co, bez dotykania radia.</summary>
    public static TuneResult PlanMode(RigStatus st, string mode)
    {
        // The lookup is case-sensitive, so "cw" is refused, while the comparison with the current
        // mode below ignores case.
        if (Array.IndexOf(SafeModes, mode) < 0)
            return new TuneResult(false, "tryb " + mode + " — program ustawia tylko CW / SSB / AM / FM", 0, 0);
        if (string.Equals(st.Mode, mode, StringComparison.OrdinalIgnoreCase))
            return new TuneResult(true, "już w tym trybie", st.FreqHz, st.FreqHz);
        return null!;   // wykonalne — rzecz dla SetMode
    }

    /// <summary>Jedno połączenie: czy i co — i ewentualna zmiana, z odczytem zwrotnym.
    /// Szerokość filtra dobierana przez samo radio (-1), program jej nie rusza.</summary>
    /// <remarks>Gdy po zmianie trybu radio przesunie częstotliwość o 300–900 Hz,
    /// przywracamy poprzednią.</remarks>
    public static TuneResult SetMode(string host, int port, string mode, int timeoutMs = 1500)
    {
        try
        {
            using var c = Connect(host, port, timeoutMs);
            using var s = c.GetStream();
            var fTxt = Query(s, "f", 1);
            var mTxt = Query(s, "m", 2);
            if (fTxt.Length < 1 || mTxt.Length < 2) return new TuneResult(false, "brak odczytu z radia", 0, 0);
            var was = double.Parse(fTxt[0], CultureInfo.InvariantCulture);
            // The passband plays no part in this decision, so 0 is passed.
            if (PlanMode(new RigStatus(was, mTxt[0], 0), mode) is { } refusal) return refusal;
            // Width -1 is the only width AllowedWrite accepts with SafeModes.
            if (!Write(s, "M " + mode + " -1"))
                return new TuneResult(false, "radio nie przyjęło trybu", was, was);
            Thread.Sleep(400);   // chwila na przepisanie VFO przy zmianie filtra
            var nowTxt = Query(s, "f", 1);
            // If the re-read fails, now equals was and no restore is attempted.
            var now = nowTxt.Length == 1 ? double.Parse(nowTxt[0], CultureInfo.InvariantCulture) : was;
            var retune = "";
            // Only a shift of 300–900 Hz is undone. Example: was 7,020,000 and now 7,020,600 gives
            // +600 and writes "F 7020000". A restore the radio rejects leaves retune empty.
            if (Math.Abs(now - was) is >= 300 and <= 900 && Write(s, $"F {(long)Math.Round(was)}"))
                retune = $" (radio przesunęło {now - was:+0;-0} Hz — przywrócone)";
            var mTxt2 = Query(s, "m", 2);
            // Success depends only on the mode read back, not on whether the restore worked.
            if (mTxt2.Length >= 1 && string.Equals(mTxt2[0], mode, StringComparison.OrdinalIgnoreCase))
                return new TuneResult(true, "tryb " + mode + retune, was, was);
            return new TuneResult(false, "radio jest w trybie " + (mTxt2.Length >= 1 ? mTxt2[0] : "?") + " zamiast " + mode, was, was);
        }
        catch (Exception ex) { return new TuneResult(false, ex.Message, 0, 0); }
    }

    /// <summary>Przeskok VFO (jak <see cref="Tune"/>) na podaną częstotliwość.</summary>
    public static TuneResult TuneTo(string host, int port, double toHz, int timeoutMs = 1500, bool bandJump = false)
    {
        try
        {
            using var c = Connect(host, port, timeoutMs);
            using var s = c.GetStream();
            var fTxt = Query(s, "f", 1);
            var mTxt = Query(s, "m", 2);
            if (fTxt.Length < 1 || mTxt.Length < 2) return new TuneResult(false, "brak odczytu z radia", 0, 0);

            var st = new RigStatus(double.Parse(fTxt[0], CultureInfo.InvariantCulture), mTxt[0], int.TryParse(mTxt[1], out var p) ? p : 0);
            if (PlanTo(st, toHz, bandJump) is { } refusal) return refusal;
            // Rounded like Set, so the 20 Hz check and the message use the value actually written.
            var target = Math.Round(toHz);
            if (!Set(s, target)) return new TuneResult(false, "radio nie przyjęło częstotliwości", st.FreqHz, target);

            var shownTxt = Query(s, "f", 1);
            var shown = shownTxt.Length == 1 ? double.Parse(shownTxt[0], CultureInfo.InvariantCulture) : double.NaN;
            return Math.Abs(shown - target) <= 20
                ? new TuneResult(true, $"dostrojone {target - st.FreqHz:+0;-0} Hz", st.FreqHz, target)
                : new TuneResult(false, $"radio stoi na {shown / 1e3:0.00} kHz zamiast {target / 1e3:0.00} kHz", st.FreqHz, target);
        }
        catch (Exception ex) { return new TuneResult(false, ex.Message, 0, 0); }
    }

    /// <summary>Tryby, w których program ustawia szerokość filtra radia.</summary>
    public static readonly string[] FilterModes = ["CW", "CWR", "USB", "LSB"];

    /// <summary>Podgląd ustawienia szerokości filtra radia.</summary>
    public static TuneResult PlanPassband(RigStatus st, int hz)
    {
        // The current mode is upper-cased before lookup, unlike the requested mode in PlanMode.
        if (Array.IndexOf(FilterModes, st.Mode.ToUpperInvariant()) < 0)
            return new TuneResult(false, "filtr radia program ustawia tylko w CW i SSB", 0, 0);
        if (hz < MinFilterHz || hz > MaxFilterHz)
            return new TuneResult(false, $"filtr {hz} Hz — poza zakresem {MinFilterHz}–{MaxFilterHz} Hz", 0, 0);
        // An equal width is success without a write; an unknown width of 0 never matches because
        // hz is at least 50 here.
        if (st.PassbandHz == hz)
            return new TuneResult(true, $"filtr radia już {hz} Hz", st.FreqHz, st.FreqHz);
        return null!;   // wykonalne — rzecz dla SetPassband
    }

    /// <summary>Zakres szerokości filtra radia, jaki program ustawia.</summary>
    public const int MinFilterHz = 50;
    /// <summary>
    /// Shared with AllowedWrite, so changing the range also changes which M commands may be sent.
    /// </summary>
    public const int MaxFilterHz = 4000;

    /// <summary>Jedno połączenie: szerokość filtra radia — zapis w Hz i odczyt zwrotny.
    /// Radio może przyjąć najbliższą szerokość, jaką obsługuje; zgłaszamy odczytaną.</summary>
    public static TuneResult SetPassband(string host, int port, int hz, int timeoutMs = 1500)
    {
        try
        {
            using var c = Connect(host, port, timeoutMs);
            using var s = c.GetStream();
            var fTxt = Query(s, "f", 1);
            var mTxt = Query(s, "m", 2);
            if (fTxt.Length < 1 || mTxt.Length < 2) return new TuneResult(false, "brak odczytu z radia", 0, 0);
            var was = double.Parse(fTxt[0], CultureInfo.InvariantCulture);
            var st = new RigStatus(was, mTxt[0], int.TryParse(mTxt[1], out var p) ? p : 0);
            if (PlanPassband(st, hz) is { } refusal) return refusal;
            // Upper-cased so the M command matches FilterModes exactly in AllowedWrite.
            var mode = st.Mode.ToUpperInvariant();
            if (!Write(s, $"M {mode} {hz}"))
                return new TuneResult(false, "radio nie przyjęło filtra", was, was);
            Thread.Sleep(300);   // chwila na DSP — bez tego odczyt oddaje stan sprzed zmiany
            var nowTxt = Query(s, "f", 1);
            var now = nowTxt.Length == 1 ? double.Parse(nowTxt[0], CultureInfo.InvariantCulture) : was;
            var retune = "";
            if (Math.Abs(now - was) is >= 300 and <= 900 && Write(s, $"F {(long)Math.Round(was)}"))
                retune = $" (radio przesunęło {now - was:+0;-0} Hz — przywrócone)";
            var mTxt2 = Query(s, "m", 2);
            // Both lines are required because the width is on the second.
            if (mTxt2.Length < 2 || !string.Equals(mTxt2[0], mode, StringComparison.OrdinalIgnoreCase))
                return new TuneResult(false, "radio jest w trybie " + (mTxt2.Length >= 1 ? mTxt2[0] : "?") + " zamiast " + mode, was, was);
            var nowFil = int.TryParse(mTxt2[1], out var f) ? f : 0;
            if (nowFil == hz) return new TuneResult(true, $"filtr radia {hz} Hz{retune}", was, was);
            // A different positive width is taken as the radio's nearest width. Example: asking
            // 450 Hz from 2400 Hz and reading 500 Hz reports 500 as success, but still reading
            // 2400 Hz, or 0, is a failure.
            if (nowFil > 0 && nowFil != st.PassbandHz)
                return new TuneResult(true, $"filtr radia {nowFil} Hz (najbliższy do {hz} Hz){retune}", was, was);
            return new TuneResult(false, $"radio nie zmieniło filtra ({nowFil} Hz)", was, was);
        }
        catch (Exception ex) { return new TuneResult(false, ex.Message, 0, 0); }
    }

    /// <summary>
    /// Sent without Query so that the multi-line reply can be read up to its report line.
    /// </summary>
    private const string DumpCaps = "\\dump_caps";

    /// <summary>Zrzut capabilities hamlib (\dump_caps) przez osobne połączenie.
    /// Null gdy połączenie padło albo nic nie przyszło.</summary>
    public static string? ReadCaps(string host, int port, int timeoutMs = 3000)
    {
        try
        {
            using var c = Connect(host, port, timeoutMs);
            using var s = c.GetStream();
            // The same whitelist check that Query makes, repeated because Query is not used here.
            if (!Read.Contains(DumpCaps)) throw new InvalidOperationException("polecenie niedozwolone");
            Send(s, DumpCaps);
            // Read-ahead buffering does no harm because nothing else is read on this connection
            // afterwards, unlike the byte-by-byte ReadLines.
            using var r = new BufferedStream(s);
            var lines = new List<string>();
            var cur = new StringBuilder();
            try
            {
                int b;
                // At most 5000 lines are collected; a report line ends the dump and is not
                // included.
                while (lines.Count < 5000 && (b = r.ReadByte()) >= 0)
                {
                    if (b == '\n')
                    {
                        var line = cur.ToString().TrimEnd('\r');
                        cur.Clear();
                        if (line.StartsWith("RPRT")) break;   // koniec jak w ReadLines
                        lines.Add(line);
                    }
                    else cur.Append((char)b);
                }
            }
            catch (IOException) { }   // przerwany odczyt — zwracamy to, co przyszło
            // Lines are rejoined with \n after stripping \r; an empty dump gives null.
            return lines.Count > 0 ? string.Join("\n", lines) : null;
        }
        catch { return null; }
    }

    /// <summary>Przełączenie VFO radia na A lub B. Odmawia, gdy w radiu włączony split.
    /// Po przełączeniu weryfikacja odczytem zwrotnym — radio może odmówić.</summary>
    public static TuneResult SetVfo(string host, int port, string vfo, int timeoutMs = 1500)
    {
        // Only "A" or "B" is accepted; anything else fails before connecting.
        if (vfo is not ("A" or "B"))
            return new TuneResult(false, "VFO " + vfo + "?", 0, 0);
        try
        {
            using var c = Connect(host, port, timeoutMs);
            using var s = c.GetStream();
            var sp = Query(s, "s", 2);
            // Split on is refused, but an unreadable split state does not block the switch.
            if (sp.Length >= 1 && sp[0] == "1")
                return new TuneResult(false, "split włączony w radiu — VFO przełącz w radiu", 0, 0);
            if (!Write(s, vfo == "A" ? "V VFOA" : "V VFOB"))
                return new TuneResult(false, "radio nie przyjęło VFO", 0, 0);
            var sv = Query(s, "v", 1);
            var now = sv.Length == 1 ? RigStatus.VfoName(sv[0]) : "";
            // An empty name, from no reply or from VfoName, counts as success; only a different
            // non-empty name is a failure.
            return now.Length == 0 || now == vfo
                ? new TuneResult(true, "VFO " + vfo, 0, 0)
                : new TuneResult(false, "radio jest na VFO " + now + " zamiast " + vfo, 0, 0);
        }
        catch (Exception ex) { return new TuneResult(false, ex.Message, 0, 0); }
    }

    /// <summary>Szybki odczyt tonu CW radia (l CWPITCH, Hz), przyjmowany w zakresie
    /// 200–1200 Hz; inaczej null.</summary>
    public static double? ReadPitch(string host, int port, int timeoutMs = 800)
    {
        try
        {
            // Uses a short default timeout of 800 ms; any exception, including a refused
            // connection, yields null.
            using var c = Connect(host, port, timeoutMs);
            using var s = c.GetStream();
            var l = Query(s, "l CWPITCH", 1);
            // An error report gives an empty array and fails the length test; a reading of 600 is
            // returned, while 150 or 1500 gives null.
            return l.Length == 1 && double.TryParse(l[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v is >= 200 and <= 1200 ? v : null;
        }
        catch { return null; }   // radio niedostępne
    }
}
