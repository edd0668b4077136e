/*
 * Builds running prefix sums of key-up and key-down periodograms once in the constructor, so that
 * Tone can answer any time span by subtracting two prefix rows instead of redoing FFTs. The audio
 * is taken as 8 kHz samples with one key value per 16 samples. Row k of each sum array holds the
 * total over windows before k, and the count arrays track how many windows went into each sum.
 */
namespace CwDecoder.Core.Dsp;

// Tone estimate gated on the key timeline. The periodogram of each window is
// added to the key-up sum when the key envelope around it is mostly up, to
// the key-down sum when it is mostly down, and skipped otherwise. A carrier
// that stays up regardless of the keying adds to both sums and cancels in
// their difference, while the keyed tone remains.
public sealed class GatedSpectrum
{
    private const int N = 512, Frame = 16, MinWindows = 5;
    private readonly int _hop, _windows;
    private readonly float[] _on, _off;
    private readonly int[] _nOn, _nOff;

    public GatedSpectrum(float[] x8k, float[] key)
    {
        // The hop is a multiple of 64 and at least 128, growing with the length: 4,800,000 samples
        // gives 4,800,000/20000 = 240, 240/64*64 = 192, plus 64 = 256.
        _hop = Math.Max(128, x8k.Length / 20000 / 64 * 64 + 64);
        _windows = x8k.Length < N ? 0 : (x8k.Length - N) / _hop + 1;
        // One extra row of 256 zeros is row 0 of the prefix sums; 256 bins cover half of the
        // 512-point FFT, 15.625 Hz each.
        _on = new float[(_windows + 1) * 256];
        _off = new float[(_windows + 1) * 256];
        _nOn = new int[_windows + 1];
        _nOff = new int[_windows + 1];
        var w = new double[N]; var re = new double[N]; var im = new double[N];
        for (int n = 0; n < N; n++) w[n] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * n / N);
        for (int k = 0; k < _windows; k++)
        {
            // f0 is the key frame under the window centre; the key is averaged over frames f0-4 to
            // f0+3, clipped to the key's length.
            int s0 = k * _hop, f0 = (s0 + N / 2) / Frame;
            double mean = 0; int cnt = 0;
            for (int f = Math.Max(0, f0 - 4); f < Math.Min(key.Length, f0 + 4); f++) { mean += key[f]; cnt++; }
            mean /= Math.Max(1, cnt);
            // With no key frames in reach, cnt is 0 and the window goes into neither sum.
            bool on = cnt > 0 && mean >= 0.8, off = cnt > 0 && mean <= 0.2;
            _nOn[k + 1] = _nOn[k] + (on ? 1 : 0);
            _nOff[k + 1] = _nOff[k] + (off ? 1 : 0);
            // Every row starts as a copy of the previous one, so skipped windows still carry the
            // running totals forward.
            Array.Copy(_on, k * 256, _on, (k + 1) * 256, 256);
            Array.Copy(_off, k * 256, _off, (k + 1) * 256, 256);
            if (!on && !off) continue;
            for (int n = 0; n < N; n++) { re[n] = x8k[s0 + n] * w[n]; im[n] = 0; }
            Fft.Transform(re, im);
            var acc = on ? _on : _off;
            for (int i = 0; i < 256; i++) acc[(k + 1) * 256 + i] += (float)(re[i] * re[i] + im[i] * im[i]);
        }
    }

    // Tone over [t0,t1] from the windows whose centres fall inside it; 0 when
    // there are too few gated windows or no bin stands out.
    public double Tone(double t0, double t1, double loHz = 100, double hiHz = 2950)
    {
        // w0 is the first window whose centre is at or after t0, and w1 is one past the last
        // centre at or before t1: with hop 128, [1 s, 2 s] gives w0 = 61 and w1 = 124.
        int w0 = Math.Clamp((int)Math.Ceiling((t0 * 8000 - N / 2.0) / _hop), 0, _windows);
        int w1 = Math.Clamp((int)Math.Floor((t1 * 8000 - N / 2.0) / _hop) + 1, w0, _windows);
        int non = _nOn[w1] - _nOn[w0], noff = _nOff[w1] - _nOff[w0];
        if (non < MinWindows || noff < MinWindows) return 0;
        const double bin = 8000.0 / N;
        // Bins are kept inside 2..253 so peak-1 and peak+1 stay valid; the defaults give bins 6 to
        // 188.
        int lo = Math.Max(2, (int)(loHz / bin)), hi = Math.Min(253, (int)(hiHz / bin));
        // Mean key-up energy minus mean key-down energy of a bin.
        double Ex(int q) => (double)(_on[w1 * 256 + q] - _on[w0 * 256 + q]) / non
                          - (double)(_off[w1 * 256 + q] - _off[w0 * 256 + q]) / noff;
        // best starts at 0, so only a bin with more key-up than key-down energy can be the peak.
        int peak = -1; double best = 0;
        for (int q = lo; q <= hi; q++)
        {
            double e = Ex(q);
            if (e > best) { best = e; peak = q; }
        }
        if (peak < 0) return 0;
        // The peak counts only when its excess is at least half of the bin's
        // own key-down level.
        double off = (double)(_off[w1 * 256 + peak] - _off[w0 * 256 + peak]) / noff;
        if (best < 0.5 * off) return 0;
        // The neighbouring excesses refine the peak bin before it is scaled by 15.625 Hz per bin.
        return (peak + ListenTone.Parabola(Ex(peak - 1), best, Ex(peak + 1))) * bin;
    }
}
