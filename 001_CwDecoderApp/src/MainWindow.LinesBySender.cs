/*
 * Partitions decoded words, in input order, into lines and yields each line with the Op of its
 * last word; enumeration is lazy, so Transcript.SplitSenders is read while the caller iterates.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CwDecoder.App.Engine;
using CwDecoder.Core;
using CwDecoder.Core.Dsp;
using static CwDecoder.Core.Stage2;

namespace CwDecoder.App;

public partial class MainWindow : Window
{
    // ----- Transcript line grouping ---------------------------------------

    /// <summary>
    /// Splits the decoded words into lines: a new line starts after a gap of 2.5 s
    /// or, when senders are split, when another operator takes over.
    /// </summary>
    private static IEnumerable<(int, List<Word>)> GroupLines(List<Word> words)
    {
        var line = new List<Word>();
        Word? prev = null;
        foreach (var w in words)
        {
            // The gap runs from the previous word's T1 to this word's T0, so prev.T1 = 10.0 and
            // w.T0 = 12.5 gives exactly 2.5, which starts a new line.
            if (prev != null && ((Transcript.SplitSenders && w.Op != prev.Op) || w.T0 - prev.T1 >= 2.5))
            {
                yield return (prev.Op, line);
                // A fresh list is needed because the yielded one now belongs to the caller.
                line = new List<Word>();
            }
            line.Add(w);
            prev = w;
        }
        // Flushes the final line; empty input yields nothing.
        if (prev != null) yield return (prev.Op, line);
    }
}
