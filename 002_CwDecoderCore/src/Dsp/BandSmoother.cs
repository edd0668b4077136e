/*
 * Keeps a smoothed internal band and a rounded published band. The published band moves only when
 * the change is large enough to matter.
 */
namespace CwDecoder.Core.Dsp;

/// <summary>Smooths a measured band so jitter of a few Hz from measurement noise doesn't move it;
/// a large change is taken as a retune and applied at once.</summary>
public sealed class BandSmoother
{
    /// <summary>Frequency change large enough to be a retune, not noise.</summary>
    public const double JumpHz = 80;

    /// <summary>Below this an update is noise; the shown band stays put.</summary>
    public const double DeadHz = 10;

    public const double Alpha = 0.3;

    private double _lo = double.NaN, _hi = double.NaN;
    public double Lo { get; private set; } = double.NaN;
    public double Hi { get; private set; } = double.NaN;
    public bool Ready => !double.IsNaN(Lo);
    public void Reset() => _lo = Lo = _hi = Hi = double.NaN;

    /// <summary>True when <see cref="Lo"/>/<see cref="Hi"/> changed and the caller should re-apply.</summary>
    public bool Update(double lo, double hi)
    {
        // The first update after construction or Reset, or a move over 80 Hz on either edge, is
        // taken directly. Otherwise each edge moves 30% of the way toward the new value.
        bool jump = double.IsNaN(_lo) || Math.Abs(lo - _lo) > JumpHz || Math.Abs(hi - _hi) > JumpHz;
        _lo = jump ? lo : _lo + Alpha * (lo - _lo);
        _hi = jump ? hi : _hi + Alpha * (hi - _hi);
        // Example: published 600 and new value 620 give internal 606, under 10 Hz away, so the
        // result is false. A second 620 gives 610.2, which publishes 610.
        if (!jump && Ready && Math.Abs(_lo - Lo) < DeadHz && Math.Abs(_hi - Hi) < DeadHz) return false;
        Lo = Math.Round(_lo); Hi = Math.Round(_hi);
        return true;
    }
}
