/*
 * Drives a WinKeyer over a serial link. SerialWinKeyerPort opens the port at 1200 baud, 8N2 with
 * no handshake and raises Received with each chunk read. WinKeyerKeyLines subscribes, writes three
 * 0x13 bytes, and pings until a version byte arrives twice in a row, trying one DTR/RTS reset on
 * the way. If nothing arrives in time, it disposes the port and throws. Keying is sent as two-byte
 * 0x0B commands.
 */
using System.IO.Ports;
using System.Runtime.InteropServices;

namespace CwDecoder.Core.Tx;

/// <summary>
/// Port WinKeyera: zapis bajtów komend i zdarzenie z odebranymi bajtami.
/// </summary>
public interface IWinKeyerPort : IDisposable
{
    void Write(byte[] data);
    event Action<byte[]>? Received;

    /// <summary>Miękki (DTR/RTS) reset klucza — odblokowanie wiszącego na driverze WK.</summary>
    bool ResetRun() => false; // domyślnie brak (porty pamięciowe/symulacja)
}

public sealed class SerialWinKeyerPort : IWinKeyerPort
{
    private readonly SerialPort _sp;
    public event Action<byte[]>? Received;
    public SerialWinKeyerPort(string port)
    {
        _sp = new SerialPort(port, 1200, Parity.None, 8, StopBits.Two) { Handshake = Handshake.None, DtrEnable = false, RtsEnable = false };
        // Reads only the bytes available now and slices a short read to its actual count;
        // exceptions from reading or from handlers are swallowed.
        _sp.DataReceived += (_, _) => { try { int n = _sp.BytesToRead; if (n <= 0) return; var b = new byte[n]; n = _sp.Read(b, 0, n); Received?.Invoke(n == b.Length ? b : b[..n]); } catch { } };
        // The handler is attached before Open so early bytes are not missed.
        _sp.Open();
    }
    public void Write(byte[] data) => _sp.Write(data, 0, data.Length);
    /// <summary>Miękki reset klucza na DTR/RTS ("reset na ciepło"): impuls RTS
    /// budzi wiszący na driverze WK bez rozłączania USB, potem czyści bufor wejściowy.
    /// </summary>
    public bool ResetRun()
    {
        if (!_sp.IsOpen) return false;
        try
        {
            // RTS is raised for 100 ms with DTR held low, then pending input is discarded so stale
            // bytes cannot count as a version reply.
            _sp.DtrEnable = false;
            _sp.RtsEnable = true;
            System.Threading.Thread.Sleep(100);
            _sp.RtsEnable = false;
            _sp.DiscardInBuffer();
            return true;
        }
        catch { return false; }
    }
    public void Dispose() { try { _sp.Close(); } catch { } _sp.Dispose(); }
}

/// <summary>
/// IKeyLines nad driverem WinKeyera: Key sterowany komendą 0x0B. Wersję wykrywa
/// dwukrotnie powtórzony bajt 0x0A–0x3F w odpowiedzi na ping 0x00 0x02.
/// Brak odpowiedzi → wyjątek.
/// </summary>
public sealed class WinKeyerKeyLines : IKeyLines
{
    private readonly IWinKeyerPort _port;
    public byte? Version { get; private set; }
    private readonly ManualResetEventSlim _hello = new(false);
    private int _cand = -1;

    public WinKeyerKeyLines(IWinKeyerPort port, double helloS = 4.0)
    {
        _port = port;
        // Subscribed before the first write so the reply cannot be lost.
        _port.Received += OnBytes;

        var end = DateTime.UtcNow.AddSeconds(helloS);
        // The reset runs at most once because resetAt then moves to MaxValue; on success the
        // deadline becomes 3 s from then and pinging pauses 1.2 s.
        var resetAt = DateTime.UtcNow.AddSeconds(2.0); // miękki reset po 2 s bez odpowiedzi
        _port.Write(new byte[] { 0x13, 0x13, 0x13 });  // trzykrotny bajt 0x13 przed pingiem
        while (!_hello.IsSet && DateTime.UtcNow < end)
        {
            if (DateTime.UtcNow >= resetAt)
            {
                resetAt = DateTime.MaxValue;
                if (_port.ResetRun()) // miękki reset DTR/RTS: wiszący klucz budzi się bez rozłączania USB
                {
                    end = DateTime.UtcNow.AddSeconds(3.0);
                    System.Threading.Thread.Sleep(1200);
                }
            }
            _port.Write(new byte[] { 0x00, 0x02 });
            _hello.Wait(TimeSpan.FromSeconds(0.4));
        }
        // Dispose sends key-up and unsubscribes before the exception propagates.
        if (!_hello.IsSet) { Dispose(); throw new InvalidOperationException("WinKeyer nie odpowiada — sprawdź port klucza"); }
    }

    private void OnBytes(byte[] b)
    {
        // bajt wersji 0x0A..0x3F przyjmowany dopiero, gdy przyjdzie 2× z rzędu.
        foreach (var bx in b)
        {
            // Only 0x0A..0x3F count; 0x17 0x17 sets Version, but 0x17 0x20 0x17 does not because
            // each differing byte replaces _cand, which persists across chunks.
            if ((bx & 0xC0) == 0xC0) continue; // status byte
            if (bx >= 0x40 || bx < 0x0A || _hello.IsSet) continue;
            if (_cand == bx) { Version = bx; _hello.Set(); }
            else _cand = bx; // odrzuć payload, akceptuj 2× ten sam bajt
        }
    }

    public void Key(bool on) => _port.Write(new[] { (byte)0x0B, on ? (byte)1 : (byte)0 });
    // PTT sprzętowy wyłączony.
    public void Ptt(bool on) { }
    /// <summary>
    /// Each write is guarded separately, so a failing write still lets unsubscribing and disposing
    /// run.
    /// </summary>
    public void Dispose() { try { _port.Write(new byte[] { 0x0B, 0x00 }); } catch { } try { _port.Write(new byte[] { 0x00, 0x03 }); } catch { } _port.Received -= OnBytes; try { _port.Dispose(); } catch { } }
}
