/*
 * Keeps analysis windows and the macro list open across restarts, and sends the entered callsign
 * to logging programs. On close, SaveOpenWindows empties the window directory and has each open
 * analysis window write its state there. It then records the list in Settings.OpenWindows as
 * semicolon-separated entries, which RestoreOpenWindows replays on the next open. The log part
 * picks the enabled status-capable targets, labels the show-in-log button from them and sends a
 * WsjtxUdp status to each. ApplySpot fills the callsign and locator fields from an incoming spot.
 */
namespace CwDecoder.App;

using Avalonia.Controls;
using CwDecoder.App.Analysis;
using CwDecoder.Core;
using CwDecoder.Core.Settings;

/// <summary>Okna analiz i lista makr przeżywają restart; „pokaż w logu” i spoty z DalvoBex.
/// <para>Okna zapisuje <b>zamknięcie programu</b>, a otwarcie przywraca je z DATA/analiza/okna/.</para>
/// </summary>
public partial class MainWindow
{
    #region Okna przeżywają restart
    /// <summary>
    /// Resolved from App.DataDir on each access.
    /// </summary>
    static string WindowsDir => Path.Combine(App.DataDir, "DATA", "analiza", "okna");

    /// <summary>Podpięcie zapisu przy zamknięciu i przywrócenia przy otwarciu okna.</summary>
    void InitRestore()
    {
        if (ShotOnly) return; // w trybie samego zrzutu okna nie są zapisywane ani przywracane
        // The state written at one shutdown is read back when the window next opens.
        Closing += (_, _) => SaveOpenWindows();
        Opened += (_, _) => RestoreOpenWindows();
    }

    /// <summary>Zamknięcie: stan każdego otwartego okna do DATA/analiza/okna/. Katalog jest
    /// najpierw czyszczony, więc zostają tylko stany okien otwartych teraz.</summary>
    void SaveOpenWindows()
    {
        var open = new List<string>();
        try
        {
            // The macro list needs no state file, because its entry alone marks it for reopening.
            if (_macroList != null) open.Add("MacroList"); // lista makr otwarta
            Directory.CreateDirectory(WindowsDir);
            // Clearing first means files of windows closed earlier do not come back; a file that
            // cannot be deleted is skipped.
            foreach (var f in Directory.GetFiles(WindowsDir)) try { File.Delete(f); } catch { }
            int n = 0;
            // Kopia listy: zapis stanu okna może zmienić listę otwartych okien w trakcie pętli.
            foreach (var w in AnalysisWindow.OpenWindows.ToList())
            {
                // n numbers the windows from 1 for SaveState; a null result means nothing was
                // written, so the window is not listed.
                var f = w.SaveState(WindowsDir, ++n);
                if (f != null) open.Add("Analysis=" + Path.GetFileName(f));
            }
        }
        catch (Exception e) { App.LogError("okna", e); }
        // Written even after an exception, so the list keeps whatever was collected before the
        // failure; an empty list stores an empty string.
        App.Settings.OpenWindows = string.Join(";", open);
        AppLog.Add("okna", "otwarte przy zamknięciu: " + (open.Count == 0 ? "—" : App.Settings.OpenWindows));
        try { App.Settings.Save(); } catch { }
    }

    /// <summary>Otwarcie: przywracamy te, które były otwarte przy zamknięciu.</summary>
    void RestoreOpenWindows()
    {
        // Empty entries are dropped, so an empty setting restores nothing.
        foreach (var win in App.Settings.OpenWindows.Split(';', StringSplitOptions.RemoveEmptyEntries))
            try
            {
                if (win == "MacroList") ShowMacroList();
                else if (win.StartsWith("Analysis=", StringComparison.Ordinal))
                {
                    // The entry holds only a file name, which is joined back onto the window
                    // directory.
                    var f = Path.Combine(WindowsDir, win["Analysis=".Length..]);
                    // A companion file with the .path suffix, if present, supplies the trimmed
                    // text passed with the state.
                    string audioPath = File.Exists(f + ".path") ? File.ReadAllText(f + ".path").Trim() : "";
                    // A missing state file is skipped, and each entry has its own try so one bad
                    // window does not stop the rest.
                    if (!File.Exists(f)) continue;
                    new AnalysisWindow(ModelDir(), null) { Restore = (f, audioPath) }.Show(this);
                }
            }
            catch (Exception e) { App.LogError("okna", e); }
    }
    #endregion
    #region Logi na stacji
    /// <summary>Cele „pokaż w logu”: włączone cele logu, które przyjmują ramkę statusu.</summary>
    static IEnumerable<LogTarget> LogShowTargets()
        => App.Settings.LogTargets.Where(t => t.Enabled && t.Protocol is LogProtocol.Wsjtx or LogProtocol.DalvoBex);

    /// <summary>Podpis przycisku „pokaż w logu” zależy od listy celów (same cele DalvoBex —
    /// nazwa programu, inaczej „w programie logującym”); bez włączonego celu przycisk znika.</summary>
    void ShowRalButton()
    {
        var targets = LogShowTargets().ToList();
        btnShowInRal.IsVisible = targets.Count > 0;
        // The program-specific label is used only when every target is DalvoBex, so any other
        // target switches to the generic wording.
        bool onlyRal = targets.Count > 0 && targets.All(x => x.Protocol == LogProtocol.DalvoBex);
        btnShowInRal.Content = onlyRal
            ? T("btnShowInRal", "Pokaż w DalvoBex")
            : T("btnShowInLog", "Pokaż w programie logującym");
        // Only the generic tooltip gets the target list, naming each target or giving host:port
        // when it has no name.
        ToolTip.SetTip(btnShowInRal, onlyRal
            ? T("btnShowInRalTip", "Wstaw znak rozmówcy (i lokator) do okna wpisu QSO w DalvoBex. Tylko na kliknięcie — program sam niczego tam nie wysyła.")
            : T("btnShowInLogTip", "Wstaw znak rozmówcy (i lokator) do okna wpisu QSO w programie logującym (DalvoBex, Log4OM i inne, które odbierają WSJT-X). Tylko na kliknięcie — program sam niczego tam nie wysyła.")
            + " (" + string.Join(", ", targets.Select(x => x.Name.Length > 0 ? x.Name : $"{x.Host}:{x.Port}")) + ")");
    }

    /// <summary>Przycisk „pokaż w logu” i znak przekazany przy uruchomieniu.</summary>
    void InitDalvoBex()
    {
        btnShowInRal.Click += (_, _) => ShowInDalvoBex();
        ShowRalButton();
        // A callsign passed at startup is posted to the UI thread to run later, not applied
        // inline.
        if (App.DalvoBexArg is { } linkArg) Avalonia.Threading.Dispatcher.UIThread.Post(() => ApplyDalvoBex(linkArg));
    }

    /// <summary>„Pokaż w logu”: znak (i lokator) idzie do każdego włączonego celu jako status
    /// WSJT-X; wynik w wierszu statusu QSO i w dzienniku, błędy nazwane po celu.</summary>
    void ShowInDalvoBex()
    {
        string call = (txCall.Text ?? "").Trim().ToUpperInvariant();
        // Fewer than 3 characters after trimming counts as no callsign.
        if (call.Length < 3) { tbQsoStatus.Text = T("needCall", "wpisz znak rozmówcy"); txCall.Focus(); return; }
        // Frequency is 0 while listening to a file or when there is no radio reading.
        double freq = OnFile ? 0 : _rig?.FreqHz ?? 0;
        var ok = new List<string>();
        var errs = new List<string>();
        // Each target has its own try, so one failure does not stop the others, and each error is
        // tagged with the target name.
        foreach (var tg in LogShowTargets())
            try
            {
                WsjtxUdp.SendStatus(tg.Host, tg.Port, call, txGrid.Text ?? "", freq,
                                    App.Settings.MyCall, App.Settings.MyGrid,
                                    _txLockSent, TxLockConfig());
                ok.Add(tg.Name);
            }
            catch (Exception e) { errs.Add($"{tg.Name}: {e.Message}"); }
        AppLog.Add("Pokaż w logu", $"pokaż {call}: {string.Join(", ", ok)}{(errs.Count > 0 ? " · BŁĘDY: " + string.Join("; ", errs) : "")}");
        // Any success shows only the targets that worked; errors reach the status line only when
        // no target succeeded.
        tbQsoStatus.Text = ok.Count > 0
            ? string.Format(T("shownInLog", "{0} — wysłane do: {1}"), call, string.Join(", ", ok))
            : T("logFailed", "nie udało się") + ": " + string.Join("; ", errs);
    }
    /// <summary>Spot z DalvoBex: znak i lokator w pola, wiadomość w wierszu statusu QSO.</summary>
    public void ApplySpot(string call, string? grid)
    {
        _spotCall = call;
        txCall.Text = call;
        _userEdited.Add(txCall); // znak ze spotu liczy się jak wpisany
        // Clearing the local border brush lets the field fall back to its template border.
        txCall.ClearValue(Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty);
        // A null locator leaves the locator field unchanged.
        if (grid != null)
        {
            txGrid.Text = grid;
            _userEdited.Add(txGrid);
            txGrid.ClearValue(Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty);
        }
        tbQsoStatus.Text = string.Format(T("spotFromRal", "znak z DalvoBex: {0}"), call + (grid != null ? " " + grid : ""));
        AppLog.Add(DalvoBexName, "spot: " + call + (grid != null ? " " + grid : ""));
    }
    #endregion
}
