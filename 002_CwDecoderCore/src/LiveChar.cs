namespace CwDecoder.Core;

/// <summary>
/// Znak na żywo: litera, pewność, numer Op i czas T1 w sekundach.
/// </summary>
public record struct LiveChar(char Ch, double Conf, int Op, double T1);
