/*
 * Plays incoming stream samples on the default output device. The constructor picks PortAudio or
 * WASAPI, reads the device rate and channel count, and starts a stream whose callback pulls from a
 * shared Ring. Push is called by the producer: it linearly resamples each packet to the device
 * rate and writes it into the Ring, up to a half-second cap. The audio callback drains the Ring,
 * waits for a prefill, applies squared volume with a ramped gain, and counts underruns and audible
 * frames. Volume and mute are volatile fields that the audio thread reads.
 */
using System;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using PortAudioSharp;

namespace CwDecoder.App.Audio;

/// <summary>Podsłuch dźwięku: próbki strumienia audio idą na domyślne urządzenie odtwarzania. Na Windowsie przez WASAPI, poza nim (albo gdy wymuszono PortAudio) przez PortAudio.</summary>
public sealed class AudioMonitor : IDisposable
{
    /// <summary>Wstępne buforowanie: odtwarzanie rusza dopiero, gdy w buforze jest tyle sekund.</summary>
    public const double PrefillS = 0.15;
    /// <summary>Maksymalna zawartość bufora w sekundach; próbki ponad ten limit Write odrzuca.</summary>
    public const double MaxS = 0.5;
    /// <summary>
    /// WASAPI latency in milliseconds, the same 150 ms as the prefill.
    /// </summary>
    private const int LatencyMs = 150;

    private readonly WasapiOut _out;
    private readonly PortAudioSharp.Stream _pa;
    /// <summary>
    /// Holds the callback delegate so the garbage collector cannot reclaim it while PortAudio still
    /// calls it through native code.
    /// </summary>
    private readonly PortAudioSharp.Stream.Callback _paCb;
    private readonly Ring _ring;
    private readonly int _rate, _ch;
    /// <summary>
    /// Rate of the last Push call; when it changes, the resampler phase and previous sample are
    /// reset.
    /// </summary>
    private int _inRate;
    /// <summary>
    /// Fractional read position into the current input packet, carried across packets; after each
    /// packet it lands in [-1, step-1).
    /// </summary>
    private double _phase;
    /// <summary>
    /// Last sample of the previous packet, used as the left neighbour when _phase is below zero.
    /// </summary>
    private float _prev;
    private volatile float _volume;
    private volatile bool _muted;
    /// <summary>Głośność 0..1; w Read stosowana jako g² (suwak czulszy w dolnym zakresie).</summary>
    public float Volume { get => _volume; set => _volume = Math.Clamp(value, 0f, 1f); }
    public bool Muted { get => _muted; set => _muted = value; }

    public string DeviceName { get; }
    public int Underruns => _ring.Underruns;
    /// <summary>Liczba próbek zagranych słyszalnie (|próbka| &gt; 1e-4); 0 oznacza ciszę (wyciszenie/pauza/underrun).</summary>
    public long Audible => System.Threading.Interlocked.Read(in _ring.Audible);

    public AudioMonitor()
    {
        // Because Read squares the volume, the default 0.7 gives an effective gain of 0.49.
        _volume = 0.7f;
        if (Pa.Use || !OperatingSystem.IsWindows())
        {
            if (!Pa.Ensure()) throw new InvalidOperationException("PortAudio: " + Pa.Error);
            var dev = PortAudio.DefaultOutputDevice;
            if (dev < 0) throw new InvalidOperationException("brak urządzenia odtwarzania");
            var info = PortAudio.GetDeviceInfo(dev);
            DeviceName = info.name;
            _rate = (int)Math.Round(info.defaultSampleRate);
            _ch = Math.Clamp(info.maxOutputChannels, 1, 2);
            // At 48000 Hz the ring holds 48000 mono samples, Push caps it at 24000 (0.5 s), and
            // playback starts after 7200 (0.15 s).
            _ring = new Ring(_rate, (int)(_rate * MaxS * 2), (int)(_rate * PrefillS), this);

            var p = new StreamParameters
            {
                device = dev, channelCount = _ch,
                sampleFormat = PortAudioSharp.SampleFormat.Float32,
                suggestedLatency = Math.Max(info.defaultHighOutputLatency, PrefillS),
                hostApiSpecificStreamInfo = IntPtr.Zero,
            };
            // Scratch buffer holding one second of interleaved frames; the callback grows it only
            // if PortAudio asks for more.
            var buf = new float[_rate * _ch];

            // Runs on the PortAudio thread and fills frames × channels floats from the ring, then
            // copies them into the native output buffer; it always continues, writing silence when
            // the ring is empty.
            StreamCallbackResult PaCb(nint input, nint output, uint frames, ref StreamCallbackTimeInfo t, StreamCallbackFlags f, nint u)
            {
                int n = (int)frames * _ch;
                if (buf.Length < n) buf = new float[n];
                _ring.Read(buf.AsSpan(0, n), _ch);
                System.Runtime.InteropServices.Marshal.Copy(buf, 0, output, n);
                return StreamCallbackResult.Continue;
            }
            _paCb = PaCb;
            // Output only, with 20 ms per buffer (960 frames at 48000 Hz).
            _pa = new PortAudioSharp.Stream(null, p, _rate, (uint)(_rate / 50), StreamFlags.ClipOff, _paCb, IntPtr.Zero);
            _pa.Start();
        }
        else
        {
            using var enumerator = new MMDeviceEnumerator();
            var dev = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            DeviceName = dev.FriendlyName;
            var mix = dev.AudioClient.MixFormat;
            _rate = mix.SampleRate;
            _ch = mix.Channels;
            _ring = new Ring(_rate, (int)(_rate * MaxS * 2), (int)(_rate * PrefillS), this); // rezerwa dwa razy większa niż utrzymywany cap

            _out = new WasapiOut(dev, AudioClientShareMode.Shared, true, LatencyMs);
            // The provider never ends: each read returns the full requested length, and that
            // length is silent when the ring is empty.
            _out.Init(new Provider(_ring, WaveFormat.CreateIeeeFloatWaveFormat(_rate, _ch)));
            _out.Play();
        }
    }

    /// <summary>Próbki ze strumienia o częstotliwości fs; przepróbkowane liniowo do częstotliwości urządzenia i dopisane do bufora.</summary>
    public void Push(float[] x, int fs)
    {
        // Empty packets are ignored, so x[0] and x[^1] below always exist.
        if (x.Length == 0) return;
        // Locking the ring object serialises concurrent Push calls over the resampler state; the
        // ring's own lock guards the buffer.
        lock (_ring)
        {
            if (fs != _inRate) { _inRate = fs; _phase = 0; _prev = x[0]; }
            // Liniowe przepróbkowanie: faza zachowana między pakietami, bez trzasku na granicy paczek.
            double step = (double)fs / _rate;
            // Upper bound on the output: 160 samples at 8000 Hz into 48000 Hz give a step of 1/6
            // and room for 962.
            var y = new float[(int)(x.Length / step) + 2];
            int m = 0;
            // Interpolates only while the right neighbour x[i+1] exists; the last sample is kept
            // for the next packet as _prev.
            while (_phase < x.Length - 1 && m < y.Length)
            {
                int i = (int)Math.Floor(_phase);
                double fr = _phase - i;
                float a = i < 0 ? _prev : x[i], b = x[i + 1];
                y[m++] = (float)(a + (b - a) * fr);
                _phase += step;
            }
            // Rebases the phase onto the next packet; in the example the loop stops at 159, which
            // becomes -1, so the next packet starts exactly at the saved last sample.
            _phase -= x.Length;
            _prev = x[^1];

            // Samples beyond half a second of backlog are dropped; older ones are never
            // overwritten.
            _ring.Write(y.AsSpan(0, m), (int)(_rate * MaxS)); // cap MaxS
        }
    }

    public void Dispose()
    {
        // Stop errors are swallowed; only the backend created by the constructor is non-null.
        if (OperatingSystem.IsWindows()) { try { _out?.Stop(); } catch { } _out?.Dispose(); }
        try { _pa?.Stop(); } catch { }
        try { _pa?.Dispose(); } catch { }
    }

    /// <summary>Bufor cykliczny: Write dopisuje próbki ze strumienia, Read wyciąga je w callbacku PortAudio lub WASAPI, z prefillem i płynnym narastaniem/wygaszaniem głośności.</summary>
    private sealed class Ring
    {
        private readonly float[] _b;
        /// <summary>
        /// _fadeLen is 5 ms of samples (240 at 48000 Hz), the length of a full 0-to-1 gain ramp.
        /// </summary>
        private readonly int _prefill, _fadeLen;
        private readonly AudioMonitor _m;
        /// <summary>
        /// _count never exceeds the Write cap, so a buffer twice that size never wraps onto unread
        /// data.
        /// </summary>
        private int _r, _w, _count;
        /// <summary>
        /// False while waiting for the prefill; it becomes false again on an underrun.
        /// </summary>
        private bool _playing;
        private float _gain;
        public int Underruns;
        public long Audible;
        private readonly object _lock = new();

        public Ring(int rate, int size, int prefill, AudioMonitor m)
        { _b = new float[size]; _prefill = prefill; _fadeLen = Math.Max(1, rate / 200); _m = m; }

        public void Write(ReadOnlySpan<float> x, int max)
        {
            lock (_lock) foreach (var v in x)
            {
                // Once the cap is reached, the rest of this packet is discarded.
                if (_count >= max) return;
                _b[_w] = v; _w = (_w + 1) % _b.Length; _count++;
            }
        }

        public void Read(Span<float> dst, int ch)
        {
            // The target gain is volume squared, so 0.5 gives 0.25; mute targets zero, so the
            // sound fades out instead of cutting off.
            float tgt = _m._muted ? 0 : _m._volume * _m._volume;
            float rate = 1f / _fadeLen;  // krok gainu na próbkę
            lock (_lock)
            {
                // Playback resumes only once the prefill threshold is met again, which gives a
                // refill gap after every underrun.
                if (!_playing && _count >= _prefill) _playing = true;
                int frames = dst.Length / ch;
                for (int f = 0; f < frames; f++)
                {
                    float s = 0;
                    if (_playing && _count > 0)
                    {
                        s = _b[_r]; _r = (_r + 1) % _b.Length; _count--;
                        // cel tylko gdy bufor za zapasem fadu, tuz przed pustym zmniejszamy do zera
                        float t = _count > _fadeLen ? tgt : 0;
                        // Gain moves by at most 1/_fadeLen per frame, so a full ramp takes 5 ms.
                        _gain += Math.Clamp(t - _gain, -rate, rate);
                    }
                    else
                    {
                        // An underrun is counted once per drain, and gain is reset so the next
                        // start ramps up from zero.
                        if (_playing) { _playing = false; Underruns++; }
                        _gain = 0;
                    }
                    float o = s * _gain;
                    // Counted per frame, not per channel.
                    if (o > 1e-4f || o < -1e-4f) Audible++;
                    // The ring holds a single mono stream, which each frame copies to every
                    // channel.
                    for (int c = 0; c < ch; c++) dst[f * ch + c] = o;
                }
            }
        }
    }

    private sealed class Provider(Ring ring, WaveFormat format) : ISampleProvider
    {
        public WaveFormat WaveFormat { get; } = format;
        public int Read(Span<float> buffer) { ring.Read(buffer, WaveFormat.Channels); return buffer.Length; }
    }
}
