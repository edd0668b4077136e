namespace CwDecoder.Core.Scan;

/// <summary>
/// Ślad sygnału na spektrogramie: częstotliwość, czas początku i końca, poziom,
/// liczba okien oraz odcinki aktywności.
/// </summary>
public sealed record Track(
    double Hz, double T0, double T1, double LevelDb, int Windows)
{
    public IReadOnlyList<(double T0, double T1)> Active { get; init; } = Array.Empty<(double T0, double T1)>();

    /// <summary>Łączny czas aktywności.</summary>
    public double ActiveS
        => Active.Sum(a => a.T1 - a.T0);
}
