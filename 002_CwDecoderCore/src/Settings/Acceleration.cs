namespace CwDecoder.Core.Settings;

/// <summary>Gdzie liczy sieć: Auto = karta graficzna, gdy jest; Cpu = tylko procesor.</summary>
public enum Acceleration { Auto, Cpu }
