/*
 * Builds the popup that corrects one decoded word and formats the window's status displays.
 * ShowWordEditor gathers readings from three sources: the network's other guesses for the word's
 * time span, QRZ words that read close to the signal, and corrector candidates drawn from known
 * words in the text and spotted calls. Each reading becomes a button that passes its text to
 * ApplyWordFix. Other buttons mark, merge, hide again or restore the word in place, then call
 * RebuildText. PlainText rebuilds the transcript from the rendered panels, so it saves what is on
 * screen rather than the word list.
 */
using System.Diagnostics;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using CwDecoder.App.Controls;
using CwDecoder.App.Engine;
using CwDecoder.Core;
using Avalonia.Platform.Storage;

namespace CwDecoder.App;

/// <summary>The main window: a transcript with per-character confidence.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Windows selects an existing file in Explorer, and macOS reveals a file with open -R or opens
    /// a folder path directly. Other systems open the folder through the window's launcher. Any
    /// failure is logged and swallowed, so a missing opener never breaks the caller.
    /// </summary>
    internal static void RevealInFolder(string path, TopLevel? top)
    {
        try
        {
            if (OperatingSystem.IsWindows() && File.Exists(path))
                Process.Start("explorer.exe", $"/select,\"{path}\"");
            else if (OperatingSystem.IsMacOS())
                Process.Start("open", File.Exists(path) ? ["-R", path] : [path]);
            else
            {
                // A path that is not an existing directory is taken as a file, so its parent
                // folder is used; the folder is created first so the launcher has something to
                // open.
                string? dir = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
                _ = Directory.CreateDirectory(dir!);
                // The launch is not awaited, and with no TopLevel nothing is opened.
                _ = top?.Launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(dir!));
            }
        }
        catch (Exception ex) { App.LogError("okno", ex); /* an opener is not required */ }
    }

    /// <summary>
    /// Returns the stored offset for b, or 0 when none is stored.
    /// </summary>
    private double RecOffset(string b)
        => _recOffsets.TryGetValue(b, out double v) ? v : 0;

    /// <summary>Word editor: other readings, similar known words, hints and marks for one word.</summary>
    private void ShowWordEditor(TextBlock anchor, TWord w)
    {
        // The live pipeline's vocabulary wins over the file one, and the corrector is built only
        // once, from the first vocabulary seen, then reused.
        CwDecoder.Core.Vocab? voc = _livePipe?.Vocabulary ?? _filePipe?.Vocabulary;
        if (voc != null)
            _corrector ??= new CwDecoder.Core.Corrector(voc);
        // Known words in the text plus the spotted calls near the rig's
        // frequency are the candidates the corrector compares against.
        IEnumerable<string> near = ShownLines.SelectMany(l => l.Words)
            .Where(x => x != w && x.Mark != "noise" && x.Mark != "other")
            .Select(x => x.Text)
            .Concat(SpotCallsNearRig());
        // When a match replaced the word, Heard keeps what the signal said, and that is what
        // candidates and hints are compared against; "?" or null falls back to the current text.
        string signal = w.Heard is { } h && h != "?" ? h : w.Text;
        // Without a corrector there are no candidates.
        var cands = _corrector?.Candidates(signal, near) ?? [];
        // Other guesses: file — from its own prediction, live — at
        // times shifted by the delay.
        var heardAlt = new List<string>();
        try
        {
            // In file mode the word's span is looked up directly in the file prediction. In live
            // mode the transcript time is shifted back by the transcript offset and the
            // prediction's delay: T0 12.4 s with offset 10 and delay 0.3 looks at 2.1 s. Any
            // exception leaves the list empty.
            if (_fileLines != null && _filePred != null && _filePipe != null)
                heardAlt = _filePipe.Alternatives(_filePred, w.T0, w.T1, 5)
                    .Select(a => a.Text).ToList();
            else if (_engine?.LastPrediction is (Prediction lpred, double lpdly) && _livePipe != null)
                heardAlt = _livePipe.Alternatives(lpred,
                    w.T0 - _tr.TimeOffset - lpdly, w.T1 - _tr.TimeOffset - lpdly, 5)
                    .Select(a => a.Text).ToList();
        }
        catch { }
        // Without the word's own text and duplicates; at most five.
        heardAlt = heardAlt.Where(a => a != w.Text).Distinct().Take(5).ToList();
        // A name or a place from QRZ is a likely reading of a noisy
        // word. A hint, not truth: the station may operate elsewhere.
        var qrzHint = QrzHintWords();
        // QRZ words count only within a Morse distance of 2, and at most four are shown.
        var qrzNear = qrzHint is (_, var words)
            ? CwDecoder.Core.Corrector.Near(signal, words).Where(c => c.Dist <= 2).Take(4).ToList()
            : [];
        // Corrector candidates use the same distance limit but have no count limit.
        cands = cands.Where(c => c.Dist <= 2).ToList();
        var fly = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        var box = new TextBox { Text = w.Text, MinWidth = 180, MaxLength = 60,
            FontFamily = new FontFamily("Consolas, Cascadia Mono, Menlo, DejaVu Sans Mono, Liberation Mono, monospace") };
        // Enter and the Apply button both commit the box text, with null treated as empty.
        void box_Commit() => ApplyWordFix(w, box.Text ?? "");
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) box_Commit(); };
        var apply = new Button { Content = T("fixApply", "Popraw"), IsDefault = true, Classes = { "green" } };   // [Enter]
        apply.Click += (_, _) => box_Commit();
        var pnl = new StackPanel { Spacing = 8, MaxWidth = 360 };
        // The header shows "?" when the signal gave no reading, otherwise the signal text,
        // followed by the readability verdict.
        pnl.Children.Add(new TextBlock
        {
            Text = $"{T("heard", "w sygnale:")} {(w.Heard == "?" ? "?" : signal)}  ·  {Readability(w.Conf)}",
            FontSize = 12, Opacity = 0.75
        });
        // Other readings the network considered at this spot.
        if (heardAlt.Count > 0)
        {
            pnl.Children.Add(new TextBlock { Text = T("netAlso", "Sieć słyszała też:"), FontSize = 12 });
            var heardRow = new WrapPanel();
            foreach (string alt in heardAlt)
            {
                string a = alt;
                var bt = new Button
                {
                    Content = a, Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(8, 2),
                    FontFamily = new FontFamily("Consolas, Cascadia Mono, Menlo, DejaVu Sans Mono, Liberation Mono, monospace"),
                    FontWeight = FontWeight.Medium
                };
                ToolTip.SetTip(bt, T("netAlsoTip", "drugi, trzeci… najlepszy odczyt sieci w tym miejscu nagrania"));
                bt.Click += (_, _) => ApplyWordFix(w, a);
                heardRow.Children.Add(bt);
            }
            pnl.Children.Add(heardRow);
        }
        // Names and places from QRZ that read close to this word.
        if (qrzNear.Count > 0)
        {
            // qrzNear can be non-empty only when a hint was found, so the hint's first item, its
            // label, is present here.
            pnl.Children.Add(new TextBlock { Text = T("qrzHints", "Z QRZ") + " (" + qrzHint!.Value.Item1 + "):",
                FontSize = 12 });
            var qrzRow = new WrapPanel();
            foreach (var (cand, dist) in qrzNear)
            {
                string c = cand;
                var bt = new Button
                {
                    Content = c, Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(8, 2),
                    FontFamily = new FontFamily("Consolas, Cascadia Mono, Menlo, DejaVu Sans Mono, Liberation Mono, monospace")
                };
                // The tooltip adds the Morse distance with one decimal.
                ToolTip.SetTip(bt, $"{T("qrzHintTip", "imię, QTH lub lokator rozmówcy z QRZ — tylko podpowiedź: stacja może nadawać z innego miejsca (POTA, SOTA, /P)")} · {T("morseDist", "różnica w kropkach i kreskach")}: {dist:0.0}");
                bt.Click += (_, _) => ApplyWordFix(w, c);
                qrzRow.Children.Add(bt);
            }
            pnl.Children.Add(qrzRow);
        }
        if (cands.Count > 0)
        {
            pnl.Children.Add(new TextBlock { Text = T("maybe", "Może to:"), FontSize = 12 });
            var row = new WrapPanel();
            foreach (var (cand, dist) in cands)
            {
                string c = cand;
                var bt = new Button
                {
                    Content = c, Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(8, 2),
                    FontFamily = new FontFamily("Consolas, Cascadia Mono, Menlo, DejaVu Sans Mono, Liberation Mono, monospace")
                };
                ToolTip.SetTip(bt, $"{T("morseDist", "różnica w kropkach i kreskach")}: {dist:0.0}");
                bt.Click += (_, _) => ApplyWordFix(w, c);
                row.Children.Add(bt);
            }
            pnl.Children.Add(row);
        }
        pnl.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { box, apply } });
        // Two ways to reject the word: noise or another station.
        var noise = new Button { Content = T("markNoise", "To tylko szum") };
        ToolTip.SetTip(noise, T("markNoiseTip", "W tym miejscu nikt nie nadawał — sieć wzięła szum za litery. Słowo zostanie przekreślone (da się cofnąć)."));
        noise.Click += (_, _) => ApplyMark(w, "noise");
        var other = new Button { Content = T("markOther", "To inna stacja") };
        ToolTip.SetTip(other, T("markOtherTip", "To nadaje inna stacja (np. sąsiad obok), nie ta z tego okienka. Słowo zostanie przekreślone (da się cofnąć)."));
        other.Click += (_, _) => ApplyMark(w, "other");
        // The button for the mark the word already carries is disabled, so a mark is not applied
        // twice.
        noise.IsEnabled = w.Mark != "noise";
        other.IsEnabled = w.Mark != "other";
        pnl.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { noise, other } });
        // Validation as a per-word state — from autodetect, overridable.
        var isCall = new CheckBox { Content = T("isCall", "To jest znak wywoławczy"), IsChecked = w.IsCallWord };
        ToolTip.SetTip(isCall, T("isCallTip", "Odznacz, gdy to nie znak (np. sklejony skrót GE5NN). Zaznacz, gdy to znak, którego program nie rozpoznał — trafi do podpowiedzi znaków. Tylko w tej sesji."));
        // The QRZ button follows the checkbox, and its click also checks the box. Trim('?') drops
        // uncertainty marks at the ends of the call.
        var qrzB = new Button { Content = T("chipQrz", "Sprawdź w QRZ.com"), IsVisible = w.IsCallWord };
        qrzB.Click += (_, _) => { if (isCall.IsChecked == true) _ = OpenQrzPage(w.Text.Trim('?')); };
        // Here the checkbox only drives the QRZ button's visibility and gates its click.
        isCall.IsCheckedChanged += (_, _) => qrzB.IsVisible = isCall.IsChecked == true;
        pnl.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10,
            Children = { isCall, qrzB } });
        // Merge with the next word when a gap cut one word in two.
        var line = ShownLines.FirstOrDefault(l => l.Words.Contains(w));
        int ix = line?.Words.IndexOf(w) ?? -1;
        // Merging is offered only when another word follows on the same shown line.
        if (line != null && ix + 1 < line.Words.Count)
        {
            TWord nx = line.Words[ix + 1];
            var merge = new Button { Content = string.Format(T("mergeNext", "Połącz z następnym ({0})"), nx.Text) };
            ToolTip.SetTip(merge, T("mergeNextTip",
                "Słowo rozcięte przerwą — np. „AN” + „T” to jedno „ANT”. Oba kawałki stają się jednym słowem; potem możesz je jeszcze poprawić."));
            merge.Click += (_, _) =>
            {
                // The merged word spans from its own T0 to the next word's T1, so "AN" + "T"
                // becomes one "ANT" covering both pieces. The second piece's reading is refuted in
                // the corrector and removed from the line. Heard is cleared and Conf set to 1, so
                // the result counts as a certain, edited word.
                w.T1 = nx.T1;                       // both pieces' spans
                w.Text = w.Text + nx.Text; w.Edited = true;
                _corrector?.Refute(nx.Text);        // its reading falls
                line.Words.Remove(nx);
                w.Heard = null; w.Conf = 1;
                fly?.Hide();
                RebuildText();
            };
            pnl.Children.Add(merge);
        }
        // A word shown despite the hiding level can be hidden again.
        if (App.Settings.HideBelow > 0 && w.Conf < App.Settings.HideBelow && anchor.Text != "…")
        {
            // Offered only while hiding is on, the word is below the level and its anchor shows
            // the text rather than "…", meaning it was revealed. The click closes the popup and
            // redraws the text, which hides the word again.
            var again = new Button { Content = T("hideAgain", "Schowaj z powrotem") };
            again.Click += (_, _) => { fly?.Hide(); RebuildText(); ShowHide(); };
            pnl.Children.Add(again);
        }
        // After an edit or a match, offer to restore the reading from the signal.
        if (w.Edited || (w.Heard is { } h2 && h2 != "?"))
        {
            // Restore is offered after an edit or a match, and the label shows the signal text it
            // will bring back.
            var fix = new Button { Content = T("fixRestore", "Przywróć odczyt z sygnału") + " (" + signal + ")" };
            fix.Click += (_, _) =>
            {
                w.Text = signal; w.Edited = false;
                // The match and its mark fall together with the edit.
                w.Heard = null; w.Conf = 1; w.Mark = null;
                fly?.Hide(); RebuildText();
            };
            pnl.Children.Add(fix);
        }
        fly.Content = pnl;
        // _editFly holds the open popup and is cleared when it closes.
        _editFly = fly;
        fly.Closed += (_, _) => _editFly = null;
        // The box can take focus only once the flyout has put it in the visual tree. Selecting all
        // lets typing replace the whole word.
        box.AttachedToVisualTree += (_, _) => { box.Focus(); box.SelectAll(); };
        fly.ShowAt(anchor);
    }

    /// <summary>Readability of a confidence, as a percentage and a verdict.</summary>
    private string Readability(double conf)
    {
        // The verdict uses the raw confidence, while the percentage is clamped to 0–100. For
        // example, 0.65 reads as 65% · czytelne, and 0.25 as 25% · nieczytelne.
        string q = conf >= 0.8 ? T("rdClear", "wyraźne") : conf >= 0.6 ? T("rdOk", "czytelne")
                 : conf >= 0.3 ? T("rdWeak", "słabo czytelne") : T("rdBad", "nieczytelne");
        return $"{T("readability", "czytelność")} {Math.Clamp(conf, 0, 1) * 100:0}% · {q}";
    }

    /// <summary>Shows the signal-to-noise text and meter.</summary>
    private void ShowSnr(double db, string text)
    {
        tbSnr.Text = text;
        // The meter is scaled by 30 dB, so 15 dB gives 0.5.
        lmSnr.Value = db / 30.0;
    }

    /// <summary>
    /// Returns the index of the HideLevels entry nearest to v. Because the comparison is strict, a
    /// tie keeps the lower index.
    /// </summary>
    private static int HideLevel(double v)
    {
        int best = 0;
        for (int i = 1; i < HideLevels.Length; i++)
            if (Math.Abs(HideLevels[i] - v) < Math.Abs(HideLevels[best] - v)) best = i;
        return best;
    }

    private void ShowHide()
    {
        // Counts the shown words whose confidence is below the level; a level of 0 hides nothing
        // and removes the tooltip.
        double lv = App.Settings.HideBelow;
        int hidden = 0;
        if (lv > 0)
            foreach (var l in ShownLines)
                foreach (var w in l.Words) if (w.Conf < lv) hidden++;
        string name = HideLevel(lv) switch { 1 => T("showNoGuess", "bez zgadywanek"), 2 => T("showNoBad", "bez nieczytelnych"),
                                             3 => T("showReadable", "tylko czytelne"), 4 => T("showSure", "tylko pewne"),
                                             _ => T("showAll", "wszystkie słowa") };
        // Tn puts the hidden count in place of "#", and the count is appended only when something
        // is hidden.
        tbHide.Text = hidden > 0 ? name + " · " + Tn("showDots", "# jako „…”", $"{hidden}") : name;
        ToolTip.SetTip(tbHide, tbHide.Text);
        ToolTip.SetTip(tbHide, lv > 0 ? Tn("hideCount", "ukryte słowa: # — kliknij „…” w tekście, by odsłonić",
            $"{hidden}") : null);
    }

    private void SetHealth(Health? h, string text)
    {
        // A null state gives a gray LED that is switched off.
        elHealth.Color = h == Health.Ok ? Led.Green : h == Health.Busy ? Led.Amber
                       : h == Health.Overloaded ? Led.Red : Led.Gray;
        elHealth.On = h != null;
        tbHealth.Text = text;
    }

    /// <summary>The transcript as plain text, for saving.</summary>
    private string PlainText()
        => string.Join(Environment.NewLine,
            spLines.Children.OfType<WrapPanel>().Select(p => string.Join(" ",
                p.Children.Select(c => c switch
                {
                    // A word prints its text.
                    TextBlock => c.Tag as string ?? ((TextBlock)c).Text,
                    // Score badges are left out.
                    _ when (c?.Classes.Contains("score") ?? false) => "",
                    StackPanel sp => "[" + string.Join(", ", sp.Children
                        .OfType<TextBlock>().Select(t => t.Text)) + "]",
                    // The sender badge is left out too.
                    _ => ""
                })
                .Where(s => !string.IsNullOrEmpty(s)))));

    /// <summary>
    /// The QSO entry fields, in this fixed order.
    /// </summary>
    private TextBox[] QsoBoxes => [txCall, txRstRcvd, txName, txQth, txGrid, txSrx];

}
