/*
 * The transmit sidetone: while started, a background thread makes a sine at the CW pitch in 10 ms
 * chunks paced by a stopwatch and pushes them to the monitor, silence while the key is up. Key
 * changes are stamped with the stopwatch time and applied at that sample, so the tone keeps the
 * keyer's timing however the chunks fall; each edge is a 5 ms raised-cosine ramp (no clicks).
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace CwDecoder.App.Audio;

/// <summary>Podsłuch nadawania: ton CW o zadanej wysokości, kluczowany zdarzeniami klucza, podawany na odsłuch.</summary>
public sealed class TxSidetone
{
    private const int Fs = 48000, ChunkMs = 10;
    private const double RampS = 0.005, Amplitude = 0.5;

    private readonly double _step;
    private readonly Action<float[], int> _push;
    /// <summary>Key changes with the sample number they happened at, from the keyer's thread.</summary>
    private readonly ConcurrentQueue<(long At, bool On)> _keys = new();
    private readonly Stopwatch _clock = new();
    private Thread? _thread;
    private volatile bool _run;
    private bool _keyed;
    private int _chunks, _keyOns;

    /// <param name="pitchHz">wysokość tonu</param>
    /// <param name="push">odbiorca paczek (próbki, częstotliwość próbkowania), np. AudioMonitor.Push</param>
    public TxSidetone(double pitchHz, Action<float[], int> push)
    {
        _step = 2 * Math.PI * pitchHz / Fs;
        _push = push;
    }

    /// <summary>Ile paczek wysłano na odsłuch.</summary>
    public int Chunks => Volatile.Read(ref _chunks);
    /// <summary>Ile razy klucz został wciśnięty.</summary>
    public int KeyOns => Volatile.Read(ref _keyOns);

    /// <summary>Klucz wciśnięty (true) / puszczony (false); powtórzenie tego samego stanu nic nie zmienia.</summary>
    public bool Key
    {
        set
        {
            lock (_keys)
            {
                if (value == _keyed) return;
                _keyed = value;
                if (value) _keyOns++;
                _keys.Enqueue(((long)(_clock.Elapsed.TotalSeconds * Fs), value));
            }
        }
    }

    public void Start()
    {
        if (_thread != null) return;
        _run = true;
        lock (_keys)
        {
            // A new run starts its own clock, so stamps from an earlier run are dropped; the key
            // state carries over.
            _keys.Clear();
            _clock.Restart();
            _keys.Enqueue((0, _keyed));
        }
        _thread = new Thread(Loop) { IsBackground = true, Name = "TxSidetone" };
        _thread.Start();
    }

    private void Loop()
    {
        int chunk = Fs * ChunkMs / 1000;
        long n = 0;                  // samples made so far
        double phase = 0, ramp = 0;  // ramp: 0 = silent, 1 = full tone
        bool on = false;
        double rampStep = 1 / (RampS * Fs);
        while (_run)
        {
            // As many chunks as the elapsed time is owed, so a late wake-up is caught up.
            while (_run && n + chunk <= (long)(_clock.Elapsed.TotalSeconds * Fs))
            {
                var x = new float[chunk];
                for (int i = 0; i < chunk; i++, n++)
                {
                    while (_keys.TryPeek(out var k) && k.At <= n) { on = k.On; _keys.TryDequeue(out _); }
                    ramp = Math.Clamp(ramp + (on ? rampStep : -rampStep), 0, 1);
                    if (ramp > 0) x[i] = (float)(Amplitude * 0.5 * (1 - Math.Cos(Math.PI * ramp)) * Math.Sin(phase));
                    phase += _step;
                    if (phase > 2 * Math.PI) phase -= 2 * Math.PI;
                }
                _push(x, Fs);
                Interlocked.Increment(ref _chunks);
            }
            Thread.Sleep(ChunkMs / 2);
        }
    }

    public void Stop()
    {
        _run = false;
        if (_thread != null && _thread != Thread.CurrentThread) _thread.Join(500);
        _thread = null;
    }
}
