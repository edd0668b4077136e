/*
 * Builds a modal dialog that turns an Offer of what is available into a Choice of what to save, or
 * null on cancel. The constructor creates every control, disables those the offer cannot back and
 * shows the reason beside them, then preselects from the previous Choice. One local handler,
 * Check, is attached to the four toggles and run once at the end, so the enabling of format,
 * range, minutes and Save always follows the current ticks. The Save click reads the controls back
 * into a Choice and encodes the range as 0, -1 or a number of minutes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace CwDecoder.App;

/// <summary>
/// "Zapisz" — asks WHAT and from WHICH part, and answers why a choice is off — no silent skipping. What can be there: text,
/// and part or all of the audio. Offered:
/// - the conversation (from its first letter to the last) — this one comes with a warning when only part of its audio is
///   kept (recording started later, part was cut off);
/// - ONE last section: FROM THE BUFFER — capturing keeps some minutes of it — or THE WHOLE FILE when one is open.
///   Audio has a format of its own (WAV or FLAC), the buffer gets its length
///   (1/2/5/10/30 min, what is still there), a file gets none;
/// - or none, when nothing has been heard.
/// What won last time is offered again. Cancel closes with null.
/// </summary>
public sealed class SaveWindow : Window
{
    const string Sect = "SaveWindow";

    /// <summary>
    /// Buffer lengths in minutes. The ComboBox items are added in this order and the selected index
    /// is read back into this array, so the two must stay aligned.
    /// </summary>
    public static readonly int[] Minutes = [1, 2, 5, 10, 30];

    /// <summary>What can be saved: text and audio. The conversation comes with a flag that it is short of audio,
    /// the buffer with how much of it is there, an open file with its length; HasText — false when there is no text.</summary>
    /// <param name="Target">Where, into which folder, it goes — so it is known before it is saved.</param>
    public sealed record Offer(bool HasText, double ConvTextS, double? ConvAudioS, bool ConvPartial, double AvailBackS, bool File, double FileS, string Target);

    /// <summary>The result: WHAT was picked, and the range — 0 = the conversation, whole minutes of the buffer, or -1 = the whole file.</summary>
    public sealed record Choice(bool Text, bool Audio, bool Flac, int RangeMin);

    // Texts from the language file, section "SaveWindow".
    static string T(string key, string def) => App.Lang.Get(Sect, key, def);

    readonly CheckBox _text;
    readonly CheckBox _audio;
    readonly RadioButton _wav, _flac;
    readonly RadioButton _conv, _last;
    readonly ComboBox _min;
    readonly Button _save;
    readonly Offer _o;

    /// <summary>
    /// Truncates rather than rounds: 125.9 gives "2 min 5 s" and 59.9 gives "59 s".
    /// </summary>
    static string Dur(double s) => s >= 60 ? $"{(int)(s / 60)} min {(int)(s % 60)} s" : $"{(int)s} s";

    public SaveWindow(Offer o, Choice last)
    {
        _o = o;
        Title = T(Sect, "Zapisz");
        WindowLook.Apply(this);
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new StackPanel { Spacing = 8, Margin = new Thickness(22, 18) };
        panel.Children.Add(new TextBlock { Text = T("title", "Zapisz"), FontSize = 18, FontWeight = FontWeight.SemiBold });

        // Ticked only when there is text and it was picked last time; without text it stays
        // unticked and disabled.
        _text = new CheckBox { Content = T("text", "Tekst"), IsChecked = o.HasText && last.Text, IsEnabled = o.HasText };
        panel.Children.Add(Row(_text, o.HasText ? "" : T("noText", "program nic nie odczytał")));

        // Audio counts as available when the conversation has audio, the buffer holds at least one
        // second, or a file is open.
        var hasAudio = o.ConvAudioS != null || o.AvailBackS >= 1 || o.File;
        // With no text, audio is ticked even if it was not picked last time, so the dialog does
        // not open with nothing selected while audio exists.
        _audio = new CheckBox { Content = T("audio", "Dźwięk"), IsChecked = hasAudio && (last.Audio || !o.HasText), IsEnabled = hasAudio };
        _wav = new RadioButton { Content = "WAV", GroupName = "fmt", IsChecked = !last.Flac, Margin = new Thickness(14, 0, 0, 0) };
        _flac = new RadioButton { Content = T("flac", "FLAC (mniejszy)"), GroupName = "fmt", IsChecked = last.Flac, Margin = new Thickness(10, 0, 0, 0) };
        var audioRow = new StackPanel { Orientation = Orientation.Horizontal };
        audioRow.Children.Add(_audio); audioRow.Children.Add(_wav); audioRow.Children.Add(_flac);
        // Without audio, the WAV/FLAC radios are never added to the layout; only the disabled
        // checkbox and its reason are shown.
        panel.Children.Add(hasAudio ? audioRow : Row(_audio, T("noAudio", "dźwięku nie ma — włącz „Nasłuch” albo otwórz plik")));

        // ONE last section: the buffer when capturing (radioselect with the conversation above), the whole file when one is open — the offer decides how it is described.
        var range = new StackPanel { Spacing = 4, Margin = new Thickness(26, 0, 0, 0) };
        // The conversation range can be picked only while some of its audio remains.
        _conv = new RadioButton { GroupName = "range", IsEnabled = o.ConvAudioS != null };
        var convLabel = T("conv", "tej rozmowy");
        // The length is appended only when the audio is complete; partial audio shows both lengths
        // in the note instead.
        if (o.ConvAudioS is double rs && !o.ConvPartial) convLabel += "   " + Dur(rs);
        // Partial audio compares audio length with conversation length. Missing audio explains
        // whether it is gone or there is no text to count from. Complete audio leaves the note
        // empty, which hides it.
        var convNote = o.ConvAudioS is double c ? (o.ConvPartial ? string.Format(T("convPart", "Dźwięk nagrania ({0}) krótszy od rozmowy ({1})"), Dur(c), Dur(o.ConvTextS)) : "")
            : (o.HasText ? T("convGone", "dźwięku tej rozmowy już nie ma") : T("convNone", "nie ma tekstu, od którego liczyć"));
        _conv.Content = new StackPanel { Children = { new TextBlock { Text = convLabel, TextWrapping = TextWrapping.Wrap },
            new TextBlock { Text = convNote, TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.7, IsVisible = convNote.Length > 0 } } };
        range.Children.Add(_conv);

        // Created in both branches so Check can always set its state, but it is placed in the
        // layout only in the buffer branch.
        _min = new ComboBox { MinWidth = 90, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };

        if (o.File)
        {
            // A file is heard as a whole: one variant, its length — no minutes, no "jest" note, and a conversation in it is the conversation.
            _last = new RadioButton { GroupName = "range", Content = T("wholeFile", "cały plik") + "   " + Dur(o.FileS) };
            range.Children.Add(_last);
        }
        else
        {
            foreach (var m in Minutes)
            {
                // Allows five seconds of slack: with AvailBackS = 296, 5 min (needs 295) is
                // enabled but 10 min (needs 595) is not.
                bool ok = o.AvailBackS >= m * 60 - 5;
                _min.Items.Add(new ComboBoxItem { Content = $"{m} min", IsEnabled = ok });
            }

            _last = new RadioButton { GroupName = "range", Content = T("lastN", "ostatnie"), IsEnabled = o.AvailBackS >= 1, VerticalAlignment = VerticalAlignment.Center };

            // The length used last time (5 min by default), lowered to what the buffer still holds.
            var fi = Array.IndexOf(Minutes, last.RangeMin > 0 ? last.RangeMin : 5);
            while (fi > 0 && Minutes[fi] * 60 - 5 > o.AvailBackS) fi--;
            // The loop stops at index 0, and IndexOf gives -1 for a remembered value that is not
            // in Minutes, so the first item is used. Example: last 10 min, 200 s held, steps
            // 10→5→2 and selects 2 min because 115 ≤ 200.
            _min.SelectedIndex = Math.Max(0, fi);

            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(_last); row.Children.Add(_min);
            row.Children.Add(new TextBlock { FontSize = 12, Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0),
                Text = o.AvailBackS >= 1 ? $"({T("avail", "jest")} {Dur(o.AvailBackS)})" : "" });
            range.Children.Add(row);
        }

        // The conversation when its audio is there and it was picked last time (or the other variant is off), otherwise the other variant when allowed.
        bool toConv = o.ConvAudioS != null && (last.RangeMin == 0 || !_last.IsEnabled);
        _conv.IsChecked = toConv;
        _last.IsChecked = !toConv && _last.IsEnabled;
        panel.Children.Add(range);

        panel.Children.Add(new TextBlock { Text = T("target", "Zapisze do:") + " " + o.Target, FontSize = 12, Opacity = 0.75, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });

        _save = new Button { Content = T("save", "Zapisz"), Classes = { "green" }, IsDefault = true, MinWidth = 110 };
        var cancel = new Button { Content = App.Lang.G("Cancel", "Anuluj"), IsCancel = true, MinWidth = 90 };
        // RangeMin is 0 for the conversation, -1 for an open file, otherwise minutes from the
        // selected item, clamped to the first if none is selected. Flac is reported from its radio
        // even when audio is unticked.
        _save.Click += (_, _) => Close(new Choice(_text.IsChecked == true, _audio.IsChecked == true, _flac.IsChecked == true,
            _conv.IsChecked == true ? 0 : (o.File ? -1 : Minutes[Math.Max(0, _min.SelectedIndex)])));
        cancel.Click += (_, _) => Close(null);
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0), Children = { _save, cancel } });
        Content = panel;

        // The format and the range matter only with audio checked; the minutes only with the buffer variant picked.
        // Save is allowed when text is checked, or audio with a range picked.
        void Check(object? a, RoutedEventArgs _)
        {
            bool useAudio = _audio.IsChecked == true;
            bool useConv = _conv.IsChecked == true;
            // Disabling the range panel disables both range radios but leaves their checked state
            // as it was.
            _flac.IsEnabled = _wav.IsEnabled = range.IsEnabled = useAudio;
            _min.IsEnabled = useAudio && _last.IsChecked == true;
            // Save needs text, or audio together with one of the two range radios checked.
            _save.IsEnabled = _text.IsChecked == true || (useAudio && (useConv || _last.IsChecked == true));
        }

        // Radios sharing a group raise the change event both when checked and when unchecked, so
        // either path reruns Check.
        foreach (var t in new ToggleButton[] { _text, _audio, _conv, _last }) t.IsCheckedChanged += Check;
        // Run once so the initial enabled states match the preselection; the handler reads neither
        // argument.
        Check(null, null!);

        // Language strings must be stored even if the save process ends first.
        App.Lang.SaveIfChanged();
    }

    // What can be saved but cannot (with the reason why) — no silent skipping. Its CheckBox stays off, the reason grey.
    static Control Row(CheckBox c, string why)
    {
        // An empty reason means the option is usable, so the bare checkbox is returned without a
        // wrapper.
        if (why.Length == 0) return c;
        var r = new StackPanel { Orientation = Orientation.Horizontal };
        r.Children.Add(c);
        r.Children.Add(new TextBlock { Text = "· " + why, FontSize = 12, Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) });
        return r;
    }
}
