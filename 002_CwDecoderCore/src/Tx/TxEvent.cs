/*
 * Holds the record of one transmission: UTC time, a source label, the text, the keyer, the speed,
 * an optional frequency and mode, plus timing and completion fields. Sources lists the source
 * labels.
 */
namespace CwDecoder.Core.Tx;

/// <summary>Zapis jednego nadania CW.</summary>
public sealed class TxEvent
{
    public DateTime Utc { get; set; }
    /// <summary>Skąd tekst: makro albo ręczne pole.</summary>
    public string Source { get; set; } = "pole tekstu";
    public string Text { get; set; } = "";
    public string Keyer { get; set; } = "";
    public int Wpm { get; set; }
    public double? FreqHz { get; set; }
    public string? Mode { get; set; }

    public static class Sources
    {
        public const string Macro = "makro";
        public const string Field = "pole tekstu";
        public const string LiveWords = "pisanie: wyrazy";
        public const string LiveChars = "pisanie: znaki (możliwy rozjazd wyrazów)";
        public const string TxTest = "test do nauki";
    }

    public double TDec { get; set; }
    public double TDecEnd { get; set; }
    public bool Done { get; set; }
    public bool Aborted { get; set; }
}
