/*
 * Maps the abstract key and PTT lines onto a serial port's DTR and RTS. The constructor opens the
 * port with both lines low, and Set ignores the call once the port is closed. PTT may be None, and
 * then its calls change nothing. Dispose drives both lines low before closing.
 */
using System.IO.Ports;

namespace CwDecoder.Core.Tx;

/// <summary>
/// Linie sterowania portu szeregowego: <see cref="KeyLine.Dtr"/> albo <see cref="KeyLine.Rts"/>
/// dostaje klucz, druga (albo żadna) — PTT.
/// </summary>
public sealed class SerialKeyLines : IKeyLines
{
    readonly SerialPort _sp;
    readonly KeyLine _key, _ptt;

    public SerialKeyLines(string port, KeyLine key, KeyLine ptt)
    {
        if (key == KeyLine.None) throw new ArgumentException("brak linii klucza (DTR albo RTS)");
        // One line cannot serve as both key and PTT.
        if (key == ptt) throw new ArgumentException("klucz i PTT nie mogą być na tej samej linii");
        _key = key; _ptt = ptt;
        // Handshake None keeps RTS under program control.
        _sp = new SerialPort(port) { DtrEnable = false, RtsEnable = false, Handshake = Handshake.None };
        _sp.Open();
        // Po otwarciu linie mogą być podniesione — wyzeruj je.
        _sp.DtrEnable = false; _sp.RtsEnable = false;
    }

    void Set(KeyLine l, bool on)
    {
        // After Dispose, calls from a still-running keyer do nothing.
        if (!_sp.IsOpen) return;
        if (l == KeyLine.Dtr) _sp.DtrEnable = on;
        else if (l == KeyLine.Rts) _sp.RtsEnable = on;
    }

    public void Key(bool on) => Set(_key, on);
    public void Ptt(bool on) => Set(_ptt, on);

    public void Dispose()
    {
        try { _sp.DtrEnable = false; _sp.RtsEnable = false; } catch { }
        try { _sp.Close(); } catch { }
        _sp.Dispose();
    }

    public static string[] Ports()
    {
        // Duplicate names are removed and the list is sorted. Any failure gives an empty list.
        try { return SerialPort.GetPortNames().Distinct().OrderBy(p => p).ToArray(); }
        catch { return []; }
    }
}
