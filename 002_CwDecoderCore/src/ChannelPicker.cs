/*
 * Turns interleaved multichannel audio into the single mono stream the decoder hears, and measures
 * the first two channels along the way. Mono selects or averages samples frame by frame while
 * summing left, right and cross energies. Every fs frames EndBlock turns those sums into dB levels
 * and a similarity. In Auto mode it also decides whether to move between left and right. _mode is
 * volatile, so a change made on another thread is seen by the decode thread.
 */
using CwDecoder.Core.Settings;

namespace CwDecoder.Core;

/// <summary>
/// Which stereo channel carries the decodable signal, and the channel
/// comparison the display shows.
///
/// Everything the decoder hears is one channel: the left, the right, the
/// mean of all channels (Mix), or in Auto mode the one that is not silent.
/// The silence thresholds below are choices, not measurements.
/// </summary>
public sealed class ChannelPicker
{
    /// <summary>
    /// A stereo channel is treated as "empty" when its RMS is below either
    /// of these fractional/absolute floors; in Auto mode such a channel is
    /// not chosen as the listening one (silent receiver / dead sound card).
    /// 1 % of the other channel is 40 dB down.
    /// </summary>
    public const double SilentRatio = 0.01;
    /// <summary>
    /// Example: left RMS 0.5 and right 0.004 makes right silent, because 0.004 is below 0.01 × 0.5
    /// = 0.005. When both channels are silent, the Auto decision below never moves.
    /// </summary>
    public const double SilentRms = 1e-6;

    /// <summary>Consecutive 1-second blocks the decision must stay changed
    /// before Auto mode switches channels.</summary>
    public const int SwitchAfter = 2;

    public int Channels { get; }

    /// <summary>Left and right levels in dB relative to digital full scale;
    /// −∞ for a silent channel. The values are refreshed once per block on
    /// the decode thread.</summary>
    public double LeftDb { get; private set; } = double.NegativeInfinity;
    public double RightDb { get; private set; } = double.NegativeInfinity;

    /// <summary>|Pearson r| between the two channels over the last block;
    /// NaN when either is silent.</summary>
    public double Similarity { get; private set; } = double.NaN;

    /// <summary>Fired on the decode thread once, after the second block
    /// that contains two-channel samples.</summary>
    public event Action<string>? Measured;

    /// <summary>Fired on the decode thread after a decision change
    /// (a channel gone silent, in Auto mode).</summary>
    public event Action<string>? Switched;

    /// <summary>
    /// _block is the block length in frames, equal to fs, so one block is one second of audio. _eL,
    /// _eR and _eX sum l², r² and l·r over the current block, and _n counts its frames. _blocks
    /// counts finished blocks, and _quiet counts consecutive blocks whose Auto decision differs
    /// from Right.
    /// </summary>
    private readonly int _block;
    private double _eL, _eR, _eX;
    private int _n, _blocks, _quiet;
    private volatile AudioChannel _mode;

    public ChannelPicker(AudioChannel mode, int channels, int fs)
    {
        // Clamped to at least 1 so the frame division in Mono never divides by zero.
        Channels = Math.Max(1, channels);
        _block = Math.Max(1, fs);
        // Assigned through the property so that Right starts out consistent with a Left or Right
        // mode.
        Mode = mode;
    }

    /// <summary>True when the right channel is the one decoded. Only
    /// meaningful in Auto and Right modes.</summary>
    public bool Right
    {
        get;
        private set;
    }

    public AudioChannel Mode
    {
        get => _mode;
        set
        {
            _mode = value;
            if (value == AudioChannel.Left)
            {
                Right = false;
            }
            else if (value == AudioChannel.Right)
            {
                // Asking for Right on a mono source leaves Right false. In Mix and Auto, Right
                // keeps its previous value, and Auto then moves it block by block.
                Right = Channels >= 2;
            }

            // Any pending Auto switch count is dropped, so a new mode starts its two-block wait
            // from zero.
            _quiet = 0;
        }
    }

    /// <summary>Which single samples the decoder hears under the current
    /// settings: "left" / "right" / "mix" / "mono".</summary>
    public string Current => Channels >= 2
        ? _mode == AudioChannel.Mix ? "mix" : Right ? "right" : "left"
        : "mono";

    /// <summary>Selected samples as mono. Accumulates the per-block
    /// channel comparison as a side effect.</summary>
    public float[] Mono(ReadOnlySpan<float> x)
    {
        // A trailing partial frame is dropped: 5 samples on 2 channels give 2 frames.
        int ch = Channels, frames = x.Length / ch;
        var mono = new float[frames];
        if (ch == 1)
        {
            // Mono input is copied unchanged and gathers no block statistics, so the levels stay
            // −∞ and Measured never fires.
            x[..frames].CopyTo(mono);
            return mono;
        }
        // Read once so the whole call uses one selection, even when EndBlock switches Right
        // partway through.
        var mode = _mode;
        bool right = Right;
        for (int i = 0; i < frames; i++)
        {
            int p = i * ch;
            // Statistics always use the first two channels whatever the mode. Mix averages all
            // channels, so 0.2 and 0.4 give 0.3.
            float l = x[p], r = x[p + 1];
            if (mode == AudioChannel.Mix)
            {
                float s = 0;
                for (int c = 0; c < ch; c++)
                {
                    s += x[p + c];
                }
                mono[i] = s / ch;
            }
            else
            {
                mono[i] = right ? r : l;
            }
            _eL += (double)l * l;
            _eR += (double)r * r;
            _eX += (double)l * r;
            // The sums carry over between calls, so a block may end in the middle of a call.
            if (++_n >= _block)
            {
                EndBlock();
            }
        }
        return mono;
    }

    private void EndBlock()
    {
        double rL = Math.Sqrt(_eL / _n), rR = Math.Sqrt(_eR / _n);
        LeftDb = Db(rL);
        RightDb = Db(rR);
        // |Σl·r| / √(Σl²·Σr²): identical channels give 1, and so does one channel inverted because
        // of the absolute value, while unrelated noise gives a value near 0.
        Similarity = _eL > 0 && _eR > 0
            ? Math.Abs(_eX) / Math.Sqrt(_eL * _eR) : double.NaN;
        _eL = _eR = _eX = 0;
        _n = 0;
        _blocks++;

        if (_mode == AudioChannel.Auto)
        {
            bool leftSilent = rL < SilentRms || rL < SilentRatio * rR;
            bool rightSilent = rR < SilentRms || rR < SilentRatio * rL;

            // Stay on right unless it is silent and left is not; move to
            // right only when left is silent and right is not.
            bool want = Right
                ? !rightSilent || leftSilent
                : leftSilent && !rightSilent;

            // The new choice must hold for SwitchAfter consecutive blocks. With 2, two seconds of
            // silent left are needed before moving to right, and one block that agrees with Right
            // resets the count.
            if (want != Right)
            {
                if (++_quiet >= SwitchAfter)
                {
                    Right = want;
                    _quiet = 0;
                    Switched?.Invoke($"kanał: {(want
                        ? "lewy milczy — biorę prawy"
                        : "prawy milczy — wracam na lewy")} ({Levels()})");
                }
            }
            else
            {
                _quiet = 0;
            }
        }

        // _blocks only grows, so this fires once per instance, at the end of the second full
        // block.
        if (_blocks == 2)
        {
            Measured?.Invoke(Describe());
        }
    }

    public string Describe()
    {
        // A similarity of at least 0.95 is reported as the same sound on both channels. NaN means
        // one channel had no energy in the block.
        string sim = double.IsNaN(Similarity)
            ? "jeden kanał milczy"
            : Similarity >= 0.95 ? "ten sam dźwięk" : "różny dźwięk (dwa odbiorniki?)";
        return $"kanały: {Levels()} — {sim} · słucham: {Current switch
        {
            "right" => "prawy",
            "mix" => "średnia obu",
            _ => "lewy",
        }} ({_mode})";
    }

    private string Levels() =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"lewy {Fmt(LeftDb)} dB, prawy {Fmt(RightDb)} dB, podobieństwo " +
            $"{(double.IsNaN(Similarity) ? "—" : Similarity.ToString("0.00"))}");

    /// <summary>
    /// Levels are rounded to whole decibels, so −1.6 prints as -2, and a silent channel prints as
    /// −∞.
    /// </summary>
    private static string Fmt(double db) => double.IsNegativeInfinity(db)
        ? "−∞" : db.ToString("0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Example: RMS 0.1 gives −20 dB and full-scale 1.0 gives 0 dB. Zero returns −∞ directly
    /// instead of calling Log10.
    /// </summary>
    private static double Db(double rms) => rms > 0 ? 20 * Math.Log10(rms) : double.NegativeInfinity;
}
