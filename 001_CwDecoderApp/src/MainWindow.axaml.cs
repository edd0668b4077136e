/*
 * Main window logic for choosing and caching the rig-control source, showing the automatic-station
 * strip, fitting the toolbar to the window width, clearing the transcript, and tuning the radio so
 * a chosen signal sounds at the operator's tone. Toolbar fitting measures how wide the bar is at
 * each of seven levels, keeps that table until the set of visible buttons changes, and corrects it
 * when the bar still wraps. Tuning plans a frequency shift from the current rig state, then checks
 * the waterfall to see whether the signal followed the radio. `_tuning` and `_cmdBusy` stop
 * overlapping tune runs. `StopEngine` disposes the engine and, unless the stop is quiet, closes
 * the log and recording.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SkiaSharp;

using CwDecoder.App.Audio;
using CwDecoder.Core;
using CwDecoder.Core.Dsp;
using CwDecoder.App.Engine;
using CwDecoder.Core.Settings;


namespace CwDecoder.App;

public partial class MainWindow : Window{
/// <summary>Źródło CAT dla silnika i strojenia; trzymane w cache (_rigSrc/_rigSrcKey),
///          dopóki nie zmieni się backend (OmniRig: numer radia / Hamlib: host:port).</summary>
public static IRigSource RigSource(){
    // The cache key is the OmniRig radio number or host:port, and OmniRig counts only on Windows.
    // Changing any of these settings creates a new source on the next call.
    var s = App.Settings;
    bool omni = s.RigBackend == RigBackend.OmniRig && OperatingSystem.IsWindows();
    string key = omni ? $"omni{s.OmniRigNo}" : $"{s.RigHost}:{s.RigPort}";
    // The cached source is reused only when one exists and its key matches the current settings.
    if (_rigSrc!=null && key==_rigSrcKey) return _rigSrc;
    // Omni->Hamlib: zwolnienie rejestracji OmniRig COM
    if (_rigSrcKey.StartsWith("omni",StringComparison.Ordinal) && !omni && OperatingSystem.IsWindows())
        OmniRigCom.Release();
    // The radio number is copied to a local, so the connect lambda keeps the value from creation
    // time even if the setting changes later.
    int no = s.OmniRigNo;
    IRigSource src = omni
        ? new OmniRigSource(()=>OmniRigCom.Connect(no),no)
        : new HamlibSource(s.RigHost,s.RigPort);
    _rigSrc = src;
    _rigSrcKey = key;
    // Records when the current source was created.
    _rigSrcSince = DateTime.UtcNow;
    return src;
}
// Pasek stacji automatycznej: widoczny tylko w trakcie nasłuchu z włączonym trybem automatów.
#region toolbar
void ShowMachineStrip(){
    // The strip shows only while the engine runs and both the button setting and the mode setting
    // are on.
    bool show=(_engine?.Running==true)&&App.Settings.MachineButton&&App.Settings.MachineMode;
    bdMachine.IsVisible=show;
    // The placeholder is written only when the text is empty, so a reading already shown survives
    // a repeat call.
    if(show&&string.IsNullOrEmpty(tbMachine.Text)) tbMachine.Text=T("machineWait",
        "Stacja automatyczna: zbieram rytm (pierwszy odczyt po ok. 20 s)…");
    // Clearing on hide makes the next show start from the waiting text.
    if(!show) tbMachine.Text="";
}
void ShowMachineRead(TimingLock.Result? lk){
    // Readings that arrive while the strip is hidden are dropped.
    if(!bdMachine.IsVisible) return;
    // A null result and an unlocked result both show the fallback message, dimmed to 0.7 opacity.
    if(lk!=null && lk.Locked){
        tbMachine.Text=$"{T("machineLive","Stacja automatyczna")} · {lk.Wpm:0} WPM: {lk.Text.Trim()}";
        tbMachine.Opacity=1.0;
        // Validity is a fraction: 0.87 prints as 87%.
        ToolTip.SetTip(tbMachine,T("machineTip","odczyt dekoderem rytmu z ostatniej minuty — odświeżany co 10 s")+
            $" ({T("rhythmFit","zgodność rytmu")} {lk.Validity*100:0}%)");
    } else {
        tbMachine.Text=T("machineNoLock",
            "Stacja automatyczna: rytm się nie zamyka — sygnał nierówny albo za słaby; zwykły odczyt poniżej");
        tbMachine.Opacity=0.7;
    }
}
bool ToolbarWrapped(){ // czy panel działań zawinął się do drugiego rzędu
    // The bottom of btnFile marks the end of the first row. Before layout it is 0 and the method
    // reports no wrap.
    double firstBottom=btnFile.Bounds.Bottom;
    // Any visible child starting at or below that bottom, with 2 px of slack, sits on a second
    // row.
    return firstBottom>0 && wpTools.Children.Any(c=>c.IsVisible && c.Bounds.Top>=firstBottom-2);
}
/// <summary>Pasek dopasowuje się do szerokości okna skokami (poziomy 0..6);
/// minimum okna wynika z tego, co poziomy faktycznie mieszczą (zmierzone), nie ze sztywnej stałej.</summary>
int _compact=-2;
/// <summary>
/// Holds the widths needed at levels 0..6, plus the visibility pattern they were measured for.
/// </summary>
double[]? _toolbarNeed; string? _toolbarKey;
void CompactToolbar(double width){
    // The wrap handler is attached only once, on the first call.
    if(!_wrapWatch){
        _wrapWatch=true;
        wpTools.SizeChanged+=(_,_)=>{
            // A wrap at a level below 6 means the measured width was too small. Level 6 has no
            // narrower level to fall back to.
            if(_toolbarNeed == null || _compact<0 || _compact>=6 || !ToolbarWrapped()) return;
            double w=Bounds.Width;
            // The recheck runs later at background priority, after layout settles, and is skipped
            // if the window width has changed since.
            Dispatcher.UIThread.Post(() => {
                if(_toolbarNeed == null || _compact<0 || _compact>=6 ||
                   Math.Abs(Bounds.Width-w)>0.5 || !ToolbarWrapped()) return;
                // The need for the current level is raised just past the current width, so that
                // level no longer fits. Example: need[2]=800, wrapped at 820, so need[2] becomes
                // 821 and the recursive call picks level 3 or narrower.
                _toolbarNeed[_compact]=Math.Max(_toolbarNeed[_compact],Bounds.Width+1);
                CompactToolbar(Bounds.Width);
            },DispatcherPriority.Background);
        };
    } 
    // Poziomy mierzone wobec tego, co jest teraz widoczne w panelu; po zmianie widocznych dzieci
    // przeliczane od nowa.
    string key=string.Concat(wpTools.Children.Select(c=>c.IsVisible?'1':'0'));
    if(_toolbarNeed == null || key!=_toolbarKey) {
        _toolbarNeed=MeasureToolbarLevels();
        _toolbarKey=key;
        // Measuring leaves level 6 applied and `_compact` at 6. Resetting it forces the level
        // chosen below to be applied.
        _compact=-1; // natychmiast trafia poziom pasujący do bieżącej szerokości
        // minimum okna = najwęższy poziom, który mieści cały pasek (ikony + prawy blok)
        _toolbarMin=Math.Ceiling(_toolbarNeed[6]);
        if(MinWidth<_toolbarMin) MinWidth=_toolbarMin;
    }
    // Gdy pasek radia nie mieści się obok przycisków, schodzi do osobnego wiersza.
    bool radioInRow=bdRadio.Parent==pnRadioBar;
    // The radio bar needs 20 px more to move back into the row than to stay there, which stops it
    // flipping at the boundary. When the bar is hidden the width is infinite, so no level counts
    // as wide and the placement below is chosen.
    double rcw=bdRadio.IsVisible ? RadioBarNeed()+10+(radioInRow?0:20) : double.PositiveInfinity;
    int level=-1;
    // Picks the widest level whose buttons plus the radio bar fit the width.
    for(int lv=0;lv<6&&level<0;lv++) if(width>=_toolbarNeed[lv]+rcw) level=lv;
    // The row layout also needs at least `_barBlockBelow` of width.
    bool wide=level>=0 && width>=_barBlockBelow;
    if(wide != radioInRow){ PlaceRadioBar(wide); }
    if(wide){
        if(level != _compact) ApplyToolbarLevel(level);
        return;
    }
    int natural=6;
    // Without the radio bar in the row, picks the widest level whose buttons alone fit, falling
    // back to 6. Example: needs of 900 and 860 at width 870 give level 1.
    for(int lv=0;lv<6;lv++) if(_toolbarNeed[lv]<=width){ natural=lv; break; }
    if(natural==_compact) return;
    ApplyToolbarLevel(natural);
}
/// <summary>Szerokość potrzebna paskowi na każdym poziomie 0..6:
/// widoczne przyciski + prawy blok, z zapasem na marginesy.</summary>
double[] MeasureToolbarLevels(){
    double[] need=new double[7];
    var inf=new Size(double.PositiveInfinity,double.PositiveInfinity);
    for(int lv=0;lv<=6;lv++){
        // Each level is applied for real so its controls can be measured, which leaves level 6 in
        // place when the loop ends.
        ApplyToolbarLevel(lv);
        // pomiar bez cache'a: unieważnienie pomiaru całych poddrzew
        foreach(var g in new Control[]{wpTools,spToolsRight}){
            g.InvalidateMeasure();
            foreach(var d in g.GetVisualDescendants().OfType<Layoutable>()) d.InvalidateMeasure();
        }
        double sum=28; // zapas na marginesy paska
        foreach(var c in wpTools.Children.Where(c=>c.IsVisible)){ c.Measure(inf); sum+=c.DesiredSize.Width; }
        spToolsRight.Measure(inf);
        // The need is 28 plus the visible children plus the right block, measured with unlimited
        // space.
        need[lv]=sum+spToolsRight.DesiredSize.Width;
    }
    return need;
}
/// <summary>Poziom zwięzłości paska: 0 = najszerszy, 6 = najwęższy (węższa lista urządzeń);
/// podpisy przycisków ukryte na każdym poziomie.</summary>
void ApplyToolbarLevel(int level){
    _compact=level;
    // Button captions stay hidden at every level. Only the device list width changes between
    // levels.
    foreach(var t in new[]{lbAbout,lbSettings,lbMachine,lbTx,lbFile}) t.IsVisible=false;
    // The clamp keeps the index valid for -1 or out-of-range levels. Example: level 3 gives 220
    // px.
    cbDevice.Width=new[]{290,270,250,220,190,160,140}[Math.Clamp(level,0,6)];
    slVolume.IsVisible=true;
    btnStart.MinWidth=92; btnStart.Width=tgRec.Width=_liveRecW;
}
#endregion
#region clear + monitor panel
void ClearAll(){
    var oldTr=_tr;
    // The new transcript takes the live pipeline's vocabulary, else the file pipeline's, else
    // null. It is created before the old transcript is closed.
    _tr=new Transcript(_livePipe?.Vocabulary ?? _filePipe?.Vocabulary, DateTime.UtcNow);
    // w trakcie nasłuchu nowy transkrypt od razu zapisuje zakończone wiersze do logu
    if(_engine?.Running == true) _tr.LineFinished+=WriteLog;
    oldTr.Close();
    _fileLines=null; _filePred=null;
    // Zeroing the render counters makes `Render` start from the first line of the new transcript.
    _renderedLines=0; _qsoLine=0;
    ClearLines();
    ClearRepeats();
    ClearPanes();
    // stacja automatyczna zaczyna zbieranie od nowa
    if(bdMachine.IsVisible) tbMachine.Text=T("machineWait",
        "Stacja automatyczna: zbieram rytm (pierwszy odczyt po ok. 20 s)…");
}
/// <summary>Przycisk trybu automatów: widoczny wg ustawień, zaznaczony, gdy tryb jest włączony.</summary>
void ShowMachine(){
    tgMachine.IsVisible=App.Settings.MachineButton;
    tgMachine.IsChecked=App.Settings.MachineButton&&App.Settings.MachineMode;
    // Skipped before the first layout, when the width is still 0.
    if(Bounds.Width>0) CompactToolbar(Bounds.Width); // widzialność wpływa na docelowy poziom pasku
}

// === przestrajanie cyfrowe ============================================================
(double? delta,string? why) TunePlan(double target){
    var st=_rig;
    // Without rig state there is no plan and no reason.
    if(st==null) return (null,null);
    var ru=RigTuner.Plan(st,target,Pitch());
    // A non-null plan from RigTuner ends the planning here: success counts as a zero shift
    // (already tuned), and failure returns its translated message.
    if(ru!=null) return ru.Ok ? ((double?)0,null) : (null,App.Tc(ru.Message));
    var goal=RigTuner.Target(st,target,Pitch());
    // Otherwise the shift is the target frequency minus the current rig frequency.
    return (goal.Value - st.FreqHz, null);
}
void ShowTune(){
    var s=App.Settings;
    // Visibility is touched only when it changes, and the toolbar refit is posted so it runs after
    // this layout pass.
    if(dpTune.IsVisible!=TuneAvailable){
        dpTune.IsVisible=TuneAvailable;
        // widzialność wpływa na docelowy poziom paska narzędzi
        Dispatcher.UIThread.Post(() => { if(Bounds.Width>0) CompactToolbar(Bounds.Width); });
    }
    btnFind.IsEnabled=!_tuning;
    var target=TuneTarget;
    // A target within 15 Hz of a tone that earlier failed to follow the radio is not planned
    // again. Example: stuck 712, target 720.
    bool stuck=target.HasValue && _tuneStuckHz is {} stuckHz && Math.Abs(target.Value-stuckHz)<15;
    (double? delta,string? why) plan=stuck||target==null?((double?)null,(string?)null):TunePlan(target.Value);
    double? delta=plan.delta;
    string? why=plan.why;
    // A shift under 5 Hz counts as already tuned. The button is then disabled and reads done.
    bool ok=delta!=null && Math.Abs(delta.Value)<5; // radio już tam stoi
    btnTune.IsEnabled=delta!=null && !ok && !_tuning;
    // Green marks a shift of at least TuneBigHz.
    btnTune.Classes.Set("green",delta!=null && Math.Abs(delta.Value)>=TuneBigHz && !_tuning);
    btnTune.Content=ok ? T("tuneDone","Dostrojone ✓")
        : delta is {} d ? T("tune","Dostrój")+" "+d.ToString("+0;−0",UiCulture)+" Hz" : T("tune","Dostrój");
    // Reports where the pitch came from: settings if above 0, else the rig, else the default.
    var tone=Tn("tunePitchTip","Twój ton CW: # Hz",Pitch().ToString("0"))+" ("+(s.CwPitchHz>0?T("pitchFromSettings","z ustawień"):_rigPitch!=null?T("pitchFromRig","z radia"):T("pitchDefault","domyślny — ustaw w Ustawienia → Radio"))+")";
    // Tooltip priority runs stuck, then no target, then refusal reason, then already tuned, then
    // no plan, then the normal hint plus the frequency move.
    string topic=stuck ? Tn("tuneStuckTip","Sygnał # Hz nie poszedł za radiem — to dźwięk z drugiego odbiornika (SUB) albo zakłócenie. Kanał dźwięku: Ustawienia → Audio i odsłuch.",_tuneStuckHz.Value.ToString("0"))
        : target==null ? T("tunePick","Dostrój — kliknij sygnał na wodospadzie albo „Znajdź stację”")
        : why!=null ? T("tune","Dostrój")+": "+why
        : ok ? Tn("tuneDoneTip","Sygnał brzmi już Twoim tonem CW (# Hz) — radio nie musi się ruszać.",Pitch().ToString("0"))
        : delta==null ? T("tunePick","Dostrój — kliknij sygnał na wodospadzie albo „Znajdź stację”")
        : (_selHz!=null ? T("btnTune_tip","Przestaw częstotliwość radia tak, by wybrany sygnał brzmiał Twoim tonem CW (tylko częstotliwość)") : T("tuneListen","Przestaw radio tak, by sygnał, którego słucha sieć (żółty znacznik), brzmiał Twoim tonem CW (tylko częstotliwość). Inny sygnał: kliknij go na wodospadzie."))
            +"\n"+TuneWhere(target.Value,delta.Value);
    ToolTip.SetTip(btnTune,topic+"\n"+tone);
}
string TuneWhere(double target,double shift){
    string kHz(double hz)=>(hz/1000.0).ToString("#,0.000",UiCulture);
    var st=_rig; if(st==null) return "";
    string m=st.Mode.ToUpperInvariant();
    // In CWR, LSB and PKTLSB a higher tone maps to a lower rig frequency, so the explanation
    // flips.
    bool lower=m is "CWR" or "LSB" or "PKTLSB";
    return Tn("tuneWhere","Radio: # → # kHz. Sygnał # Hz zabrzmi tonem # Hz.",kHz(st.FreqHz),kHz(st.FreqHz+shift),target.ToString("0"),Pitch().ToString("0"))
        +" "+(lower ? Tn("tuneLower","# (dolna wstęga): wyższy ton na wodospadzie = niższa częstotliwość w radiu.",ModeText(st.Mode))
                    : Tn("tuneUpper","# (górna wstęga): wyższy ton na wodospadzie = wyższa częstotliwość w radiu.",ModeText(st.Mode)));
}
async void OnTune(object? s,RoutedEventArgs e){
    await TuneTo(TuneTarget);
}
/// <summary>Przestrojenie radia tak, by sygnał o podanym tonie brzmiał tonem CW operatora.
/// Potem sprawdzenie, czy sygnał poszedł za radiem: jeśli został w miejscu, to dźwięk spoza radia
/// (np. drugi odbiornik SUB) i jest komunikat; jeśli został daleko od tonu CW, jedna poprawka.</summary>
async Task TuneTo(double? target){
    var s=App.Settings;
    // Returns without action when there is no target, tuning or rig control is off, or another
    // tune or rig command is running.
    if(target==null || !s.TuneEnabled || !s.RigEnabled || _tuning || _cmdBusy) return;
    if(TxBlocksRig()) return; // w trakcie nadawania radio zostaje w spokoju
    // Both flags are set before the first await to block re-entry, and `finally` always clears
    // them.
    _tuning=true; _cmdBusy=true; ShowTune();
    try{
        var src=RigSource();
        // ton CW: z ustawień, inaczej odczytany z radia (domyślnie 600 Hz)
        double? read=s.CwPitchHz>0 ? null : await Task.Run(()=>src.ReadPitch());
        if(read!=null) _rigPitch=read;
        double pitch=s.CwPitchHz>0 ? s.CwPitchHz : read??600;
        // Waterfall history before the move, used later to tell whether the signal shifted.
        var before=_spec!=null?_hist.Snapshot(100):null;
        var tuneRes=await Task.Run(()=>src.Tune(target.Value,pitch));
        AppLog.Add("Dostrój",$"{(tuneRes.Ok?"OK":"odmowa")}: {tuneRes.Message} · ton {target:0.0} Hz → {pitch:0} Hz · "+
            $"{tuneRes.FromHz/1000.0:0.000} → {tuneRes.ToHz/1000.0:0.000} kHz · {src.Name}");
        // Known station tones shift by pitch minus target. Example: target 750, pitch 600 moves
        // them by −150 Hz.
        if(tuneRes.Ok && Math.Abs(tuneRes.ToHz-tuneRes.FromHz)>=1) _engine?.ShiftStationTones(pitch-target.Value); // znane stacje przesuwają ton razem z radiem
        // A refusal or a move under 1 Hz ends here with only a status message and no check.
        if(!tuneRes.Ok || Math.Abs(tuneRes.ToHz-tuneRes.FromHz)<1){ // odmowa, albo skok <1 Hz — bez ruchu radia i bez poprawki
            SetHealth(tuneRes.Ok ? Health.Ok : Health.Busy,T("tune","Dostrój")+": "+App.Tc(tuneRes.Message));
            return;
        }
        // The selection follows the signal to its expected new tone.
        _selHz=pitch; if(_softOn) s.WideToneHz=pitch; // zaznaczenie idzie za sygnałem
        ApplySoftParams();
        ShowTune();
        var rows=await RowsAfterTune();
        // When no rows arrive after tuning, the result is Unclear with drift 0.
        var (check,drift)=rows is {} rw ? TuneCheck.After(before!,rw.Item1,rw.Item2,target.Value,pitch) : (TuneCheck.Result.Unclear,0.0);
        // Drift counts as the measured tone only when the signal moved.
        double? now=check==TuneCheck.Result.Moved ? drift : null;
        if(check==TuneCheck.Result.Stayed){ // sygnał nie poszedł za radiem = dźwięk spoza radia (np. drugi odbiornik SUB) — bez poprawki
            AppLog.Add("Dostrój",$"sprawdzenie: sygnał został na {drift:0.0} Hz — nie idzie za radiem (kanał dźwięku: {_picker?.Current??"?"})");
            // Remembering the stuck tone makes `ShowTune` stop offering a tune for it.
            _tuneStuckHz=drift; _selHz=drift;
            if(_softOn) s.WideToneHz=Math.Round(drift);
            ApplySoftParams();
            SetHealth(Health.Busy,T("tune","Dostrój")+": "+App.Tc(tuneRes.Message)+" · "+Tn("tuneStayed","sygnał został na # Hz — nie idzie za radiem: to dźwięk z drugiego odbiornika (SUB) albo zakłócenie. Kanał dźwięku: Ustawienia → Audio i odsłuch.",$"{drift:0}"));
            return;
        }
        // sygnał poszedł za radiem, ale został daleko od tonu CW → jedna poprawka
        if(now is {} dn && Math.Abs(dn-pitch)>10){
            var corr=await Task.Run(()=>src.Tune(dn,pitch));
            if(corr.Ok) _engine?.ShiftStationTones(pitch-dn);
            AppLog.Add("Dostrój",$"poprawka: sygnał na {dn:0.0} Hz zamiast {pitch:0} Hz → {(corr.Ok?"OK":"odmowa")}: {corr.Message} · {corr.FromHz/1000.0:0.000} → {corr.ToHz/1000.0:0.000} kHz");
            if(corr.Ok){
                // ponowny pomiar w okolicy tonu CW
                var fin=await MeasureNear(pitch,TuneBigHz);
                if(fin!=null) now=fin;
            }
        }
        else{
            AppLog.Add("Dostrój",now!=null ? $"sprawdzenie: sygnał na {now:0.0} Hz (ton {pitch:0} Hz)" : "sprawdzenie: sygnał niewyraźny — bez poprawki");
        }
        // zaznaczenie na zmierzonym szczycie sygnału
        if(now is {} nf && _selHz==pitch) _selHz=Math.Round(nf,1);
        ApplySoftParams();
        SetHealth(Health.Ok,$"{T("tune","Dostrój")}: {App.Tc(tuneRes.Message)} ({tuneRes.ToHz/1000.0:0.00} kHz) · "+
            (now!=null ? Tn("tuneNow","sygnał teraz # Hz, Twój ton CW # Hz",now.Value.ToString("0"),pitch.ToString("0")) : Tn("tunePitchTip","Twój ton CW: # Hz",pitch.ToString("0")))+
            FilterCenterWarning(pitch)+ModeWarning());
    }catch(Exception ex){ App.LogError("Dostrój",ex); }
    finally{ _tuning=false; _cmdBusy=false; ShowTune(); }
}
#endregion
#region engine control
/// <summary>Zatrzymanie silnika. <paramref name="quiet"/>: nie kliknięcie Stop, tylko samoczynny
/// koniec odtwarzania pliku — odczyt zostaje na ekranie, log i nagrywanie nie są zamykane.</summary>
void StopEngine(bool quiet=false){
    if(_engine==null) return;
    _silent=false;
    AppLog.Add("nasłuch",!quiet ? "STOP"+(_inLevel is {} _l ? $" · szczyt wejścia {_l.PeakDb:0} dBFS" : "") : "koniec odcinka pliku");
    _inLevel=null;
    if(_engine.SkippedQuiet>0) AppLog.Add("nasłuch",$"podganianie w ciszy: pominięte analizy {_engine.SkippedQuiet}");
    // The vocabulary is learned before the engine is disposed.
    LearnFromSession(); // zapis słownika po każdej sesji
    _engine.Dispose();
    _engine=null;
    // Pipelines kept from earlier sessions are disposed here and the list is emptied.
    foreach(var pipe in _oldPipes) pipe?.Dispose(); _oldPipes.Clear();
    _replay=null;
    _tr.Close();
    Render();
    // A quiet stop leaves the text, log, recording and buttons as they are.
    if(quiet) return; // koniec pliku: odczyt zostaje na ekranie
    _log?.Dispose(); _log=null;
    StopRecording();
    tgRec.IsChecked=false; ShowRecState();
    ShowMachineStrip();
    SetStartButton(false);
    _listenHz=0; ShowMarks();
    SetHealth(null,T("stopped","stop"));
    ShowTune();ShowRig();
}
async System.Threading.Tasks.Task<string?> PickAudioFile(){
    // Any transmission is stopped before the picker opens.
    TxStop(); // nadawanie kończy się przy otwarciu pliku
    var files=await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions{
        AllowMultiple=false,
        Title=T("pickTitle","Wybierz nagranie"),
        FileTypeFilter=new[]{new FilePickerFileType("WAV / MP3 / FLAC"){Patterns=new[]{"*.wav","*.mp3","*.flac"}}}});
    // Returns null when nothing was chosen or the file has no local path.
    return files.Count>0 ? files[0].TryGetLocalPath() : null;
}
/// <summary>Wiersze okna dekodera: plik (wyliczony raz) bije żywy transkrypt.</summary>
IReadOnlyList<TLine> ShownLines => _fileLines ?? (IReadOnlyList<TLine>)_tr.Lines;
string MachineNote(DecodeResult? r,double dur){ // dopisek o trybie automatów; pusty, gdy tryb wyłączony
    if(!App.Settings.MachineMode) return "";
    string n=" · "+T("machine","tryb automatów")+": ";
    // With no result, the note explains only files over 600 s. Shorter files get just the prefix.
    if(r==null) return n+(dur>600 ? T("machineLong","plik dłuższy niż 10 min — zwykły odczyt") : "");
    if(r.Lock is not {} lk) return n+T("machineNone","za mało sygnału — zwykły odczyt");
    return n+(lk.Locked ? $"{T("machineLocked","rytm zamknięty")}, {lk.Wpm:0} WPM ({T("rhythmFit","zgodność rytmu")} {lk.Validity*100:0}%) · "+Tn("machineReplaced","poprawił nieczytelnych słów: #",$"{r.MachineReplaced}")
                      : $"{T("machineNotLocked","rytm się nie zamknął — zwykły odczyt")} ({T("rhythmFit","zgodność rytmu")} {lk.Validity*100:0}%)");
}
/// <summary>Zadanie kończące się z zamknięciem otwartego edytora; gdy edytor nie jest otwarty — od razu.</summary>
Task EditorClosed() => _editFly!=null ? (_editClosed??=new()).Task : Task.CompletedTask;
void RenderFile(){
    if(_fileLines==null) return;
    // While the editor is open, the redraw is only flagged and happens after the editor closes.
    if(_editFly!=null){ _renderPending=true; return; } // edytor otwarty: odświeżenie po jego zamknięciu
    ClearLines();
    // Each file line becomes a panel with its WPM and words, then the view scrolls to the end.
    foreach(var l in _fileLines){ var row=LinePanel(l.Op); row.Line=l; ShowWpm(row,l.Wpm); foreach(var w in l.Words) AddWord(row,w); spLines.Children.Add(row);}
    svText.ScrollToEnd();
    ShowLegend();ShowHide();
}
void RebuildText(){
    if(_fileLines!=null){ RenderFile(); return; } // Render pokazuje tylko żywy transkrypt
    _renderedLines=0; ClearLines(); Render();
}
#endregion
}
