/*
 * Holds the records Stage2 passes between its steps: timing values, decoded characters with start
 * and end times and a confidence, words, and the combined result, while the private Hyp record
 * keeps a scored search state that links characters through CharNode.
 */
namespace CwDecoder.Core;

public sealed partial class Stage2
{
    public sealed partial record Mark;

    public sealed record Timing(double Dot, double Dash, double Elem, double Char,
                         double Word, double SMark = .25, double SGap = .30);

    /// <summary>
    /// Conf is 1.0 unless the caller gives another value.
    /// </summary>
    public sealed record DecodedChar(
        char Ch, double T0, double T1, int Station, double Conf = 1.0)
    {
        internal (int,int,int, string, (int,int)[])? Tmpl { get; init; }
    }

    public sealed record Word(string Text, double Conf, double T0,
                              double T1, string Src = "", int Op = 0);

    public sealed record Result(
        string Text,
        List<DecodedChar> Chars,
        Dictionary<int, Timing> Timings)
    {
        /// <summary>
        /// These collections and RawText start empty unless set at construction, so a reader can
        /// iterate them without null checks.
        /// </summary>
        public List<Word> Words { get; init; } = new();
        public List<double[]> CharFeats { get; init; } = new();
        public string RawText { get; init; } = "";
        public List<RepeatCandidate> Repeats { get; init; } = new();
    }

    private sealed partial record Hyp(
        double Score, string Code, string Text,
        CharNode? Chars, double? CStart, double? LastEnd);
}
