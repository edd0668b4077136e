namespace CwDecoder.Core.Tx;

/// <summary>Jeden element planu: wciśnięcie i puszczenie klucza (ms od początku planu) oraz indeks znaku w tekście.</summary>
public readonly record struct KeyElement(double OnMs, double OffMs, int CharIndex);
