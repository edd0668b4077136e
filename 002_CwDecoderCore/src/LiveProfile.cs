/*
 * Adds up the wall-clock milliseconds spent in each decoding stage while On is set, and turns the
 * totals into an average per update. A caller takes Now() before a stage, passes that value to Add
 * with a stage index, and calls CountUpdate once per update.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace CwDecoder.Core;

// PROFILOWANIE DZIAŁAJĄCEJ SIECI, etap po etapie / PROFILING OF THE RUNNING NETWORK, stage by stage:
// sieć, odczyt wyjścia, kopie okna, etap 2, znaki, ton, reszta — włączane polem On /
// network, output readout, window copies, stage 2, characters, tone, rest — switched on by On.
public static class LiveProfile
{
    public const int Run = 0, Readout = 1, Window = 2, Stage2 = 3, Chars = 4, Tone = 5, Rest = 6;

    /// <summary>Etapy mierzone w CwNet.Predict: przebieg sieci i odczyt wyjść.</summary>
    public static class Stage
    {
        public const int Start = Run, Predict = Readout;
    }

    public static readonly string[] Names =
        { "sieć (Run)", "odczyt wyjść", "okno (kopie)", "etap 2",
          "znaki", "ton", "reszta" };

    public static volatile bool On;
    private static readonly double[] Ms = new double[Names.Length];
    private static readonly object Lock = new();
    private static int _n;

    // znacznik czasu, albo 0 gdy wyłączone / a timestamp, or 0 when off
    public static long Now() => On ? Stopwatch.GetTimestamp() : 0;

    public static void Add(int stage, long since)
    {
        // A zero timestamp means Now() ran while profiling was off, so a stage that began before
        // On was set adds nothing.
        if (!On || since == 0) return;
        // Ticks become milliseconds here; for example, 30 000 ticks at a frequency of 10 000 000
        // give 3 ms.
        double ms = (Stopwatch.GetTimestamp() - since) * 1000.0 / Stopwatch.Frequency;
        lock (Lock) Ms[stage] += ms;
    }

    public static void CountUpdate()
    {
        if (On) Interlocked.Increment(ref _n);
    }

    // średnia na aktualizację od ostatniego Reset / average per update since the last Reset
    public static double[] Average()
    {
        // If no update has been counted, every stage returns 0 instead of dividing by zero.
        lock (Lock) return Ms.Select(v => _n > 0 ? v / _n : 0).ToArray();
    }

    public static void Reset()
    {
        lock (Lock) { Array.Clear(Ms); _n = 0; }
    }
}
