/*
 * Turns one station at a chosen frequency into real 8 kHz audio in which the station is heard as a
 * tone at toneHz. The private Extract reads the span in blocks and mixes the station to 0 Hz with
 * a phase-continuous oscillator. It then decimates by an integer factor toward 16 kHz, applies a
 * narrow channel low-pass, reaches 8 kHz by integer decimation or by Resampler, and mixes back up
 * to toneHz. Extract returns the whole span scaled to a peak of 0.5. ExtractChunks calls it per
 * chunk with 100 ms margins, unscaled and with one shared phase reference, so consecutive chunks
 * join without phase jumps.
 */
using CwDecoder.Core.Dsp;

namespace CwDecoder.Core.Scan;

/// <summary>Wyodrębnianie pojedynczej stacji z pliku IQ — mieszanie do pasma podstawowego,
/// filtr dolnoprzepustowy i decymacja do 8 kHz. Tak powstaje sygnał do dekodowania.</summary>
public static class Channelizer {
    public const int FsOut = 8000;

    public static IEnumerable<(double T, float[] Chunk)> ExtractChunks(IqFile file, double hz, double t0, double t1,
        double chunkS = 2, double toneHz = 600, double halfWidthHz = 250, CancellationToken ct = default) {
        int fs = file.Info.SampleRate;
        long a0 = Math.Max(0, (long)Math.Round(t0 * fs));
        long end = Math.Min(file.Info.Frames, (long)Math.Round(t1 * fs));
        // Chunk length is rounded to whole seconds, at least one; e.g. chunkS 2.4 gives 2 s.
        long step = Math.Max(1, (long)Math.Round(chunkS)) * fs;
        long pad = (long)Math.Ceiling(0.1 * fs);                   // 100 ms, żeby filtr nie szczypał brzegów
        for (long s = a0; s < end && !ct.IsCancellationRequested; s += step) {
            // a is the chunk end, and b and c are the chunk bounds widened by the margin and
            // clamped to the file.
            long a = Math.Min(end, s + step), b = Math.Max(0, s - pad), c = Math.Min(file.Info.Frames, a + pad);
            // Passing a0 as the phase reference and skipping normalisation keeps tone phase and
            // gain the same across chunks.
            var audio = Extract(file, hz, (double)b / fs, (double)c / fs, toneHz, halfWidthHz, a0, normalize: false);
            // i0 is where the chunk starts inside the padded output and i1 is its length; e.g. at
            // 48 kHz with s = 96000, b = 91200, so i0 = 800 and i1 = 16000 for a 2 s chunk.
            int i0 = (int)Math.Round((s - b) * (double)FsOut / fs), i1 = (int)Math.Round((a - s) * (double)FsOut / fs);
            // An empty or too short result ends the sequence.
            if (i0 >= audio.Length) break;
            i1 = Math.Min(i1, audio.Length - i0);
            yield return ((double)s / fs, audio.AsSpan(i0, i1).ToArray());
        }
    }

    /// <summary>
    /// Scales the result to a peak of 0.5 and takes the span start as the phase reference.
    /// </summary>
    public static float[] Extract(IqFile file, double hz, double t0, double t1, double toneHz = 600, double halfWidthHz = 250)
        => Extract(file, hz, t0, t1, toneHz, halfWidthHz, null, normalize: true);

    private static float[] Extract(IqFile file, double hz, double t0, double t1, double toneHz, double halfWidthHz,
            long? phaseRef, bool normalize) {
        var info = file.Info;
        int fs = info.SampleRate;
        long a0 = Math.Max(0, (long)Math.Round(t0 * fs));
        // After clamping to the file, spans shorter than 100 ms return an empty array.
        long a1 = Math.Min(info.Frames, (long)Math.Round(t1 * fs));
        long pr = phaseRef ?? a0;                       // faza względem początku całego wyciągu —
        // kolejne fragmenty sklejają się bez skoków fazy
        if (a1 - a0 < fs / 10) return [];

        double off = hz - info.CenterHz;

        // Decymacja dwuetapowa: najpierw tanim filtrem do okolic 16 kHz (filtry symetryczne —
        // liniowa faza nie przesuwa sygnału w czasie), potem właściwym filtrem kanałowym do 8 kHz.
        int f1 = 1;
        // f1 is the largest divisor of fs not above fs/16000, or 1; e.g. 48000 gives 3 and fs1
        // 16000, 192000 gives 12, and 44100 gives 2 and fs1 22050.
        for (int f = fs / 16000; f >= 2; f--) if (fs % f == 0) { f1 = f; break; }      // największy dzielnik
        int fs1 = fs / f1;
        // The anti-alias filter has 4·f1+1 taps and a cutoff of 0.5/f1 cycles per input sample;
        // without decimation it is a single pass-through tap.
        double[] s1 = f1 > 1 ? LowPass(4 * f1 + 1, 0.5 * fs1 / fs) : [1.0];            // odcina powyżej fs1/2
        int half1 = (s1.Length - 1) / 2;

        // okno z marginesami potrzebnymi jądru filtra; filtr liczy się tylko dla próbek na wyjściu
        long m1 = (a1 - a0 + f1 - 1) / f1;
        // m1 = ceil((a1 - a0)/f1) decimated samples, and output j is centred on input frame a0 +
        // j·f1.
        var yr = new float[m1];
        var yi = new float[m1];
        // The negative angular step moves the station's offset down to 0 Hz.
        double w = -2 * Math.PI * off / fs;

        // bloki po 32768 próbek wyjściowych, kolejno jeden po drugim — pamięć na blok pozostaje mała
        Parallel.For(0, (int)((m1 + 32768 - 1) / 32768), new ParallelOptions { MaxDegreeOfParallelism = 1 }, b => {
            long j0 = b * 32768L, j1 = Math.Min(m1, j0 + 32768);
            // Each block reads half1 extra frames on both sides of its outputs; frames outside
            // a0..a1 stay zero, so the filter sees silence beyond the span.
            long f0 = a0 + j0 * f1 - half1, f9 = a0 + (j1 - 1) * f1 + half1 + 1;
            int n = (int)(f9 - f0);
            var fr = new float[n];
            var fi = new float[n];
            long ra = Math.Max(f0, a0), rb = Math.Min(f9, a1);
            if (rb > ra) file.Read(ra, fr.AsSpan((int)(ra - f0), (int)(rb - ra)), fi.AsSpan((int)(ra - f0), (int)(rb - ra)));
            var mr = new double[n];
            var mi = new double[n];
            double wr = 1, wi = 0;
            (double sw, double cw) = Math.SinCos(w);
            for (int i = 0; i < n; i++) {
                if ((i & 4095) == 0) {   // co 4096 próbek faza liczona od nowa względem pr — błąd obrotu nie narasta
                    (double s, double c) = Math.SinCos(w * ((f0 + i - pr) % 1099511627776L));
                    wi = s; wr = c;
                }
                // przesunięcie stacji do zera
                mr[i] = fr[i] * wr - fi[i] * wi;
                mi[i] = fr[i] * wi + fi[i] * wr;
                double rr = wr * cw - wi * sw;   // e^{-jw(i+1)} — obrót, bez funkcji trygonometrycznych
                wi = wr * sw + wi * cw;
                wr = rr;
            }
            // splot liczony tylko dla co f1-tej próbki — wyjścia decymacji
            for (long j = j0; j < j1; j++) {
                // Output j sits at block offset (j - j0)·f1 and the read began half1 earlier, so
                // the symmetric kernel is centred on frame a0 + j·f1.
                int o0 = (int)(j - j0) * f1;
                double ar = 0, ai = 0;
                for (int i = 0; i < s1.Length; i++) { ar += s1[i] * mr[o0 + i]; ai += s1[i] * mi[o0 + i]; }
                yr[j] = (float)ar;
                yi[j] = (float)ai;
            }
        });

        // właściwy filtr kanałowy na fs1 — oddziela stację od sąsiednich sygnałów i szumu
        double cut = Math.Clamp(0.6 * halfWidthHz, 50, 150);
        // With halfWidthHz 250, cut is 150 Hz; at fs1 16000 this gives 353 taps and a cutoff of
        // 325 Hz, halfWidthHz plus half the transition. The | 1 keeps the tap count odd.
        int taps = (int)Math.Ceiling(3.3 * fs1 / cut) | 1;
        double[] h = LowPass(taps, (halfWidthHz + cut / 2) / fs1);
        int half = (taps - 1) / 2;

        // gdy 8 kHz dzieli fs1 — splot tylko dla próbek wyjściowych; inaczej filtr na całym
        // strumieniu i przepróbkowanie
        float[] xr, xi;
        if (fs1 % FsOut == 0) {
            // e.g. fs1 16000 gives dc 2.
            int dc = fs1 / FsOut;
            long nOut = (m1 + dc - 1) / dc;
            xr = new float[nOut];
            xi = new float[nOut];
            for (long j = 0; j < nOut; j++) {
                long m = j * dc - half;
                // lo and hi drop taps that would fall outside the decimated signal, treating it as
                // zero beyond its ends; output j is centred on sample j·dc.
                int lo = (int)Math.Max(0, -m), hi = (int)Math.Min(taps, m1 - m);
                double ar = 0, ai = 0;
                for (int i = lo; i < hi; i++) { ar += h[i] * yr[m + i]; ai += h[i] * yi[m + i]; }
                xr[j] = (float)ar;
                xi[j] = (float)ai;
            }
        } else {
            var wir = new float[m1];
            var wii = new float[m1];
            for (long m = 0; m < m1; m++) {
                long ms = m - half;
                int lo = (int)Math.Max(0, -ms), hi = (int)Math.Min(taps, m1 - ms);
                double ar = 0, ai = 0;
                for (int i = lo; i < hi; i++) { ar += h[i] * yr[ms + i]; ai += h[i] * yi[ms + i]; }
                wir[m] = (float)ar;
                wii[m] = (float)ai;
            }
            xr = Resampler.Resample(wir, fs1, FsOut);
            xi = Resampler.Resample(wii, fs1, FsOut);
        }
        // przesunięcie do tonu toneHz; faza liczona od pr, więc fragmenty się sklejają
        var wy = new float[Math.Min(xr.Length, xi.Length)];

        // peak starts above zero so a silent span is scaled without dividing by zero.
        double wc = 2 * Math.PI * toneHz / FsOut, peak = 1e-12;
        // firstPhase is a0's distance from pr in 8 kHz samples, so a chunk that starts later
        // continues the same tone phase.
        double firstPhase = (a0 - pr) * (double)FsOut / fs;
        // For a whole-hertz tone, 8e6 samples hold 1000·toneHz full cycles, so the modulo keeps
        // the argument small without changing the phase.
        for (int i = 0; i < wy.Length; i++) {
            (double s, double c) = Math.SinCos(wc * ((i + firstPhase) % 8e6));
            // Real part of the complex baseband multiplied by e^(j·wc·t), which places the station
            // at toneHz in real audio.
            wy[i] = (float)(xr[i] * c - xi[i] * s);
            peak = Math.Max(peak, Math.Abs(wy[i]));
        }
        if (!normalize) return wy;
        float g = (float)(0.5 / peak);
        for (int i = 0; i < wy.Length; i++) wy[i] *= g;
        return wy;
    }

    /// <summary>Filtr dolnoprzepustowy metodą okna (Hamming), znormalizowany do zysku 1.0 przy DC.</summary>
    public static double[] LowPass(int taps, double cutoff) {
        // cutoff w cyklach na próbkę, <0.5
        var h = new double[taps];
        double m = (taps - 1) / 2.0, sum = 0;
        for (int i = 0; i < taps; i++) {
            double k = i - m;
            // The centre tap uses the sinc limit 2·cutoff, avoiding a division by zero.
            double sinc = Math.Abs(k) < 1e-12 ? 2 * cutoff : Math.Sin(2 * Math.PI * cutoff * k) / (Math.PI * k);
            h[i] = sinc * (0.54 - 0.46 * Math.Cos(2 * Math.PI * i / (taps - 1)));
            sum += h[i];
        }
        for (int i = 0; i < taps; i++) h[i] /= sum;                // zysk DC = 1
        return h;
    }
}
