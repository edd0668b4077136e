namespace CwDecoder.Core.Tx;

/// <summary>Sposób kluczowania: None = tylko ton w głośniku, Serial = linie DTR/RTS, Hamlib = keyer radia, WinKeyer.</summary>
public enum TxBackend { None, Serial, Hamlib, WinKeyer }
