// Follows the strongest keyed station near the set pitch.
//
// A station is taken when nothing is held yet. Small drifts within
// SameHz are followed. A rival somewhat away from the held station takes
// over only when it stays at least SwapDb above the held level for
// SwapTicks updates, or when the held station has been missing for
// LostTicks updates. With nothing on the air for DropTicks updates the
// tracker lets go.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CwDecoder.Core.Dsp;

public sealed class AutoStation
{
    /// <summary>
    /// Update ignores stations farther than this from the pitch, and Find uses it as the low edge
    /// of its fixed scan band, 150 to 2500 Hz.
    /// </summary>
    public const double RangeHz = 150;
    public const double SameHz = 30;
    public const double StillHz = 15;
    public const double SwapDb = 10;
    public const int SwapTicks = 2;
    public const int LostTicks = 2;
    public const int DropTicks = 10;

    private double _level;
    private int _better;
    private int _lost;

    public const double MinLevelDb = 15;
    public const double MinVarExcessDb = 0;

    public static (double, double) ScanRange(double pitchHz) => (RangeHz, 2500);

    public static List<KeyedStations.Station> Find(IReadOnlyList<float[]> rows, double binHz, double pitchHz)
    {
        var (lo, hi) = ScanRange(pitchHz);
        return KeyedStations.Dedup(
            KeyedStations.FromRows(rows, binHz, lo, hi, 80, 150, MinLevelDb, MinVarExcessDb),
            rows, binHz, 0.8);
    }

    public double? Hz { get; private set; }

    public void Reset()
    {
        Hz = null;
        _level = 0;
        _better = _lost = 0;
    }

    /// <summary>
    /// Returns true only when Hz differs from its value on entry, which includes a first take and a
    /// reset to null.
    /// </summary>
    public bool Update(IReadOnlyList<KeyedStations.Station> stations, double pitchHz)
    {
        // Sorted strongest first, so each FirstOrDefault below picks the strongest match.
        var near = stations.Where(s => Math.Abs(s.Hz - pitchHz) <= RangeHz)
                           .OrderByDescending(s => s.LevelDb)
                           .ToList();
        double? before = Hz;

        if (Hz is not double cur)
        {
            if (near.Count > 0)
                Take(near[0]);
            return Hz != before;
        }

        var same = near.Where(s => Math.Abs(s.Hz - cur) <= SameHz)
                       .OrderByDescending(s => s.LevelDb)
                       .FirstOrDefault();
        if (same != null)
        {
            _lost = 0;
            _level = same.LevelDb;
            // Drifts of 15 Hz or less leave Hz unchanged, so small jitter is not reported as a
            // change.
            if (Math.Abs(same.Hz - cur) > StillHz)
                Hz = same.Hz;
        }
        else
        {
            _lost++;
        }

        var rival = near.FirstOrDefault(s => Math.Abs(s.Hz - cur) > SameHz);
        // Counts consecutive updates where the held station is present and the rival is at least
        // SwapDb louder. Any other update restarts the count. For example, with the held station
        // at 20 dB, a rival at 31 dB on two updates in a row is taken.
        _better = rival != null && same != null && rival.LevelDb >= _level + SwapDb ? _better + 1 : 0;

        // A reset needs an update with no station near the pitch, after the held station has been
        // missing for DropTicks updates in a row.
        if (rival != null && (same == null ? _lost >= LostTicks : _better >= SwapTicks))
            Take(rival);
        else if (rival == null && same == null && _lost >= DropTicks)
            Reset();

        return Hz != before;
    }

    private void Take(KeyedStations.Station s)
    {
        Hz = s.Hz;
        _level = s.LevelDb;
        _better = _lost = 0;
    }
}
