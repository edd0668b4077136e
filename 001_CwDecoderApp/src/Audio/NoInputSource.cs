/*
 * Acts as an audio source when no input is chosen. A background thread emits zero-filled 8 kHz
 * chunks paced by a stopwatch, so consumers get the same steady stream a device would give.
 */
namespace CwDecoder.App.Audio;

using System;
using System.Diagnostics;
using System.Threading;
using CwDecoder.Core;

/// <summary>Tryb bez wejścia: zamiast audio źródło podaje ciszę, 8 kHz w paczkach po 20 ms.</summary>
public sealed class NoInputSource : IAudioSource, IDisposable
{
    /// <summary>Id urządzenia dla trybu bez wejścia: `none:`.</summary>
    public const string Id = "none:";
    private const int Fs = 8000, ChunkMs = 20;
    private Thread? _thread;
    private volatile bool _run;

    public NoInputSource(string name) => Name = name;
    public int SampleRate => Fs;
    public string Name { get; }
    public event Action<float[]>? Samples;
    public event Action<string?>? Stopped;
    public void Start()
    {
        // Repeated Start calls are ignored until Stop clears the thread.
        if (_thread != null) return;
        _run = true;
        _thread = new Thread(Loop) { IsBackground = true, Name = "NoInput" };
        _thread.Start();
    }
    private void Loop()
    {
        var sw = Stopwatch.StartNew();
        long emittedMs = 0;
        // At 8000 Hz each 20 ms chunk is 160 samples.
        int chunk = Fs * ChunkMs / 1000;
        while (_run)
        {
            // Emits as many chunks as elapsed time is owed, so sleep overshoot is caught up and
            // the average rate stays at 8000 samples per second.
            while (_run && emittedMs + ChunkMs <= sw.ElapsedMilliseconds)
            {
                Samples?.Invoke(new float[chunk]);
                emittedMs += ChunkMs;
            }
            Thread.Sleep(ChunkMs);
        }
    }
    public void Stop()
    {
        _run = false;
        // Waits at most 500 ms; Stopped is raised with null even if the thread has not exited yet.
        _thread?.Join(500);
        _thread = null;
        Stopped?.Invoke(null);
    }
    public void Dispose() => Stop();
}
