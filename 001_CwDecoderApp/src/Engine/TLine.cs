/*
 * The transcript's lines and words as the window shows and edits them: classes, not records, so an
 * edit changes the word in place wherever it is shown.
 */
using CwDecoder.Core;

namespace CwDecoder.App.Engine;

/// <summary>Linia zapisu: jeden nadawca (Op) albo notatka.</summary>
public sealed class TLine
{
    public int Op { get; set; }
    public DateTime StartUtc { get; set; }
    /// <summary>Notatka zamiast słów (np. nadany tekst); null = zwykła linia.</summary>
    public string? Note { get; set; }
    public double Wpm { get; set; }
    public List<TWord> Words { get; } = [];
}

/// <summary>Słowo zapisu: pokazany tekst i to, co usłyszano.</summary>
public sealed class TWord
{
    public string Text { get; set; } = "";
    /// <summary>Odczyt z sygnału, gdy pokazany tekst jest inny ("?" = zmienił go słownik).</summary>
    public string? Heard { get; set; }
    public double Conf { get; set; }
    public double T0 { get; set; }
    public double T1 { get; set; }
    /// <summary>Poprawione z pamięci tej łączności.</summary>
    public bool FromContext { get; set; }
    /// <summary>Poprawione ręcznie.</summary>
    public bool Edited { get; set; }
    /// <summary>Oznaczenie użytkownika: "noise" (szum), "other" (inna stacja) albo null.</summary>
    public string? Mark { get; set; }
    /// <summary>Ręczne rozstrzygnięcie, czy to znak wywoławczy; null = rozpoznanie automatyczne.</summary>
    public bool? CallMark { get; set; }
    /// <summary>Tekst z sygnału.</summary>
    public string Signal => Heard ?? Text;
    public bool IsCallWord => CallMark ?? (Calls.IsCall(Text.Trim('?')) && !Calls.GluedAbbrev(Text.Trim('?')));

    /// <summary>Oznaczenie to też ręczna edycja słowa.</summary>
    public void SetMark(string? mark)
    {
        Mark = mark;
        if (mark != null) Edited = true;
    }
}
