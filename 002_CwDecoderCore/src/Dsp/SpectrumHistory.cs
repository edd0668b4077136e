/*
 * Keeps the last capacity spectrum rows under a lock, so one thread can add rows while another
 * reads a stable list of them.
 */
namespace CwDecoder.Core.Dsp;

/// <summary>Rows are kept oldest-first in a fixed ring; <see cref="Snapshot"/> copies the row references
/// under lock, without copying the rows themselves.</summary>
public sealed class SpectrumHistory
{
    private readonly float[][] _ring;
    private int _next, _count;
    private long _total;

    public SpectrumHistory(int capacity = 600) => _ring = new float[capacity][];

    /// <summary>
    /// Total counts every row ever added and is not reset by Clear.
    /// </summary>
    public long Total { get { lock (_ring) return _total; } }

    public void Add(float[] row)
    {
        lock (_ring)
        {
            // Rows are stored by reference, so changing an array after adding it changes the
            // history too.
            _ring[_next] = row;
            _next = (_next + 1) % _ring.Length;
            if (_count < _ring.Length) _count++;
            _total++;
        }
    }

    public void Clear() { lock (_ring) { Array.Clear(_ring); _next = _count = 0; } }

    /// <summary>Oldest-first.</summary>
    public List<float[]> Snapshot(int maxRows = int.MaxValue)
    {
        lock (_ring)
        {
            int n = Math.Min(maxRows, _count);
            var o = new List<float[]>(n);
            // Takes the newest n rows, starting n places behind _next, and lists them
            // oldest-first.
            for (int k = n; k > 0; k--) o.Add(_ring[(_next - k + _ring.Length) % _ring.Length]);
            return o;
        }
    }
}
