/*
 * Holds the helper types for Stage2's decoding search: an immutable back-linked chain of decoded
 * characters, two value-equality keys and records for repeated words. Each chain node points to
 * its predecessor, so many chains can share one prefix without copying it.
 */
namespace CwDecoder.Core;

public sealed partial class Stage2
{
    /// <summary>Back-linked chain of decoded characters; each node carries the
    /// length of the chain that ends at it.</summary>
    private sealed class CharNode
    {
        public readonly DecodedChar C;
        public readonly CharNode? Prev;
        public readonly int Count;

        public CharNode(DecodedChar c, CharNode? prev)
        {
            C = c;
            Prev = prev;
            // Nodes are never changed after construction, so extending a shared prefix leaves
            // other chains intact; a node whose Prev has Count 2 gets Count 3.
            Count = (prev != null ? prev.Count : 0) + 1;
        }

        public static List<DecodedChar> ToList(CharNode? n)
        {
            var chars = new DecodedChar[n != null ? n.Count : 0];
            // Walks backward from the last node and writes each character at index Count-1, so the
            // list comes out in forward order; a null chain gives an empty list.
            for (; n != null; n = n.Prev)
                chars[n.Count - 1] = n.C;
            return new List<DecodedChar>(chars);
        }
    }

    /// <summary>
    /// Record structs compare by value over every field, including the nullable LastEnd, so two
    /// equal keys match.
    /// </summary>
    private readonly record struct RKey(
        string Code,
        char A,
        char B,
        int N,
        bool Space,
        double? LastEnd);

    private readonly record struct TKey(
        int J,
        int M,
        int E,
        char G,
        int Last);

    /// <summary>A word inside a repeated run: text, confidence, time span,
    /// period, repetition count, and its per-copy rendering spans.</summary>
    internal sealed record RepInst(
        string Text,
        double Conf,
        double T0,
        double T1,
        double Period,
        int N,
        List<(int[] Span, string Disp)> Copies);

    /// <summary>
    /// A candidate repetition: the word, its confidence, the number of path
    /// positions it covers, its repetition count and time span, and whether
    /// it is strong.
    /// </summary>
    public sealed record RepeatCandidate(
        string Text, double Conf, int NPos, int NInst, double T0, double T1,
        bool Strong)
    {
        /// <summary>Set once the candidate has been applied.</summary>
        public bool Applied { get; set; }
        /// <summary>The candidate's per-copy instances.</summary>
        internal List<RepInst> Instances { get; init; } = new();
    }
}
