/*
 * Builds the contact panel from decoded text and keeps automatic filling from overwriting the
 * user. FillQso reads the words added since NewQso last set `_qsoLine`, passes them to
 * QsoExtractor and writes each field through one guard. AddRepeats gathers call candidates from
 * repeated readings, and ShowRepeats turns them, with the calls found in the text, into clickable
 * chips that route to PickCall. The shared `_filling` flag, `_autoValue`, `_userEdited`,
 * `_qrzFilled` and `_repeatFilled` record who wrote each field last. Every programmatic write must
 * set `_filling` first, or the TextChanging handler records it as a manual edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using CwDecoder.Core;

namespace CwDecoder.App
{
    /// <summary>
    /// Eksponowalna ramka QSO (lewy panel): znak, raporty, qth, nazwa, komentarz, lokator(y), „Nowe QSO” i log.
    /// </summary>
    public partial class MainWindow
    {
        private void InitQsoPanel()
        {
            // The status line takes no space while it has no text.
            tbQsoStatus.PropertyChanged += (_, e) =>
            {
                if (e.Property == TextBlock.TextProperty)
                    tbQsoStatus.IsVisible = !string.IsNullOrEmpty(tbQsoStatus.Text);
            };
            txMyCall.Text = App.Settings.MyCall;
            chAdif.IsChecked = App.Settings.AdifEnabled;
            chUdp.IsChecked = App.Settings.UdpEnabled;
            // po ręcznej korekcie pole nie jest już ruszane przez ekstrakcję
            foreach (var tb in QsoBoxes.Append(txComment).Append(txRstSent))
                // TextChanging runs at once, while `_filling` is still set; TextChanged is posted later.
                tb.TextChanging += (_, _) =>
                {
                    // Changes made by the code itself run inside `_filling` and never count as
                    // user edits.
                    if (_filling) return;
                    // ręczna korekta (zmiana tekstu po tym, gdy zapisaliśmy OSTATNIĄ tę wartość)
                    if (_autoValue.TryGetValue(tb, out var last) && last == (tb.Text ?? "")) return;
                    // pusty Rprt sent startuje domyślnym 599 — to nie jest ręczna korekta
                    if (tb == txRstSent && tb.Text == "599") return;
                    // A box in `_userEdited` is skipped by FillQso, AddRepeats and PickCall until
                    // NewQso clears the set. It also stops counting as filled from QRZ.
                    _userEdited.Add(tb);
                    _qrzFilled.Remove(tb);
                    tb.ClearValue(Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty);
                };
            // The call sign is stored trimmed and upper-cased, so " sp5abc" is saved as "SP5ABC".
            txMyCall.TextChanged += (_, _) => App.Settings.MyCall = (txMyCall.Text ?? "").Trim().ToUpperInvariant();
            txMyGrid.Text = App.Settings.MyGrid;                    // jedno źródło — także panel QRZ
            txMyGrid.TextChanged += (_, _) =>
            {
                var g = (txMyGrid.Text ?? "").Trim();
                // An empty or valid locator is saved in normalized form. An invalid one leaves the
                // stored setting unchanged and only gets the warning border. The distance is
                // refreshed in both cases.
                if (g.Length == 0 || Maidenhead.IsGrid(g))
                {
                    App.Settings.MyGrid = Maidenhead.Normalize(g);
                    txMyGrid.ClearValue(Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty);
                }
                else txMyGrid.BorderBrush = Warn;
                ShowDistance();
            };
            txGrid.TextChanged += (_, _) => ShowDistance();
            chAdif.IsCheckedChanged += (_, _) => App.Settings.AdifEnabled = chAdif.IsChecked == true;
            chUdp.IsCheckedChanged += (_, _) => App.Settings.UdpEnabled = chUdp.IsChecked == true;
            btnNewQso.Click += (_, _) => NewQso();
            btnLog.Click += async (_, _) => await LogQso();
            ShowTargets();
        }

        /// <summary>Podpowiedź pod „Wyślij do...” = to, gdzie naprawdę trafi QSO.</summary>
        private void ShowTargets()
        {
            // Only enabled targets that have a name are counted. The checkbox label shows the
            // count only when there are two or more.
            var targets = App.Settings.LogTargets.Where(t => t.Enabled && t.Name.Length > 0).ToList();
            var udp =
                T("udpTip", "Tak jak WSJT-X (UDP) — przyjmie to każdy program, który odbiera QSO z WSJT-X (np. DalvoBex, Log4OM, GridTracker). Adresy: Ustawienia → Logbook.")
                + Environment.NewLine + Environment.NewLine
                + (targets.Count == 0
                    ? T("noTargets", "brak programów — dodaj w Ustawienia → Logbook")
                    : string.Join(Environment.NewLine, targets.Select(t => t.ToString())));
            ToolTip.SetTip(chUdp, udp);
            chUdp.Content = T("sendToLoggers", "Wyślij do programu logującego") + (targets.Count > 1 ? $" ({targets.Count})" : "");
        }

        private void ShowDistance()
        {
            // Distance returns null when it cannot use the two locators. The label is then hidden
            // and keeps its old text.
            var d = Maidenhead.Distance(App.Settings.MyGrid, (txGrid.Text ?? "").Trim());
            // zawody mają własną podpowiedź (nr stacji + km); km w panelu byłoby sprzeczne
            tbDistance.IsVisible = d != null && !ContestOn;
            if (d != null) tbDistance.Text = $"{d.Value.Km:0} km · {T("bearing", "azymut")} {d.Value.Bearing:0}°";
        }

        /// <summary>Wyzeruj ramkę QSO i zacznij od nowa — do ręcznej wymiany znaków.</summary>
        private void NewQso()
        {
            // FillQso starts reading at this line index, so text decoded before this moment is
            // never used for the new contact.
            _qsoLine = _tr.Lines.Count;                     // czyta tylko nowytekst
            _tr.Memory?.Clear();                            // + Super-Check zaczyna od nowa
            _qsoStart = DateTime.UtcNow;
            ResetQsoStart();
            // Clearing all three sets puts every field back under automatic filling.
            _userEdited.Clear(); _autoValue.Clear(); _qrzFilled.Clear();
            // The fields are cleared and the defaults written inside `_filling`, so these writes
            // are not taken as manual edits.
            _filling = true;
            foreach (var tb in QsoBoxes.Append(txComment))
            {
                tb.Text = "";
                tb.ClearValue(Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty);
            }
            txRstSent.Text = "599";
            // w zawodach RST wymiany jest stały (59 / 599), nie uczymy go ze złego tonu
            if (ContestOn) txRstRcvd.Text = "599";
            _filling = false;
            tbQsoStatus.Text = "";
            ContestNewQso();                                // Srx, log zawodowy, trwający CQ, focus na znak
            // Without this reset, AddRepeats would treat an old repeat-filled call as its own and
            // could overwrite the new one.
            _repeatFilled = false;
            ClearRepeats();
        }

        /// <summary>Czyść powtórzenia i znaki z tekstu.</summary>
        private void ClearRepeats()
        {
            _repeats.Clear(); _textCalls.Clear();
            ShowRepeats();
        }

        /// <summary>Wybór znaku z listy podpowiedzi — głównej lub „Znaki w tekście”. Pola wypełnione
        /// dla poprzedniego znaku (z QRZ albo z ekstrakcji) są czyszczone, znak trafia do pola jako jawny wybór.</summary>
        private void PickCall(string call)
        {
            // Name, QTH and locator are cleared only when they belong to the previous call: filled
            // from QRZ, or still showing the unchanged extracted value. Fields the user typed are
            // kept.
            _filling = true;
            foreach (var tb in new[] { txName, txQth, txGrid })
            {
                if (_qrzFilled.Remove(tb))                          // to podtknęło poprzednie trafienie
                {
                    _userEdited.Remove(tb); _autoValue[tb] = "";
                    tb.Text = "";
                    ToolTip.SetTip(tb, null);
                }
                else if (!_userEdited.Contains(tb) && _autoValue.TryGetValue(tb, out var v) && tb.Text == v)
                {
                    // Setting `_autoValue` to "" stops an old extracted value from being
                    // recognized as automatic later.
                    _autoValue[tb] = "";                            // z eksoracji — ekstrakcja uzupełni dla nowego znaku
                    tb.Text = "";
                    tb.ClearValue(Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty);
                    ToolTip.SetTip(tb, null);
                }
            }
            _filling = false;
            // This write is made outside `_filling`. When the picked call equals the last
            // automatic value, the handler returns early, so the next line marks the field as
            // edited directly.
            txCall.Text = call;
            _userEdited.Add(txCall);                            // jawny wybór — nie podlega nowszemu odczytowi serii
            txCall.ClearValue(Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty);
        }

        /// <summary>Podobne odczyty (odległość edycyjna najwyżej 1/3 długości, co najmniej 1) łączymy w jedną grupę
        /// i sumujemy ich wsparcie; pewne i najczęstsze grupy idą najpierw.</summary>
        private List<(string Text, int N, int NInst, bool Strong)> RepeatGroups()
        {
            // Readings are visited from most to least supported, so each group is named after its
            // strongest reading. A later reading joins the first group whose text is within
            // Stage2.Lev of max(1, length/3). For example, a 6-character group accepts scores up
            // to 2, and a 2-character group accepts up to 1.
            var groups = new List<(string Text, int N, int NInst, bool Strong)>();
            foreach (var kv in _repeats.OrderByDescending(kv => kv.Value.N).ThenByDescending(kv => kv.Value.NInst).ThenBy(kv => kv.Key, StringComparer.Ordinal))
            {
                var i = groups.FindIndex(g => Stage2.Lev(g.Text, kv.Key) <= Math.Max(1, g.Text.Length / 3));
                if (i < 0) groups.Add((kv.Key, kv.Value.N, kv.Value.NInst, kv.Value.Strong));
                else groups[i] = (groups[i].Text, groups[i].N + kv.Value.N, groups[i].NInst + kv.Value.NInst, groups[i].Strong || kv.Value.Strong);
            }
            // Strong groups always come first, even ahead of weak groups with more support.
            return groups.OrderByDescending(g => g.Strong).ThenByDescending(g => g.N).ThenByDescending(g => g.NInst).ToList();
        }

        /// <summary>Dopisz kandydatów z nakładania powtórzeń; najlepszy pewny trafia do pola znaku, jeśli jest ono
        /// puste albo wpisaliśmy je wcześniej z powtórzeń, a użytkownik go nie poprawiał.</summary>
        private void AddRepeats(List<Stage2.RepeatCandidate> cands)
        {
            // Support adds up across calls for the same text: N grows by NPos, NInst by NInst, and
            // Strong stays true once seen.
            foreach (var r in cands) _repeats[r.Text] = _repeats.TryGetValue(r.Text, out var v) ? (v.N + r.NPos, v.NInst + r.NInst, v.Strong || r.Strong) : (r.NPos, r.NInst, r.Strong);
            // When no group is strong, this gives the default tuple, whose Text is null, and the
            // call field is left alone.
            var best = RepeatGroups().FirstOrDefault(g => g.Strong);
            // `ours` is true only while the field still shows exactly what this method last wrote.
            var ours = _autoValue.TryGetValue(txCall, out var au) && au == txCall.Text && _repeatFilled;
            // The call is filled only when the user has not edited it and it is either empty or
            // still our own earlier fill.
            if (best.Text != null && !_userEdited.Contains(txCall) && (string.IsNullOrWhiteSpace(txCall.Text) || ours))
            {
                _filling = true;
                _autoValue[txCall] = best.Text;
                _repeatFilled = true;
                txCall.Text = best.Text;
                txCall.BorderBrush = Warn;
                ToolTip.SetTip(txCall, T("fromRepeats", "z nakładania powtórzeń") + $": {best.N} / {best.NInst}");
                _filling = false;
            }
            ShowRepeats();
        }

        /// <summary>Chipy znaków z tekstu (stacja prowadząca najpierw) i do czterech chipów w sumie
        /// uzupełnionych grupami powtórzeń, których nie ma w tekście.</summary>
        private void ShowRepeats()
        {
            wpRepeats.Children.Clear();
            // Runner calls are always shown. Other calls are cut to three unless the user expanded
            // the list.
            var others = _textCalls.Where(c => !c.Runner).ToList();
            var runners = _textCalls.Where(c => c.Runner);
            // pasek pokazuje do 3 chipów spoza stacji prowadzącej; reszta za licznikiem „+N”
            var shown = runners.Concat(_chipsAll ? others : others.Take(3)).ToList();
            foreach (var c in shown)
            {
                var b = ChipButton(c.Runner ? c.Call + " ★" : c.Call,
                    c.Runner ? T("chipRunner", "stacja prowadząca (po CQ / TEST albo najczęstsza bez raportu)")
                    : c.Why == "DE" ? T("chipDe", "znak po DE")
                    : c.Why == "RST" ? T("chipRst", "dostała raport (znak przed 5NN / 599)") : T("chipTxt", "znak w tekście"));
                // The call is copied to a local so each chip's click handler picks its own call.
                var call = c.Call;
                b.Click += (_, _) => PickCall(call);
                wpRepeats.Children.Add(b);
            }
            // The toggle appears only when there are more than three non-runner calls. Its label
            // shows "+N" for the hidden count, or "−" when the list is expanded.
            if (others.Count > 3)                                  // reszta znaków: „pokaż wszystkie”
            {
                var more = new Button { Content = _chipsAll ? "−" : $"+{others.Count - 3}", FontSize = 12, Padding = new Avalonia.Thickness(6, 1), Margin = new Avalonia.Thickness(0, 0, 4, 4) };
                ToolTip.SetTip(more, _chipsAll ? T("chipLess", "pokaż mniej") : T("chipMore", "pokaż wszystkie znaki z tekstu"));
                more.Click += (_, _) => { _chipsAll = !_chipsAll; ShowRepeats(); };
                wpRepeats.Children.Add(more);
            }
            // Repeat groups that are already calls in the text are left out. The rest fill the bar
            // up to four chips in total: with 1 runner and 1 other call, up to 2 groups are shown;
            // with 4 or more chips already shown, none are.
            foreach (var g in RepeatGroups().Where(g => _textCalls.All(t => t.Call != g.Text)).Take(Math.Max(0, 4 - shown.Count)))
            {
                var b = ChipButton(g.Strong ? g.Text : g.Text + "?",
                    (g.Strong ? T("repStrong", "pewny") : T("repWeak", "możliwy — sprawdź")) + $" · {T("repSupport", "odczyt z miejsc / nałożeń")}: {g.N} / {g.NInst}");
                var call = g.Text;
                b.Click += (_, _) => PickCall(call);
                wpRepeats.Children.Add(b);
            }
            lbRepeats.Text = T("lbCalls", "Znaki w tekście (klik — rozmówca + QRZ):");
            // The label and the bar are hidden together when no chip was built.
            lbRepeats.IsVisible = wpRepeats.IsVisible = wpRepeats.Children.Count > 0;
        }

        /// <summary>Wyciągnij pola QSO z tekstu (od początku QSO do teraz) — pól poprawionych ręcznie nie nadpisuje.</summary>
        private void FillQso()
        {
            // FillQso does nothing until a live or file pipeline supplies a vocabulary.
            var b = (_livePipe ?? _filePipe)?.Vocabulary;
            if (b == null) return;
            var words = new List<(string Text, double Conf)>();
            var marks = new List<bool?>();
            var lines = ShownLines;
            // Math.Min keeps the loop in range when ShownLines is shorter than `_qsoLine`.
            for (int i = Math.Min(_qsoLine, lines.Count); i < lines.Count; i++)
                foreach (var w in lines[i].Words.Where(w => w.Mark == null))
                {
                    words.Add((w.Text, w.Conf));
                    // `marks` stays index-aligned with `words`, one entry per word, for CallChips.
                    marks.Add(w.CallMark);                      // duży '?' — ekstrakcja nie szuka tam znaku
                }
            var guess = QsoExtractor.Extract(words, App.Settings.MyCall, b);
            void Set(TextBox tb, string key)
            {
                if (_userEdited.Contains(tb) || !guess.TryGetValue(key, out var q)) return;
                // znak zgadnięty z nakładania powtórzeń nie tonie w świeższym odczytcie z seriami
                if (tb == txCall && _repeatFilled && q.Conf < App.Settings.UncertainBelow) return;
                if (tb == txCall) _repeatFilled = false;        // znak wyekstrahowany bierze znów pierwszeństwo
                _autoValue[tb] = q.Value;
                tb.Text = q.Value;
                // A field below UncertainBelow gets the warning border, and the tooltip always
                // shows the readability of its confidence.
                if (q.Conf < App.Settings.UncertainBelow) tb.BorderBrush = Warn;
                else tb.ClearValue(Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty);
                ToolTip.SetTip(tb, Readability(q.Conf));
            }
            _filling = true;
            if (ContestOn)                                  // nr stacji partnera z wymiany
            {
                var rcvd = QsoExtractor.Exchange(words, App.Settings.ContestSent);
                // In a contest, the received exchange number is injected as "Srx" before the
                // fields are set, so Set fills txSrx from it like any other key.
                if (rcvd != null) guess["Srx"] = rcvd;
            }
            Set(txCall, "Call"); Set(txRstRcvd, "RstRcvd"); Set(txName, "Name"); Set(txQth, "Qth");
            Set(txGrid, "Grid"); Set(txSrx, "Srx");
            _filling = false;
            // chipy z tego samego przejścia, co pola QSO — z CallMark
            var chips = QsoExtractor.CallChips(words, App.Settings.MyCall, b, 0, marks);
            // The chip bar is rebuilt only when the ordered (Call, Runner) pairs changed, not on
            // every pass.
            if (!chips.Select(c => (c.Call, c.Runner)).SequenceEqual(_textCalls.Select(c => (c.Call, c.Runner))))
            { _textCalls = chips; ShowRepeats(); }
        }

        // ---- Logowanie QSO ----
        private async System.Threading.Tasks.Task LogQso()
        {
            // A second click while a contact is being logged is ignored. The finally block
            // re-enables the button even if logging throws.
            if (_qsoLogging) return;
            _qsoLogging = true;
            btnLog.IsEnabled = false;
            try { await LogQsoOnce(); }
            finally { _qsoLogging = false; btnLog.IsEnabled = true; }
        }
    }
}
