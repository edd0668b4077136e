/*
 * Scores the log probability of a character given up to two preceding characters, using add-k
 * smoothed trigram counts loaded from a JSON file. Load parses the count tables and passes them to
 * the private constructor. The constructor precomputes packed-key lookups and, for ASCII contexts,
 * dense rows of ready logs. LogP answers queries from those tables, padding short contexts with
 * the begin-of-sequence string. It falls back to string-keyed lookups in LogPSlow when that
 * padding gives fewer than two characters.
 */
using System.Text.Json;

namespace CwDecoder.Core;

/// <summary>Character 3-gram LM.</summary>
public sealed class CharLm
{
    /// <summary>
    /// Maps each two-character context to counts of the character that follows it; the fast tables
    /// keep only single-character keys.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, double>> _tri;   // ctx2 -> {char: count}
    private readonly Dictionary<string, double> _ctxTot;
    private readonly double _k;
    /// <summary>
    /// Vocabulary size, taken from the length of the vocab string in the file; it scales k in every
    /// denominator.
    /// </summary>
    private readonly int _vocab;
    private readonly string _bos;

    // Hot path: logP takes the two preceding chars + count + current char. Flat dictionaries
    // keyed by a packed int (or, for printable-ASCII contexts, a 128×128 dense array, no
    // hashing) make the common bigram/trigram lookups allocation-free.
    private readonly bool _fastOk;
    private readonly char _b1, _b2;
    private readonly double _unk;    // log((0 + k) / (0 + k·vocab)) — out-of-context fallback
    private readonly Dictionary<int, (Dictionary<char, double> Counts, double Tot)> _fast = new();
    /// <summary>
    /// Rows stay null for contexts absent from the model; the index fits because both chars are
    /// below 128, so the largest is 127·128+127 = 16383.
    /// </summary>
    private readonly double[][] _dense = new double[16384][];   // index (c1 << 7) | c2 -> per-c3

    private CharLm(Dictionary<string, Dictionary<string, double>> tri, Dictionary<string, double> ctxTot,
        double k, int vocab, string bos)
    {
        _tri = tri; _ctxTot = ctxTot; _k = k; _vocab = vocab; _bos = bos;
        string pad = bos + bos;
        _fastOk = pad.Length >= 2;
        if (!_fastOk) return;
        // _b1 and _b2 are the last two padding chars, so a fast query with fewer than two real
        // chars sees the same context key that LogPSlow builds from _bos + _bos + ctx.
        _b1 = pad[^1];      // pad[-1 + pad.Length]
        _b2 = pad[^2];
        foreach (string c in _tri.Keys.Concat(_ctxTot.Keys).Distinct())
        {
            if (c.Length != 2) continue;
            var counts = new Dictionary<char, double>();
            if (_tri.TryGetValue(c, out var m))
                foreach (var kv in m)
                    if (kv.Key.Length == 1) counts[kv.Key[0]] = kv.Value;
            double tot = _ctxTot.TryGetValue(c, out var t) ? t : 0.0;
            // Shifting by 16 packs the two 16-bit chars into one int, so distinct contexts never
            // share a key.
            _fast[((int)c[0] << 16) | c[1]] = (counts, tot);
            if (c[0] < 128 && c[1] < 128)
            {
                var dense = new double[128];
                for (int c3 = 0; c3 < 128; ++c3)
                {
                    double cnt = counts.TryGetValue((char)c3, out var cc) ? cc : 0.0;
                    // Add-k smoothing: with k = 1 and vocab = 40, a count of 3 in a context
                    // totalling 20 gives log(4 / 60).
                    dense[c3] = Math.Log((cnt + k) / (tot + k * vocab));   // log p(c3 | c1 c2)
                }
                _dense[((int)c[0] << 7) | (int)c[1]] = dense;
            }
        }
        _unk = Math.Log((0.0 + k) / (0.0 + k * vocab));
    }

    public static CharLm Load(string path)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        var root = doc.RootElement;
        var tri = root.GetProperty("tri").EnumerateObject()
            .ToDictionary(p => p.Name, p => p.Value.EnumerateObject().ToDictionary(c => c.Name, c => c.Value.GetDouble()));
        var ctx = root.GetProperty("ctx_tot").EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetDouble());
        return new CharLm(tri, ctx, root.GetProperty("k").GetDouble(),
            root.GetProperty("vocab").GetString()!.Length, root.GetProperty("bos").GetString()!);
    }

    /// <summary>log p(c3 | c1 c2) where n = number of valid preceding chars (0, 1 or 2) and
    /// (a,b) are those chars (a = c1, b = c2; a = b = '\0' when n = 0, i.e. the BOS context).
    /// Allocation-free hot path.</summary>
    public double LogP(char a, char b, int n, char c)
    {
        if (!_fastOk) return LogPSlow(n >= 2 ? $"{a}{b}" : n == 1 ? $"{b}" : "", c);
        // With one real char, it becomes the newer of the pair and is preceded by the last padding
        // char; with none, both slots come from padding.
        if (n == 1) a = _b1;
        else if (n <= 0) { a = _b2; b = _b1; }
        if (a < 128 && b < 128 && c < 128)
        {
            var row = _dense[((int)a << 7) | b];
            if (row != null) return row[c];
            return _unk;   // absent context: (0 + k) / (0 + k·vocab)
        }
        double cnt = 0.0, tot = 0.0;
        // Contexts or chars outside ASCII use the packed-key map; a missing context leaves cnt and
        // tot at zero, which gives the same value as _unk.
        if (_fast.TryGetValue(((int)a << 16) | b, out var fb))
        {
            tot = fb.Tot;
            if (fb.Counts.TryGetValue(c, out double cc)) cnt = cc;
        }
        return Math.Log((cnt + _k) / (tot + _k * _vocab));
    }

    /// <summary>String-context form (kept for callers holding a context string). ctx is the
    /// preceding chars oldest→newest.</summary>
    public double LogP(string ctx, char c)
        => ctx.Length switch
        {
            0 => LogP('\0', '\0', 0, c),
            1 => LogP('\0', ctx[0], 1, c),
            _ => LogP(ctx[^2], ctx[^1], 2, c),
        };

    private double LogPSlow(string ctx, char c)
    {
        string pad = _bos + _bos + ctx;
        string key = pad.Length >= 2 ? pad[^2..] : pad;
        double cnt = _tri.TryGetValue(key, out var m) && m.TryGetValue(c.ToString(), out var n) ? n : 0.0;
        double tot = _ctxTot.TryGetValue(key, out var t) ? t : 0.0;
        return Math.Log((cnt + _k) / (tot + _k * _vocab));
    }
}
