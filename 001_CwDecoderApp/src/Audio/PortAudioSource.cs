/*
 * Live capture through PortAudio. The constructor finds the input by its id, opens a float stream
 * at the device's own rate with up to two channels, and the callback turns each 20 ms buffer into
 * mono through a ChannelPicker and raises Samples. A watchdog raises Stopped with a reason when the
 * callbacks stop coming (device unplugged or stalled) or a handler fails.
 */
using System.Runtime.InteropServices;
using CwDecoder.Core;
using CwDecoder.Core.Settings;
using PortAudioSharp;

namespace CwDecoder.App.Audio;

/// <summary>Wejście dźwięku przez PortAudio (Linux, macOS): mono z wybranego kanału w paczkach po 20 ms.</summary>
public sealed class PortAudioSource : IAudioSource, IChannelSource
{
    /// <summary>Po tylu milisekundach bez wywołania zwrotnego wejście uznajemy za martwe.</summary>
    private const int SilentMs = 3000;

    private readonly PortAudioSharp.Stream _stream;
    private readonly int _ch;
    private float[] _buf;
    private Timer? _watch;
    private long _lastCb;
    /// <summary>0 while running or stopped normally, 1 once Stopped has been raised.</summary>
    private int _stopped;
    private bool _running, _disposed;

    /// <summary>Otwiera wejście o danym id (z <see cref="Pa.InputDevices"/>; pusty = domyślne). Błąd urządzenia rzuca wyjątek z opisem.</summary>
    public PortAudioSource(string deviceId, AudioChannel ch)
    {
        if (!Pa.Ensure()) throw new InvalidOperationException("PortAudio: " + Pa.Error);
        int dev = Pa.FindInput(deviceId);
        if (dev < 0) throw new InvalidOperationException(deviceId.Length == 0
            ? "brak domyślnego wejścia dźwięku" : "nie ma wejścia dźwięku „" + deviceId + "”");
        var info = PortAudio.GetDeviceInfo(dev);
        Name = info.name;
        SampleRate = info.defaultSampleRate > 0 ? (int)Math.Round(info.defaultSampleRate) : 48000;
        // Two channels are enough for the picker (MAIN/SUB receivers on left/right).
        _ch = Math.Clamp(info.maxInputChannels, 1, 2);
        Picker = new ChannelPicker(ch, _ch, SampleRate);
        _buf = new float[SampleRate / 50 * _ch];
        var p = new StreamParameters
        {
            device = dev, channelCount = _ch, sampleFormat = SampleFormat.Float32,
            suggestedLatency = info.defaultHighInputLatency, hostApiSpecificStreamInfo = IntPtr.Zero,
        };
        try
        {
            _stream = new PortAudioSharp.Stream(p, null, SampleRate, (uint)(SampleRate / 50), StreamFlags.NoFlag, OnAudio, IntPtr.Zero);
        }
        catch (PortAudioException e) { throw new InvalidOperationException($"{Name}: {e.Message}", e); }
    }

    public int SampleRate { get; }
    public string Name { get; }
    public ChannelPicker Picker { get; }
    public event Action<float[]>? Samples;
    public event Action<string?>? Stopped;

    public void Start()
    {
        if (_running || _disposed) return;
        Interlocked.Exchange(ref _stopped, 0);
        Interlocked.Exchange(ref _lastCb, Environment.TickCount64);
        _stream.Start();
        _running = true;
        _watch = new Timer(_ => Watch(), null, 1000, 1000);
    }

    /// <summary>Runs on the PortAudio thread: copies the interleaved frames and hands on their mono.</summary>
    private StreamCallbackResult OnAudio(nint input, nint output, uint frames, ref StreamCallbackTimeInfo t,
        StreamCallbackFlags f, nint u)
    {
        Interlocked.Exchange(ref _lastCb, Environment.TickCount64);
        int n = (int)frames * _ch;
        if (_buf.Length < n) _buf = new float[n];
        // No input buffer (should not happen on an input stream) is treated as silence, keeping the count of samples.
        if (input == 0) Array.Clear(_buf, 0, n);
        else Marshal.Copy(input, _buf, 0, n);
        try { Samples?.Invoke(Picker.Mono(_buf.AsSpan(0, n))); }
        catch (Exception e)
        {
            // An exception must not cross into native code; the stream ends with the reason.
            Fail("błąd odbioru dźwięku: " + e.Message);
            return StreamCallbackResult.Abort;
        }
        return StreamCallbackResult.Continue;
    }

    private void Watch()
    {
        if (Environment.TickCount64 - Interlocked.Read(ref _lastCb) > SilentMs)
            Fail($"wejście „{Name}” przestało podawać dźwięk (odłączone?)");
    }

    private void Fail(string why)
    {
        if (Interlocked.Exchange(ref _stopped, 1) != 0) return;
        _watch?.Dispose();
        Stopped?.Invoke(why);
    }

    public void Stop()
    {
        if (!_running) return;
        _running = false;
        _watch?.Dispose();
        _watch = null;
        try { _stream.Stop(); } catch (PortAudioException) { }
        if (Interlocked.Exchange(ref _stopped, 1) == 0) Stopped?.Invoke(null);
    }

    public void Dispose()
    {
        if (_disposed) return;
        Stop();
        _disposed = true;
        _stream.Dispose();
    }
}
