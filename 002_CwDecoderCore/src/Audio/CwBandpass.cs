/*
 * Band-pass filter around a CW tone. Set turns the tone and width into band edges and maps a
 * 4th-order Butterworth lowpass to band-pass poles. It then bilinear-transforms each kept pole
 * into one second-order section and scales that section. Process runs samples through the sections
 * in series and keeps their state across calls.
 */
using System.Numerics;

namespace CwDecoder.Core.Audio;

/// <summary>Butterworth band-pass from a 4th-order analogue prototype: one biquad (direct form II transposed)
/// per upper-half-plane band-pass pole, bilinear-transformed and scaled to unity gain at the tone.
/// Isolates one CW signal from traffic on either side; phase is irrelevant to the detector.</summary>
public sealed class CwBandpass
{
    private const int Order = 4; // prototype order; one section per resulting upper-half-plane pole
    private readonly int _fs;
    private (double G, double B1, double B2)[] _sec = Array.Empty<(double G, double B1, double B2)>();
    private readonly double[] _s1 = new double[Order], _s2 = new double[Order];

    public double ToneHz { get; private set; }
    public double WidthHz { get; private set; }

    public CwBandpass(int fs, double toneHz, double widthHz)
    {
        _fs = fs;
        Set(toneHz, widthHz);
    }

    /// <summary>Retunes — cheap enough to call per spectrum pick.</summary>
    public void Set(double toneHz, double widthHz)
    {
        ToneHz = toneHz;
        WidthHz = widthHz;
        // Edges are held at least 20 Hz from DC and Nyquist; tone 700 with width 200 gives 600 and
        // 800 Hz.
        double lo = Math.Max(toneHz - widthHz / 2, 20), hi = Math.Min(toneHz + widthHz / 2, _fs / 2.0 - 20);
        // Pre-warped edge frequencies in rad/s for the bilinear transform; wo2Sq is the squared
        // geometric centre.
        double wo = 2 * _fs * Math.Tan(Math.PI * lo / _fs), wo2 = 2 * _fs * Math.Tan(Math.PI * hi / _fs);
        double bw = wo2 - wo, wo2Sq = wo * wo2;

        // analogue lowpass prototype (order 4, unit cutoff) -> band-pass poles
        var poles = new List<Complex>();
        for (int k = 0; k < Order; k++)
        {
            var proto = Complex.FromPolarCoordinates(1, Math.PI * (2 * k + Order + 1) / (2 * Order));
            var p = proto * bw;
            // Each prototype pole p, scaled by the bandwidth, splits into the two roots of s² -
            // p·bw·s + wo2Sq = 0. Only the upper-half-plane root of each pair is kept, because the
            // real coefficients imply its conjugate.
            var disc = Complex.Sqrt(p * p - 4 * wo2Sq);
            foreach (var root in new[] { (p + disc) / 2, (p - disc) / 2 })
                if (root.Imaginary > 0) poles.Add(root);
        }

        var w1 = 2 * Math.PI * toneHz / _fs;
        var z1 = Complex.FromPolarCoordinates(1, -w1);
        _sec = poles.Select(sp =>
        {
            var z = ((2 * _fs + sp) / (2 * _fs - sp));
            // A conjugate pole pair gives the denominator 1 + a1 z⁻¹ + a2 z⁻², with a2 the squared
            // pole radius.
            double a1 = -2 * z.Real, a2 = z.Magnitude * z.Magnitude;
            // unity gain at tone frequency
            var resp = (1 - z1 * z1) / (1 + a1 * z1 + a2 * z1 * z1);
            // The response is evaluated at z⁻¹ = e^(-jω) with the section numerator 1 - z⁻², which
            // puts zeros at DC and Nyquist.
            var g = 1.0 / resp.Magnitude;
            return (G: g, B1: a1, B2: a2);
        }).ToArray();
    }

    public float[] Process(ReadOnlySpan<float> x)
    {
        var y = new float[x.Length];
        for (int i = 0; i < x.Length; i++)
        {
            double v = x[i];
            for (int s = 0; s < _sec.Length; s++)
            {
                var (g, b1, b2) = _sec[s];
                // Transposed direct form II of g(1 - z⁻²)/(1 + b1 z⁻¹ + b2 z⁻²). Set leaves _s1
                // and _s2 untouched, so a retune continues from the current state.
                double u = g * v + _s1[s];
                _s1[s] = -b1 * u + _s2[s];
                _s2[s] = -g * v - b2 * u;
                v = u;
            }
            y[i] = (float)v;
        }
        return y;
    }
}
