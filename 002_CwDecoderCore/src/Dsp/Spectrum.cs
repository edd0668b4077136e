/*
 * Turns streamed samples into dB spectrum rows. Push fills a circular buffer of the last _n
 * samples and, once it is full, calls Emit every _hop samples. Emit windows and transforms the
 * buffer, then raises Row with a new array.
 */
namespace CwDecoder.Core.Dsp;

/// <summary>FFT spectrum: emits <c>rowsPerSecond</c> dB rows per second of input.</summary>
public sealed class Spectrum
{
    private readonly int _n, _hop;
    private readonly double[] _win, _buf, _re, _im;
    private int _fill, _sinceHop, _pos;

    public int SampleRate { get; }
    public int Bins { get; }
    public double BinHz => (double)SampleRate / _n;
    public double MaxHz => Bins * BinHz;
    public event Action<float[]>? Row;

    public Spectrum(int sampleRate, double maxHz = 3000, int rowsPerSecond = 50)
    {
        SampleRate = sampleRate;
        // Smallest power of two of at least sampleRate/7 samples: 8000 Hz gives 2048 points and
        // 3.906 Hz bins.
        _n = 1; while (_n < sampleRate / 7) _n <<= 1;
        _hop = Math.Max(1, sampleRate / rowsPerSecond);
        _win = new double[_n];
        for (int i = 0; i < _n; i++) _win[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (_n - 1));
        _buf = new double[_n]; _re = new double[_n]; _im = new double[_n];
        // Rows stop at maxHz or Nyquist; at 8000 Hz, 3000/3.906 gives 768 bins. The hop is 160
        // samples at 50 rows a second.
        Bins = Math.Min(_n / 2, (int)(maxHz / BinHz));
    }

    public void Push(ReadOnlySpan<float> x)
    {
        foreach (float s in x)
        {
            _buf[_pos] = s;
            _pos = (_pos + 1) % _n;
            if (_fill < _n) _fill++;
            if (_fill == _n && ++_sinceHop >= _hop) { _sinceHop = 0; Emit(); }
        }
    }

    private void Emit()
    {
        for (int i = 0; i < _n; i++)
        {
            // _pos is the slot of the oldest sample, so reading from it unrolls the buffer
            // oldest-first to line up with the window.
            _re[i] = _buf[(_pos + i) % _n] * _win[i];
            _im[i] = 0;
        }
        Fft.Transform(_re, _im);
        var row = new float[Bins];
        for (int i = 0; i < Bins; i++)
            row[i] = (float)(10 * Math.Log10(_re[i] * _re[i] + _im[i] * _im[i] + 1e-20));
        // Row runs on the thread that called Push, and each row is a new array the handler may
        // keep.
        Row?.Invoke(row);
    }
}
