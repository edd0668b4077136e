/*
 * Reads one recording, or lays fragments onto a silent timeline, and reduces it to 8 kHz with a
 * band filter. A tone above 1000 Hz is shifted down to 600 Hz. The pipeline's network and decoder
 * then run, tone and noise power are measured, and the result is cached as a Copy under a growing
 * number. Pair aligns a second copy to a reference copy's key, using envelopes and an alignment
 * cached on the copy, and writes the lagged, filtered audio with a validity mask to an archive.
 * SaveTeacher writes a reference copy's outputs with per-frame and per-word tone labels. Frames
 * are 2 ms, which is 16 samples at 8 kHz. Copies must come from Read before Align, Pair or
 * SaveTeacher use them.
 */
using System.Buffers;
using System.Diagnostics;
using System.Globalization;

namespace CwDecoder.Core.Factory;

/// <summary>
/// Stanowisko fabryki, bez interfejsu: wczytuje nagranie, liczy etapy sieci, porównuje dwie kopie, zapisuje wzorzec.
/// </summary>
public sealed class FactorySession(Pipeline pipe)
{
    /// <summary>Odległość tonu wyrazu od tonu nagrania, od której wyraz jest daleki, w hercach.</summary>
    public const double FarHz = 50.0;

    /// <summary>
    /// Copies keyed by the number Read hands out; numbers only grow until Clear.
    /// </summary>
    private readonly Dictionary<int, Copy> _copies = [];
    private int _next;

    /// <summary>
    /// Numbering restarts at 0, so a number issued before may later name a different copy; Align's
    /// cache compares objects, not numbers, so this cannot mix alignments.
    /// </summary>
    public void Clear()
    {
        _copies.Clear();
        _next = 0;
    }

    public Copy Get(int id)
    {
        // Unknown numbers, including those dropped by Clear, throw instead of returning null.
        return _copies.TryGetValue(id, out var c) ? c : throw new KeyNotFoundException($"nie ma kopii o numerze {id}");
    }

    // ——— liczenie ———

    private static double[] ToDouble(float[] a)
    {
        var d = new double[a.Length];
        for (var i = 0; i < a.Length; i++)
        {
            d[i] = a[i];
        }

        return d;
    }

    /// <summary>Dolicza czas etapu w sekundach.</summary>
    private static void Tick(Dictionary<string, double> t, string name, ref long from)
    {
        // Adds the time since from to the named bucket, so a stage that runs twice (filtr, siec)
        // accumulates, then moves from forward so the next stage is timed from here.
        var now = Stopwatch.GetTimestamp();
        t[name] = t.GetValueOrDefault(name) + (now - from) / (double)Stopwatch.Frequency;
        from = now;
    }

    /// <summary>Wczytuje nagranie albo jego fragmenty i liczy etapy sieci.</summary>
    /// <returns>Numer kopii i kopię; numer −1, gdy po filtrze zostało za mało nagrania.</returns>
    public (int Id, Copy? C) Read(Spec c)
    {
        var times = new Dictionary<string, double>();
        var t = Stopwatch.GetTimestamp();

        // ——— wczytanie: jedno nagranie albo fragmenty po kolei ———
        double[] audioD;
        var fsD = 0;

        // Fragment mode: the first fragment's sample rate fixes the rate and the buffer length of
        // Dur seconds; fragments at any other rate are passed over and leave silence.
        if (c.Parts is { Count: > 0 })
        {
            // fragmenty po kolei; cisza tam, gdzie żaden nie sięga
            audioD = [];
            foreach (var p in c.Parts)
            {
                var (fs, n) = FactoryDsp.AudioHeader(p.Wav);
                if (fsD == 0)
                {
                    fsD = fs;
                    audioD = new double[(int)(c.Dur * fsD)];
                }
                if (fs != fsD)
                {
                    continue;
                }

                // File range and output position in samples; e.g. Off=-0.5, P0=2, P1=5 at 8000 Hz
                // gives fileFrame=-4000, endFrame=20000, from=0, outAt=16000+4000=20000, so the
                // part before the file's start stays silent and the output slot moves by the same
                // amount.
                var fileFrame = (long)(p.Off * fsD);
                var endFrame = (long)((p.Off + p.P1 - p.P0) * fsD);
                var from = Math.Max(fileFrame, 0);
                var to = Math.Min(Math.Max(endFrame, 0), n);
                var outAt = (long)(p.P0 * fsD) + Math.Max(0, -fileFrame);
                // Clipped both by the file's length n and by the end of the buffer, so count is
                // never negative.
                var count = Math.Max(0, Math.Min(to - from, audioD.Length - outAt));

                if (count > 0)
                {
                    var part = FactoryDsp.ReadAudio(p.Wav, from, count).Item1;
                    for (var k = 0; k < part.Length; k++)
                    {
                        audioD[outAt + k] = (float)part[k];
                    }
                }
            }

            // Reached only when no fragment set a sample rate.
            if (fsD == 0)
            {
                throw new InvalidDataException("kopia bez kawałków");
            }
        }
        else
        {
            (audioD, fsD) = FactoryDsp.ReadAudio(c.Wav ?? throw new ArgumentException("kopia bez pliku"));
        }

        Tick(times, "wczytanie", ref t);

        // ——— filtr i sieć ———
        double tone = 0;
        float[] x8;

        // Given a tone, filter a 240 Hz band around it; with Filt alone the filter picks the tone;
        // otherwise only resample, leaving tone at 0.
        if (c.Tone is > 0)
        {
            (x8, tone) = FactoryDsp.CwFilter(audioD, fsD, c.Tone.Value - 120, c.Tone.Value + 120, c.Width);
        }
        else if (c.Filt)
        {
            (x8, tone) = FactoryDsp.CwFilter(audioD, fsD);
        }
        else
        {
            x8 = FactoryDsp.To8k(audioD, fsD);
        }

        // Under three seconds at 8 kHz nothing is cached and the numbering does not advance.
        if (x8.Length < 8000 * 3)
        {
            return (-1, null);
        }

        // Ton powyżej 1000 Hz przesuwany w dół do 600 Hz.
        var shift = tone > 1000 ? tone - 600 : 0;
        if (shift != 0)
        {
            x8 = FactoryDsp.ShiftDown(x8, shift);
        }

        Tick(times, "filtr", ref t);

        var pred = pipe.Predict(x8);
        Tick(times, "siec", ref t);
        var key = ToDouble(pred.Key);

        // With no tone from the filter, the network's key is used to measure one; above 1000 Hz
        // the audio is band-filtered ±250 Hz, capped at 3900 just under the 4000 Hz Nyquist limit,
        // shifted to 600 Hz and run through the network again. tone itself stays 0.
        if (tone == 0)
        {
            var found = FactoryDsp.GatedTone(x8, key);
            if (found > 1000)
            {
                var sos = FactoryDsp.ButterBandpass(found - 250,
                    Math.Min(found + 250, 3900),
                    8000, 4);
                shift = found - 600;
                x8 = FactoryDsp.ShiftDown(FactoryDsp.SosFilt(sos, ToDouble(x8)), shift);
                Tick(times, "filtr", ref t);
                pred = pipe.Predict(x8);
                key = ToDouble(pred.Key);
                Tick(times, "siec", ref t);
            }
        }

        // ——— etap drugi: dekodowanie ———
        var result = pipe.DecodePrediction(pred, x8);
        Tick(times, "etap2", ref t);
        var freq = ToDouble(pred.Freq);

        // ——— moc tonu i szumu ———
        var (ps, pn, toneHz) = FactoryDsp.TonePowers(x8, key, freq);

        // ——— surowe nagranie w 8 kHz, bez filtra i przesunięcia ———
        var raw8 = ToDouble(FactoryDsp.To8k(audioD, fsD));
        Tick(times, "ton_snr", ref t);

        var copy = new Copy
        {
            X8 = x8,
            Raw8 = raw8,
            Pred = pred,
            Key = key,
            Freq = freq,
            Result = result,
            Tone = toneHz,
            Shift = shift,
            Ps = ps,
            Pn = pn,
            EnvLo = c.Tone is > 0 ? Math.Max(c.Tone.Value - 150, 200) : 300,
            EnvHi = c.Tone is > 0 ? Math.Min(c.Tone.Value + 150, 3400) : 2700,
            Times = times
        };

        // A number is taken only once the copy is complete.
        var id = _next++;
        _copies[id] = copy;
        return (id, copy);
    }

    /// <summary>Wyrównanie kopii <paramref name="d"/> do <paramref name="t"/>: przesunięcie i gotowe obwiednie.</summary>
    public ((int, int, double) align, double[] tones) Align(Copy t, Copy d)
    {
        // Envelopes depend only on d, so they are computed on first use and then reused for any
        // reference.
        d.Env ??= FactoryDsp.Envelopes(d.Raw8, d.EnvLo, d.EnvHi);
        // takie samo wyrównanie tej samej pary nie zmienia się między żądaniami;
        // klucz pozycji kopii wzorcowej to jej obiekt, z referencją, żeby wyrzucony nie wracał tym samym numerem
        if (!ReferenceEquals(d.AlignedTo, t))
        {
            // The tuple holds an index into tones, a position that Pair turns into a lag, and
            // the correlation.
            d.Align = FactoryDsp.BestAlignment(t.Key, d.Env.Value.env);
            d.AlignedTo = t;
        }
        return (d.Align, d.Env.Value.tones);
    }

    /// <summary>Zaokrąglenie przez zapis tekstowy w kulturze niezmiennej.</summary>
    public static double Round(double x, int digits)
    {
        // E.g. Round(0.126, 2) formats "0.13" and parses it back to 0.13, independent of the
        // current culture.
        return double.Parse(x.ToString("F" + digits, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
    }

    /// <summary>Wyrównuje kopię <paramref name="d"/> do wzorca <paramref name="t"/> i zapisuje parę.</summary>
    public PairResult Pair(Copy t, Copy d, string path)
    {
        var (align, tones) = Align(t, d);
        var (a, b, corr) = align;
        // Centres the position: e.g. b=13 gives lag 5 frames, which is 80 samples or 0.01 s.
        var lag = b - 16 / 2;
        var tone = tones[a];
        // przesunięcie w sekundach, do milisekundy
        var lagS = Round(lag * 16 / 8000d, 3);

        // Written so that a NaN correlation is also rejected; nothing is written then.
        if (!(corr >= 0.35))
        {
            return new PairResult(false, corr, lag, lagS, tone, 0, 0, 0, 0);
        }

        // Band ±250 Hz around the estimated tone, kept within 80–3900 Hz.
        var lo = Math.Max(tone - 250, 80);
        var hi = Math.Min(tone + 250, 3900);
        var src = FactoryDsp.SosFiltFilt(FactoryDsp.ButterBandpass(lo, hi, 8000, 4), d.Raw8);
        var lab = t.Key;

        // ——— kopia d przesunięta o lag na osi wzorca ———
        var len = lab.Length * 16;
        var audio = new float[len];
        var valid = new bool[len];
        var from0 = (long)lag * 16;
        long from = Math.Max(0, from0), to = Math.Min(len, from0 + src.Length);

        for (long i = from; i < to; i++)
        {
            audio[i] = (float)src[i - from0];
            valid[i] = true;
        }

        // Each frame takes the reference key if its first sample has audio from d, and 0.5
        // otherwise.
        var tval = new double[lab.Length];
        for (var i = 0; i < tval.Length; i++)
        {
            tval[i] = valid[i * 16] ? lab[i] : 0.5;
        }

        // ton zmierzony pod kluczem wzorca, gdy bliski szacunkowi
        var tone2 = FactoryDsp.GatedTone(audio, tval);
        // The tone measured under the reference key replaces the estimate only within 60 Hz of it.
        if (tone2 > 0 && Math.Abs(tone2 - tone) <= 60)
        {
            tone = tone2;
        }

        // przesunięcie tonu tak jak przy wczytaniu
        var shift = tone > 1000 ? tone - 600 : 0;
        if (shift != 0)
        {
            audio = FactoryDsp.ShiftDown(audio, shift);
            tone -= shift;
        }

        var tone2s = new double[lab.Length];
        System.Array.Fill(tone2s, tone);
        var (ps, pn, toneHz) = FactoryDsp.TonePowers(audio, tval, tone2s);
        // E.g. ps/pn = 100 gives 20.0 dB.
        var snr = Round(10 * Math.Log10(ps / pn), 1);

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The archive is closed before the result is returned.
        using (var files = new NpzWriter(path))
        {
            files.Add("audio", audio);
            files.Add("valid", valid);
            files.Add("tone_hz", toneHz);
            files.Add("shift_hz", shift);
            files.Add("lag_s", lagS);
            files.Add("corr", corr);
            files.Add("snr500_db", snr);
            files.Add("tone_power", ps);
            files.Add("noise_power500", pn);
        }

        // Tone carries TonePowers' third value, not the tone variable measured above.
        return new PairResult(true, corr, lag, lagS, toneHz, shift, ps, pn, snr);
    }

    /// <remarks>
    /// Najkrótszy wyrywek klucza w ramkach, który wchodzi do pomiaru kropki.
    /// </remarks>
    private const int DitFloor = 5;

    /// <summary>Długość kropki w ramkach: mediana wyrywków klucza nie dłuższych niż 2·P20.</summary>
    internal static double DitFrames(double[] key)
    {
        // Collects runs of frames with key above 0.5; the loop goes one past the end so a run
        // reaching the last frame is closed too.
        var runs = new List<double>();
        var on = -1;

        for (var i = 0; i <= key.Length; i++)
        {
            var up = i < key.Length && key[i] > 0.5;

            if (up && on < 0)
            {
                on = i;
            }
            else if (!up && on >= 0)
            {
                if (i - on >= DitFloor)
                {
                    runs.Add(i - on);
                }

                on = -1;
            }
        }

        // Fewer than four runs of at least DitFloor frames fall back to 30 frames.
        if (runs.Count < 4)
        {
            return 30;                             // za mało wyrywków na pomiar: domyślna
        }

        var a = runs.ToArray();
        Array.Sort(a);
        // Runs up to twice the 20th percentile keep the short elements and drop the long ones;
        // e.g. runs 10,10,11,30,31 with a percentile near 10 keep 10,10,11, median 10.
        var lim = 2 * FactoryDsp.PercentileSorted(a, a.Length, 20.0);
        var lit = a.Where(r => r <= lim).ToArray();
        return FactoryDsp.MedianInPlace(lit, lit.Length);
    }

    /// <summary>Pierwsza ramka z kluczem tuż przed <paramref name="a"/>, gdy sieć obcięła początek.</summary>
    internal static int LetterStart(double[] key, int a, int lo, double dit)
    {
        // Searches back from a at most 22 dits plus 40 frames, never past lo; e.g. dit 10 gives
        // 260 frames and a gap limit lit of 20.
        var start = Math.Max(lo, a - (int)(22 * dit) - 40);
        var lit = Math.Max(4, (int)Math.Round(2 * dit));
        var at = a;
        var quiet = 0;

        // Each keyed frame moves at earlier and resets the gap count; once some key was found, a
        // gap longer than lit stops the search. With no key found it runs to start and returns a.
        for (var i = a - 1; i >= start; i--)
        {
            if (key[i] > 0.5)
            {
                at = i;
                quiet = 0;
            }
            else if (++quiet > lit && at < a)
            {
                break;
            }
        }
        return at;
    }

    /// <summary>
    /// Etykiety tonu na ramkę: ton nagrania, a pod wyrazami ton zmierzony pod kluczem w ich otoczeniu.
    /// </summary>
    public static float[] FreqLabels(float[] x8, double[] key, double tone, IReadOnlyList<Word> words)
    {
        var lab = new float[key.Length];
        System.Array.Fill(lab, (float)tone);
        var dit = DitFrames(key);
        var floor = 0;

        // Words are taken in time order so floor always holds the end of the last word labelled.
        foreach (var w in words.OrderBy(w => w.T0))
        {
            // Word frames a0..a1 and a context c0..c1 widened by 0.3 s; e.g. T0=1.0, T1=1.5 give
            // a0=500, a1=751, c0=350, c1=901.
            var a0 = Math.Max(0, (int)(w.T0 / 0.002));
            var a1 = Math.Min(key.Length, (int)(w.T1 / 0.002) + 1);
            var c0 = Math.Max(0, (int)((w.T0 - 0.3) / 0.002));
            var c1 = Math.Min(key.Length, (int)((w.T1 + 0.3) / 0.002) + 1);
            var lo = LetterStart(key, Math.Min(a0, key.Length), floor, dit);
            // The tone is measured on the context's audio, 16 samples per frame, under the
            // context's key; an empty context or one past the audio gives 0.
            var f = c1 > c0 && c0 * 16 < x8.Length
                ? FactoryDsp.GatedTone(x8.AsSpan(c0 * 16, Math.Min(c1 * 16, x8.Length) - c0 * 16),
                    key.AsSpan(c0, c1 - c0))
                : 0;

            // A measured tone more than 300 Hz from the recording's tone is ignored, leaving the
            // frames at the recording's tone.
            if (f > 0 && Math.Abs(f - tone) <= 300)
            {
                for (var i = lo; i < a1; i++)
                {
                    lab[i] = (float)f;
                }
            }

            floor = Math.Max(floor, a1);              // następny wyraz nie sięga przed koniec poprzedniego
        }

        return lab;
    }

    /// <summary>Ton wyrazu: mediana etykiet tonu w ramkach z włączonym kluczem.</summary>
    public static float[] WordTones(float[] freqLab, double[] key, IReadOnlyList<Char> chars, int nWords)
    {
        // Each word's span is the earliest start and latest end of its characters; characters with
        // a word number outside 0..nWords-1 are ignored.
        var from = new double[nWords];
        var to = new double[nWords];
        System.Array.Fill(from, double.MaxValue);
        System.Array.Fill(to, double.MinValue);

        foreach (var ch in chars)
        {
            if (ch.Word is >= 0 && ch.Word < nWords)
            {
                from[ch.Word] = Math.Min(from[ch.Word], ch.T0);
                to[ch.Word] = Math.Max(to[ch.Word], ch.T1);
            }
        }

        var tone = new float[nWords];
        var pts = new List<float>();

        for (var n = 0; n < nWords; n++)
        {
            tone[n] = float.NaN;
            // A word with no characters keeps NaN.
            if (to[n] < from[n])
            {
                continue;
            }

            // The window starts 50 frames (0.1 s) before the first character.
            var a = Math.Max(0, (int)(from[n] / 0.002) - 50);
            var b = Math.Min(key.Length, (int)(to[n] / 0.002) + 1);
            pts.Clear();
            for (var i = a; i < b && i < freqLab.Length; i++)
            {
                if (key[i] > 0.5)
                {
                    pts.Add(freqLab[i]);
                }
            }

            // Fewer than ten keyed frames leave NaN; otherwise the median, averaging the two
            // middle values for an even count.
            if (pts.Count >= 10)
            {
                pts.Sort();
                tone[n] = pts.Count % 2 == 1 ? pts[pts.Count / 2]
                    : (pts[pts.Count / 2 - 1] + pts[pts.Count / 2]) / 2f;
            }
        }

        return tone;
    }

    /// <summary>
    /// Writes a reference copy's network outputs, characters, words, marks and derived tone labels
    /// to one archive; t must come from Read.
    /// </summary>
    public void SaveTeacher(Copy t, string path, IReadOnlyList<Word> words, IReadOnlyList<Char> chars,
        IReadOnlyList<Mark> user, IReadOnlyList<Mark> marks)
    {
        // Flattens marks into start, end pairs.
        static float[] T2(IReadOnlyList<Mark> m)
        {
            var a = new float[m.Count * 2];
            for (var i = 0; i < m.Count; i++)
            {
                a[2 * i] = (float)m[i].T0;
                a[2 * i + 1] = (float)m[i].T1;
            }
            return a;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var pred = t.Pred;
        // Characters flattened four values each: start, end, P and word number.
        var chT = new float[chars.Count * 4];

        for (var i = 0; i < chars.Count; i++)
        {
            chT[4 * i] = (float)chars[i].T0;
            chT[4 * i + 1] = (float)chars[i].T1;
            chT[4 * i + 2] = (float)chars[i].P;
            chT[4 * i + 3] = chars[i].Word;
        }

        using var w = new NpzWriter(path);
        w.Add("audio", t.X8);
        // Network arrays are cut to pred.Frames.
        w.Add("key", pred.Key.AsSpan(0, pred.Frames));
        w.Add("edge_up", pred.EdgeUp.AsSpan(0, pred.Frames));
        w.Add("edge_down", pred.EdgeDown.AsSpan(0, pred.Frames));
        w.Add("freq", pred.Freq.AsSpan(0, pred.Frames));
        w.Add("conf", pred.Conf.AsSpan(0, pred.Frames));
        w.Add("chars", chars.Select(c => c.Ch).ToArray());
        w.Add("char_t", chT, 4);
        // A word counts as ok from tier 2 up.
        w.Add("word_ok", words.Select(w => w.Tier >= 2).ToArray());
        w.Add("word_tier", words.Select(w => (sbyte)w.Tier).ToArray());
        w.Add("word_conf", words.Select(w => (float)w.Conf).ToArray());
        w.Add("word_src", words.Select(w => w.Src).ToArray());
        w.Add("tone_power", t.Ps);
        w.Add("noise_power500", t.Pn);
        w.Add("tone_hz", t.Tone);
        w.Add("shift_hz", t.Shift);
        var lab = FreqLabels(t.X8, t.Key, t.Tone, words);
        w.Add("freq_lab", lab);
        var toneW = WordTones(lab, t.Key, chars, words.Count);
        w.Add("word_tone", toneW);
        // A word is far when its tone differs from the copy's tone by more than FarHz; a NaN tone
        // is never far.
        w.Add("word_far", toneW.Select(v => !float.IsNaN(v) && Math.Abs(v - t.Tone) > FarHz).ToArray());
        w.Add("user_text", user.Select(u => u.Text).ToArray());
        w.Add("user_t", T2(user), 2);
        w.Add("mark_kind", marks.Select(m => m.Text).ToArray());
        w.Add("mark_t", T2(marks), 2);
    }

    // ——— typy danych ———

    /// <summary>Fragment nagrania: przesunięcie w pliku i miejsce P0–P1 w składanym nagraniu.</summary>
    public sealed record Part(string Wav, double Off, double P0, double P1);

    /// <summary>Żądanie wczytania: jedno nagranie albo fragmenty po kolei, z filtrem czy bez.</summary>
    public sealed record Spec(string? Wav, IReadOnlyList<Part>? Parts, double Dur, bool Filt, double? Tone, double Width);

    /// <summary>Kopia liczona raz: wyniki sieci oraz pamięć obwiedni i wyrównania.</summary>
    public sealed class Copy
    {
        /// <summary>
        /// The 8 kHz audio after filter and shift, the one the network saw.
        /// </summary>
        public required float[] X8;
        public required double[] Raw8;
        public required Prediction Pred;
        public required double[] Key;
        public required double[] Freq;
        public required DecodeResult Result;
        /// <summary>
        /// Tone, Shift, Ps and Pn are set by Read from the tone measurement and shift.
        /// </summary>
        public double Tone;
        public double Shift;
        public double Ps;
        public double Pn;
        /// <summary>
        /// Band for the envelopes Align computes from Raw8.
        /// </summary>
        public double EnvLo;
        public double EnvHi;

        // Obwiednie zależą tylko od kopii, nie od wzorca; liczone raz.
        internal (double[][] env, double[] tones)? Env;

        // Wyrównanie jest deterministyczne dla tej samej pary; cache per kopia.
        internal Copy? AlignedTo;
        /// <summary>
        /// Valid only while AlignedTo is the same reference object.
        /// </summary>
        internal (int, int, double) Align;

        /// <summary>
        /// Seconds spent per Read stage, keyed by stage name.
        /// </summary>
        public Dictionary<string, double> Times = [];
    }

    /// <summary>Wynik pary; <c>Ok=false</c> przy słabej korelacji.</summary>
    public sealed record PairResult(bool Ok, double Corr, int Lag, double LagS,
        double Tone, double Shift, double Ps, double Pn, double Snr);

    /// <summary>Wyraz z pewnością, czasem, poziomem i źródłem.</summary>
    public sealed record Word(string Text, double Conf, double T0, double T1, int Tier, string Src);

    /// <summary>Znak z czasem, pewnością i numerem wyrazu.</summary>
    public sealed record Char(string Ch, double T0, double T1, double P, int Word);

    /// <summary>Znacznik z tekstem i czasem.</summary>
    public sealed record Mark(string Text, double T0, double T1);
}
