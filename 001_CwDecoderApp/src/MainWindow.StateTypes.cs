/*
 * Declares the plain state holders the main window keeps: rows of word panels, word items handed
 * to a provider, file playback sessions, and per-channel decoder panes. None has behaviour of its
 * own, and each pane owns its own transcript and line column.
 */
using Avalonia.Controls;
using CwDecoder.App.Engine;
using CwDecoder.Core.Dsp;

namespace CwDecoder.App;

public partial class MainWindow : Window
{
    /// <summary>One row of word panels.</summary>
    sealed class LineRow : WrapPanel
    {
        public TLine? Line;
        public int Op, Head;
        public TextBlock? WpmText;
        /// <summary>
        /// The list reference is fixed, but its contents can still be added to or cleared.
        /// </summary>
        public readonly List<string> Sigs = [];
    }

    /// <summary>One displayed word, as handed to the provider.</summary>
    readonly record struct WordItem(string Sig, TWord? Word, string Text, double Conf,
                                    bool Provisional = false);

    /// <summary>One decoded file playing back.</summary>
    sealed class FileSess
    {
        public string Path = "";
        public float[] X = [];
        public int Fs;
        public double Pos, Dur;
        public double Speed = 1;
        public FMode Mode;
        public bool Done;
        public CwDecoder.Core.Dsp.RecordingFilter.Result? Band;
    }

    /// <summary>One decoder lane — its own transcript and line column.</summary>
    sealed class Pane
    {
        public int Slot;
        public double Hz;
        public bool Manual, Paused;
        public ChannelKind Kind;
        /// <summary>When this slot last read silent.</summary>
        public double? SilentSince;
        /// <summary>
        /// null! only silences nullable warnings, so these fields stay null until set after
        /// construction.
        /// </summary>
        public Transcript Tr = null!;
        public Border Root = null!;
        public ScrollViewer Sv = null!;
        public StackPanel Lines = null!;          // this pane's line column
        public StackPanel Head = null!;
        public int Rendered;
        /// <summary>
        /// NaN means no speed value yet, and any comparison with NaN is false, so test it with
        /// double.IsNaN.
        /// </summary>
        public double Wpm = double.NaN;
    }
}
