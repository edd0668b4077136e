using Engine = CwDecoder.App.Engine;

namespace CwDecoder.App;

/// <summary>
/// Jedna przerobiona próbka: odcinki, linie tekstu i ich liczniki.
/// </summary>
internal sealed record SamplePlan(
    List<(double Start, double End)> Segs,
    List<Engine.TLine> Lines,
    bool FromFile,
    double AudioS,
    int Words,
    int Corrections,
    string Why)
{
    public List<Core.Tx.TxEvent> Tx { get; init; } = new();
}
