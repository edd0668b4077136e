/*
 * Decodes a sample buffer in five-second chunks through a LiveDecoder, as live input would arrive.
 * Each chunk raises Updated with the decoder state and the share of samples consumed. RawSamples
 * gets each untouched chunk before Preprocess runs. After the last chunk, files no longer than
 * FullMaxS get a second pass with the full pipeline, whose result is returned; otherwise the
 * method returns null.
 */
using CwDecoder.Core;

namespace CwDecoder.App.Engine;

/// <summary>
/// Dekodowanie pliku kawałkami po 5 s (jak na żywo): <see cref="Updated"/> po
/// każdym kawałku, surowe 5 s przed obróbką → zbieracz. Plik do 10 min jest
/// potem ponownie decodowany caly (pipeline <c>full</c>) — dokładniejszy
/// wynik (osobny bufor pipeline'u). Poza zakresem: zatrzymanie zostawia
/// to, co zdążyło dojechać.
/// </summary>
public sealed class FileDecodeJob
{
    /// <summary>Dekodowany plik wczytywany jest partiami tej długości.</summary>
    public const double StepS = 5;

    /// <summary>Do tej długości plik jest decodowany drugi raz caly.</summary>
    public const double FullMaxS = 600;

    /// <summary>
    /// Raised after each chunk with the decoder state and the fraction of samples consumed, from
    /// above 0 up to 1.
    /// </summary>
    public event Action<LiveState, double>? Updated;
    public event Action<float[], int>? RawSamples;
    public event Action? FinalPassStarted;

    /// <summary>Obróbka 5 s (kartkontrol), przed decoderem i przed surowymi.</summary>
    public Func<float[], float[]>? Preprocess { get; set; }

    /// <summary>Korekta strojenia [Hz] podawana razem z obróbką; null = bez korekty.</summary>
    public Func<double>? ToneOffset { get; set; }

    /// <summary>Obróbka całego pliku przed decodem pass 2 (kartkontrol 'w').</summary>
    public Func<float[], float[]>? FullPreprocess { get; set; }

    /// <summary>Filtr strojony kliknięciem ('8'); true → blok idzie do dekodera.</summary>
    public volatile Func<double, bool>? KeepTone;

    /// <summary>
    /// Checked before each chunk; while set, the loop sleeps in 50 ms steps but still ends on
    /// cancellation.
    /// </summary>
    public volatile bool Paused;

    /// <summary>Długość pliku w sekundach.</summary>
    public static double DurationS(float[] x, int fs) => (double)x.Length / fs;

    public DecodeResult? Run(float[] x, int fs, Pipeline live, Pipeline? full, double windowS,
        double commitDelayS, CancellationToken ct)
    {
        var dec = new LiveDecoder(live, fs, windowS, commitDelayS);
        // Chunk length in samples: fs = 8000 gives 40000, so a 12 s file is read as 40000, 40000
        // and 16000 samples.
        int step = (int)(fs * StepS);
        for (int pos = 0; pos < x.Length; pos += step)
        {
            while (Paused && !ct.IsCancellationRequested)
                Thread.Sleep(50);
            ct.ThrowIfCancellationRequested();
            int n = Math.Min(step, x.Length - pos);
            var chunk = new float[n];
            Array.Copy(x, pos, chunk, 0, n);
            RawSamples?.Invoke(chunk, fs);
            float[] input = Preprocess is { } pp ? pp(chunk) : chunk;
            // The tone offset applies only when Preprocess runs; without it the offset is forced
            // to 0.
            dec.ToneOffsetHz = Preprocess is null ? 0 : ToneOffset?.Invoke() ?? 0;
            dec.Feed(input);
            dec.KeepTone = KeepTone;
            // Only the final chunk calls Flush so pending symbols are committed; earlier chunks
            // call Update.
            var state = pos + n >= x.Length ? dec.Flush() : dec.Update();
            Updated?.Invoke(state, (double)(pos + n) / x.Length);
        }

        // Null means no second pass: there is no full pipeline, or the file is longer than
        // FullMaxS, e.g. 601 s.
        if (full is null || DurationS(x, fs) > FullMaxS)
            return null;
        ct.ThrowIfCancellationRequested();
        FinalPassStarted?.Invoke();
        var src = FullPreprocess is { } f ? f(x) : x;
        return full.Decode(src, fs);
    }
}
