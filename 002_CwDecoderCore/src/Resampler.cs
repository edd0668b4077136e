/*
 * Band-limited resampling between any two integer rates. Output sample n sits at input time
 * n·fsIn/fsOut; it is a windowed-sinc sum of the input around that point, with the cut-off at the
 * lower Nyquist rate so a downsampled signal does not alias. The kernel is tabled per phase of the
 * rational ratio, and the ratio's phases repeat, so each output needs one short dot product.
 */
namespace CwDecoder.Core;

/// <summary>Zmiana częstotliwości próbkowania całego bufora.</summary>
public static class Resampler
{
    /// <summary>x przy fsIn → fsOut; długość n·fsOut/fsIn (w dół).</summary>
    public static float[] Resample(float[] x, int fsIn, int fsOut)
    {
        if (fsIn == fsOut) return (float[])x.Clone();
        var k = Polyphase.For(fsIn, fsOut);
        var y = new float[(int)((long)x.Length * fsOut / fsIn)];
        for (int n = 0; n < y.Length; n++) y[n] = k.At(x, n, 0);
        return y;
    }
}

/// <summary>Jądro okienkowanego sinc w fazach stosunku fsOut/fsIn = L/M.</summary>
internal sealed class Polyphase
{
    const int HalfZeros = 16;           // przejścia przez zero sinc po każdej stronie
    public readonly int L, M, Half;     // fazy, krok wejścia, połowa szerokości w próbkach wejścia
    readonly float[][] _taps;           // faza → 2·Half wag dla x[base-Half+1 .. base+Half]

    static readonly Dictionary<(int, int), Polyphase> Cache = new();

    public static Polyphase For(int fsIn, int fsOut)
    {
        lock (Cache)
        {
            if (!Cache.TryGetValue((fsIn, fsOut), out var k)) Cache[(fsIn, fsOut)] = k = new Polyphase(fsIn, fsOut);
            return k;
        }
    }

    Polyphase(int fsIn, int fsOut)
    {
        int g = Gcd(fsIn, fsOut);
        L = fsOut / g; M = fsIn / g;
        // Cut-off relative to the input rate: below both Nyquist rates, with a little room.
        double fc = 0.5 * Math.Min(1.0, (double)fsOut / fsIn) * 0.92;
        Half = (int)Math.Ceiling(HalfZeros / (2 * fc));
        // Many phases (e.g. 44100 → 8000 has 80) are tabled; very fine ratios are rounded to 1024.
        int phases = Math.Min(L, 1024);
        _taps = new float[phases][];
        for (int p = 0; p < phases; p++)
        {
            double frac = (double)p / phases;    // input position is base + frac
            var w = new float[2 * Half];
            for (int i = 0; i < w.Length; i++)
            {
                double d = (i - Half + 1) - frac;   // offset of the tap from the output point
                double u = d / (Half + 1);
                double win = Math.Abs(u) >= 1 ? 0 : 0.42 + 0.5 * Math.Cos(Math.PI * u) + 0.08 * Math.Cos(2 * Math.PI * u);
                double a = 2 * Math.PI * fc * d;
                w[i] = (float)(2 * fc * (d == 0 ? 1 : Math.Sin(a) / a) * win);
            }
            _taps[p] = w;
        }
    }

    /// <summary>Wyjście n; <paramref name="x0"/> = indeks wejścia, od którego zaczyna się x.</summary>
    public float At(ReadOnlySpan<float> x, long n, long x0)
    {
        long num = n * M;
        long b = num / L;
        var w = _taps[(int)(num % L * _taps.Length / L)];
        long from = b - Half + 1 - x0;
        double s = 0;
        for (int i = 0; i < w.Length; i++)
        {
            long j = from + i;
            if (j >= 0 && j < x.Length) s += w[i] * x[(int)j];
        }
        return (float)s;
    }

    /// <summary>Ostatni indeks wejścia, którego potrzebuje wyjście n.</summary>
    public long LastInput(long n) => n * M / L + Half;

    /// <summary>Pierwszy indeks wejścia, którego potrzebuje wyjście n.</summary>
    public long FirstInput(long n) => n * M / L - Half + 1;

    static int Gcd(int a, int b) { while (b != 0) (a, b) = (b, a % b); return a; }
}
