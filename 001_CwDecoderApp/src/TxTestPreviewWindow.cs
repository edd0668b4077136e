/*
 * A modal preview of one on-air test transmission that first lets the operator pick and approve a
 * message, then reports progress and the outcome. The constructor picks a template and seed once,
 * and Render rebuilds the message, the info line and the public Text and TemplateId from them.
 * Send switches the window to its progress view and hands Text to whoever handles SendRequested,
 * which is then expected to call ShowSending repeatedly, optionally ShowNote and ShowReporting,
 * and finally ShowDone. The _busy and _finished flags are shared by Send, Abort, Closing, ShowDone
 * and OnFix, and they decide whether closing the window must raise AbortRequested.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using CwDecoder.Core.Tx;

namespace CwDecoder.App;

/// <summary>
/// Okno testu nadawania: pokazuje dokładnie, co zostanie wysłane, i czeka
/// na decyzję operatora. W trakcie nadawania pokazuje postęp, a na końcu
/// wynik – przy błędzie może zaproponować naprawę.
/// </summary>
public sealed class TxTestPreviewWindow : Window
{
    const string Sect = "TxTestWindow";
    /// <summary>
    /// Looks up a localized string under this window's section, with the Polish text as the
    /// fallback.
    /// </summary>
    static string T(string key, string def) => App.Lang.Get(Sect, key, def);

    // Co już jest nadane, a co dopiero będzie.
    static readonly IBrush Dim    = new SolidColorBrush(Color.Parse("#8A8A8A"));
    static readonly IBrush Bright = new SolidColorBrush(Color.Parse("#F0F0F0"));

    /// <summary>Tekst wysłany, do wklejenia w log – bez żadnych adnotacji.</summary>
    public string Text        { get; private set; } = "";

    /// <summary>Który szablon poszedł.</summary>
    public string TemplateId  { get; private set; } = "";

    readonly SelectableTextBlock _text;
    readonly TextBlock _info;
    readonly TextBlock _note;
    readonly TextBlock _state;
    readonly ProgressBar _bar;
    readonly StackPanel _choose;
    readonly StackPanel _running;
    readonly Button _abort;
    readonly Button _close;
    readonly Button _fix;

    /// <summary>
    /// Repair action from ShowDone; it returns null on success or an error message to display.
    /// </summary>
    Func<string>? _fixDo;

    public TxTestPreviewWindow(TxTestChoice c, string myCall, int wpm,
                               string languages, IReadOnlyCollection<string> used)
    {
        Title  = T("title", "Test pracy");
        Width  = 560;
        Height = 420;
        MinWidth = 420;
        MinHeight = 320;

        // Tekst wybierany od razu, jeszcze przed pokazaniem okna. Raz, bo
        // „Losuj inny” ma losować inny, a nie zmieniać zdanie co chwila.
        var rnd  = new Random();
        // The first draw uses Filler for a slot choice and Long otherwise. The seed is kept beside
        // the template so that Render builds Text from this pair until a new draw replaces both.
        var tpl  = TxTestTexts.Pick(c.IsSlot ? c.Filler : c.Long, used, rnd);
        int seed = rnd.Next();

        _info = new TextBlock { Foreground = MainWindow.TxText };

        _text = new SelectableTextBlock { LineHeight = 26, TextWrapping = TextWrapping.Wrap, [TextBlock.FontFamilyProperty] = new FontFamily("Consolas") };

        _note = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.Parse("#F5C970")),
            TextWrapping = TextWrapping.Wrap
        };

        _state = new TextBlock { Foreground = new SolidColorBrush(Color.Parse("#A8E07E")) };
        _bar   = new ProgressBar { Height = 10, Maximum = 1 };

        _close = new Button { Content = T("close", "Zamknij"), IsVisible = false };

        _fix = new Button { IsVisible = false };

        // The shown duration is rounded to whole seconds, so 47.6 s appears as 48.
        void Render()
        {
            TemplateId = tpl.Id;
            Text       = TxTestTexts.Make(tpl, myCall, wpm, languages, seed);
            _text.Text = Text;
            _info.Text = string.Format(CultureInfo.CurrentUICulture,
                T("previewInfo", "{0}, {1} kHz · {2} WPM · ok. {3} s nadawania"),
                c.Band.Name, c.FreqKhz.ToString("0.0", CultureInfo.CurrentUICulture), wpm,
                Math.Round(TxTestTexts.DurationS(Text, wpm)));
        }
        Render();

        var next = new Button { Content = T("next", "Losuj inny") };
        // Redrawing always draws from c.Long, even for a slot choice, and passes the current
        // template id to the draw.
        next.Click += (_, _) => { tpl = TxTestTexts.Pick(c.Long, used, rnd, tpl.Id); seed = rnd.Next(); Render(); };

        var cancel = new Button { Content = T("cancel", "Anuluj") };
        cancel.Click += (_, _) => Close();

        var send = new Button
        {
            Content = T("send", "Nadaj"),
            Focusable = true,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };

        send.Click += async (_, _) =>
        {
            // Ignores repeated clicks. _busy stays true until a successful repair in OnFix clears
            // it.
            if (_busy) return;
            _busy = true;

            // Switches to the progress view at zero before the handler runs. If nobody handles
            // SendRequested, task is null and the window stays in that view.
            ShowSending(0, 0, TxTestTexts.DurationS(Text, wpm));
            var task = SendRequested?.Invoke(Text);
            if (task != null) await task;
        };

        _abort = new Button { Content = T("abortTx", "Przerwij nadawanie") };
        _abort.Click += (_, _) => Abort();

        _choose = new StackPanel
        {
            Spacing = 8,
            Children = { _info, _note, new StackPanel { Orientation = Orientation.Horizontal,
                         Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center,
                         Children = { next, cancel, send } } }
        };

        _running = new StackPanel
        {
            Spacing = 10, IsVisible = false,
            Children = { _state, _bar,
                         new StackPanel { HorizontalAlignment = HorizontalAlignment.Center,
                                          Children = { _abort, _close, _fix } } }
        };

        Content = new StackPanel
        {
            Margin = new Thickness(12), Spacing = 10,
            Children = { _text, _choose, _running }
        };

        _close.Click += (_, _) => Close();
        _fix.Click += async (_, _) => await OnFix();

        // Closing while a transmission is under way and not yet finished raises AbortRequested
        // exactly once. Abort and ShowDone set _finished first, so the Close calls they make do
        // not raise it again.
        Closing += (_, _) =>
        {
            if (_busy && !_finished) { _finished = true; AbortRequested?.Invoke(); }
        };
    }

    /// <summary>Operator chce nadać tekst; obsługa zwraca zadanie nadawania.</summary>
    public event Func<string, Task>? SendRequested;

    /// <summary>Operator przerywa nadawanie.</summary>
    public event Action? AbortRequested;

    bool _busy;
    bool _finished;

    void Abort()
    {
        if (_finished) { Close(); return; }
        _finished = true;
        AbortRequested?.Invoke();
        Close();
    }

    /// <summary>Co się wysłało: pierwsze <paramref name="sentChars"/> znaków jasno, reszta przyciemniona.</summary>
    public void ShowSending(int sentChars, double elapsedS, double totalS)
    {
        _choose.IsVisible = false; _running.IsVisible = true; _note.IsVisible = false;

        // Keeps the split inside the text. For example, with 20 characters and sentChars 25, cut
        // is 20, so everything shows bright and the second run is empty.
        int cut = Math.Clamp(sentChars, 0, Text.Length);
        _text.Inlines =
        [
            new Run(Text[..cut])         { Foreground = Bright, FontWeight = FontWeight.Bold },
            new Run(Text[cut..])         { Foreground = Dim },
        ];

        _state.IsVisible = _bar.IsVisible = true;
        _state.Foreground = Bright;
        _state.Text = string.Format(CultureInfo.CurrentUICulture,
            T("stSending", "Nadaję… {0} s z {1} s"), Math.Round(Math.Min(elapsedS, totalS)), Math.Round(totalS));
        _bar.IsIndeterminate = false;
        // A total of zero or less leaves the bar at 0 instead of dividing by it.
        _bar.Value = totalS > 0 ? Math.Clamp(elapsedS / totalS, 0, 1) : 0;
    }

    /// <summary>Chwilowy komunikat nie przerywający nadawania.</summary>
    public void ShowNote(string text)
    {
        // Reuses the status line and keeps its current color, so the progress view stays as it is.
        _state.IsVisible = true;
        _state.Text = text;
    }

    public void ShowReporting()
    {
        // Wszystko nadane – z powrotem w pełnej jasności.
        _text.Inlines = [ new Run(Text) { Foreground = Bright } ];
        _state.Text = T("stReport", "Nadane. Wysyłam raport…");
        // The bar turns indeterminate because the report has no measurable progress.
        _bar.IsIndeterminate = true;
    }

    public async Task ShowDone(string message, bool error, (string Label, Func<string> Fix)? fix = null)
    {
        // The repair button appears only for an error that comes with a repair. Setting _finished
        // means that closing the window from now on will not raise AbortRequested.
        _fix.IsVisible = error && fix != null; _fixDo = fix?.Fix;
        if (fix != null) _fix.Content = fix.Value.Label;
        _finished = true;
        _choose.IsVisible = false; _running.IsVisible = true; _note.IsVisible = false;
        _state.IsVisible = true;
        _state.Text = message;
        _state.Foreground = error
            ? new SolidColorBrush(Color.Parse("#FF7B72"))
            : new SolidColorBrush(Color.Parse("#A8E07E"));
        _bar.IsVisible = false;
        _abort.IsVisible = false;
        _close.IsVisible = true;
        // On success the window closes by itself after 2 s. On error it stays open with the Close
        // button.
        if (!error) { await Task.Delay(2000); Close(); }
    }

    async Task OnFix()
    {
        // The repair runs off the UI thread, and the button is disabled while it runs. A thrown
        // exception is treated like a returned message: it is shown and the button is enabled
        // again for another try.
        if (_fixDo == null) return;
        _fix.IsEnabled = false;
        string? err;
        try { err = await Task.Run(_fixDo); }
        catch (Exception ex) { err = ex.Message; }
        finally { _fix.IsEnabled = true; }

        if (err != null) { _state.Text = err; return; }

        // Naprawa gotowa: wracamy do wyboru, żeby operator mógł nadać jeszcze raz.
        _fix.IsVisible = false; _fixDo = null;
        // Clearing both flags lets Send work again and makes a later close behave like a fresh
        // preview.
        _finished = false; _busy = false;
        _running.IsVisible = false; _abort.IsVisible = true; _close.IsVisible = false;
        _choose.IsVisible = true; _note.IsVisible = true;
        // Clearing the progress runs brings back the plain text display.
        _text.Inlines = null; _text.Text = Text;
        _state.Foreground = new SolidColorBrush(Color.Parse("#A8E07E"));
        // Uses the same localized label as the send button, so the hint names the button the
        // operator actually sees.
        _state.Text = string.Format(T("fixDone", "Zrobione. Kliknij „{0}” jeszcze raz."), T("send", "Nadaj"));
    }
}
