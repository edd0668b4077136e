/*
 * Turns per-frame key, confidence and frequency tracks into decoded text. DecodeOnce gates
 * islands, cuts each into marks carrying evidence, median frequency and median level, and groups
 * them by operator (diarization) or by station. It estimates timing per group, beam-decodes each
 * piece, joins the texts, then runs boundary repair, consistency and dictionary correction in that
 * order. Decode wraps this in an optional two-pass context decode and optional repeat stacking.
 * CharFeatures and CharConf score single characters with a logistic model, and DisplayOps produces
 * operator-labelled spans only.
 */
using CwDecoder.Core.Dsp;
using static CwDecoder.Core.Morse;

namespace CwDecoder.Core;

public sealed partial class Stage2
{
    /// <summary>Per-character confidence features: f0=mark log-likelihood, f1=intra-character gap
    /// log-likelihood, f2=adjacent-gap log-likelihood, f3=sum of ln(1-pnoise), f4=|n-len|,
    /// f5=clamped mean mark level / 10, f6=len, f7=template flag.</summary>
    public static double[] CharFeatures(List<Mark> marks, (double Item1, double Item2)[] mll, double[] pnoise,
        Timing t, string code, int a, int b, bool tmpl)
    {
        // n counts the marks in [a,b) and len counts the code elements; they differ when the marks
        // did not align one-to-one with the code.
        int n = b - a, len = code.Length;
        double am = 0;
        // When the counts match, each mark is scored as a dot (Item1) or a dash (Item2) according
        // to its code element.
        if (n == len)
        {
            for (int i = 0; i < n; i++)
                am += code[i] == '.' ? mll[a + i].Item1 : mll[a + i].Item2;
        }
        else
        {
            // On a count mismatch each mark takes its better hypothesis, so am no longer depends
            // on the code.
            for (int k = a; k < b; k++) am += Math.Max(mll[k].Item1, mll[k].Item2);
        }
        double fm = 0;
        // Sums over the n-1 gaps inside the character; a one-mark character leaves fm at 0.
        for (int j = a; j < b - 1; j++) fm += GapLl(t, marks[j + 1].T0 - marks[j].T1).Item1; // gap=True
        double gap = 0;
        // The outer gaps on either side are added only where a neighbouring mark exists, each as
        // the log-sum-exp of GapLl's Item2 and Item3.
        if (a > 0)
        {
            var g = GapLl(t, marks[a].T0 - marks[a - 1].T1);
            gap += Lse(g.Item2, g.Item3);
        }
        if (b < marks.Count)
        {
            var g = GapLl(t, marks[b].T0 - marks[b - 1].T1);
            gap += Lse(g.Item2, g.Item3);
        }
        double l0 = 0;
        for (int i = a; i < b; i++) l0 += Math.Log(1.0 - pnoise[i]);
        double lvl = 0;
        for (int i = a; i < b; i++) lvl += marks[i].Level;
        // Mean mark level over the character's n marks.
        lvl /= n;
        // The level is clamped to [-10, 25] before dividing by 10, so f5 lies in [-1, 2.5]; a mean
        // level of 30 gives 2.5.
        return new[] { am, fm, gap, l0, Math.Abs(n - len),
			Math.Min(Math.Max(lvl, -10.0), 25.0) / 10.0, len, tmpl ? 1.0 : 0.0 };
    }

    /// <summary>
    /// Logistic model: only the first ConfW.Length features are weighted, summed with ConfB, and
    /// passed through a sigmoid.
    /// </summary>
    public static double CharConf(double[] f)
    {
        double s = 0;
        for (int i = 0; i < ConfW.Length; i++) s += ConfW[i] * f[i];
        double z = ConfB + s;
        // The negated comparison also sends a NaN z to 0; z = 0 gives 0.5, z = 2 about 0.88.
        return !(z > -50) ? 0.0 : 1.0 / (1.0 + Math.Exp(-z));
    }

    /// <summary>Mark index range [c0,c1) of each decoded character's marks (template characters via
    /// their emission alignment).</summary>
    private static List<(int, int)> CharRanges(List<Mark> marks, List<DecodedChar> ct)
    {
        // Maps exact start and end times to mark indices, so a character's T0 and T1 must equal
        // some mark's times exactly; duplicate times keep the last index.
        var idx0 = new Dictionary<double, int>();
        var idx1 = new Dictionary<double, int>();
        for (int i = 0; i < marks.Count; i++) { idx0[marks[i].T0] = i; idx1[marks[i].T1] = i; }
        var ranges = new List<(int, int)>();
        foreach (var d in ct)
        {
            if (d.Tmpl is null) { ranges.Add((idx0[d.T0], idx1[d.T1] + 1)); continue; }
            // For a template character, cum is the number of code elements of g before position j;
            // if g[0] is a character coded ".-" and j = 1, cum = 2.
            var (lo, hi, j, g, em) = d.Tmpl.Value;
            int cum = g[..j].Sum(ch => Table[ch].Length);
            int len = Table[g[j]].Length;
            // em pairs an element position with a mark index; this keeps the marks emitted for
            // this character's elements.
            var okidx = em.Where(x => x.Item1 >= cum && x.Item1 < cum + len).Select(x => x.Item2).ToList();
            if (okidx.Count > 0) ranges.Add((okidx[0], okidx[^1] + 1));
            else
            {
                // Without emissions, a one-mark range is placed after the last earlier emission
                // (or at lo) and clamped to the last mark.
                var pre = em.Where(x => x.Item1 < cum).Select(x => x.Item2).ToList();
                int pos = Math.Min((pre.Count > 0 ? pre[^1] + 1 : lo), marks.Count - 1);
                ranges.Add((pos, pos + 1));
            }
        }
        return ranges;
    }

    /// <summary>Per-character template flags in output text order: each word contributes
    /// TemplateSet.Contains(word) once per character.</summary>
    private List<double> TemplateFlags(string text)
    {
        var flags = new List<double>();
        foreach (var w in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Every character of a word gets the same flag, so the list lines up with the
            // non-space characters of the text.
            double t = TemplateSet.Contains(w) ? 1.0 : 0.0;
            for (int i = 0; i < w.Length; i++) flags.Add(t);
        }
        return flags;
    }

    /// <summary>Words = runs of decoded chars split at spaces, each scored by the product of its
    /// character confidences, in output-text order.</summary>
    private static List<Word> WordsOf(string text, List<DecodedChar> chars)
    {
        var wordsW = new List<Word>();
        int off = 0;
        foreach (var w in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Characters are consumed in order, one per non-space character of the text; if chars
            // runs short, the word gets confidence 0 and zero times.
            var cs = chars.Skip(off).Take(w.Length).ToList();
            off += w.Length;
            double p = 1.0;
            // The product of confidences, so 0.9 and 0.8 give 0.72.
            foreach (var ch in cs) p *= ch.Conf;
            wordsW.Add(cs.Count > 0 ? new Word(w, p, cs[0].T0, cs[^1].T1, "", cs[0].Station)
                                   : new Word(w, 0, 0, 0, "", 0));
        }
        return wordsW;
    }

    private void DecodeDiarized(List<Mark> marks, List<string> texts, List<DecodedChar> chars,
        List<double[]> feats, Dictionary<int, Timing> timingsAll, List<Mark>? weak = null, List<List<Mark>>? splits = null)
    {
        // Operators are written back onto the marks because the per-operator timing below filters
        // on Station.
        var segs = Diarize.Segments(marks);
        Diarize.AssignOperators(segs);
        foreach (var s in segs)
            for (int i = s.Start; i < s.End; i++) marks[i].Station = s.Op;
        var opTim = new Dictionary<int, Timing>();
        foreach (int op in segs.Select(s => s.Op).Distinct().OrderBy(o => o))
        {
            var mk = marks.Where(m => m.Station == op).ToList();
            if (mk.Count >= 3) opTim[op] = EstimateTiming(mk, Gaps(mk));
        }
        var globalTiming = marks.Count >= 3 ? EstimateTiming(marks, Gaps(marks)) : null;
        for (int k = 0; k < segs.Count; k++)
        {
            var seg = segs[k];
            var mk = marks.GetRange(seg.Start, seg.End - seg.Start);
            // Fallback chain: the segment's own timing if it has SegMinMarks marks, else its
            // operator's timing, else the global timing; with no timing at all the segment is
            // skipped.
            var t = mk.Count >= _cfg.SegMinMarks ? EstimateTiming(mk, Gaps(mk))
                   : opTim.TryGetValue(seg.Op, out var ot) ? ot : globalTiming;
            if (t is null) continue;
            if (splits is not null)   // split marks replace mk after timing
            {
                // splits is indexed by the original mark index, and each mark is replaced by its
                // list of split marks.
                mk = Enumerable.Range(seg.Start, seg.End - seg.Start).SelectMany(i => splits[i]).ToList();
                foreach (var m in mk) m.Station = seg.Op;
            }
            if (weak is not null && weak.Count > 0)   // diarized weak-mark injection
            {
                // Windows run from this segment's first mark to the next segment's first mark,
                // with the first and last open-ended, so each weak mark lands in exactly one
                // segment.
                double lo = k > 0 ? marks[seg.Start].T0 : -1.0;
                double hi = k + 1 < segs.Count ? marks[segs[k + 1].Start].T0 : 1.0e18;
                var inj = weak.Where(m => lo <= m.T0 && m.T0 < hi).ToList();
                foreach (var m in inj) m.Station = seg.Op;// inherit the segment's operator
                if (inj.Count > 0) mk = mk.Concat(inj).OrderBy(m => m.T0).ToList(); // strict time order
            }
            var (text, ch, fs) = BeamDecode(mk, t);
            // Text, characters and features are appended only for non-empty results, keeping the
            // three lists in step.
            if (text.Length > 0) { texts.Add(text); chars.AddRange(ch); feats.AddRange(fs); }
        }
        // Only operator-level timings are reported; segment-level estimates stay local.
        foreach (var kv in opTim) timingsAll[kv.Key] = kv.Value;
    }

    public Result Decode(double[] key, double[] conf, double[] freq)
    {
        var r0 = DecodeContext(key, conf, freq);
        if (!_cfg.StackRepeats) return r0;
        // Repeats are searched over islands built with the repeat thresholds, and the text is
        // rebuilt from the returned words.
        var (words, cands) = ApplyRepeats(key, conf, freq, r0.Words,
            Islands(conf, _cfg.RepIslandDb, _cfg.RepIslandGapS));
        return r0 with { Text = string.Join(" ", words.Select(w => w.Text)), Words = words, Repeats = cands };
    }

    /// <summary>Operator-labelled segment spans for display: each island's marks are diarized with the
    /// display parameters (with audio8k, on the same clock as key, a gated-spectrum tone measure is
    /// passed as tone), then operators are assigned across all segments.</summary>
    public List<(double T0, double T1, int Station)> DisplayOps(double[] key, double[] conf, double[] freq,
        float[]? audio8k = null)
    {
        Func<double, double, double>? tone = null;
        if (audio8k is not null)
        {
            // tone measured with +-0.1 s context
            var gs = new GatedSpectrum(audio8k, key.Select(v => (float)v).ToArray());
            // Tone is measured between 100 and 2950 Hz over the mark padded by 0.1 s on each side.
            tone = (t0, t1) => gs.Tone(t0 - 0.1, t1 + 0.1, 100.0, 2950.0);
        }
        var pre = new List<(Diarize.Segment Seg, double R0, double R1)>();
        foreach (var (i0, i1, thr) in GatedIslands(key, conf))
        {
            var marks = new List<Mark>();
            // Same mark extraction as DecodeOnce: island-relative frames are shifted by i0 and
            // scaled by FrameS into seconds.
            foreach (var (a, b, isMark, ev) in Segment(key.AsSpan(i0, i1 - i0), conf.AsSpan(i0, i1 - i0), thr))
            {
                if (!isMark || ev < _cfg.MinEvidence) continue;
                double freqMark = b > a ? Stats.NanMedian(freq, i0 + a, i0 + b) : double.NaN;
                double levelMark = b > a ? Stats.Median(conf[(i0 + a)..(i0 + b)]) : 0.0;
                marks.Add(new Mark((i0 + a) * FrameS, (i0 + b) * FrameS, ev, freqMark) { Level = levelMark });
            }
            if (marks.Count < 2) continue;
            // diarize with the display parameters
            foreach (var seg in Diarize.Segments(marks, gapUnit: true, tone: tone, weights: Diarize.Display))
                pre.Add((seg, marks[seg.Start].T0, marks[seg.End - 1].T1));
        }
        // Operators are assigned once across every island's segments, so labels agree between
        // islands; Seg.Op is read only after this call.
        Diarize.AssignOperators(pre.Select(x => x.Seg).ToList(), Diarize.Display);
        return pre.Select(x => (x.R0, x.R1, x.Seg.Op)).ToList();
    }

    private Result DecodeContext(double[] key, double[] conf, double[] freq)
    {
        // Runs a single pass when context is off or context words are already given, which also
        // keeps the nested passes from recursing.
        if (!_cfg.ContextPass || (_cfg.ContextWords?.Length ?? 0) > 0) return DecodeOnce(key, conf, freq);
        // Pass 1 via a nested non-context Stage2
        var r1 = new Stage2(_lm, _vocab, _cfg with { ContextPass = false }, _phrase).DecodeOnce(key, conf, freq);
        // Context words come from the first pass's text; if none qualify, the first-pass result is
        // returned unchanged.
        var ctxw = ContextWords(r1.Text, _cfg.ContextMinCount, 5);
        if (ctxw.Length == 0) return r1;
        return new Stage2(_lm, _vocab, _cfg with { ContextPass = false, ContextWords = ctxw }, _phrase)
            .DecodeOnce(key, conf, freq);
    }

    private Result DecodeOnce(double[] key, double[] conf, double[] freq)
    {
        var texts = new List<string>();
        var chars = new List<DecodedChar>();
        var feats = new List<double[]>();
        var timingsAll = new Dictionary<int, Timing>();
        foreach (var (i0, i1, thr) in GatedIslands(key, conf))
        {
            var rel = Segment(key.AsSpan(i0, i1 - i0), conf.AsSpan(i0, i1 - i0), thr);
            var marks = new List<Mark>();
            foreach (var (a, b, isMark, ev) in rel)
            {
                if (!isMark || ev < _cfg.MinEvidence) continue;
                double freqMark = b > a ? Stats.NanMedian(freq, i0 + a, i0 + b) : double.NaN;
                double levelMark = b > a ? Stats.Median(conf[(i0 + a)..(i0 + b)]) : 0.0; // run median of conf
                marks.Add(new Mark((i0 + a) * FrameS, (i0 + b) * FrameS, ev, freqMark) { Level = levelMark });
            }
            if (marks.Count < 2) continue;
            List<Mark>? weakCands = null;
            List<List<Mark>>? splitCands = null;
            // Weak and split candidates need diarization and at least 6 marks; they come from an
            // island-wide timing estimate and the island's LLR track.
            if ((_cfg.WeakMarks || _cfg.SplitMarks) && _cfg.Diarize && marks.Count >= 6)
            {
                var t0e = EstimateTiming(marks, Gaps(marks));
                var llA = Llr(key.AsSpan(i0, i1 - i0), conf.AsSpan(i0, i1 - i0), thr);
                var confSub = conf[i0..i1];
                var freqSub = freq[i0..i1];
                if (_cfg.WeakMarks) weakCands = WeakCandidates(llA, confSub, freqSub, i0, marks, t0e);
                if (_cfg.SplitMarks) splitCands = SplitMarksOf(llA, confSub, freqSub, i0, marks, t0e);
            }
            if (_cfg.Diarize)
            {
                DecodeDiarized(marks, texts, chars, feats, timingsAll, weakCands, splitCands);
                continue;
            }
            // Without diarization, AssignStations labels the marks and returns the station count;
            // runs of the same station become pieces.
            int nSt = AssignStations(marks);
            var pieces = new List<List<Mark>>();
            var cur = new List<Mark> { marks[0] };
            foreach (var m in marks.Skip(1))
            {
                if (m.Station != cur[^1].Station) { pieces.Add(cur); cur = new() { m }; }
                else cur.Add(m);
            }
            pieces.Add(cur);
            var tim = new Dictionary<int, Timing>();
            // Only stations with at least 3 marks get a timing; pieces from other stations are
            // dropped by the lookup below.
            for (int s = 0; s < nSt; s++) { var mk = marks.Where(m => m.Station == s).ToList(); if (mk.Count >= 3) tim[s] = EstimateTiming(mk, Gaps(mk)); }
            // re-estimate per station, keeping the first estimate's SGap
            foreach (int s in tim.Keys.ToList())
            {
                var mk = marks.Where(m => m.Station == s).ToList();
                var t = EstimateTiming(mk, Gaps(mk));
                tim[s] = t with { SGap = tim[s].SGap };
            }
            foreach (var piece in pieces)
            {
                if (!tim.TryGetValue(piece[0].Station, out var t)) continue;
                var (text, ch, fs) = BeamDecode(piece, t);
                if (text.Length > 0) { texts.Add(text); chars.AddRange(ch); feats.AddRange(fs); }
            }
            foreach (var kv in tim) timingsAll[kv.Key] = kv.Value;
        }
        // Islands and pieces are joined with single spaces, so every boundary between them becomes
        // a word boundary.
        string rawText = string.Join(" ", texts);
        var words = WordsOf(rawText, chars);
        if (_cfg.Boundaries) words = FixBoundaries(words, _cfg.BoundariesMinConf);
        if (_cfg.Consistency) words = ConsistencyWords(words, 4);
        if (_cfg.Dictionary) words = _corrector.CorrectWords(words);
        // RawText keeps the pre-correction text, while Text is rebuilt from the corrected words.
        return new Result(string.Join(" ", words.Select(w => w.Text)), chars, timingsAll)
            { Words = words, CharFeats = feats, RawText = rawText };
    }

    /// <summary>Segment score for the resegmentation DP: vocabulary words by length, strict
    /// callsigns, single characters.</summary>
    private double SegScore(string w)
    {
        // "TEST" in the vocabulary scores 1.4; a strict callsign 1.2; a single character
        // RepPosSepS if it is in the vocabulary, else -0.5; anything else -0.8.
        if (_vocab.Words.Contains(w) && w.Length >= 2) return 1.0 + 0.1 * w.Length;
        if (StrictCallRe.IsMatch(w)) return 1.2;
        if (w.Length == 1) return _vocab.Words.Contains(w) ? RepPosSepS : -0.5;
        return -0.8;
    }

    private (List<string>, double) Resegment(List<string> tokens)
    {
        // dp[j] holds the best score for the prefix s[..j] and the start of its last segment.
        string s = string.Concat(tokens);
        int n = s.Length;
        var tokSpans = new HashSet<(int, int)>();
        int pp = 0;
        foreach (var t in tokens) { tokSpans.Add((pp, pp + t.Length)); pp += t.Length; }
        var dp = new (double Item1, int Item2)[n + 1];
        for (int i = 0; i <= n; i++) dp[i] = (-1e9, -1);
        dp[0] = (0.0, -1);
        for (int j = 1; j <= n; j++)
        {
            for (int k = Math.Max(0, j - 10); k < j; k++)        // max 10 chars/segment
            {
                if (dp[k].Item1 <= -1e8) continue;
                string seg = s[k..j];
                // A segment is allowed only as a vocabulary word of 2+ characters, a strict
                // callsign, or exactly an original token, so the original split stays feasible
                // whenever no token exceeds 10 characters.
                if (!(_vocab.Words.Contains(seg) && seg.Length >= 2 || StrictCallRe.IsMatch(seg) || tokSpans.Contains((k, j)))) continue;
                // Each segment pays CtcCharS, so fewer segments win when the scores tie.
                double cand = dp[k].Item1 + SegScore(seg) - CtcCharS;
                if (cand > dp[j].Item1) dp[j] = (cand, k);
            }
        }
        // If no segmentation reaches the end, the tokens come back unchanged with a -1e9 score.
        if (dp[n].Item1 <= -1e8) return (tokens.ToList(), -1e9);
        var outp = new List<string>();
        // Backtracks through the stored segment starts, collecting segments from the end.
        for (int j = n; j > 0; j = dp[j].Item2) outp.Add(s[dp[j].Item2..j]);
        outp.Reverse();
        return (outp, dp[n].Item1);
    }

    /// <summary>Word-boundary repair: words are split at prosigns, passed through the boundary repair,
    /// and prosign splits the repair left intact are rejoined into their original word.</summary>
    public List<Word> FixBoundaries(List<Word> words, double minConf = 0.0)
    {
        // prosign split first, at character-proportional times
        var expanded = new List<Word>();
        // Reference equality keeps split parts with equal values apart; each part maps to its
        // original word, its index and the part count.
        var group = new Dictionary<Word, (Word Orig, int J, int Parts)>(ReferenceEqualityComparer.Instance);
        foreach (Word w in words)
        {
            var parts = SplitAtProsigns(w.Text);
            if (parts.Count <= 1) { expanded.Add(w); continue; }
            // Time is shared out per character: "TU?" over 1.0–1.6 s gives "TU" 1.0–1.4 s and "?"
            // 1.4–1.6 s.
            double span = (w.T1 - w.T0) / w.Text.Length, t = 0.0;
            for (int j = 0; j < parts.Count; j++)
            {
                var p = new Word(parts[j], w.Conf, w.T0 + t * span, w.T0 + (t + parts[j].Length) * span, w.Src, w.Op);
                group[p] = (w, j, parts.Count); expanded.Add(p); t += parts[j].Length;
            }
        }
        var res = FixBoundariesCore(expanded, minConf);
        if (group.Count == 0) return res;
        var outWords = new List<Word>();
        for (int i = 0; i < res.Count; i++)
        {
            // When every part of a split word survives consecutively and in order, the original
            // word with its original times is restored.
            if (group.TryGetValue(res[i], out var g) && g.J == 0 && i + g.Parts <= res.Count
                && Enumerable.Range(0, g.Parts).All(k => group.TryGetValue(res[i + k], out var h) && ReferenceEquals(h.Orig, g.Orig) && h.J == k))
            {
                outWords.Add(g.Orig);   // whole original word
                i += g.Parts - 1; continue;
            }
            // A split-off "?" or "=" that is not the first part is appended to the previous output
            // word when the operators match, extending its T1.
            if (group.TryGetValue(res[i], out var gk) && gk.J > 0 && res[i].Text is "?" or "=" && outWords.Count > 0 && outWords[^1].Op == res[i].Op)
            {
                var ow = outWords[^1]; outWords[^1] = ow with { Text = ow.Text + res[i].Text, T1 = res[i].T1 };
                continue;                    // split-off part rejoins the preceding same-operator word
            }
            outWords.Add(res[i]);
        }
        return outWords;
    }

    /// <summary>Splits a word at prosign characters, each prosign becoming its own part; words shorter
    /// than 2, without prosigns, or without letters/digits stay whole.</summary>
    internal static List<string> SplitAtProsigns(string t)
    {
        var outp = new List<string>();
        // "?" and "?=" stay whole (too short, or no letters or digits), while "73?" becomes "73"
        // and "?".
        if (t.Length < 2 || t.IndexOfAny(Prosigns) < 0 || !t.Any(char.IsLetterOrDigit)) { outp.Add(t); return outp; }
        var cur = new System.Text.StringBuilder();
        foreach (char c in t)
        {
            // Each prosign becomes its own part, so adjacent prosigns give separate parts.
            if (Array.IndexOf(Prosigns, c) >= 0)
            {
                if (cur.Length > 0) { outp.Add(cur.ToString()); cur.Clear(); }
                outp.Add(c.ToString());
            }
            else cur.Append(c);
        }
        if (cur.Length > 0) outp.Add(cur.ToString());
        return outp;
    }
}
