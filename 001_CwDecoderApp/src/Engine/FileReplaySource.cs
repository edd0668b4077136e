/*
 * Plays a recording to the decoder as if it came from a sound card: a background thread hands out
 * 20 ms chunks of the file as the clock allows, Speed times faster than real time, nothing while
 * paused. Seek moves the read head; at the end of the file Stopped carries "koniec pliku".
 */
using System.Diagnostics;
using CwDecoder.Core;

namespace CwDecoder.App.Engine;

/// <summary>Plik dźwiękowy odtwarzany w czasie rzeczywistym (albo szybciej) jako źródło dla silnika.</summary>
public sealed class FileReplaySource : IAudioSource
{
    /// <summary>Powód zatrzymania po dojściu do końca pliku.</summary>
    private const string EndOfFile = "koniec pliku";
    private const int ChunkMs = 20;

    private readonly float[] _x;
    private readonly int _chunk;
    private readonly object _gate = new();
    private long _pos;                // next sample to hand out
    private Thread? _thread;
    private volatile bool _run, _paused;
    private double _speed = 1;

    /// <summary>Czyta cały plik (mono) przez AudioFile.ReadMono.</summary>
    public FileReplaySource(string path) : this(AudioFile.ReadMono(path), path) { }

    /// <summary>Próbki już wczytane; path tylko do nazwy i <see cref="Path"/>.</summary>
    public FileReplaySource((float[] X, int Fs) audio, string path)
    {
        _x = audio.X;
        SampleRate = audio.Fs;
        _chunk = Math.Max(1, audio.Fs * ChunkMs / 1000);
        Path = path;
        Name = System.IO.Path.GetFileName(path);
    }

    public int SampleRate { get; }
    public string Name { get; }
    /// <summary>Ścieżka odtwarzanego pliku.</summary>
    public string Path { get; }

    /// <summary>Tempo: 1 = czas rzeczywisty, 4 = cztery razy szybciej.</summary>
    public double Speed
    {
        get => Volatile.Read(ref _speed);
        set => Volatile.Write(ref _speed, Math.Max(0, value));
    }

    /// <summary>Wstrzymanie: w pauzie nie idą żadne próbki.</summary>
    public bool Paused { get => _paused; set => _paused = value; }

    /// <summary>Miejsce w pliku (s): koniec próbek już podanych dalej.</summary>
    public double PositionS => Interlocked.Read(ref _pos) / (double)SampleRate;

    public event Action<float[]>? Samples;
    public event Action<string?>? Stopped;

    /// <summary>Przewija do s sekund (przycinane do długości pliku).</summary>
    public void Seek(double s)
    {
        lock (_gate) Interlocked.Exchange(ref _pos, Math.Clamp((long)Math.Round(s * SampleRate), 0, _x.Length));
    }

    public void Start()
    {
        if (_thread != null) return;
        _run = true;
        _thread = new Thread(Loop) { IsBackground = true, Name = "FileReplay" };
        _thread.Start();
    }

    private void Loop()
    {
        var clock = Stopwatch.StartNew();
        double last = 0, owed = 0;   // owed: samples due by the clock, not yet handed out
        while (_run)
        {
            double now = clock.Elapsed.TotalSeconds;
            if (!_paused) owed += (now - last) * Speed * SampleRate;
            last = now;
            while (_run && owed >= _chunk)
            {
                float[] x;
                bool end;
                lock (_gate)
                {
                    int p = (int)_pos, n = Math.Min(_chunk, _x.Length - p);
                    x = _x.AsSpan(p, n).ToArray();
                    Interlocked.Exchange(ref _pos, p + n);
                    end = p + n >= _x.Length;
                }
                owed -= _chunk;
                if (x.Length > 0) Samples?.Invoke(x);
                if (end)
                {
                    _run = false;
                    Stopped?.Invoke(EndOfFile);
                    return;
                }
            }
            Thread.Sleep(ChunkMs / 2);
        }
    }

    public void Stop()
    {
        bool running = _run;
        _run = false;
        if (_thread != null && _thread != Thread.CurrentThread) _thread.Join(500);
        _thread = null;
        if (running) Stopped?.Invoke(null);
    }

    public void Dispose() => Stop();
}
