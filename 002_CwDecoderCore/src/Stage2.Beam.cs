/*
 * Decodes timed marks into text with a beam search over hypotheses that carry a pending Morse
 * code, emitted text, a linked chain of decoded characters and the end time of the last mark. Each
 * mark is scored as a dot or dash by MarkLl, and the gap before it as an element, character or
 * word gap by GapLl. When a code closes into a character, Emit adds the character language model
 * score and, at word ends, melody and phrase bonuses. Template matches and joined marks produce
 * hypotheses that skip ahead; these wait in a future map keyed by the mark index where they rejoin
 * the beam. After the last mark every hypothesis is closed, the best one is chosen, and features
 * and confidences are built from its character chain.
 */
namespace CwDecoder.Core;

public sealed partial class Stage2
{
    /// <summary>
    /// Log-normal log-likelihood up to a constant: z is how far log x lies from log mu in units of
    /// s. x is floored at 1e-4, so a zero or negative duration gets a finite, very low score
    /// instead of log of zero. Example: x = mu gives z = 0 and returns -log s.
    /// </summary>
    private static double LogNorm(double x, double mu, double s)
    {
        var z = (Math.Log(Math.Max(x, 1e-4)) - Math.Log(mu)) / s;
        return -0.5 * z * z - Math.Log(s);
    }

    /// <summary>
    /// Normalises the dot and dash likelihoods against each other, giving log-posteriors with equal
    /// priors whose probabilities sum to 1. The max is subtracted before exponentiating so very
    /// negative values do not underflow.
    /// </summary>
    private static (double dot, double dash) MarkLl(Timing t, double dur)
    {
        var ld = LogNorm(dur, t.Dot, t.SMark);
        var la = LogNorm(dur, t.Dash, t.SMark);
        var m = Math.Max(ld, la);
        var lse = m + Math.Log(Math.Exp(ld - m) + Math.Exp(la - m));
        return (ld - lse, la - lse);
    }

    /// <summary>
    /// Three-way log-posterior that a gap lies between elements, between characters or between
    /// words, with priors 0.55, RepPosSepS and 0.15. A gap at least t.Word long gets the peak word
    /// density -log s, so a long pause never scores worse as a word gap than one of exactly t.Word.
    /// </summary>
    private static (double eg, double cg, double wg) GapLl(Timing t, double dur)
    {
        var s = t.SGap;
        var ge = LogNorm(dur, t.Elem, s) + Math.Log(0.55);
        var gc = LogNorm(dur, t.Char, s) + Math.Log(RepPosSepS);
        double gw = dur < t.Word ? LogNorm(dur, t.Word, s) : -Math.Log(s);
        gw += Math.Log(0.15);
        var m = Math.Max(Math.Max(ge, gc), gw);
        var lse = m + Math.Log(Math.Exp(ge - m) + Math.Exp(gc - m) + Math.Exp(gw - m));
        return (ge - lse, gc - lse, gw - lse);
    }

    /// <summary>
    /// Scans backwards, skipping spaces, for the last two non-space characters, so the language
    /// model context crosses word boundaries. n counts the characters found (0 to 2), and missing
    /// slots stay '\0'. Example: "AB C " gives p2 = 'B', p1 = 'C', n = 2.
    /// </summary>
    private static (char p2, char p1, int n) Tail(string text)
    {
        char p1 = '\0', p2 = '\0';
        int n = 0;
        for (int i = text.Length - 1; i >= 0 && n < 2; i--)
        {
            char ch = text[i];
            if (ch != ' ')
            {
                if (n == 0) p1 = ch;
                else p2 = ch;
                n++;
            }
        }
        return (p2, p1, n);
    }

    /// <summary>
    /// Partial insertion sort that keeps the take highest scores in descending order. When the
    /// array is full, a candidate not above the last entry is skipped; otherwise it replaces the
    /// last slot and shifts up. Because Before is strict, equal scores keep their input order.
    /// </summary>
    private static List<Hyp> TopStable(List<Hyp> src, int take)
    {
        int n = Math.Min(take, src.Count);
        if (n <= 0) return [];
        var top = new Hyp[n];
        int filled = 0;
        foreach (var h in src)
        {
            var score = h.Score;
            if (filled == n && !Before(score, top[filled - 1].Score)) continue;
            int i = filled == n ? filled - 1 : filled++;
            for (; i > 0 && Before(score, top[i - 1].Score); i--)
                top[i] = top[i - 1];
            top[i] = h;
        }
        return [.. top];
    }

    /// <summary>
    /// Strict ordering that ranks any number above NaN, so NaN scores sink to the end instead of
    /// breaking comparisons.
    /// </summary>
    private static bool Before(double a, double b) => a > b || (double.IsNaN(b) && !double.IsNaN(a));

    /// <summary>
    /// Scores only the last word, the text after the last space; text that ends in a space yields
    /// an empty word and no bonus.
    /// </summary>
    private double MelodyOf(string text)
    {
        if (_cfg.MelodyBonus <= 0) return 0;
        int b = text.LastIndexOf(' ');
        var w = b >= 0 ? text[(b + 1)..] : text;
        return w.Length >= 2 && (_vocab.Melodies.Contains(w) || _contextSet.Contains(w)) ? _cfg.MelodyBonus : 0;
    }

    /// <summary>
    /// Returns null when the code has no entry in Reverse, which prunes that branch. The LM context
    /// comes from the text before the new character. The new character is prepended to the chain
    /// with confidence 1.0 and missing times as 0. When space is true, the word bonuses are scored
    /// before the space is appended, because MelodyOf and PhraseBonus read the last word.
    /// </summary>
    private (double sc, string text, CharNode chars)? Emit(
        double sc,
        string code,
        string text,
        CharNode ct,
        double? cstart,
        double? cend,
        int station, bool space)
    {
        if (!Reverse.TryGetValue(code, out var ch))
            return null;
        if (_lm != null)
        {
            var (p2, p1, n) = Tail(text);
            sc += _cfg.LmWeight * _lm.LogP(p2, p1, n, ch);
        }
        text += ch;
        ct = new CharNode(
            new DecodedChar(ch, cstart ?? 0, cend ?? 0, station, 1.0), ct);
        if (space)
        {
            sc += MelodyOf(text) + PhraseBonus(text);
            text += ' ';
        }
        return (sc, text, ct);
    }

    /// <summary>
    /// Computes 1/(1+e^x), clamped to 0 above 50 and to 1 below -50 so Exp cannot overflow.
    /// </summary>
    private static double SigmoidNeg(double x) =>
        x > 50 ? 0 : (x < -50 ? 1.0 : 1.0 / (1.0 + Math.Exp(x)));

    private double PhraseBonus(string text)
    {
        // 現在の完成単語が語彙にある場合の文脈補正。
        if (!_cfg.Phrase || _phrase == null) return 0;

        // Trailing spaces are trimmed first so text ending in a space still scores its last word;
        // up to three words are then collected right to left, newest first.
        Span<(int Start, int End)> boundaries = stackalloc (int Start, int End)[3];
        int w = 0;

        int e = text.Length;
        while (e > 0 && text[e - 1] == ' ')
            e--;

        while (e > 0 && w < 3)
        {
            var end = e;
            while (e > 0 && text[e - 1] != ' ')
                e--;
            boundaries[w++] = (e, end);
            while (e > 0 && text[e - 1] == ' ')
                e--;
        }

        // Only a current word of at least two characters that is in the vocabulary earns a bonus.
        if (w == 0 || boundaries[0].End - boundaries[0].Start < 2)
            return 0;

        var currentWord = text[boundaries[0].Start..boundaries[0].End];
        if (!_vocab.Words.Contains(currentWord))
            return 0;

        // words is filled oldest first; for "CQ DE AB" it holds CQ, DE, AB.
        var words = new string[w];
        words[w - 1] = currentWord;
        for (int i = 1; i < w; i++)
            words[w - 1 - i] = text[boundaries[i].Start..boundaries[i].End];

        var contextKey = string.Join(' ', words);
        if (!_pbCache.TryGetValue(contextKey, out var bonus))
        {
            // Two "<s>" pads let the trigram read the last three classes even with one or two
            // words. The bonus is PhraseLambda times the positive part of trigram minus unigram
            // log-probability, cached by the joined words.
            var classes = new List<string>(words.Length + 2) { "<s>", "<s>" };
            classes.AddRange(words.Select(_phrase.WordClass));
            bonus = _cfg.PhraseLambda *
                Math.Max(_phrase.LogP(classes[^3], classes[^2], classes[^1]) - _phrase.LogP1(classes[^1]), 0.0);
            _pbCache[contextKey] = bonus;
        }
        return bonus;
    }

    /// <summary>
    /// Aligns a template of (mark symbol, edge before it) pairs to the marks from index i, allowing
    /// up to maxEdits deletions or insertions. For each number of marks that completes the
    /// template, it returns the best score and the (template position, mark index) alignment,
    /// ordered by that count. A first mark scoring below -4 for the needed symbol rejects the
    /// template at once.
    /// </summary>
    private static List<(int span, double sc, (int i, int j)[] path)> MatchTemplate(
        List<Mark> marks, int i, List<(char d, char nd)> tmpl, Timing t,
        (double dot, double dash)[] mll, double[] pnoise, int maxEdits = 1)
    {
        int m = tmpl.Count;
        int N = marks.Count - i;
        if ((tmpl[0].d == '.' ? mll[i].dot : mll[i].dash) < -4)
            return new List<(int, double, (int, int)[])>();

        // Gap likelihoods are memoised by (current, previous) mark index because many states share
        // the same gap.
        var gcache = new Dictionary<(int, int), (double eg, double cg, double wg)>();
        (double eg, double cg, double wg) Gap(int cur, int prev) =>
            gcache.TryGetValue((cur, prev), out var x) ? x : gcache[(cur, prev)] = GapLl(t, marks[cur].T0 - marks[prev].T1);

        // A state holds template position, marks consumed, edits used, a carried edge marker and
        // the last consumed mark index. The start state has last = -1, so its first mark pays no
        // gap cost.
        var dp = new Dictionary<TKey, (double, (int a, int b)[])> { [new TKey(0, 0, 0, '\0', -1)] = (0, Array.Empty<(int a, int b)>()) };
        var bestAt = new Dictionary<int, (double, (int a, int b)[])>();

        // Each step advances a state by at most one template position or one mark, so m + 1 +
        // maxEdits steps reach every completion within the edit budget.
        for (int step = 0; step < m + 1 + maxEdits; step++)
        {
            var nd = new Dictionary<TKey, (double, (int a, int b)[])>();
            foreach (var ((j, k, e, g, last), (sc, path)) in dp)
            {
                // 1) 印を消費(判定通り or エラー)
                if (j < m && k < N)
                {
                    var (d, nd2) = tmpl[j];
                    int mi = i + k;
                    // The mark cost is the symbol log-likelihood plus the log probability that the
                    // mark is not noise.
                    double ll = sc + (d == '.' ? mll[mi].dot : mll[mi].dash) + Math.Log(1 - pnoise[mi]);
                    if (last >= 0)
                    {
                        // The gap is scored as a character gap when this position has a 'c' edge
                        // or a deletion carried one; otherwise it is scored as an element gap.
                        var prev = nd2 == 'c' || g == 'c' ? 'c' : 'e';
                        var (eg, cg, _) = Gap(mi, last);
                        ll += prev == 'c' ? cg : eg;
                    }
                    KeepBest(nd, new TKey(j + 1, k + 1, e, '\0', mi), ll, [.. path, (j, mi)]);
                    // Keeps only the best full-template completion for each consumed count k + 1.
                    if (j + 1 == m && ll > (bestAt.TryGetValue(k + 1, out var ba) ? ba.Item1 : -1e18))
                        bestAt[k + 1] = (ll, [.. path, (j, mi)]);
                }
                // 2) 削除: テンプレート位置だけ進め、印は消費しない。
                //    字エッジ 'c' は保持する。
                if (e < maxEdits && j < m && j > 0)
                {
                    var nt = tmpl[j].nd;
                    // A deletion keeps 'c' if the skipped position or the carried marker has it,
                    // so skipping never loses a character boundary.
                    var keep = nt == 'c' || g == 'c' ? 'c' : nt != '\0' ? nt : g;
                    KeepBest(nd, new TKey(j + 1, k, e + 1, keep, last), sc + Math.Log(PDel), path);
                }
                //    挿入: 印を雑音として消費し、テンプレート位置は進めない
                if (e < maxEdits && k < N && j > 0 && pnoise[i + k] > 1e-3)
                    KeepBest(nd, new TKey(j, k + 1, e + 1, g, last), sc + Math.Log(pnoise[i + k]), path);
            }
            dp = nd;
            // Stops early once no state can move.
            if (dp.Count == 0) break;
        }
        return [.. bestAt.OrderBy(kv => kv.Key).Select(kv => (kv.Key, kv.Value.Item1, kv.Value.Item2))];
    }

    /// <summary>印列の beam search 復号 + CW 文字 LM。</summary>
    public (string Text, List<DecodedChar> Chars, List<double[]> Feats) BeamDecode(List<Mark> marks, Timing t)
    {
        int N = marks.Count;
        // Mark log-posteriors and noise probabilities are computed once and shared by the search,
        // template matching and final features.
        var mll = marks.Select(m => MarkLl(t, m.T1 - m.T0)).ToArray();
        var pnoise = marks.Select(m => m.PNoise).ToArray();
        // Holds hypotheses that have already consumed marks past the current index, keyed by the
        // next mark they need.
        var future = new Dictionary<int, List<Hyp>>();
        var tcache = new Dictionary<int, List<(double ll, string code, int adv, (int i, int j)[] path)>>();
        // Edit budget of a template word: words of four or more characters (TEST, NAME, context
        // callsigns) get MaxEditsLong, shorter ones a single edit.
        int TmplEdits(string w) => w.Length >= 4 ? _cfg.MaxEditsLong : 1;
        // Cheap gate before template matching at mark n. A template can complete from n only if,
        // even with its whole edit budget spent on deletions, its remaining cells find marks from
        // n on with no pause between them, and those marks span no more than the template's
        // nominal length (symbols plus element and character gaps) stretched by two timing
        // spreads. A pause is a gap longer than a lost dash can leave at a character boundary
        // (character gap + dash + element gap) stretched by one gap spread, so a template never
        // bridges a real pause yet survives a dropped mark. True when some template passes.
        bool TemplateCanFit(int n)
        {
            int maxNeed = 1;
            foreach (var (w, cells) in _templates) maxNeed = Math.Max(maxNeed, cells.Count - TmplEdits(w));
            // run counts the marks from n on before the first pause.
            double pause = (t.Char + t.Dash + t.Elem) * Math.Exp(t.SGap);
            int run = 1;
            while (run < maxNeed && n + run < N && marks[n + run].T0 - marks[n + run - 1].T1 <= pause) run++;
            double stretch = Math.Exp(2 * Math.Max(t.SMark, t.SGap));
            foreach (var (w, cells) in _templates)
            {
                int need = Math.Max(1, cells.Count - TmplEdits(w));
                if (need > run) continue;
                double dur = 0;
                foreach (var (d, role) in cells)
                    dur += (d == '.' ? t.Dot : t.Dash) + (role == 'c' ? t.Char : role == 'e' ? t.Elem : 0);
                if (marks[n + need - 1].T1 - marks[n].T0 <= stretch * dur) return true;
            }
            return false;
        }
        // Every completion of every template matched from mark n: MatchTemplate's score, the
        // template word, the number of marks consumed and the (template position, mark index)
        // alignment. Memoised in tcache, since up to eight hypotheses ask at the same mark.
        List<(double ll, string code, int adv, (int i, int j)[] path)> TmplStrings(int n)
        {
            if (tcache.TryGetValue(n, out var res)) return res;
            res = [];
            foreach (var (w, cells) in _templates)
                foreach (var (span, sc, path) in MatchTemplate(marks, n, cells, t, mll, pnoise, TmplEdits(w)))
                    res.Add((sc, w, span, path));
            return tcache[n] = res;
        }
        var active = new List<Hyp> { new(0, "", "", null, null, null) };
        var emitTimeBuf = new List<(double ll, string code, string ainit, CharNode chars, double? cs)>(4);
        // first is true while active is already sorted and capped from the previous step; merging
        // future hypotheses clears it.
        bool first = true;
        for (int n = 0; n < N; n++)
        {
            var m = marks[n];
            if (future.Remove(n, out var inc))
            {
                active.AddRange(inc);
                first = false;
            }
            // After a merge the list is cut to four times the beam width to bound the work.
            if (!first && active.Count > _cfg.Beam * 4)
            {
                active = [.. active.OrderByDescending(h => h.Score).Take(_cfg.Beam * 4)];
                first = true;
            }
            var (mlld, mlla) = mll[n];
            double pn = pnoise[n];
            double lpn = Math.Log(1 - pn);
            // pj is the next mark's probability of joining this one; jgd and jga score a single
            // mark running from this mark's start to the next mark's end.
            double pj = n + 1 < N ? marks[n + 1].PJoin : 0;
            var (jgd, jga) = pj > 0 ? MarkLl(t, marks[n + 1].T1 - m.T0) : (0.0, 0.0);
            double lpj = m.PJoin > 0 ? Math.Log(1.0 - m.PJoin) : 0;
            var nh = new List<Hyp>(active.Count * 6 + 8);
            bool doTemplates = _cfg.Templates && TemplateCanFit(n);
            int tmplHyps = 0;
            // Sorting puts the strongest hypotheses first, so the limit of eight template
            // expansions goes to them.
            if (!first)
                active = [.. active.OrderByDescending(h => h.Score)];
            foreach (var h in active)
            {
                // Reading this mark as noise leaves the hypothesis unchanged except for log(pn).
                if (pn > 1e-3) nh.Add(h with { Score = h.Score + Math.Log(pn) });
                emitTimeBuf.Clear();
                // A hypothesis whose last mark ended at the previous mark's end pays log(1 -
                // PJoin) for not joining the two.
                double jl = lpj != 0 && h.LastEnd == marks[n - 1].T1 ? lpj : 0;
                double cs = jl;
                // Each emitTimeBuf entry is one reading of the gap before this mark: continue the
                // code, close it as a character, or close it and end the word.
                if (h.LastEnd == null)
                {
                    emitTimeBuf.Add((0, h.Code, h.Text, h.Chars, h.CStart));
                }
                else if (h.Code == "#")
                {
                    var (_, _, wg) = GapLl(t, m.T0 - h.LastEnd.Value);
                    emitTimeBuf.Add((wg, "", h.Text + " ", h.Chars, null));
                }
                else
                {
                    var (eg, cg, wg) = GapLl(t, m.T0 - h.LastEnd.Value);
                    emitTimeBuf.Add((eg, h.Code, h.Text, h.Chars, h.CStart));
                    // sp 0 closes the code with a character gap and sp 1 also ends the word with a
                    // word gap; Emit starts from 0, so em.sc holds only LM and word bonuses.
                    for (int sp = 0; sp < 2; sp++)
                    {
                        var emb = sp == 0 ? cg : wg;
                        if (Emit(0, h.Code, h.Text, h.Chars, h.CStart, h.LastEnd, m.Station, sp == 1) is { } em)
                            emitTimeBuf.Add((emb + em.sc, "", em.text, em.chars, null));
                    }
                }
                foreach (var (ll, code, ainit, chars, cstart) in emitTimeBuf)
                {
                    double e0 = ll + cs;
                    // A null successor means the code cannot be extended by that symbol.
                    var (o0, o1) = NextCode[code];
                    for (int b = 0; b < 2; b++)
                    {
                        char mk = b == 0 ? '.' : '-';
                        double mll1 = b == 0 ? mlld : mlla;
                        string? ns = b == 0 ? o0 : o1;
                        if (ns != null)
                        {
                            nh.Add(new Hyp(h.Score + e0 + mll1 + lpn,
                                ns, ainit, chars, cstart ?? m.T0, m.T1));
                            // A joined reading consumes marks n and n+1, so it waits in future at
                            // n + 2 with the next mark's end time.
                            if (pj > 0)
                            {
                                double jb = mk == '.' ? jgd : jga;
                                if (!future.TryGetValue(n + 2, out var fl))
                                    future[n + 2] = fl = [];
                                fl.Add(new Hyp(h.Score + e0 + jb + lpn + Math.Log(pj),
                                    ns, ainit, chars, cstart ?? m.T0, marks[n + 1].T1));
                            }
                        }
                    }
                    // Templates start only with no pending code, at the start of text or after a
                    // space, and at most eight times per mark.
                    if (doTemplates && tmplHyps < 8 && code == "")
                        if (string.IsNullOrEmpty(ainit) || ainit.EndsWith(' '))
                        {
                            tmplHyps++;
                            foreach (var (ltl, lma, ladv, lpath) in TmplStrings(n))
                            {
                                int me = n + ladv;
                                if (me > N) continue;
                                double lpr = 0;
                                {
                                    // The LM scores the template's characters in order, shifting
                                    // the two-character context after each one.
                                    if (_lm != null)
                                    {
                                        var (p2, p1, tn) = Tail(ainit);
                                        foreach (char c in lma)
                                        {
                                            lpr += _cfg.LmWeight * _lm.LogP(p2, p1, tn, c);
                                            p2 = p1;
                                            p1 = c;
                                            if (tn < 2) tn++;
                                        }
                                    }
                                }
                                var cc = chars;
                                double t0 = m.T0, t1 = marks[me - 1].T1;
                                {
                                    // Each template character owns a run of positions as long as
                                    // its Morse code. Its times come from the first and last marks
                                    // aligned to that run; if all were deleted, the match span is
                                    // shared evenly. Example: three characters over 0.0 to 0.9
                                    // give the second 0.3 to 0.6.
                                    int c0 = 0;
                                    for (int li = 0; li < lma.Length; li++)
                                    {
                                        int llen = Morse.Table[lma[li]].Length;
                                        int k0 = c0;
                                        c0 += llen;
                                        var kept = lpath.Where(x => x.i >= k0 && x.i < k0 + llen)
                                            .Select(x => x.j).ToList();
                                        double lt0 = kept.Count > 0 ? marks[kept[0]].T0 : t0 + (t1 - t0) * li / lma.Length;
                                        double lt1 = kept.Count > 0 ? marks[kept[^1]].T1 : t0 + (t1 - t0) * (li + 1) / lma.Length;
                                        cc = new CharNode(new DecodedChar(lma[li], lt0, lt1, m.Station, 1)
                                            { Tmpl = (n, me, li, lma, lpath) }, cc);
                                    }
                                }
                                // The template hypothesis always gets MelodyBonus and waits at
                                // index me with code "#", ending at its last mark.
                                var nh2 = new Hyp(h.Score + e0 + ltl + lpr + _cfg.MelodyBonus + PhraseBonus(ainit + lma),
                                    "#", ainit + lma, cc, null, marks[me - 1].T1);
                                if (!future.TryGetValue(me, out var fl))
                                    future[me] = fl = [];
                                fl.Add(nh2);
                            }
                        }
                }
            }
            // Hypotheses are merged when they share code, last two letters, trailing space and
            // last end time; the higher score wins but keeps the first one's slot, so ties stay in
            // input order.
            var rn = new Dictionary<RKey, int>(nh.Count);
            var ra = new List<Hyp>(nh.Count);
            foreach (var h in nh)
            {
                var (p2, p1, rn2) = Tail(h.Text);
                var rk = new RKey(h.Code, p2, p1, rn2, h.Text.EndsWith(' '), h.LastEnd);
                if (!rn.TryGetValue(rk, out var idx))
                {
                    rn[rk] = ra.Count;
                    ra.Add(h);
                }
                else if (h.Score > ra[idx].Score)
                {
                    ra[idx] = h;
                }
            }
            active = TopStable(ra, _cfg.Beam);
            first = true;
        }
        // Template hypotheses that end at the last mark join the final candidates.
        if (future.Remove(N, out var fin)) active.AddRange(fin);
        (double sc, string text, CharNode chars)? best = null;
        // Closes each hypothesis: "#" as it stands; an empty code gets word bonuses unless a
        // trailing space shows they were already scored; a pending code is emitted as a last
        // character, and codes missing from Reverse are dropped.
        foreach (var h in active)
        {
            if (h.Code == "#")
                Commit((h.Score, h.Text, h.Chars));
            else if (h.Code == "")
                Commit((h.Score + (h.Text.EndsWith(' ') ? 0 : MelodyOf(h.Text) + PhraseBonus(h.Text)), h.Text, h.Chars));
            else if (Emit(h.Score, h.Code, h.Text, h.Chars,
                h.CStart, h.LastEnd, marks[^1].Station, false) is { } e)
                Commit((e.sc + MelodyOf(e.text) + PhraseBonus(e.text), e.text, e.chars));
        }
        void Commit((double sc, string text, CharNode chars) cand)
        {
            if (best is null || cand.sc > best.Value.sc) best = cand;
        }
        // Returns empty results when no hypothesis could be closed.
        if (best == null)
            return ("", new(), new());

        var finalChars = CharNode.ToList(best.Value.chars);
        var ranges = CharRanges(marks, finalChars);
        var tflags = TemplateFlags(best.Value.text);
        var feats = new List<double[]>();
        var dec = new List<DecodedChar>();
        // finalChars, ranges and tflags are indexed in step, one entry per character.
        for (int i = 0; i < finalChars.Count; i++)
        {
            var c = finalChars[i];
            var fvec = CharFeatures(marks, mll, pnoise, t, Morse.Table[c.Ch],
                ranges[i].Item1, ranges[i].Item2, tflags[i] > 0);
            feats.Add(fvec);
            // CharConf of the feature vector replaces the placeholder confidence 1.0, while times
            // and station are kept.
            dec.Add(new DecodedChar(c.Ch, c.T0, c.T1, c.Station, CharConf(fvec)));
        }
        return (best.Value.text.Trim(' '), dec, feats);
    }

    /// <summary>
    /// Log of the sum of two exponentials, shifted by the max to stay stable; Lse(a, a) = a + log
    /// 2.
    /// </summary>
    private static double Lse(double a, double b)
    {
        double m = Math.Max(a, b);
        return m + Math.Log(Math.Exp(a - m) + Math.Exp(b - m));
    }
}
