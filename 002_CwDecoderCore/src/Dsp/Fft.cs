/*
 * Forward discrete Fourier transform without scaling, computed in place. The array length must be
 * a power of two, and im must be as long as re.
 */
using System.Numerics;

namespace CwDecoder.Core.Dsp;

/// <summary>Iterative radix-2 complex FFT in place over split real/imag arrays.</summary>
public static class Fft
{
    public static void Transform(double[] re, double[] im)
    {
        int n = re.Length;
        // Bit-reversal permutation: j tracks the reversed index of i, and each pair is swapped
        // once.
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; j ^= bit, bit >>= 1) { }
            j ^= bit;
            if (i < j) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); }
        }
        // Butterfly stages of doubling length. The twiddle factor is advanced by complex
        // multiplication by e^(-2πi/len) rather than by recomputing sine and cosine.
        for (int len = 2; len <= n; len <<= 1)
        {
            double ang = -2 * Math.PI / len;
            double wlenR = Math.Cos(ang), wlenI = Math.Sin(ang);
            for (int i = 0; i < n; i += len)
            {
                double wr = 1, wi = 0;
                for (int k = 0; k < len / 2; k++)
                {
                    int a = i + k, b = i + k + len / 2;
                    double ur = re[b] * wr - im[b] * wi, ui = re[b] * wi + im[b] * wr;
                    re[b] = re[a] - ur; im[b] = im[a] - ui;
                    re[a] += ur; im[a] += ui;
                    double t = wr * wlenR - wi * wlenI; wi = wr * wlenI + wi * wlenR; wr = t;
                }
            }
        }
    }
}
