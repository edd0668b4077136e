/*
 * Estimates the level of a dB spectrum row by taking the 80th percentile inside overlapping 600 Hz
 * windows and keeping the highest.
 */
namespace CwDecoder.Core.Dsp;

/// <summary>Highest 80th percentile over 600-Hz windows of a dB row, from 150 Hz up to 3000 Hz.</summary>
public static class SpectrumFloor
{
    public const double WindowHz = 600, FirstHz = 150;
    public const double MaxHz = 3000;

    public static float Level(float[] rowDb, double binHz)
    {
        double top = Math.Min(MaxHz, rowDb.Length * binHz);
        var win = new float[(int)Math.Ceiling(WindowHz / binHz) + 1];
        float best = float.NegativeInfinity;
        // Windows start at 150, 300, 600, 900 Hz and so on in 300 Hz steps, as long as the whole
        // window fits below top. With 3.906 Hz bins, each window holds 153 values.
        for (double lo = FirstHz; lo + WindowHz <= top; lo = lo < 300 ? 300 : lo + 300)
        {
            int a = (int)(lo / binHz), n = Math.Min(win.Length, Math.Min((int)(WindowHz / binHz), rowDb.Length - a));
            if (n <= 0) break;
            Array.Copy(rowDb, a, win, 0, n);
            Array.Sort(win, 0, n);
            best = Math.Max(best, win[(int)(n * 0.8)]);
        }
        // If no window fits, the row's overall 80th percentile is used; an empty row gives 0.
        if (!float.IsNegativeInfinity(best)) return best;
        var s = (float[])rowDb.Clone();
        Array.Sort(s);
        return s.Length == 0 ? 0 : s[(int)(s.Length * 0.8)];
    }
}
