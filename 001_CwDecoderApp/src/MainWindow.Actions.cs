/*
 * Main-window actions that the menus, the word editor, the file session and the contact panel call:
 * the fast-decode progress, word fixes and marks, copying, the grey-provisional switch, opening a
 * recording in analysis and the help page, logging one contact, refreshing spots and re-measuring
 * the hardware.
 */
using Avalonia.Controls;
using Avalonia.Input;
using CwDecoder.App.Engine;
using CwDecoder.Core;
using CwDecoder.Core.Settings;

namespace CwDecoder.App;

public partial class MainWindow
{
    /// <summary>Postęp szybkiego dekodowania pliku: tekst, pasek i pozycja.</summary>
    void ShowFileState(FileSess f, LiveState st, double pos, double dur, TimeSpan took)
    {
        if (_fsn != f) return;
        _tr.Apply(st);
        Render();
        if (ks.IsVisible) ks.SetKey(st.KeyTail);
        ShowListen(st.ListenHz);
        FillQso();
        f.Pos = Math.Min(pos, f.Dur);
        pbProgress.IsIndeterminate = false;
        pbProgress.Value = f.Dur > 0 ? 100 * f.Pos / f.Dur : 0;
        env.Position = f.Dur > 0 ? f.Pos / f.Dur : -1;
        // Speed is decoded audio over wall time, e.g. 60 s read in 6 s is 10×.
        double done = dur - (f.Dur - f.Pos);
        string speed = took.TotalSeconds > 0.5 && done > 0 ? $" · {done / took.TotalSeconds:0.0}×" : "";
        tbProgress.Text = $"{T("decoding", "dekoduję")} {Mmss(f.Pos)} / {Mmss(f.Dur)}{speed}";
    }

    /// <summary>Poprawka słowa wpisana albo wybrana w edytorze słowa.</summary>
    void ApplyWordFix(TWord w, string text)
    {
        var t = text.Trim().ToUpperInvariant();
        if (t.Length == 0) return;
        if (t != w.Text)
        {
            _corrector?.Refute(w.Text);
            w.Heard = w.Signal;
            w.Text = t;
        }
        w.Edited = true; w.FromContext = false; w.Conf = 1;
        _editFly?.Hide();
        RebuildText();
        FillQso();
    }

    /// <summary>Słowo oznaczone jako szum albo inna stacja (przekreślone, da się cofnąć).</summary>
    void ApplyMark(TWord w, string mark)
    {
        w.SetMark(mark);
        _editFly?.Hide();
        RebuildText();
        FillQso();
    }

    /// <summary>Pozycja menu kopiująca tekst do schowka.</summary>
    MenuItem CopyItem(string header, Func<string> text)
    {
        var mi = new MenuItem { Header = header };
        mi.Click += async (_, _) => await Copied.Copy(text());
        return mi;
    }

    /// <summary>Legenda: tekst tymczasowy na szaro albo w kolorze pewnego.</summary>
    void ToggleGrey(object? sender, PointerPressedEventArgs e)
    {
        e.Handled = true;
        App.Settings.ProvisionalGrey = !App.Settings.ProvisionalGrey;
        try { App.Settings.Save(); } catch { }
        RebuildText();
    }

    /// <summary>Nagranie z listy ostatnich plików otwarte w szczegółowej analizie.</summary>
    void OpenAudioFromUri(Uri uri)
    {
        TxStop();
        new Analysis.AnalysisWindow(ModelDir()!, uri.LocalPath).Show(this);
    }

    /// <summary>Pomoc programu (HELP/&lt;język&gt;/index.html) w przeglądarce.</summary>
    void ShowHelp() => _ = OpenHelp(this, "index");

    /// <summary>Cele logowania w jednym wierszu (do dziennika).</summary>
    static string FormatTargets(IReadOnlyList<LogTarget> targets) => string.Join(" · ", targets.Select(t => t.Serialize()));

    /// <summary>Pomiar sprzętu od nowa, potem wybór modelu.</summary>
    async Task MeasureNoiseAsync()
    {
        _remeasure = true;
        ResetModel();
        await ModelTask();
    }

    /// <summary>Pobiera spoty z wybranych źródeł do bazy i odświeża listę przy częstotliwości radia.
    /// Źródło, które nie odpowiada, jest wymienione, pozostałe i tak się pokazują.</summary>
    async Task RefreshSpots()
    {
        var s = App.Settings;
        if (!s.SpotsEnabled || NetPaused) return;
        var errors = new List<string>();
        var got = await SpotSources.FetchAsync(s.SpotSources.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), errors);
        _spots.Add(got, DateTime.UtcNow);
        SaveSpots();
        if (errors.Count > 0) AppLog.Add("spoty", string.Join("; ", errors));
        tbSpotsInfo.Text = errors.Count > 0 ? T("spotsFailed", "nie odpowiada:") + " " + string.Join("; ", errors) : "";
        tbSpotsInfo.IsVisible = errors.Count > 0;
        ShowNearSpots();
        ShowSpotHint();
    }

    /// <summary>Czyści bazę spotów i pamięć QRZ (Ustawienia → QRZ i spoty).</summary>
    internal void ClearHintStores()
    {
        _spots.Clear();
        SaveSpots();
        _qrz?.Clear();
        try { File.Delete(Path.Combine(DataDir(), "qrz_cache.json")); } catch { }
        ShowNearSpots();
        ShowSpotHint();
    }

    /// <summary>Zapis QSO z panelu: w zawodach przez kolejkę, inaczej od razu do ADIF i programów
    /// logujących, z pustymi polami uzupełnionymi z QRZ.</summary>
    async Task LogQsoOnce()
    {
        var call = (txCall.Text ?? "").Trim().ToUpperInvariant();
        if (call.Length == 0)
        {
            tbQsoStatus.Text = T("noCall", "wpisz znak rozmówcy");
            txCall.Focus();
            return;
        }
        var rig = OnFile ? null : _rig;
        var q = new Qso
        {
            MyCall = App.Settings.MyCall, Call = call,
            RstSent = (txRstSent.Text ?? "").Trim(), RstRcvd = (txRstRcvd.Text ?? "").Trim(),
            Name = (txName.Text ?? "").Trim(), Qth = (txQth.Text ?? "").Trim(), Grid = (txGrid.Text ?? "").Trim(),
            MyGrid = App.Settings.MyGrid, Comment = (txComment.Text ?? "").Trim(),
            StartUtc = _qsoStart, EndUtc = DateTime.UtcNow,
            FreqHz = rig?.FreqHz ?? 0, Band = rig?.Band ?? "",
        };
        if (ContestOn) { EnqueueContestQso(q); return; }
        await FillFromQrz(q);
        DeliverContestQso(q);
    }
}

/// <summary>Obwiednia nagrania do paska pozycji pliku.</summary>
internal static class AudioEnvelope
{
    /// <summary>Szczyt |x| w każdym z <paramref name="points"/> odcinków, względem szczytu całości (0..1).</summary>
    public static float[] Compute(float[] x, int points)
    {
        var env = new float[Math.Max(1, points)];
        if (x.Length == 0) return env;
        for (int i = 0; i < x.Length; i++)
        {
            int k = (int)((long)i * env.Length / x.Length);
            env[k] = Math.Max(env[k], Math.Abs(x[i]));
        }
        float peak = env.Max();
        if (peak > 0) for (int k = 0; k < env.Length; k++) env[k] /= peak;
        return env;
    }
}
