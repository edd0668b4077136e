/*
 * Lets the operator switch between two OmniRig rigs and a Hamlib rigctld endpoint through three
 * chip buttons, and sends tune, mode, band and VFO commands to the current radio. ProbeChips
 * checks each backend on a worker thread and stores the results in _chipOk and _chipInfo. Indexes
 * 0 and 1 are OmniRig rigs 1 and 2, and index 2 is Hamlib. SetChip paints each chip from these
 * arrays. Every radio command runs RigSource() on a thread-pool task, is guarded by the shared
 * _cmdBusy flag and ends with RigTick. LCD clicks set _lcdTarget and _lcdHold so the shown
 * frequency is not overwritten by readings taken before the command lands.
 */
namespace CwDecoder.App;

using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using CwDecoder.App.Audio;
using CwDecoder.Core;
using CwDecoder.Core.Settings;

/// <summary>Wybór radia jednym kliknięciem i sterowanie radiem z panelu.
/// <para>Panel radia jest chipami: OmniRig Rig1 | OmniRig Rig2 | Hamlib — jeden klik
/// zmienia bieżące radio, reszta widoczna.</para>
/// </summary>
public partial class MainWindow
{
    /// <summary>Dlaczego radio nie odpowiada — wiadomość dla dymka statusu, z przyczyną:
    /// OmniRig trzyma port COM radia, rigctld nie działa, port zajęty, brak OmniRiga albo
    /// jego konfiguracja.</summary>
    private string RigWhyTip()
    {
        // An OmniRig holding the port takes precedence over whatever reason the current source
        // reports, so this hint wins even when _rigSrc carries its own Why value.
        if (OmniHoldsPort)
            return T("whyOmniHoldsTip", "rigctld działa, ale radio nie odpowiada, a w tle działa OmniRig — on może trzymać port COM radia. Zamknij OmniRig (albo program, który go używa), potem kliknij „Hamlib”, aby połączyć od nowa.");
        // With no source yet, default(RigWhy) is matched, and any value not listed falls through
        // to the generic no-answer message.
        return (_rigSrc?.Why ?? default) switch
        {
            RigWhy.NoService => T("whyNoRigctldTip", "Pod tym adresem nie działa rigctld. Uruchom HamlibStarter (DalvoBex) albo rigctld ręcznie — albo wybierz OmniRig."),
            RigWhy.PortBusy => T("whyPortBusyTip", "Port COM radia trzyma inny program (np. rigctld z HamlibStarter, gdy wybrany jest OmniRig). Zamknij go albo wybierz Hamlib."),
            RigWhy.NoProgram => T("whyNoOmniTip", "OmniRig nie jest zainstalowany albo nie wystartował — zainstaluj go albo wybierz Hamlib."),
            RigWhy.NotConfigured or RigWhy.Disabled => T("whyOmniConfTip", "Ustaw radio w oknie ustawień OmniRig (model radia, port COM, prędkość)."),
            _ => T("rigNoAnswer", "radio nie odpowiada — sprawdź Hamlib / OmniRig (Ustawienia → Radio)"),
        };
    }

    /// <summary>Chipy wyboru radia: OmniRig tylko w Windows, każdy chip ze swoim stanem.</summary>
    private void ShowChips()
    {
        var s = App.Settings;
        var win = OperatingSystem.IsWindows();
        // The OmniRig chips are hidden outside Windows, and the Hamlib chip is always visible.
        chRig1.IsVisible = chRig2.IsVisible = win;
        bool omni = OmniSelected;
        // Only one chip is current: the Hamlib one when OmniRig is not selected, otherwise the
        // OmniRig chip whose index matches s.OmniRigNo.
        SetChip(chRig1, 0, omni && s.OmniRigNo == 1, "OmniRig Rig1");
        SetChip(chRig2, 1, omni && s.OmniRigNo == 2, "OmniRig Rig2");
        SetChip(chHamlib, 2, !omni, $"Hamlib (rigctld) {s.RigHost}:{s.RigPort}");
    }

    /// <summary>Malowanie chipa: klasa „current” dla bieżącego, „na” dla niedostępnego;
    /// podpowiedź wyjaśnia stan i co kliknięcie zrobi.</summary>
    private void SetChip(Button b, int i, bool current, string what)
    {
        b.Classes.Set("current", current);
        // A current chip never gets "na", even if its last probe failed, and a null entry (not
        // probed) also leaves a chip unmarked.
        b.Classes.Set("na", !current && _chipOk[i] == false);
        // State text priority: the current chip first (connected, connecting or silent), then
        // probe result true, then false, and last the unprobed case, where OmniRig chips (i < 2)
        // say a click will start OmniRig.
        string state = current
            ? (_rig != null ? T("chipNow", "bieżące radio")
                : RigConnecting ? T("chipNowConnecting", "bieżące — łączę…") : T("chipNowOff", "bieżące — nie odpowiada"))
                + " · " + T("chipReconnect", "klik — połącz od nowa")
            : _chipOk[i] == true ? T("chipReady", "gotowe — klik przełącza")
            : _chipOk[i] == false ? T("chipOff", "niedostępne")
            : i < 2 ? T("chipOmniIdle", "OmniRig nie działa — klik go uruchomi")
            : T("chipPick", "klik przełącza");
        // _chipInfo holds the rig type reported by OmniRig, and an empty string drops the dash
        // separator from the tooltip.
        ToolTip.SetTip(b, what + (_chipInfo[i].Length > 0 ? " — " + _chipInfo[i] : "") + "\n" + state);
    }

    /// <summary>Stan gniazdek w puli wątków: Hamlib — próba TCP, OmniRig — pytanie COM, tylko gdy
    /// OmniRig jest wybrany i już działa (nie startujemy go tutaj).</summary>
    private async Task ProbeChips()
    {
        _chipsProbed = DateTime.UtcNow;
        var s = App.Settings;
        // Settings are read on the UI thread before Task.Run, so the worker uses this snapshot
        // even if they change meanwhile.
        string host = s.RigHost; int port = s.RigPort;
        bool omniNow = OmniSelected;
        var res = await Task.Run(() =>
        {
            // Entries stay null when a backend was not asked, which SetChip shows as unprobed
            // rather than unavailable.
            var ok = new bool?[3]; var info = new string[3] { "", "", "" };
            // OmniRig is queried only when it is already selected and running, so a probe never
            // launches it; otherwise both OmniRig entries stay null.
            if (OperatingSystem.IsWindows() && omniNow && OmniRigCom.Running)
                for (int i = 1; i <= 2; i++)
                    try
                    {
                        var r = OmniRigCom.Connect(i);
                        // A null reply counts as not ready, since a null Status never equals 4.
                        ok[i - 1] = r?.Status == 4;
                        info[i - 1] = r?.RigType ?? "";
                    }
                    catch
                    {
                        ok[i - 1] = false;
                    }
            try
            {
                using var probe = new TcpClient();
                // Success needs both TcpConnect.Try to return true and the socket to report
                // Connected; any exception marks Hamlib unavailable.
                ok[2] = TcpConnect.Try(probe, host, port, 300) && probe.Connected;
            }
            catch
            {
                ok[2] = false;
            }
            return (ok, info);
        });
        // Results are copied into the shared arrays after the await, then the chips are repainted.
        for (int i = 0; i < 3; i++) { _chipOk[i] = res.ok[i]; _chipInfo[i] = res.info[i]; }
        ShowChips();
    }

    /// <summary>Klik w chip: bieżący — połącz od nowa; inny — zapisz wybór i odpytaj nowe radio.</summary>
    private void PickRig(RigBackend backend, int rigNo)
    {
        var s = App.Settings;
        // Same backend plus, for OmniRig only, the same rig number means the clicked chip is
        // already current; for Hamlib rigNo is ignored.
        if (s.RigBackend == backend && (backend == RigBackend.Hamlib || s.OmniRigNo == rigNo))
        {
            // Kliknięty chip jest już bieżący — połącz od nowa.
            AppLog.Add("radio", "połącz od nowa: " + RigSource().Name);
            // Dropping the cached source and clearing the reading, pitch, miss count and LCD hold
            // makes the next RigTick open a fresh connection with nothing old on screen.
            ForgetRigSource();
            _rig = null; _rigPitch = null; _rigMiss = 0; _lcdHold = DateTime.MinValue;
            ShowRig(); ShowTune(); _ = RigTick();
            return;
        }
        s.RigBackend = backend;
        // rigNo 0 keeps the stored OmniRig number, so picking Hamlib does not lose it.
        if (rigNo > 0) s.OmniRigNo = rigNo;
        // A failed save is ignored, and the choice still applies for this session.
        try { s.Save(); } catch { }
        AppLog.Add("radio", "wybrane: " + RigSource().Name);
        // Unlike the reconnect path, _rigPitch and _rigMiss are kept here.
        _rig = null; _lcdHold = DateTime.MinValue; // innemu radiu — puste dane
        ShowRig(); ShowTune(); _ = RigTick();
    }
    /// <summary>Kliknięcie na LCD: przestrojenie radia. Wskaz zmienia się od razu, _lcdHold
    /// wstrzymuje nadpisywanie go odczytami z radia, a kolejne kliknięcia trafiają do _lcdTarget.</summary>
    private void OnLcdTune(long hz)
    {
        // Tuning needs control enabled and a current reading, otherwise the click does nothing.
        if (!CanControl || _rig is not { } now) return;
        // While a tune loop runs, planning starts from the displayed frequency, which already
        // shows the pending target. For example, with the radio at 7,010,000 Hz and a first click
        // to 7,020,000, a second click plans from 7,020,000.
        var fromFreq = now with { FreqHz = _lcdBusy && fdRig.Frequency > 0 ? fdRig.Frequency : now.FreqHz };
        var plan = RigTuner.PlanTo(fromFreq, hz);
        // A non-null plan means no tune command is sent, and only a failed plan puts its message
        // in the health line.
        if (plan != null)
        {
            if (!plan.Ok) SetHealth(Engine.Health.Busy, T("lcdTune", "Strojenie") + ": " + App.Tc(plan.Message));
            return;
        }
        _lcdTarget = hz;
        fdRig.Frequency = hz; // własny wskaz natychmiast
        // Radio readings are held off for 1.5 s so polling does not snap the display back before
        // the command lands.
        _lcdHold = DateTime.UtcNow.AddSeconds(1.5);
        // Only one loop runs at a time; a click during it just replaces _lcdTarget, and the
        // running loop picks it up.
        if (!_lcdBusy) _ = LcdTuneLoop();
    }
    /// <summary>Pętla strojenia z LCD: bierze najnowszy cel (wcześniejsze pomija), komenda po
    /// komendzie, po każdej krótki hold. Odmowa radia kończy pętlę.</summary>
    private async Task LcdTuneLoop()
    {
        // When another command is running or transmitting blocks the radio, the pending target and
        // hold are cleared so the display follows the radio again.
        if (_cmdBusy || TxBlocksRig()) { _lcdTarget = -1; _lcdHold = DateTime.MinValue; return; } // radia nie ruszamy w nadawaniu
        _cmdBusy = true; _lcdBusy = true;
        try
        {
            while (_lcdTarget > 0)
            {
                // Exchange takes the newest target and marks it consumed in one step; targets
                // clicked during TuneTo overwrite each other, so only the last is sent.
                long targetHz = Interlocked.Exchange(ref _lcdTarget, -1);
                var src = RigSource();
                // The source is fetched for each command and TuneTo runs on the thread pool,
                // keeping the UI responsive.
                var r = await Task.Run(() => src.TuneTo(targetHz));
                AppLog.Add("strojenie", $"{(r.Ok ? "OK" : "odmowa")}: {r.Message} · {r.FromHz / 1e3:0.000} → {targetHz / 1e3:0.000} kHz · {src.Name}");
                if (!r.Ok)
                {
                    // A refusal also drops any click queued meanwhile and releases the hold at
                    // once.
                    _lcdTarget = -1;
                    _lcdHold = DateTime.MinValue;
                    SetHealth(Engine.Health.Busy, T("lcdTune", "Strojenie") + ": " + App.Tc(r.Message));
                    break;
                }
                // After each accepted command the display is held for 0.7 s from now.
                _lcdHold = DateTime.UtcNow.AddSeconds(0.7);
            }
        }
        catch (Exception e) { App.LogError("strojenie", e); _lcdHold = DateTime.MinValue; }
        finally { _lcdBusy = false; _cmdBusy = false; }
        // Runs after the flags are cleared, also after a refusal or an exception.
        _ = RigTick(); // hold wygasa — tick przyniesie wskaz z radia
    }
    private void ControlOffInfo(Control anchor)
    {
        // Reasons are checked in order: no reading, then file playback, and the control-off text
        // is used when neither applies.
        var fly = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        fly.Content = new TextBlock
        {
            MaxWidth = 300,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            // Przyczyna nieaktywnego sterowania po imieniu: brak radia, nasłuch pliku albo wyłączone sterowanie.
            Text = _rig == null
                ? T("rigNoAnswer", "radio nie odpowiada — sprawdź Hamlib / OmniRig (Ustawienia → Radio)")
                : OnFile ? T("rigOnFile", "Teraz słuchasz pliku, nie radia — sterowanie radiem działa tylko przy nasłuchu.")
                : T("controlOff", "Sterowanie radiem z programu jest wyłączone. Włącz je w Ustawienia → Radio → „Sterowanie radiem z programu”."),
        };
        fly.ShowAt(anchor);
    }
    /// <summary>MODE: lista trybów we flyoucie, szerokość filtra zostaje bez zmian.</summary>
    private void OnRigModeClick()
    {
        // Without control the button explains the reason instead of opening the list.
        if (!CanControl || _rig is not { } rig) { ControlOffInfo(btnRigMode); return; }
        Flyout fly = new() { Placement = PlacementMode.BottomEdgeAlignedLeft };
        var grid = new WrapPanel { MaxWidth = RightMin };
        foreach (var (mode, label) in ModeMenu)
        {
            // Loop values are copied to locals before the click lambdas capture them.
            string m = mode, l = label;
            var b = new Button { Content = l, Classes = { "chip" }, Margin = new Thickness(0, 0, 4, 4), MinWidth = 50 };
            // Bieżący mod podświetlony — bez tego lista nie mówi, co jest włączone
            if (string.Equals(rig.Mode, m, StringComparison.OrdinalIgnoreCase)) b.Classes.Add("current");
            // SetMode changes only the mode, which the header text presents as keeping the filter
            // width.
            b.Click += async (_, _) => { fly.Hide(); await RigCommand(src => src.SetMode(m), T("tunerMode", "Tryb") + ": " + m); };
            grid.Children.Add(b);
        }
        fly.Content = new StackPanel { Spacing = 6, Children =
        {
            new TextBlock { Text = T("modePick", "Tryb radia (szerokość filtra bez zmian):"), FontSize = 12, Opacity = 0.8 },
            grid,
        } };
        fly.ShowAt(btnRigMode);
    }
    private void OnRigBandClick()
    {
        if (!CanControl || _rig is not { } rig) { ControlOffInfo(btnRigBand); return; }
        Flyout fly = new() { Placement = PlacementMode.BottomEdgeAlignedLeft };
        var grid = new Avalonia.Controls.Primitives.UniformGrid { Columns = 3 };
        foreach (var (band, freqKhz) in RigTuner.HfBands)
        {
            string b = band;
            // Each band tunes to the last frequency stored for it, or to its default from
            // RigTuner.HfBands when none is stored.
            double to = App.Settings.BandLast(b) ?? freqKhz;
            var chip = new Button { Content = b, Classes = { "chip" }, Margin = new Thickness(0, 0, 4, 4), MinWidth = 50 };
            if (rig.Band == b) chip.Classes.Add("current");
            // The value is divided by 1000 for display, so 7,025,000 shows as 7,025.0 kHz (group
            // separator per culture).
            ToolTip.SetTip(chip, $"{to / 1e3:#,0.0} kHz");
            chip.Click += async (_, _) =>
            {
                fly.Hide();
                // Band jumps call TuneTo with bandJump: true and skip the RigTuner.PlanTo check used
                // for LCD clicks.
                await RigCommand(s => s.TuneTo(to, bandJump: true), "Pasmo " + b);
            };
            grid.Children.Add(chip);
        }
        fly.Content = grid;
        fly.ShowAt(btnRigBand);
    }
    private async void OnRigVfoClick()
    {
        if (!CanControl || _rig is not { } rig) { ControlOffInfo(btnRigVfo); return; }
        // Any VFO other than "A", including null, switches to A.
        string to = rig.Vfo == "A" ? "B" : "A";
        await RigCommand(src => src.SetVfo(to), "VFO " + to);
    }
    private async System.Threading.Tasks.Task RigCommand(Func<IRigSource, TuneResult> cmd, string what)
    {
        // Commands are dropped without notice while another command or the LCD loop holds
        // _cmdBusy, when control is off, or while transmitting blocks the radio.
        if (_cmdBusy || !CanControl || TxBlocksRig()) return;
        _cmdBusy = true;
        try
        {
            var src = RigSource();
            var r = await System.Threading.Tasks.Task.Run(() => cmd(src));
            AppLog.Add("radio", $"{what}: {(r.Ok ? "OK" : "odmowa")} — {r.Message} · {src.Name}");
            // A refusal shows as Busy health, not as an error; exceptions go only to the error
            // log.
            SetHealth(r.Ok ? Engine.Health.Ok : Engine.Health.Busy, T("radio", "Radio") + ": " + App.Tc(r.Message));
        }
        catch (Exception e) { App.LogError("radio", e); }
        finally { _cmdBusy = false; }
        // The hold is cleared and RigTick awaited so the display shows the radio's state right
        // after the command.
        _lcdHold = DateTime.MinValue;
        await RigTick();
    }
}
