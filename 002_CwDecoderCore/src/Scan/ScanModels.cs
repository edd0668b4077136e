/*
 * Records for scan results, nested as Conversation holding ScanLine entries, which hold ScanWord
 * entries. A conversation's word count, mean confidence and joined text are not stored; they are
 * computed from its Lines on every read, so any later change to those lists shows up immediately.
 * ScanWord.Agree is true only when a Classic text exists and matches Text exactly, and
 * ScanLine.Own is true only for Op 100.
 */
using System.Collections.Generic;
using System.Linq;

namespace CwDecoder.Core.Scan
{
    /// <summary>Ein Wort aus einer Paare-Zeile: konsolidierter Text + Konfidenz in [0..1].</summary>
    /// <param name="Text"> konsolidierter Text.</param>
    /// <param name="Conf"> Qualität des konsolidierten Texts in [0..1].</param>
    /// <param name="T0"> Wortbeginn in s (Zeitbasis = ganzes File).</param>
    /// <param name="T1"> Wortende in s.</param>
    /// <param name="Op"> Sender: 1 oder 2; <c>-1</c> unbekannt.</param>
    public sealed record ScanWord(string Text, double Conf, double T0, double T1, int Op)
    {
        /// <summary>Klassik-Wort (fremder Wettbewerb) im Verdeckungsgrund; <c>null</c> bei eigener
        /// Quelle.</summary>
        public string? Classic { get; init; }

        /// <summary>Verdeckungsgrund: Klassik-Text == konsolidierter Text? (<see cref="Classic"/>
        /// <c>null</c> ⇒ immer false.)</summary>
        public bool Agree => Classic is not null && Classic == Text;

        /// <summary>Roher Slot-CN (Alternativen des Worts); leer, wenn keine vorliegen.</summary>
        public IReadOnlyList<string> Alts { get; init; } = [];
    }

    /// <summary>Eine Paare-Sendezeile: viele Wörter + gemeinsame Referenzzeit/Sender (Op).</summary>
    /// <param name="T0">Zeilenbeginn in s; <c>-1</c>, wenn nicht ermittelbar.</param>
    /// <param name="Op">Sender: 1 oder 2; <see cref="OwnOp"/> = 100 die dritte Farbklasse (eigene
    /// Aussendung).</param>
    /// <param name="Words">Wörter der Zeile in Sendereihenfolge.</param>
    public sealed record ScanLine(double T0, int Op, List<ScanWord> Words)
    {
        /// <summary>Op-Code der dritten Farbklasse: die eigene Aussendung.</summary>
        public const int OwnOp = 100;

        /// <summary>Die Zeile stammt aus der eigenen Aussendung (<see cref="OwnOp"/>).</summary>
        public bool Own => Op == OwnOp;
    }

    /// <summary>Ein Gespräch = zeitlich zusammenhängende Zeilen eines Bandes (ein QSO).</summary>
    /// <param name="Band">Auswahlband-Schlüssel.</param>
    /// <param name="Hz">Bandmittelwert Hz.</param>
    /// <param name="T0">Erste Zeit s; <c>-1</c>, wenn nicht ermittelbar.</param>
    /// <param name="T1">Letzte Zeit s; <c>-1</c>, wenn nicht ermittelbar.</param>
    /// <param name="LevelDb">Bandmittelwert dB.</param>
    /// <param name="Wpm">Durchschnitts-WpM, wenn Zeilen es melden; sonst <c>0</c>.</param>
    /// <param name="Calls">Am Band erkannte Rufzeichen.</param>
    /// <param name="Lines">Zeilen des Bands in Sendereihenfolge.</param>
    public sealed record Conversation(
        string Band,
        double Hz,
        double T0,
        double T1,
        double LevelDb,
        double Wpm,
        List<string> Calls,
        List<ScanLine> Lines
    )
    {
        /// <summary>
        /// Adds up the words of every line; a line with an empty Words list counts as zero.
        /// </summary>
        public int WordCount => Lines.Sum(l => l.Words.Count);
        /// <summary>
        /// Weights each word equally rather than each line: words 0.9 and 0.7 in one line plus 0.2
        /// in another give 1.8 / 3 = 0.6, not the per-line mean of (0.8 + 0.2) / 2 = 0.5. With zero
        /// words it returns 0 instead of dividing 0 by 0, which would give NaN.
        /// </summary>
        public double Conf => WordCount > 0 ? Lines.Sum(l => l.Words.Sum(w => w.Conf)) / WordCount : 0;
        /// <summary>
        /// Flattens the words of all lines in list order and joins them with single spaces, so line
        /// boundaries are lost; with no words the result is an empty string.
        /// </summary>
        public string Text => string.Join(" ", Lines.SelectMany(l => l.Words).Select(w => w.Text));
    }
}
