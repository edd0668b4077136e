/*
 * Bundles one model run's per-frame key, edge, frequency and confidence arrays with optional CTC
 * logits, and derives the operator's tone from the tail of the recording.
 */
namespace CwDecoder.Core;
public sealed record Prediction(float[] Key, float[] EdgeUp, float[] EdgeDown, float[] Freq, float[] Conf)
{
    public int Frames => Key.Length;
    /// <summary>Pasmo operatora (Hz) z końca nagrania — mediana toru na ramkach key=1 z ostatnich
    /// lastFrames ramek. 0 gdy ramek key=1 jest mniej niż minFrames.</summary>
    public double ListenHz(int lastFrames = 1500, int minFrames = 25)
    {
        // Taking the shorter of Key and Freq keeps the loop in bounds. For example, 4000 frames
        // with lastFrames 1500 scans frames 2500 to 3999.
        int n = Math.Min(Key.Length, Freq.Length);
        var fr = new List<double>();
        for (int i = Math.Max(0, n - lastFrames); i < n; i++)
            if (Key[i] > 0.5f) fr.Add(Freq[i]);
        return fr.Count >= minFrames ? Stats.Median(fr.ToArray()) : 0;
    }

    /// <summary>Logity CTC [K, steps]. Null, gdy model bez CTC.</summary>
    public float[]? CtcRaw { get; init; }
    public int CtcK { get; init; }
    public int CtcSteps { get; init; }
}
