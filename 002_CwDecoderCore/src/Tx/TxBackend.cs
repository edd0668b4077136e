namespace CwDecoder.Core.Tx;

/// <summary>Sposób kluczowania: None = tylko ton w głośniku, Serial = linie DTR/RTS, Hamlib = keyer radia, WinKeyer.</summary>
/// <remarks>PortAudio, Tci, WspwKeyer i Hardware nazywa kod okna, ale ustawienia ich nie oferują i żaden keyer ich nie obsługuje.</remarks>
public enum TxBackend { None, Serial, Hamlib, WinKeyer, PortAudio, Tci, WspwKeyer, Hardware }
