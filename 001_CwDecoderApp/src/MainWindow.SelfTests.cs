/*
 * Runs start-up self-tests that drive transmission and the rig/log settings dialog, write what
 * they observe to the program log, and then close the main window. It also has small factories
 * that turn rig, call-sign, splitter and abbreviation-window actions into event handlers. Each
 * handler captures its flyout and argument, and hides the flyout before it runs the rig command or
 * QRZ action. The members share window state: _rightFrac with the pane layout, _phrases for the
 * abbreviations window, and the TX fields that the TX test reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using CwDecoder.App.Engine;
using CwDecoder.Core;
using CwDecoder.Core.Dsp;
using CwDecoder.Core.Tx;
using Settings = CwDecoder.Core.Settings;

namespace CwDecoder.App;

public partial class MainWindow {
    // samotest nadawania: makro CQ (najpierw wybrany sposób, potem bez klucza), przebieg do dziennika programu
    async void SelfTestTx(string txt) {
        bool sent;
        // In the serial-then-none case the macro is first sent with the configured backend and
        // logged after 8 s. The settings dialog is then opened for the test, and txt becomes
        // "none" so the run continues in the branch below.
        if (txt == "serial-then-none") {
            sent = await this.TxSend(App.Settings.TxMacroTexts[0], true, null, false, null, false);
            await Task.Delay(8000);
            Settings.AppLog.Add("test TX", $"najpierw {App.Settings.TxBackend}: wysłane {sent}, odsłuch {(this._monitor == null ? "brak" : $"gra próbek {this._monitor.Audible}")}, info: {this.tbTxInfo.Text}");
            await this.OpenSettingsForTest();
            txt = "none";
        }
        if (txt == "none")
            App.Settings.TxBackend = TxBackend.None;
        // ApplyTxSettings runs on both paths, so a backend switched to None takes effect before
        // the second send.
        this.ApplyTxSettings();
        sent = await this.TxSend(App.Settings.TxMacroTexts[0], true, null, false, null, false);
        // The sidetone reference is taken right after sending, so the later report describes that
        // object even if the field changes.
        var tone = this._sidetone;
        // There are 64 polls at 500 ms each, covering 32 s in all. Each entry is stamped
        // (i+1)*0.5, so i = 3 logs 2.0 s, and it counts transcript lines whose note starts with
        // TxNote.
        for (int i = 0; i < 64; i++) {
            await Task.Delay(500);
            string tape = this.txTx.Text ?? "";
            Settings.AppLog.Add("test TX", $"po {(i + 1) * 0.5:0.0} s: taśma „{tape}” | pole „{this.txTx.Text}”, wysłano znaków {this._txSent + 1}, wierszy TX w rozmowie {this._tr.Lines.Count(l => l.Note?.StartsWith(TxNote) ?? false)}");
        }
        Settings.AppLog.Add("test TX", $"po 3 s: ton {(tone == null ? "brak" : $"porcje {tone.Chunks}, klucz {tone.KeyOns}")}, keyer {this._keyer?.GetType().Name} zajęty {this._keyer?.Busy}, odsłuch ten sam {this._monitor == this._monitor}");
        await Task.Delay(5000);
        Settings.AppLog.Add("test TX", $"sposób {App.Settings.TxBackend}, wysłane {sent}, odsłuch {(this._monitor == null ? "brak" : $"gra próbek {this._monitor.Audible}, niedobory {this._monitor.Underruns}, wyciszony {this._monitor.Muted}")}, info: {this.tbTxInfo.Text}");
        this.Close();
    }

    // samotest zapisu ustawień rig/log: okno ustawień otwarte, zmiana zastosowana, porównanie okna z zapisem
    async void SelfTestDalvoBex(string ralt) {
        var settings = new SettingsWindow(3);
        // The dialog is shown without awaiting it, so the test goes on while the dialog stays
        // open. The one-second delay gives the dialog time to appear.
        _ = settings.ShowDialog(this);
        await Task.Delay(1000);
        await this.ApplyDalvoBex(ralt);
        // Logging the dialog's current targets next to the saved ones shows whether the applied
        // change reached both.
        Settings.AppLog.Add("test RAL", "okno: " + FormatTargets(settings.LogTargetsNow()));
        Settings.AppLog.Add("test RAL", "zapisane: " + FormatTargets(App.Settings.LogTargets));
        settings.Close();
        await Task.Delay(500);
        this.Close();
    }

    // filtr programu jako stopień przetwarzania próbek: wyjście filtra i jego przesunięcie (Hz)
    static (Func<float[], float[]> Process, Func<double> OffsetHz) FilterStage(ProgramFilter bp) =>
        (x => bp.Process(x), () => bp.OffsetHz);

    // filtry TRX-a dla trybu — odczyt z rigctld poza wątkiem UI
    static Task<IReadOnlyList<RigFilter>> RigFilters(IRigSource src, string mode) => Task.Run(() => src.Filters(mode));

    /// <summary>
    /// The returned handler hides the flyout first and then awaits RigCommand with the action and a
    /// label. For example, hz = 500 gives the label "filtr 500 Hz".
    /// </summary>
    EventHandler<RoutedEventArgs> PassbandClick(Flyout fly, int hz) => async (_, _) => {
        fly.Hide();
        await this.RigCommand(s => s.SetPassband(hz), $"filtr {hz} Hz");
    };

    EventHandler<RoutedEventArgs> ModeClick(Flyout fly, string m) => async (_, _) => {
        fly.Hide();
        await this.RigCommand(src => src.SetMode(m), "tryb " + m);
    };

    /// <summary>
    /// Every band target is tuned with true as the second argument of TuneTo.
    /// </summary>
    static Func<IRigSource, TuneResult> TuneToBand(double to) => src => src.TuneTo(to, true);

    /// <summary>
    /// Wraps a nullable callback so callers can always invoke the sink; when it is null, reports
    /// are dropped.
    /// </summary>
    static Action<double> ProgressSink(Action<double>? progress) => v => progress?.Invoke(v);

    // strona stacji w QRZ.com w przeglądarce
    async Task OpenQrzPage(string call) {
        var launcher = this.Launcher;
        // Without a launcher nothing happens. The call sign is escaped, so a "/" in a portable
        // call stays inside one path segment.
        if (launcher != null)
            await launcher.LaunchUriAsync(new Uri("https://www.qrz.com/db/" + Uri.EscapeDataString(call)));
    }

    // menu znaku: wybór znaku, strona QRZ, uzupełnienie danych z QRZ
    (EventHandler<RoutedEventArgs> Pick, EventHandler<RoutedEventArgs> Open, EventHandler<RoutedEventArgs> Fill) CallActions(Flyout fly, string call, QrzRecord rec) => (
        (_, _) => { fly.Hide(); this.PickCall(call); },
        async (_, _) => { fly.Hide(); await this.OpenQrzPage(call); },
        (_, _) => { fly.Hide(); this.FillFromQrz(call, rec); });

    // fragmenty nagrania wokół zdarzeń (0,2 s przed początkiem, 1 s po końcu) i test, czy próbka do nich należy
    static Func<int, bool> InSpans(IEnumerable<(double Start, double End)> events, double t0, int fs, short[] x) {
        // Each event becomes a half-open sample range shifted by t0, scaled by fs and clamped to 0
        // and x.Length. For example, with fs = 8000, t0 = 10 and an event from 12 to 13 s,
        // (1.8*8000) gives 14400 and (4*8000) gives 32000.
        var spans = events.Select(e => ((int)Math.Max(0, Math.Floor((e.Start - 0.2 - t0) * fs)), (int)Math.Min(x.Length, Math.Ceiling((e.End + 1 - t0) * fs)))).ToList();
        // A sample counts as inside if any span holds it, so overlapping spans need no merging.
        return i => spans.Any(e => i >= e.Item1 && i < e.Item2);
    }

    // zamiana slotów kanałów: from ↔ to
    static Channel SwapSlot(Channel c, int from, int to) {
        // Channels in slot from move to slot to, and channels in slot to move to slot from. Any
        // other slot is returned unchanged, and when from equals to the record is rebuilt with the
        // same slot.
        if (c.Slot != from) {
            if (c.Slot != to)
                return c;
            return c with { Slot = from };
        }
        return c with { Slot = to };
    }

    void ClearPane(Pane p) {
        p.Lines.Children.Clear();
        // Rendered is reset along with the cleared children, so the count matches the empty panel
        // before RenderPane runs.
        p.Rendered = 0;
        this.RenderPane(p);
    }

    // przeciągnięcie podziału kolumn: zapamiętany udział prawej kolumny (15–80 %)
    EventHandler<VectorEventArgs> SplitterMoved(Grid g) => (_, _) => {
        double left = g.ColumnDefinitions[0].ActualWidth;
        double right = g.ColumnDefinitions[2].ActualWidth;
        // The guard avoids dividing by zero before layout. For example, 300 and 900 px give 0.75,
        // while 950 and 50 give 0.05, which is clamped to 0.15.
        if (left + right > 0) {
            this._rightFrac = Math.Clamp(right / (left + right), 0.15, 0.8);
            this.SavePaneLayout();
        }
    };

    // okno skrótów: przycisk 0 = wszystkie (alfabetycznie), kolejne = grupy PhraseGroups
    void HookPhrases(Window w, StackPanel rows, List<Button> buttons, Button close, SolidColorBrush sel, SolidColorBrush line, FontFamily mono) {
        // Show takes -1 for the full list or a group index and highlights button g + 1, so button
        // 0 stands for the full list.
        void Show(int g) {
            rows.Children.Clear();
            for (int b = 0; b < buttons.Count; b++)
                buttons[b].Background = b == g + 1 ? sel : null;
            // The full list merges all groups, drops duplicates and sorts ordinally. "?" and "="
            // are keyed as "~?" and "~=", so they sort after letters and digits.
            IEnumerable<string> items = g >= 0
                ? PhraseGroups[g].Item3
                : PhraseGroups.SelectMany(x => x.Item3).Distinct().OrderBy(x => x == "?" || x == "=" ? "~" + x : x, StringComparer.Ordinal);
            var list = items.ToList();
            for (int i = 0; i < list.Count; i++) {
                string abbr = list[i];
                string? meaning = Abbrev.MeaningOf(abbr);
                // Abbreviations with no known meaning get no row.
                if (meaning == null)
                    continue;
                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("90,*") };
                var key = new TextBlock { Text = abbr == "=" ? "= (BT)" : abbr, FontFamily = mono, FontWeight = FontWeight.SemiBold, FontSize = 15, VerticalAlignment = VerticalAlignment.Center };
                var text = new TextBlock { Text = meaning, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(text, 1);
                grid.Children.Add(key);
                grid.Children.Add(text);
                rows.Children.Add(new Border {
                    Child = grid,
                    Padding = new Thickness(0, 5),
                    BorderBrush = line,
                    BorderThickness = new Thickness(0, 0, 0, i < list.Count - 1 ? 1 : 0)
                });
            }
        }
        buttons[0].Click += (_, _) => Show(-1);
        for (int i = 0; i + 1 < buttons.Count; i++) {
            // gi copies the loop index so each handler keeps its own group; capturing i directly
            // would give every handler its final value.
            int gi = i;
            buttons[i + 1].Click += (_, _) => Show(gi);
        }
        close.Click += (_, _) => w.Close();
        // Clearing _phrases on close keeps the field from pointing to a closed window.
        w.Closed += (_, _) => this._phrases = null;
    }
}
