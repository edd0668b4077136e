/*
 * Bounded store of the most recent audio samples, guarded by a lock on the buffer. Add writes
 * around a circular buffer, and Last copies out the newest samples in time order.
 */
namespace CwDecoder.Core.Dsp;

/// <summary>Fixed-capacity time-domain ring for the listen capture. Overwrites oldest when full,
/// so a capture on a quiet band can't grow without bound; <see cref="Last(int)"/> returns a snapshot.</summary>
public sealed class AudioRing
{
    private readonly float[] _buf;
    private int _next, _count;
    public AudioRing(int capacity) => _buf = new float[capacity];
    public void Add(ReadOnlySpan<float> x)
    {
        lock (_buf)
        {
            // Input at least as long as the buffer keeps only its last capacity samples, since the
            // older ones would be overwritten anyway.
            if (x.Length >= _buf.Length) x = x[^_buf.Length..];
            int first = Math.Min(x.Length, _buf.Length - _next);
            x[..first].CopyTo(_buf.AsSpan(_next));
            // The part that runs past the end of the buffer wraps to the start.
            x[first..].CopyTo(_buf);
            _next = (_next + x.Length) % _buf.Length;
            _count = Math.Min(_buf.Length, _count + x.Length);
        }
    }
    public void Clear() { lock (_buf) _next = _count = 0; }
    public float[] Last(int n)
    {
        lock (_buf)
        {
            n = Math.Min(n, _count);
            var o = new float[n];
            // Start of the newest n samples. The double modulo keeps the index non-negative when
            // _next - n is negative.
            int s = ((_next - n) % _buf.Length + _buf.Length) % _buf.Length;
            int first = Math.Min(n, _buf.Length - s);
            Array.Copy(_buf, s, o, 0, first);
            Array.Copy(_buf, 0, o, first, n - first);
            return o;
        }
    }
}
