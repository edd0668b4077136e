/*
 * Live capture through WASAPI (Windows): a recording endpoint, or with a "loopback:" id the sound a
 * playback endpoint is playing. The recorder asks the shared-mode engine for 32-bit floats at the
 * endpoint's mix rate and channel count, a ChannelPicker makes mono of each packet and Samples
 * carries it. A capture that ends by itself (device unplugged, format change) raises Stopped with
 * the reason.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using CwDecoder.Core;
using CwDecoder.Core.Settings;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace CwDecoder.App.Audio;

/// <summary>Wejście dźwięku przez WASAPI: mikrofon/wejście liniowe albo (loopback) dźwięk grany przez komputer.</summary>
[SupportedOSPlatform("windows")]
public sealed class WasapiSource : IAudioSource, IChannelSource
{
    /// <summary>Przedrostek id wyjścia nagrywanego przez loopback.</summary>
    private const string LoopbackPrefix = "loopback:";
    private const string LoopbackName = "Dźwięk z komputera: ";

    private readonly MMDevice _dev;
    private readonly WasapiRecorder _rec;
    private float[] _buf = [];
    /// <summary>0 until Stopped has been raised for the current run.</summary>
    private int _stopped;
    private volatile bool _running;
    private bool _disposed;

    /// <summary>Wejścia nagrywania, a po nich wyjścia do nagrania przez loopback (id z przedrostkiem „loopback:”).</summary>
    public static List<(string Id, string Name)> Devices()
    {
        var list = new List<(string Id, string Name)>();
        try
        {
            using var en = new MMDeviceEnumerator();
            foreach (var d in en.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
                using (d) list.Add((d.ID, d.FriendlyName));
            foreach (var d in en.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
                using (d) list.Add((LoopbackPrefix + d.ID, LoopbackName + d.FriendlyName));
        }
        catch (COMException) { }   // audio service unavailable: no devices
        return list;
    }

    /// <summary>Otwiera urządzenie o id z <see cref="Devices"/> (pusty = domyślne wejście nagrywania).</summary>
    public WasapiSource(string deviceId, AudioChannel ch)
    {
        Loopback = deviceId.StartsWith(LoopbackPrefix, StringComparison.Ordinal);
        WaveFormat mix;
        try
        {
            using var en = new MMDeviceEnumerator();
            _dev = deviceId.Length == 0 ? en.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia)
                 : en.GetDevice(Loopback ? deviceId[LoopbackPrefix.Length..] : deviceId);
            using (var ac = _dev.CreateAudioClient()) mix = ac.MixFormat;
            var b = new WasapiRecorderBuilder().WithDevice(_dev).WithBufferLength(20)
                .WithFormat(WaveFormat.CreateIeeeFloatWaveFormat(mix.SampleRate, mix.Channels));
            _rec = (Loopback ? b.WithLoopbackCapture() : b).Build();
        }
        catch (COMException e) { throw new InvalidOperationException("nie można otworzyć wejścia dźwięku: " + e.Message, e); }
        Name = (Loopback ? LoopbackName : "") + _dev.FriendlyName;
        SampleRate = mix.SampleRate;
        Picker = new ChannelPicker(ch, mix.Channels, SampleRate);
        _rec.DataAvailable += OnData;
        _rec.RecordingStopped += (_, e) =>
            End(e.Exception is { } ex ? "wejście dźwięku przestało nagrywać: " + ex.Message
                : _running ? "wejście dźwięku przestało nagrywać" : null);
    }

    public int SampleRate { get; }
    public string Name { get; }
    public ChannelPicker Picker { get; }
    /// <summary>Czy to nagrywanie dźwięku granego przez komputer (wtedy odsłuch programu musi milczeć).</summary>
    public bool Loopback { get; }
    public event Action<float[]>? Samples;
    public event Action<string?>? Stopped;

    public void Start()
    {
        if (_running || _disposed) return;
        Interlocked.Exchange(ref _stopped, 0);
        _running = true;
        try { _rec.StartRecording(); }
        catch (COMException e) { _running = false; throw new InvalidOperationException($"{Name}: {e.Message}", e); }
    }

    /// <summary>Runs on the capture thread: interleaved float frames to mono.</summary>
    private void OnData(ReadOnlySpan<byte> data, AudioClientBufferFlags flags, long devicePos, long qpcPos)
    {
        int n = data.Length / sizeof(float);
        if (_buf.Length < n) _buf = new float[n];
        // A packet marked silent carries no valid data, only its length.
        if ((flags & AudioClientBufferFlags.Silent) != 0) Array.Clear(_buf, 0, n);
        else MemoryMarshal.Cast<byte, float>(data)[..n].CopyTo(_buf);
        Samples?.Invoke(Picker.Mono(_buf.AsSpan(0, n)));
    }

    private void End(string? why)
    {
        _running = false;
        if (Interlocked.Exchange(ref _stopped, 1) == 0) Stopped?.Invoke(why);
    }

    public void Stop()
    {
        if (!_running) return;
        _running = false;
        try { _rec.StopRecording(); } catch (COMException) { }
        End(null);
    }

    public void Dispose()
    {
        if (_disposed) return;
        Stop();
        _disposed = true;
        _rec.Dispose();
        _dev.Dispose();
    }
}
