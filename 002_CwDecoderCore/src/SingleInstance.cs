/*
 * Keeps one running decoder per data folder and carries one-line text messages between processes.
 * TryAcquire takes a named mutex derived from the data folder. If another copy already holds it,
 * the caller sends "show" through SignalShow over a pipe of the same derived name and exits. The
 * running copy calls Listen, which serves that pipe in background loops and hands each line to the
 * callbacks; it also serves a fixed pipe on Windows or a loopback TCP port elsewhere. Lines to the
 * companion logging program go out through SendToDalvoBex, and Dispose stops the listeners and
 * releases the mutex.
 */
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace CwDecoder.Core;

/// <summary>Dekoder działa w jednej kopii na katalog danych. Drugi start wychodzi od razu, a jego polecenie
/// "pokaż się" dociera do działającego dekodera — zamiast tworzyć drugą kopię na tych samych
/// zasobach (mikrofon, CAT).</summary>
public sealed class SingleInstance : IDisposable
{
    /// <summary>
    /// Owned from construction until Dispose; after the fallback in TryAcquire it is an unnamed
    /// mutex that enforces nothing.
    /// </summary>
    readonly Mutex _mutex;
    /// <summary>
    /// Same string as the mutex name, so the pipe a second start connects to always belongs to the
    /// copy holding the mutex.
    /// </summary>
    readonly string _pipe;
    /// <summary>
    /// Null until Listen runs; Dispose cancels it, which ends every pipe and TCP loop that Listen
    /// started.
    /// </summary>
    CancellationTokenSource? _cts;

    public const string RegKey = @"Software\DORRARO\CwDecoder";
    public const string RegPipe = "Pipe";
    /// <summary>
    /// On Windows the running copy also serves this pipe, so a sender that does not know the data
    /// folder can still reach it.
    /// </summary>
    public const string FixedPipe = "DORRARO.CwDecoder";
    public const string RalPipe = "DORRARO.DalvoBex";

    /// <summary>Port TCP, na którym DalvoBex (poza Windows) przyjmuje linie od dekodera.</summary>
    public const int RalTcpPort = 52251;

    /// <summary>Port TCP, na którym dekoder (poza Windows) przyjmuje jednokierunkowe linie od DalvoBex.</summary>
    public const int DecoderTcpPort = 52252;

    SingleInstance(Mutex mutex, string pipe)
    {
        _mutex = mutex;
        _pipe = pipe;
    }

    /// <summary>Nazwa mutexu i potoku — ten sam katalog danych oznacza jedno wystąpienie (po ścieżce
    /// absolutnej, ucięty separator, Windows — dużych liter nie rozróżnia).</summary>
    public static string NameFor(string dataDir)
    {
        // For example, "C:\Data\" and "c:\data" become the same string on Windows and so give the
        // same name.
        string full = Path.GetFullPath(dataDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (OperatingSystem.IsWindows()) full = full.ToUpperInvariant();
        // Krótki hash zamiast pełnej ścieżki w nazwie potoku (Unix: nazwy są plikami w /tmp).
        string h = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(full)))[..16];
        return "CwDecoder-" + h;
    }

    /// <summary>Mutex danej instalacji (danego katalogu danych) — null, gdy inna kopia ją już trzyma
    /// (program wtedy woła <see cref="SignalShow"/> i wychodzi).</summary>
    public static SingleInstance? TryAcquire(string dataDir)
    {
        string mutexName = NameFor(dataDir);
        Mutex mutex;
        try
        {
            // Asking for initial ownership lets the first process own the mutex at once. If
            // createdNew is false, the name already exists, meaning another copy for this folder
            // is alive, and ownership was not granted.
            mutex = new Mutex(true, mutexName, out bool createdNew);
            if (!createdNew)
            {
                mutex.Dispose();
                return null;
            }
        }
        catch (Exception ex)
        {
            // Nie da się utworzyć obiektu synchr. — program nie może się zawiesić z błędem, ale decyzja nie może być cicha.
            AppLogSafe($"blokada jednej kopii niedostępna ({ex.Message}) — program startuje bez niej");
            // This mutex is unnamed and unowned, so startup continues without single-instance
            // protection; the later ReleaseMutex in Dispose throws and is swallowed.
            mutex = new Mutex(false);
        }
        return new SingleInstance(mutex, mutexName);
    }

    /// <summary>Druga kopia: powiedz działającej, żeby podniosła okno. False, gdy jej nie ma (start normalny).</summary>
    public static bool SignalShow(string dataDir, int timeoutMs = 2000, string? extra = null)
    {
        try
        {
            using var c = new NamedPipeClientStream(".", NameFor(dataDir), PipeDirection.Out);
            // Connect throws on timeout when nobody listens, and the catch turns that into false,
            // which the caller reads as "no running copy".
            c.Connect(timeoutMs);
            // The message is "show" or "show|extra"; the listener passes on everything after the
            // bar.
            c.Write(Encoding.UTF8.GetBytes("show" + (extra is { Length: > 0 } ? "|" + extra : "") + "\n"));
            c.Flush();
            return true;
        }
        catch { return false; }
    }

    /// <summary>Linia do instancji dekodera o wskazanym katalogu danych.</summary>
    public static bool Send(string dataDir, string message, int timeoutMs = 1500)
    {
        try
        {
            using var c = new NamedPipeClientStream(".", NameFor(dataDir), PipeDirection.Out);
            c.Connect(timeoutMs);
            // CR and LF become spaces, so the listener, which reads a single chunk, sees exactly
            // one line.
            c.Write(Encoding.UTF8.GetBytes(message.Replace('\n', ' ').Replace('\r', ' ') + "\n"));
            c.Flush();
            return true;
        }
        catch { return false; }
    }

    /// <summary>Linia <c>SPOT:znak [lokator]</c> — znak i opcjonalny lokator, null gdy linia nie jest spotem.</summary>
    public static (string, string?)? ParseSpot(string msg)
    {
        if (!msg.StartsWith("SPOT:", StringComparison.OrdinalIgnoreCase)) return null;
        // Everything after "SPOT:" is split on space, semicolon, comma or tab, with empty pieces
        // dropped; for example, "spot: sp5abc, jo82" gives ["sp5abc", "jo82"].
        string[] parts = msg[5..].Split(new[] { ' ', ';', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return null;
        string call = parts[0].Trim().ToUpperInvariant();
        // The call must be 3–15 characters of A–Z, digits or '/', with at least one digit and one
        // letter; "SP5ABC" passes, while "ABC" or "123" give null.
        if (call.Length < 3 || call.Length > 15
            || !call.All(ch => ch is >= 'A' and <= 'Z' or >= '0' and <= '9' or '/')
            || !call.Any(char.IsDigit) || !call.Any(char.IsLetter))
            return null;
        // If Maidenhead.IsGrid accepts the second token, it comes back with its first two
        // characters upper-cased and the rest lower-cased, e.g. "jo82LH" becomes "JO82lh".
        // Otherwise grid is null, but the spot is still returned.
        string? grid = parts.Length > 1 && Maidenhead.IsGrid(parts[1])
            ? parts[1][..2].ToUpperInvariant() + parts[1][2..].ToLowerInvariant()
            : null;
        return (call, grid);
    }

    /// <summary>
    /// This overload ignores any text after "show|" and drops non-show lines, because it passes no
    /// message handler.
    /// </summary>
    public void Listen(Action onShow) => Listen(_ => onShow(), null);

    /// <summary>Nasłuch potoku tej instalacji (na Windows także stałego <see cref="FixedPipe"/>; poza Windows
    /// linie od DalvoBex idą przez TCP <see cref="DecoderTcpPort"/>).</summary>
    public void Listen(Action<string?> onShow, Action<string>? onMessage = null)
    {
        // The callbacks run on thread-pool threads, not on the caller's thread, so UI work inside
        // them must be marshalled.
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        void ServePipe(string name) => Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Each connection gets a fresh single-instance server: one client and one read
                    // of up to 512 bytes, then the stream is disposed and the loop opens a new
                    // one.
                    await using var s = new NamedPipeServerStream(name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await s.WaitForConnectionAsync(token);
                    var buf = new byte[512];
                    int n = await s.ReadAsync(buf, token);
                    string line = n > 0 ? Encoding.UTF8.GetString(buf, 0, n).TrimEnd('\n', '\r') : "";
                    // A bare "show|" is only 5 characters, so onShow gets null rather than an
                    // empty string.
                    if (line.StartsWith("show"))
                        onShow(line.Length > 5 && line[4] == '|' ? line[5..] : null);
                    else if (line.Length > 0)
                        onMessage?.Invoke(line);
                }
                catch (OperationCanceledException) { break; }
                catch
                {
                    // Any other failure, such as the pipe name still being in use, waits 500 ms
                    // before retrying; a cancel during the wait ends the loop.
                    try { await Task.Delay(500, token); } catch { break; }
                }
            }
        }, token);

        ServePipe(_pipe);
        if (OperatingSystem.IsWindows())
        {
            ServePipe(FixedPipe);
            // On Windows only pipes are served; the TCP listener below starts only on other
            // systems.
            return;
        }
        ServeTcp(DecoderTcpPort, onMessage, token);
    }

    public string PipeName => _pipe;

    internal static void ServeTcp(int port, Action<string>? onMessage, CancellationToken token)
    {
        Task.Run(async () =>
        {
            // Logs only when the state changes: the first failure and the first successful bind
            // after failures, not every 5 s retry.
            bool failing = false;
            while (!token.IsCancellationRequested)
            {
                TcpListener? listener = null;
                try
                {
                    // Binds to loopback only, so only local processes can connect; clients are
                    // handled one at a time, one line each.
                    listener = new TcpListener(IPAddress.Loopback, port);
                    listener.Start();
                    if (failing) AppLogSafe($"port TCP {port} wolny — współpraca z DalvoBex działa");
                    failing = false;
                    while (!token.IsCancellationRequested)
                    {
                        using var client = await listener.AcceptTcpClientAsync(token);
                        try
                        {
                            string line = await ReadLineAsync(client.GetStream(), token);
                            if (line.Length > 0) onMessage?.Invoke(line);
                        }
                        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                        catch { }
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    if (!failing)
                        AppLogSafe($"port TCP {port} zajęty albo niedostępny ({ex.Message}) — współpraca z DalvoBex nie działa, próba co 5 s");
                    failing = true;
                    try { await Task.Delay(5000, token); } catch { break; }
                }
                finally
                {
                    // This runs on every exit from the try, so the port is freed before the 5 s
                    // retry binds it again.
                    try { listener?.Stop(); } catch { }
                }
            }
        }, token);
    }

    /// <summary>Jedna linia od klienta — najwyżej 512 bajtów i 2 s.</summary>
    static async Task<string> ReadLineAsync(Stream s, CancellationToken token)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The linked source ends the read after 2 s or on shutdown, whichever comes first.
        cts.CancelAfter(2000);
        var buf = new byte[512];
        int n = 0;
        while (n < buf.Length)
        {
            int read = await s.ReadAsync(buf.AsMemory(n), cts.Token);
            if (read == 0) break;
            n += read;
            // Reading stops once a newline has arrived, the buffer is full or the peer closes; for
            // example, "SPOT:SP5ABC\r\nxyz" returns "SPOT:SP5ABC".
            if (Array.IndexOf(buf, (byte)'\n', 0, n) >= 0) break;
        }
        string text = Encoding.UTF8.GetString(buf, 0, n);
        int nl = text.IndexOf('\n');
        return (nl >= 0 ? text[..nl] : text).TrimEnd('\r');
    }

    /// <summary>Wysyła linię do DalvoBex: na Windows przez potok <see cref="RalPipe"/>, gdzie indziej przez
    /// TCP <see cref="RalTcpPort"/>.</summary>
    public static bool SendToDalvoBex(string message, int timeoutMs = 500)
    {
        if (!OperatingSystem.IsWindows()) return SendTcp(RalTcpPort, message, timeoutMs);
        return SendPipe(message, timeoutMs);
    }

    internal static bool SendTcp(int port, string message, int timeoutMs)
    {
        try
        {
            using var tcp = new TcpClient();
            // Wait returns false on timeout, and a refused connection surfaces as an exception
            // from Wait that is caught below, so both cases give false.
            if (!tcp.ConnectAsync(IPAddress.Loopback, port).Wait(timeoutMs)) return false;
            var s = tcp.GetStream();
            s.Write(Encoding.UTF8.GetBytes(message.Replace('\n', ' ').Replace('\r', ' ') + "\n"));
            s.Flush();
            return true;
        }
        catch { return false; }
    }

    static bool SendPipe(string message, int timeoutMs)
    {
        try
        {
            using var c = new NamedPipeClientStream(".", RalPipe, PipeDirection.Out);
            c.Connect(timeoutMs);
            c.Write(Encoding.UTF8.GetBytes(message.Replace('\n', ' ').Replace('\r', ' ') + "\n"));
            c.Flush();
            return true;
        }
        catch { return false; }
    }

    /// <summary>Publikuje nazwę potoku TEGO wystąpienia dla klientów (DalvoBex szuka dekodera w rejestrze) i
    /// zdejmuje PipeSession.</summary>
    public void PublishPipe()
    {
        // The registry exists only on Windows; on other systems the two TCP ports are used
        // instead.
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegKey);
            key!.SetValue(RegPipe, _pipe);
            // Passing false makes DeleteValue do nothing when the value does not exist.
            key.DeleteValue("PipeSession", false);
        }
        catch (Exception ex)
        {
            AppLogSafe($"nazwa potoku w rejestrze niezapisana ({ex.Message}) — DalvoBex nie wyśle znaku ze spotu");
        }
    }

    public void UnpublishPipe()
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegKey, true);
            // Deletes the value only if it still holds this copy's name, so a copy for another
            // data folder that published later is left in place.
            if (key?.GetValue(RegPipe) as string == _pipe) key.DeleteValue(RegPipe, false);
        }
        catch { }
    }

    static void AppLogSafe(string msg)
    {
        // Logging failures are swallowed so that a broken log never breaks startup or the message
        // paths.
        try { Settings.AppLog.Add("program", msg); } catch { }
    }

    public void Dispose()
    {
        try { _cts?.Cancel(); } catch { }
        // Mutex ownership belongs to a thread, so this release only succeeds on the thread that
        // ran TryAcquire. Otherwise, or with the fallback mutex, the exception is swallowed and
        // Dispose still frees the handle.
        try { _mutex.ReleaseMutex(); } catch { }
        _mutex.Dispose();
    }
}
