/*
 * Turns per-frame class scores into text by CTC prefix beam search. LogSoftmax converts the
 * model's channel-major output into per-frame log probabilities. Search then advances a set of
 * prefixes frame by frame. Each prefix is a node of a shared prefix tree that carries its
 * blank-ending and non-blank-ending log mass, an accumulated language score and a linked list of
 * emitted characters. Within a frame, Put collects candidates in a flat buffer and merges those
 * that reach the same tree node, and the best `beam` of them become the next frame's prefixes.
 * BeamDecode and NBest both run Search and rank its final prefixes by total mass plus language
 * score.
 */
namespace CwDecoder.Core;

/// <summary>
/// Dekodowanie CTC głowy <c>char</c>: log-softmax wyjścia modelu oraz
/// beam search z prefiksowym scaleniem i opcjonalnym językiem znaków.
/// </summary>
public static class Ctc
{
    /// <summary>
    /// Znak blank CTC (klasa 0 głowy <c>char</c>, alfabet
    /// <see cref="ModelMeta.CtcAlphabet"/>).
    /// </summary>
    public const int Blank = 0;

    /// <summary>-inf w domenie CTC.</summary>
    private const double Neg = -1e30;

    /// <summary>
    /// Log-softmax po osi kanałów: <c>raw</c> długości <c>k*t</c>
    /// (kanał po kanale), wynik [k][t].
    /// </summary>
    public static double[][] LogSoftmax(float[] raw, int k, int t)
    {
        // The input is channel-major, so frame i of channel d is read from raw[d*t+i].
        var x = new double[k][];
        for (int d = 0; d < k; d++)
        {
            x[d] = new double[t];
            for (int i = 0; i < t; i++)
                x[d][i] = raw[d * t + i];
        }
        // Subtracting each frame's maximum before exponentiating keeps every exp argument at or
        // below zero, so large scores cannot overflow the sum.
        var mx = new double[t];
        for (int i = 0; i < t; i++)
        {
            double m = x[0][i];
            for (int d = 1; d < k; d++)
                if (x[d][i] > m)
                    m = x[d][i];
            mx[i] = m;
        }
        var se = new double[t];
        for (int d = 0; d < k; d++)
            for (int i = 0; i < t; i++)
                se[i] += System.Math.Exp(x[d][i] - mx[i]);
        // Each value becomes x - max - log(sum); for two channels scoring 1 and 1 in a frame, max
        // is 1, the sum is 2 and both become -ln 2, whose probabilities add to 1.
        for (int d = 0; d < k; d++)
            for (int i = 0; i < t; i++)
                x[d][i] = x[d][i] - mx[i] - System.Math.Log(se[i]);
        return x;
    }

    /// <summary>
    /// Beam search z prefiksowym scaleniem:
    /// zwraca (tekst, znaki strumieniowe (char, frame, p)).
    /// </summary>
    public static (string Text, List<(char ch, int frame, double gamma)> Chars) BeamDecode(
        double[][] logp, string alphabet, CharLm? lm, double lmW = 0.3,
        int beam = 32, double spaceBonus = 0.0, double prune = -12.0)
    {
        // Rescores every surviving prefix as the log-sum of its blank and non-blank mass plus its
        // language score; keys arrive best first from Search, and the strict comparison keeps the
        // earlier key on ties.
        var (keys, beams) = Search(logp, alphabet, lm, lmW, beam, spaceBonus, prune);

        string best = keys[0];
        double bestScore = double.NegativeInfinity;
        foreach (string k in keys)
        {
            double sc = Lse(beams[k].Pb, beams[k].Pnb) + beams[k].Lm;
            if (sc > bestScore)
            {
                bestScore = sc;
                best = k;
            }
        }

        var chars = new List<(char Ch, int T, double P)>();
        // The character list runs from the newest emission back to the first, so spaces are
        // dropped, each entry's frame log probability is turned back into a probability, and the
        // list is reversed into time order.
        for (var nd = beams[best].Chars; nd != null; nd = nd.Prev)
            if (nd.Ch != ' ')
                chars.Add((nd.Ch, nd.T, System.Math.Exp(nd.Lp)));
        chars.Reverse();
        // Trim only has a trailing space to remove, because Search never extends the empty prefix
        // with a space.
        return (best.Trim(), chars);
    }

    /// <summary>
    /// Lista kandydatów do rerankingu: unikalne teksty z max wyniku
    /// KOŃCOWEGO Pb+Pnb+Lm.
    /// </summary>
    public static List<(string Text, double Score)> NBest(
        double[][] logp, string alphabet, CharLm? lm, double lmW = 0.3,
        int beam = 16, int hyps = 5)
    {
        // Uses no space bonus and a fixed pruning threshold, so only lmW and beam width change the
        // candidate set.
        var (keys, beams) = Search(logp, alphabet, lm, lmW, beam, 0.0, -12.0);
        // Prefixes that differ only by a trailing space trim to the same text, so grouping keeps
        // one entry per text with its best score; empty texts are dropped before the top k are
        // taken.
        return keys
            .Select(p => (Text: p.Trim(),
                          Score: Lse(beams[p].Pb, beams[p].Pnb) + beams[p].Lm))
            .Where(x => x.Text.Length > 0)
            .GroupBy(x => x.Text)
            .Select(g => (Text: g.Key, Score: g.Max(x => x.Score)))
            .OrderByDescending(x => x.Score)
            .Take(hyps)
            .ToList();
    }

    /// <summary>
    /// Node of the prefix tree shared by all beams: a prefix is the path from the root, Len is its
    /// length, and children are found or created per character so equal prefixes reached from
    /// different beams land on one node.
    /// </summary>
    private sealed class Pref
    {
        public readonly Pref? Parent;
        public readonly char Ch;
        public readonly int Len;
        /// <summary>
        /// A, B and N are the context passed to lm.LogP: the last two non-space characters and how
        /// many of them exist, capped at 2; for prefix "CQ D", A is 'Q', B is 'D' and N is 2.
        /// </summary>
        public readonly char A;
        public readonly char B;
        public readonly int N;

        private (char ch, Pref child)[]? _kids;
        private int _nKids;

        /// <summary>
        /// Root constructor: empty prefix with no parent, Len 0 and N 0.
        /// </summary>
        public Pref() { }

        private Pref(Pref parent, char ch)
        {
            Parent = parent;
            Ch = ch;
            Len = parent.Len + 1;
            // Spacja nie zmienia kontekstu LM (a, b, n).
            if (ch == ' ')
            {
                A = parent.A;
                B = parent.B;
                N = parent.N;
            }
            else
            {
                A = parent.B;
                B = ch;
                N = System.Math.Min(2, parent.N + 1);
            }
        }

        public Pref? Find(char ch)
        {
            for (int i = 0; i < _nKids; i++)
                if (_kids![i].ch == ch)
                    return _kids[i].child;
            return null;
        }

        /// <summary>
        /// Always creates a new child without checking for an existing one, so callers look it up
        /// with Find first when a duplicate is possible; the child array starts at two slots and
        /// doubles when full.
        /// </summary>
        public Pref Link(char ch)
        {
            var child = new Pref(this, ch);
            _kids ??= new (char, Pref)[2];
            if (_nKids == _kids.Length)
                Array.Resize(ref _kids, _nKids * 2);
            _kids[_nKids++] = (ch, child);
            return child;
        }

        /// <summary>
        /// Pb and Pnb are log masses of alignments of this prefix ending in blank and in a
        /// non-blank class, Lm the summed language and space scores, Last the class emitted last (0
        /// at the root). They are written only when the node is kept in a beam; a node outside the
        /// current beams holds stale values that no code reads.
        /// </summary>
        public double Pb, Pnb, Lm;
        public int Last;
        public Node? Chars;

        public int Stamp = -1; // sygnatura odwiedzin w ramce
        public int Idx;        // indeks kandydata w ramce

        public override string ToString()
        {
            var a = new char[Len];
            // The walk stops at the root, whose Parent is null, and writes each node's character
            // at position Len-1, filling the string from its end.
            for (var nd = this; nd.Parent != null; nd = nd.Parent)
                a[nd.Len - 1] = nd.Ch;
            return new string(a);
        }
    }

    /// <summary>
    /// One frame candidate: P is its tree node if one already exists, otherwise Parent and Ch
    /// describe the child to create only if the candidate survives selection; S is the negated
    /// total score used for sorting.
    /// </summary>
    private struct Cand
    {
        public Pref? P;
        public Pref Parent;
        public char Ch;
        public double Pb, Pnb, Lm, S;
        public int Last;
        public Node? Chars;

        // Węzeł znaków odroczony: tworzony dopiero, gdy kandydat
        // wejdzie do wiązki.
        public bool Def;
        public char DefCh;
        public double DefLp;
        public Node? DefPrev;
    }

    private sealed class Entry
    {
        public double Pb, Pnb, Lm;
        public int Last;
        public Node? Chars;
    }

    /// <summary>
    /// Immutable link of a character list; beams that share history share the tail nodes.
    /// </summary>
    private sealed class Node(char ch, int t, double lp, Node? prev)
    {
        public readonly char Ch = ch;
        public readonly int T = t;
        public readonly double Lp = lp;
        public readonly Node? Prev = prev;
    }

    /// <summary>
    /// Appends a candidate for frame t or, when node was already stamped with t, log-adds its
    /// masses into the earlier candidate. A null node is always appended, so Search passes null
    /// only when no other candidate in the frame can form the same prefix.
    /// </summary>
    private static void Put(ref Cand[] cand, ref int n, int t,
        Pref? node, Pref parent, char ch, double pb, double pnb, double lmS,
        int last, Node? chars, bool def, double defLp, Node? defPrev)
    {
        if (node is { Stamp: var s } && s == t)
        {
            // Kandydat już jest w tej ramce: log-dodawanie prawdopodobieństw
            // (Lm pierwszego wpisu pozostaje).
            ref Cand c = ref cand[node.Idx];
            c.Pb = Lse(c.Pb, pb);
            c.Pnb = Lse(c.Pnb, pnb);
            // A contribution without non-blank mass, such as the blank step, never replaces the
            // stored character path; otherwise an empty stored path is always replaced, and a
            // defined one only by a path whose last character had a higher frame log probability.
            if (pnb > Neg)
            {
                // Wygrywa ścieżka znaków o wyższym prawdopodobieństwie
                // ostatniego znaku.
                bool curUndef = !c.Def && c.Chars == null;
                bool newUndef = !def && chars == null;
                if (curUndef || (!newUndef &&
                    (def ? defLp : chars!.Lp) > (c.Def ? c.DefLp : c.Chars!.Lp)))
                {
                    c.Chars = chars;
                    c.Def = def;
                    c.DefCh = ch;
                    c.DefLp = defLp;
                    c.DefPrev = defPrev;
                }
            }
            return;
        }

        // The buffer doubles from 256 when a frame produces more candidates; it is reused across
        // frames and never shrinks.
        if (n == cand.Length)
            Array.Resize(ref cand, n * 2);
        cand[n] = new Cand
        {
            P = node,
            Parent = parent,
            Ch = ch,
            Pb = pb,
            Pnb = pnb,
            Lm = lmS,
            Last = last,
            Chars = chars,
            Def = def,
            DefCh = ch,
            DefLp = defLp,
            DefPrev = defPrev,
        };
        if (node != null)
        {
            node.Stamp = t;
            node.Idx = n;
        }
        n++;
    }

    /// <summary>
    /// Returns the final prefixes as strings in ranking order, best first, with their scores copied
    /// into Entry objects keyed by the same strings.
    /// </summary>
    private static (List<string> keys, Dictionary<string, Entry> beams) Search(
        double[][] logp, string alphabet, CharLm? lm, double lmW,
        int beam, double spaceBonus, double prune)
    {
        int kh = logp.Length; // głowa log-softmax: k wierszy po t
        int tn = logp[0].Length;
        // With duplicate characters in the alphabet, two classes extend a prefix to the same text
        // in one frame, so children are then linked eagerly to let the second find and merge with
        // the first; with a unique alphabet, new children are linked only for candidates that
        // survive.
        bool uniq = alphabet.Distinct().Count() == alphabet.Length;

        // The empty prefix starts with probability one ending in blank (log 0) and none ending in
        // a non-blank class.
        var root = new Pref { Pb = 0.0, Pnb = Neg, Lm = 0.0, Last = 0 };
        var beams = new List<Pref> { root };
        var pruned = new List<int>();

        // Bufor kandydatów ramki z indeksem „już jest”.
        var cand = new Cand[256];

        // Indeksy najlepszych kandydatów ramki, rosnąco po S.
        var keep = new int[System.Math.Max(beam, 1)];
        var logpT = logp[Blank];

        for (int t = 0; t < tn; t++)
        {
            pruned.Clear();
            // Only non-blank classes whose frame log probability exceeds prune are tried as
            // extensions; at -12 that means a probability above about 6.1e-6.
            for (int c = 1; c < kh; c++)
                if (logp[c][t] > prune)
                    pruned.Add(c);

            int n = 0;
            foreach (var b in beams)
            {
                // Log-suma dokładnie raz na źródło.
                double cb = Lse(b.Pb, b.Pnb);
                double lb = logpT[t];
                // Blank keeps the prefix: its whole mass times the blank probability goes to Pb of
                // the same node, and this becomes that node's first candidate in the frame.
                Put(ref cand, ref n, t, b, null!, '\0', cb + lb, Neg, b.Lm,
                    b.Last, b.Chars, false, 0, null);
                // Repeating the last class without a blank also keeps the prefix, adding to Pnb
                // only from alignments that already end in that class.
                if (b.Last > 0)
                    Put(ref cand, ref n, t, b, null!, '\0', Neg, b.Pnb + logp[b.Last][t], b.Lm,
                        b.Last, b.Chars, false, 0, null);

                foreach (int c in pruned)
                {
                    char ch = alphabet[c - 1];
                    if (ch == ' ' && b.Len == 0)
                        continue; // brak spacji wiodących
                    if (ch == ' ' && b.Ch == ' ')
                        continue; // brak powtórzeń spacji

                    // A class equal to the last one can start a new character only after a blank,
                    // so only Pb feeds it; for prefix "E" with Pb = ln 0.2 and Pnb = ln 0.5, a new
                    // 'E' starts from ln 0.2 while any other class starts from ln 0.7.
                    double prev = c == b.Last ? b.Pb : cb;
                    if (prev <= Neg)
                        continue;

                    double lmS;
                    if (ch == ' ')
                        lmS = spaceBonus;
                    else
                        lmS = lm != null ? lmW * lm.LogP(b.A, b.B, b.N, ch) : 0.0;

                    // An existing child node, possibly also a current beam, lets Put merge this
                    // extension with any other candidate for the same prefix in this frame.
                    Pref? child = b.Find(ch);
                    if (child == null && !uniq)
                        child = b.Link(ch);
                    // The character node is deferred: the frame log probability and the source's
                    // list are stored, and a Node is allocated only if the candidate is kept.
                    Put(ref cand, ref n, t, child, b, ch, Neg,
                        prev + logp[c][t], b.Lm + lmS, c, null, true,
                        logp[c][t], b.Chars);
                }
            }

            // Selekcja `beam` najlepszych kandydatów (sortowanie przez wstawianie).
            int keepN = 0;
            for (int i = 0; i < n; i++)
            {
                // keep holds candidate indices in ascending S, so keep[0] is the best. A candidate
                // no better than the worst entry of a full list is skipped; otherwise it is
                // inserted by shifting worse entries, overwriting the worst when the list is full,
                // and equal scores never pass an earlier entry.
                double s = -(Lse(cand[i].Pb, cand[i].Pnb) + cand[i].Lm);
                cand[i].S = s;
                if (keepN == beam && s >= cand[keep[keepN - 1]].S)
                    continue;
                int bi = keepN < beam ? keepN++ : keepN - 1;
                while (bi > 0 && cand[keep[bi - 1]].S > s)
                {
                    keep[bi] = keep[bi - 1];
                    bi--;
                }
                keep[bi] = i;
            }

            // Node fields are overwritten only after every candidate of the frame has been built,
            // because candidates read the previous frame's values from those same nodes.
            beams.Clear();
            for (int bi = 0; bi < keepN; bi++)
            {
                ref Cand c = ref cand[keep[bi]];
                // Candidates without a node get their child created now, and a deferred character
                // node is stamped with frame t.
                Pref p = c.P ?? c.Parent.Link(c.Ch);
                p.Pb = c.Pb;
                p.Pnb = c.Pnb;
                p.Lm = c.Lm;
                p.Last = c.Last;
                p.Chars = c.Def
                    ? new Node(c.DefCh, t, c.DefLp, c.DefPrev)
                    : c.Chars;
                beams.Add(p);
            }
        }

        // Keys follow beam order, which is ascending S, so keys[0] is the best prefix.
        var keys = beams.Select(p => p.ToString()).ToList();
        var store = new Dictionary<string, Entry>();
        for (int i = 0; i < keys.Count; i++)
        {
            Pref p = beams[i];
            store[keys[i]] = new Entry
            {
                Pb = p.Pb,
                Pnb = p.Pnb,
                Lm = p.Lm,
                Last = p.Last,
                Chars = p.Chars,
            };
        }
        return (keys, store);
    }

    /// <summary>
    /// Log of the sum of two probabilities given as logs, factoring out the larger: Lse(ln 0.5, ln
    /// 0.5) = ln 0.5 + ln 2 = 0. An operand at or below Neg counts as zero, so the other is
    /// returned unchanged.
    /// </summary>
    private static double Lse(double a, double b)
    {
        if (a < b)
            (a, b) = (b, a);
        return b <= Neg ? a : a + double.LogP1(System.Math.Exp(b - a));
    }
}
