/*
 * Live form of the classic decoder. Feed resamples native-rate audio to 8 kHz into a buffer that
 * keeps the last window. Update re-reads the whole window with ClassicDecoder and, like
 * LiveDecoder, commits the characters that ended more than the commit delay before Now; the rest
 * is provisional. The tone is either fixed (Tone) or re-found on every update from the audio not
 * yet committed, staying on the previous one while it is still among the FindTones picks. All
 * times are absolute seconds since the first fed sample.
 */
namespace CwDecoder.Core.Classic;

/// <summary>Dekoder klasyczny na żywo (bez sieci), za tym samym interfejsem co LiveDecoder.</summary>
public sealed class ClassicLive : ILiveReader
{
    private readonly int _fs;
    private readonly double _window, _delay, _minS;
    private readonly bool _coherent;
    private readonly StreamResampler _rs;
    private float[] _buf = [];        // 8 kHz audio, the last window
    private long _bufS0;              // 8 kHz sample index of _buf[0]
    private long _n8;                 // 8 kHz samples fed so far
    private long _nTotal;             // native samples fed so far
    private double _committedT;
    private string _committed = "";
    /// <summary>Followed tone (Hz) when Tone is null; 0 before the first reading.</summary>
    private double _track;
    /// <summary>The last full state and reading, and the 8 kHz index and time they were made at;
    /// the quiet skip in Update reuses them.</summary>
    private LiveState? _last;
    private ClassicDecoder.Result? _lastRead;
    private long _lastFullS;
    private double _lastFullT;

    /// <param name="fsIn">Native sample rate of the fed audio.</param>
    /// <param name="windowS">Seconds of audio re-read on every update.</param>
    /// <param name="commitDelayS">Characters ending more than this before Now are committed.</param>
    /// <param name="minAudioS">No reading (an empty state) until this much audio has been fed.</param>
    /// <param name="coherent">Marks scored by the coherent LLR over the whole mark (true) or by the
    /// summed per-frame power LLR.</param>
    public ClassicLive(int fsIn, double windowS, double commitDelayS, double minAudioS, bool coherent)
    {
        (_fs, _window, _delay, _minS, _coherent) = (fsIn, windowS, commitDelayS, minAudioS, coherent);
        _rs = new StreamResampler(fsIn, ClassicDsp.Fs);
    }

    /// <summary>Stały ton (Hz, w dźwięku po przesunięciu); null = szukany w każdym oknie.</summary>
    public double? Tone { get; set; }
    /// <summary>Characters read with lower confidence (0..1) are treated as silence; 0 keeps all.</summary>
    public double SilenceGate { get; set; }
    /// <summary>Added to the tone reported as ListenHz.</summary>
    public double ToneOffsetHz { get; set; }
    public double Now => (double)_nTotal / _fs;
    public double CommittedT => _committedT;
    public int SkippedQuiet { get; private set; }
    /// <summary>There is no network prediction here.</summary>
    public (Prediction, double)? LastPrediction => null;
    /// <summary>Key probability of the last reading, at 2 ms per value like LiveDecoder's, last 6 s.</summary>
    public float[] LastKeyTail { get; private set; } = [];

    public void Feed(ReadOnlySpan<float> x)
    {
        float[] resampled = _rs.Feed(x);
        _nTotal += x.Length;
        _n8 += resampled.Length;
        int cut = (int)Math.Clamp(_n8 - (long)(_window * ClassicDsp.Fs) - _bufS0, 0, _buf.Length);
        var next = new float[_buf.Length - cut + resampled.Length];
        Array.Copy(_buf, cut, next, 0, _buf.Length - cut);
        resampled.CopyTo(next, _buf.Length - cut);
        _buf = next;
        _bufS0 += cut;
    }

    public LiveState Update(bool final = false, bool skipQuiet = false)
    {
        if (_n8 < Math.Max(_minS * ClassicDsp.Fs, 4000))
            return new LiveState("", _committed, "", -30, Array.Empty<LiveChar>(), Array.Empty<LiveChar>());
        // Quiet skip: within LiveDecoder.MaxQuietSkipS of the last full update, new audio with no
        // keying at the last tone reuses the last state.
        if (skipQuiet && !final && _last is not null && Now - _lastFullT < LiveDecoder.MaxQuietSkipS && Quiet())
        {
            SkippedQuiet++;
            return _last with { CommittedNew = "", CommittedNewChars = Array.Empty<LiveChar>() };
        }
        var state = Full(final);
        _last = state;
        _lastFullS = _n8;
        _lastFullT = Now;
        return state;
    }

    public LiveState Flush() => Update(true, false);

    /// <summary>
    /// True when the audio fed since the last full update never rises, over three frames, to half
    /// the last mark level (and at least five times the floor) at the last tone.
    /// </summary>
    private bool Quiet()
    {
        if (_lastRead is not { Tone: > 0 } r) return false;
        int from = (int)Math.Max(0, _lastFullS - _bufS0 - 1600);
        if (_buf.Length - from < 800) return true;
        var seg = Array.ConvertAll(_buf[from..], v => (double)v);
        var (p, _) = new ClassicFront(seg, r.Tone).Power(r.FrameS);
        double th = r.Floor + Math.Max(0.5 * r.Level, 4 * r.Floor);
        return ClassicDsp.Uniform(p, 3).All(v => v < th);
    }

    private LiveState Full(bool final)
    {
        var x = Array.ConvertAll(_buf, v => (double)v);
        double winStart = _bufS0 / (double)ClassicDsp.Fs;
        double? tone = Tone;
        if (tone is null)
        {
            // Tones are picked from the audio not yet committed (from a second before it), and
            // at least the last 10 s, so the reading follows the station now keying.
            int from = (int)Math.Clamp((_committedT - 1 - winStart) * ClassicDsp.Fs, 0, Math.Max(0, x.Length - 80000));
            var picks = ClassicFront.FindTones(x.AsSpan(from));
            var near = picks.Where(q => _track > 0 && Math.Abs(q.Freq - _track) < 30).ToList();
            _track = near.Count > 0 ? near[0].Freq : picks[0].Freq;
            tone = _track;
        }
        var r = ClassicDecoder.Gate(ClassicDecoder.Read(x, tone, Tone is null ? 0 : 25, _coherent), SilenceGate);
        _lastRead = r;

        var seq = new List<(char Ch, double? T, LiveChar? C)>();
        foreach (var c in r.Chars)
        {
            // A word start gets a space before it, also at the window start, so text after a long
            // pause does not join the committed text.
            if (c.NewWord) seq.Add((' ', null, null));
            double t1 = winStart + c.T1;
            seq.Add((c.Ch, t1, new LiveChar(c.Ch, c.Conf, 0, t1)));
        }
        double limit = final ? double.PositiveInfinity : Now - _delay;
        var due = new List<int>();
        for (int i = 0; i < seq.Count; i++)
            if (seq[i].T is double ti && _committedT + 0.03 < ti && ti <= limit) due.Add(i);
        string text = "";
        var chars = new List<LiveChar>();
        IEnumerable<(char Ch, double? T, LiveChar? C)> rest = seq;
        if (due.Count > 0)
        {
            // Everything from the first to the last due character is committed, spaces included.
            for (int i = due[0]; i <= due[^1]; i++)
            {
                text += seq[i].Ch;
                if (seq[i].C is LiveChar lc) chars.Add(lc);
            }
            if (_committed.Length > 0 && !_committed.EndsWith(' ') && due[0] > 0 && seq[due[0] - 1].Ch == ' ')
                text = " " + text;
            _committed += text;
            _committedT = seq[due[^1]].T!.Value;
            rest = seq.Skip(due[^1] + 1);
        }
        var prov = rest.Where(s => !s.T.HasValue || s.T.Value > limit).ToList();
        string provisional = new string(prov.Select(s => s.Ch).ToArray());

        // Level: 90th percentile of the SNR over the last second, as LiveDecoder reports it.
        double snr = -30;
        int n = Math.Min(r.SnrDb.Length, (int)Math.Ceiling(1 / r.FrameS));
        if (n > 0) snr = Stats.Percentile(r.SnrDb[^n..], 90);
        // Key tail resampled to 2 ms frames.
        int m = Math.Min(LiveDecoder.KeyTailFrames, (int)(r.Key.Length * r.FrameS / 0.002));
        var tail = new float[m];
        double t0 = r.Key.Length * r.FrameS - m * 0.002;
        for (int j = 0; j < m; j++) tail[j] = r.Key[Math.Min(r.Key.Length - 1, (int)((t0 + j * 0.002) / r.FrameS))];
        LastKeyTail = tail;
        return new LiveState(text, _committed, provisional.Trim(), snr, chars,
            prov.Where(s => s.C.HasValue).Select(s => s.C!.Value).ToList())
        {
            KeyTail = tail,
            ListenHz = r.Chars.Count > 0 ? r.Tone + ToneOffsetHz : 0,
            Wpm = r.Wpm > 0 ? new Dictionary<int, double> { [0] = r.Wpm } : new Dictionary<int, double>(),
            ProvisionalContinues = provisional.Length > 0 && provisional[0] != ' ' && _committed.Length > 0 && !_committed.EndsWith(' '),
        };
    }
}
