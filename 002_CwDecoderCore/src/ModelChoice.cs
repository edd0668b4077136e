/*
 * Holds the decoder's chosen network: the file path, tier, whether it runs on the graphics card,
 * the device name, the window length and the reason, plus threads, interval and measured cost.
 * FromPlan fills these from a LivePlan's cost entry and always sets WindowMs to 0.
 */
using CwDecoder.Core.Settings;

namespace CwDecoder.Core;

/// <summary>
/// WYBÓR MODELU — ścieżka sieci, poziom, urządzenie i powód wyboru / MODEL CHOICE — the network
/// path, the tier, the device and the reason for the choice.
/// </summary>
public sealed record ModelChoice(
    string OnnxPath,
    ModelTier Tier,
    bool Gpu,
    string Device,
    double WindowMs,
    string Why)
{
    /// <summary>
    /// For example, tier T on the processor gives "T · procesor".
    /// </summary>
    public string Short => $"{Tier} · {(Gpu ? "karta graficzna" : "procesor")}";
    /// <summary>
    /// This is init-only and stays 0 unless set at construction, as FromPlan does from the plan's
    /// cost.
    /// </summary>
    public int Threads { get; init; }
    /// <summary>Odstęp z planu, w sekundach / the interval from the plan, in seconds.</summary>
    public double IntervalS { get; init; }
    /// <summary>Zmierzony koszt aktualizacji na żywo, ms / the measured live update cost, ms.</summary>
    public double LiveMs { get; init; }

    /// <summary>Wybór zbudowany z planu na żywo / a choice built from the live plan.</summary>
    public static ModelChoice FromPlan(LivePlan p, string modelDir)
        => new(ModelSelector.PathFor(modelDir, p.Cost.Tier), p.Cost.Tier, p.Cost.Gpu,
               p.Cost.Gpu ? ModelSelector.GpuName() : ModelSelector.CpuName(),
               0, p.Why)
        {
            Threads = p.Cost.Threads,
            IntervalS = p.IntervalS,
            LiveMs = p.Cost.UpdateMs,
        };
}
