/*
 * Implements the main window's reaction to its two configuration dialogs, the startup wizard and
 * the settings window. Both dialogs first stop transmission. Both snapshot the model,
 * acceleration, thread-count and hardware-profile settings before the dialog opens, then pass that
 * snapshot to ApplySettingsChanges. ApplySettingsChanges pushes the current settings into the
 * controls, decoder, audio, transmit and contest features, and rebuilds the model only when that
 * snapshot differs. In screenshot runs the wizard window is moved off screen before it is shown.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using CwDecoder.App.Controls;
using CwDecoder.App.Engine;
using CwDecoder.Core;
using CwDecoder.Core.Tx;
using CwDecoder.Core.Settings;

namespace CwDecoder.App;

public partial class MainWindow : Window
{
    /// <summary>Kreator startowy: urządzenie, model, pomiar; po zamknięciu stosuje ustawienia,
    /// zapisuje je i otwiera wybrane dalsze kroki (przewodnik radia, wsparcie, samouczek).</summary>
    private async Task ShowWizard()
    {
        // Only these four settings decide whether the model must be rebuilt; all other options are
        // reapplied without a rebuild.
        var before = (App.Settings.Model, App.Settings.Accel, App.Settings.NetThreads, App.Settings.HwProfile);
        // Remeasure sets _remeasure before ResetModel, so the following ModelTask run can see the
        // request, and the wizard awaits that run.
        var ctx = new WizardContext
        {
            Devices = _devices.Select(d => d.Name).ToList(), DeviceIndex = cbDevice.SelectedIndex,
            WaitModel = () => ModelTask(),
            Remeasure = MeasureNoiseAsync,
        };
        TxStop(); // kreator nie nadaje w tle
        var w = new WizardWindow(ctx);
        if (ShotOnly) OffScreen(w); // zrzut ekranu — okno poza pulpitem
        await w.ShowDialog(this);
        // An index outside the device list, such as -1 when nothing was chosen, leaves the current
        // combo selection unchanged.
        if (ctx.DeviceIndex >= 0 && ctx.DeviceIndex < _devices.Count)
            cbDevice.SelectedIndex = ctx.DeviceIndex; // urządzenie wybrane w kreatorze
        // HwProfile mógł się zmienić w kreatorze — bierzemy bieżący, żeby porównanie go nie wykryło.
        before = (before.Model, before.Accel, before.NetThreads, App.Settings.HwProfile);
        ApplySettingsChanges(before);
        // A failed save is swallowed, so the follow-up steps below still run.
        try { App.Settings.Save(); } catch { }
        AppLog.Add("kreator", "zamknięty");
        // The follow-up steps run in order, and each dialog is awaited before the next step
        // starts.
        if (ctx.ShowRadioGuide)
            await new RadioGuideWindow().ShowDialog(this);
        if (ctx.OpenSupport)
            if (this.Launcher is { } laun)
                await laun.LaunchUriAsync(new Uri(SupportUrl));
        if (ctx.ShowTutorial)
            RunTutorial(0);
    }

    /// <summary>
    /// Does the same stop-and-dispose preparation as OpenSettings but shows no dialog.
    /// </summary>
    Task OpenSettingsForTest()
    {
        TxStop();
        DisposeKeyer(false);
        return Task.CompletedTask;
    }

    public async Task OpenSettings(int page)
    { TxStop(); DisposeKeyer(false);
        var before = (App.Settings.Model, App.Settings.Accel, App.Settings.NetThreads, App.Settings.HwProfile);
        StartTrace.Mark("klik Ustawienia");
        // The dialog result is true only on OK; only then are the new settings applied here.
        if (await new SettingsWindow(page).ShowDialog<bool>(this)) // Cancel zostawia wszystko po staremu
        {
            AppLog.Add("ustawienia", "zapisane");
            // Reakcja na zmiany zapisane teraz — bez restartu.
            ApplySettingsChanges(before);
        }
    }

    /// <summary>Reakcja głównego okna na zmienione ustawienia — wspólna dla OK w Ustawieniach
    /// i dla kreatora startowego. <paramref name="before"/> to ustawienia sprzed zmian.</summary>
    private void ApplySettingsChanges((ModelTier Model, Acceleration Accel, int NetThreads, string HwProfile) before)
    {
        AppLog.OrDebugMode(App.Settings.DebugLog);
        ShowTxTest();
        // Any single difference triggers a rebuild; for example, changing only NetThreads from 2
        // to 4 resets the model.
        if (before.Model != App.Settings.Model || before.Accel != App.Settings.Accel
            || before.NetThreads != App.Settings.NetThreads || before.HwProfile != App.Settings.HwProfile)
            ResetModel(); // model/akcelerator/wątki/profil zmienione → model od nowa
        // WaterfallMode.Always forces the waterfall on and WaterfallMode.Never forces it off. Any other mode enables it
        // only when more than two processors are present, so a two-core machine gets no waterfall.
        wf.Enabled = App.Settings.Waterfall switch { WaterfallMode.Always => true, WaterfallMode.Never => false,
            _ => Environment.ProcessorCount > 2 };
        wf.IsVisible = wf.Enabled; // off → pas nieobecny w layoucie (nie pusty pas)
        ks.IsVisible = App.Settings.ShowKeyStrip;
        bdWf.IsVisible = wf.IsVisible || ks.IsVisible; // oba off → ramka też znika
        ApplyWfRow();
        ShowRadio();
        RigTick(); // stan od razu, nie czekając na pierwszy tick
        slVolume.Value = App.Settings.MonitorVolume;
        ApplySoftParams();
        if (_picker != null) { _picker.Mode = App.Settings.AudioChannel; ShowSource(); }
        ShowChannel();
        ApplyTxSettings();
        // Fires only when the backend has just moved away from PortAudio. It switches tgTx on if
        // it was off, and _txBackendSeen records the backend for the next comparison.
        if (_txBackendSeen == TxBackend.PortAudio && App.Settings.TxBackend != TxBackend.PortAudio)
        { if (!tgTx.IsChecked.GetValueOrDefault()) tgTx.IsChecked = true; }
        _txBackendSeen = App.Settings.TxBackend;
        ApplyCompact();
        ApplyQsoPanel();
        ShowRalButton();
        // Tooltipy — globalnie, dla wszystkich otwartych okien.
        if (Avalonia.Application.Current?.ApplicationLifetime
            is IClassicDesktopStyleApplicationLifetime dl)
            foreach (var w in dl.Windows) ToolTip.SetServiceEnabled(w, App.Settings.ShowTooltips);
        _lgShown = default;
        Transcript.SplitSenders = App.Settings.ShowSenders;
        // Loaded file lines are redrawn through RenderFile; without them the normal Render path is
        // used.
        if (_fileLines != null) RenderFile(); else Render();
        RebuildText();
        ShowTargets();
        ApplyContestUi();
        // The RAL state is requested only when that contest option is enabled.
        if (App.Settings.ContestRal) AskRalState();
        ApplyHintSettings();
        ShowMachine();
        ApplyMultiMode();
        ApplyHelpSettings();
        // Pola ustawiane tylko gdy się naprawdę rozeszły z ustawieniami.
        if (txMyGrid.Text != App.Settings.MyGrid) txMyGrid.Text = App.Settings.MyGrid;
        if (txMyCall.Text != App.Settings.MyCall) txMyCall.Text = App.Settings.MyCall;
    }

    /// <summary>
    /// Re-reads the command line on every access and returns true if any argument equals one of
    /// these flags.
    /// </summary>
    static bool ShotOnly => Environment.GetCommandLineArgs().Any(a => a is "--screenshot"
        or "--analyze-shot" or "--settings-screenshot" or "--about-screenshot" or "--crash-screenshot"
        or "--tester-screenshot" or "--sample-screenshot" or "--wizard-screenshot"
        or "--txtest-screenshot" or "--radioguide-screenshot" or "--txtestkiwi-screenshot" or "--txtest2-screenshot"
        or "--macrolist-screenshot");

    /// <summary>
    /// Must run before the window is shown, because activation, taskbar presence and startup
    /// location are applied when it opens.
    /// </summary>
    static void OffScreen(Avalonia.Controls.Window w)
    {
        w.ShowActivated = false;                  // nie kradnie fokusu
        w.ShowInTaskbar = false;                  // nie pokazuje się na pasku zadań
        // Manual placement is needed because otherwise the startup location logic would override
        // the position set on the next line.
        w.WindowStartupLocation = WindowStartupLocation.Manual;
        w.Position = new Avalonia.PixelPoint(-20000, -20000); // poza widocznym pulpitem
    }
}
