/*
 * The streaming form of Resampler: audio arrives in chunks, and each Feed returns the output
 * samples whose whole kernel has now arrived. The tail of the input that later outputs still need
 * is kept between calls, so the chunks join without a seam.
 */
namespace CwDecoder.Core;

/// <summary>Zmiana częstotliwości próbkowania strumienia, kawałek po kawałku.</summary>
public sealed class StreamResampler
{
    readonly int _fsIn, _fsOut;
    readonly Polyphase? _k;
    float[] _hist = [];     // wejście od indeksu _h0
    long _h0;               // indeks wejścia _hist[0]
    long _nIn;              // próbek wejścia razem
    long _nOut;             // próbek wyjścia razem

    public StreamResampler(int fsIn, int fsOut)
    {
        (_fsIn, _fsOut) = (fsIn, fsOut);
        if (fsIn != fsOut) _k = Polyphase.For(fsIn, fsOut);
    }

    /// <summary>Próbki wyjścia, które dał ten kawałek wejścia.</summary>
    public float[] Feed(ReadOnlySpan<float> x)
    {
        if (_k is null) { _nIn += x.Length; return x.ToArray(); }
        var buf = new float[_hist.Length + x.Length];
        _hist.CopyTo(buf, 0);
        x.CopyTo(buf.AsSpan(_hist.Length));
        _nIn += x.Length;
        var outs = new List<float>();
        while (_k.LastInput(_nOut) < _nIn)
            outs.Add(_k.At(buf, _nOut++, _h0));
        // Keep only what the next output still reaches back to.
        long keepFrom = Math.Clamp(_k.FirstInput(_nOut), _h0, _nIn);
        _hist = buf[(int)(keepFrom - _h0)..];
        _h0 = keepFrom;
        return outs.ToArray();
    }
}
