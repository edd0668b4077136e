/*
 * Holds a live decoding snapshot as an immutable record whose optional display fields are set by
 * init, and splits tentative text into space-separated words, scoring each word by multiplying the
 * confidences of its characters in order.
 */
#pragma warning disable CS8632
using System;
using System.Collections.Generic;
using System.Linq;
using CwDecoder.Core;

namespace CwDecoder.Core
{
    public sealed record LiveState(
        string CommittedNew,
        string Committed,
        string Provisional,
        double Conf90,
        IReadOnlyList<LiveChar> CommittedNewChars,
        IReadOnlyList<LiveChar> ProvisionalChars)
    {
        /// <summary>
        /// Defaults to an empty array, so readers never need a null check.
        /// </summary>
        public float[] KeyTail { get; init; } = Array.Empty<float>();
        public double ListenHz { get; init; }
        public bool ProvisionalContinues { get; init; }   // the in-flight word spans the overlap boundary
        // Per-frequency learning-gaussian WPM for a Multi-speed reading. Keys are the
        // frequency rounded to whole Hz; empty for a single-frequency reading, whose
        // minimap draws one card regardless. Same key convention the decoder and the
        // fp-candidates use to carry per-frequency WPM.
        public IReadOnlyDictionary<int, double> Wpm { get; init; } = new Dictionary<int, double>();
    }

    public static class ProvisionalText
    {
        // Word boundaries with the per-char confidence for each word. Falls back to 1.0
        // per char if the join drifts (stitch may rescale text and chars differently).
        public static List<(string Text, double Conf)> Words(string text, IReadOnlyList<LiveChar> chars)
        {
            var words = new List<(string, double)>();
            var toks = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Spaces are not counted, so chars must hold exactly one entry per non-space
            // character; otherwise every word scores 1.0.
            bool aligned = toks.Sum(t => t.Length) == chars.Count;
            int k = 0;
            foreach (var t in toks)
            {
                double c = 1.0;
                // k runs on across words, so chars must follow word order; for example, a word
                // whose chars score 0.9 and 0.8 gets 0.72.
                if (aligned) for (int j = 0; j < t.Length; j++) c *= chars[k++].Conf;
                words.Add((t, c));
            }
            return words;
        }
    }
}
