/*
 * Manually raises and lowers the DTR and RTS lines of one serial port for testing, with a one-shot
 * timer for each line that drops it again after AutoOffS seconds. The port opens in the
 * constructor and closes in Dispose. Set and Dispose both run under _gate, and once the port is
 * closed, later Set calls, including late timer callbacks, do nothing.
 */
using System.IO.Ports;

namespace CwDecoder.Core.Tx;

/// <summary>Ręczne przełączanie linii DTR/RTS; włączona linia sama gaśnie po <see cref="AutoOffS"/> s.</summary>
public sealed class LineTester : IDisposable
{
    private readonly object _gate = new();
    public const double AutoOffS = 10;
    private readonly SerialPort _sp;
    private System.Threading.Timer? _dtrOff, _rtsOff;
    public string Port { get; }
    public bool Dtr { get; private set; }
    public bool Rts { get; private set; }
    public event Action? Changed;

    /// <summary>
    /// The port is created with both lines off and no handshake, so opening it keys nothing.
    /// </summary>
    public LineTester(string port) : this(port, new SerialPort(port)
        { DtrEnable = false, RtsEnable = false, Handshake = Handshake.None }) { }

    private LineTester(string port, SerialPort sp)
    {
        Port = port; _sp = sp;
        _sp.Open();                     // po otwarciu linie jeszcze raz wyłączone
        _sp.DtrEnable = false;
        _sp.RtsEnable = false;
    }

    /// <summary>Ustawia linię; włączona gaśnie sama po <see cref="AutoOffS"/> s.
    /// Po Dispose (port zamknięty) nic nie robi.</summary>
    public void Set(KeyLine line, bool on)
    {
        // Returning here also skips Changed, so a closed port raises no event.
        lock (_gate) { if (!_sp.IsOpen) return;
        if (line == KeyLine.Dtr) { _sp.DtrEnable = on; Dtr = on;
            // Switching a line on replaces any earlier timer, so the 10 s countdown restarts;
            // switching it off removes the timer.
            _dtrOff?.Dispose(); _dtrOff = on ? new System.Threading.Timer(_ => Set(KeyLine.Dtr, false),
                null, TimeSpan.FromSeconds(AutoOffS), System.Threading.Timeout.InfiniteTimeSpan) : null; }
        else if (line == KeyLine.Rts) { _sp.RtsEnable = on; Rts = on;
            _rtsOff?.Dispose(); _rtsOff = on ? new System.Threading.Timer(_ => Set(KeyLine.Rts, false),
                null, TimeSpan.FromSeconds(AutoOffS), System.Threading.Timeout.InfiniteTimeSpan) : null; } }
        // Raised outside the lock; exceptions from handlers are swallowed.
        try { Changed?.Invoke(); } catch { }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _dtrOff?.Dispose(); _rtsOff?.Dispose();
            try { _sp.DtrEnable = false; _sp.RtsEnable = false; } catch { }   // zgaś jak leci
            Dtr = Rts = false;
            try { _sp.Close(); } catch { }
            _sp.Dispose();
        }
    }
}
