/*
 * Builds the whole settings window in one constructor: it adds page after page, and each page's
 * rows bind one control to a property of the shared settings object `_s`. Values that can only be
 * read back as a whole (grids, radio groups, macro sets, the password, spot sources) register a
 * delegate in `_apply`, and checks that can refuse the dialog register in `_validate`. OK runs
 * every validator first and shows the first message in `_err`. Only when none fails does it run
 * the apply delegates in order, save, warn about a language restart if needed, and close with
 * `true`. A list on the left switches the right-hand area between one ScrollViewer per page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using CwDecoder.App.Analysis;
using CwDecoder.App.Engine;
using Avalonia.Threading;
using CwDecoder.App.Audio;
using CwDecoder.Core.Tx;
using CwDecoder.Core;
using CwDecoder.Core.Settings;
using Settings = CwDecoder.Core.Settings;

namespace CwDecoder.App;

/// <summary>Okno ustawień i wszystkie jego zakładki.</summary>
public sealed partial class SettingsWindow : Window
{
    /// <summary>
    /// `page` is the index of the page shown first. It is clamped to the pages that exist once they
    /// are all built, so any int is accepted.
    /// </summary>
    public SettingsWindow(int page = 0)
    {
        // Every page edits this one shared settings instance, and the OK button saves it.
        _s = App.Settings;
        // Deferred writers, run in insertion order only after all validators pass. Cancel never
        // runs them, so what they write is left untouched.
        _apply = new();
        // Each entry returns an error text or null. OK stops at the first non-null text and keeps
        // the window open.
        _validate = new();
        // Shown left of the OK and Cancel buttons. It stays empty until a validator fails; the 460
        // px cap makes long messages wrap instead of pushing the buttons away.
        _err = new TextBlock { Foreground = new SolidColorBrush(Color.Parse("#FF8A7A")), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 460 };
        _page = new ContentControl();
        // The panel that `Row` and the direct `_cur.Children.Add` calls fill. Each `Add` call
        // starts the next page, so code order decides which page a control lands on.
        _cur = new StackPanel();
        // Collects the editor controls of the three logger-target rows built on the Logbook page.
        _logRows = new();

        // Controls and state the pages share with the local functions at the end of this constructor.
        // Dekoder: multi i wydajność sprzętu.
        CheckBox multiChk = null!;
        ComboBox multiMaxPick = null!, accPick = null!;
        TextBlock multiWhy = null!, multiMaxWhy = null!, hwInfo = null!;
        Button hwBtn = null!;
        // Set once the multi notes exist; `MeasureHw` and `Rebuild` refresh the notes through it.
        Action? multiRefresh = null;
        // Radio (CAT): the rows `RigRowsVisibility` shows and hides.
        CheckBox rigOn = null!, tuneOn = null!;
        ComboBox backend = null!, omniNo = null!;
        TextBox host = null!;
        NumericUpDown port = null!;
        TextBlock rigWarn = null!, testResult = null!;
        Button lHamlib = null!;
        StackPanel rTest = null!;
        Control rBackend = null!, rOmni = null!, rHost = null!, rPort = null!, rTune = null!, rPitch = null!;
        // Logbook: working copy of the targets and the rows that edit them (the same list as `_logRows`).
        List<LogTarget> edited = null!;
        List<(CheckBox On, TextBox Name, ComboBox Proto, TextBox Host, NumericUpDown Port)> rowsT = null!;
        TextBox recBox = null!;
        // Nagrania do nauki: state line and its two colours.
        TextBlock helpState = null!;
        IBrush stOk = null!, stOff = null!;
        // QRZ i spoty.
        HashSet<string> chosen = null!;
        List<CheckBox> srcChecks = null!;
        Button clr = null!;
        TextBox qUser = null!, qPass = null!;
        TextBlock qRes = null!;
        // Nadawanie: keying method, ports and lines, live sending, hand style.
        RadioButton rbCom = null!, rbHamlib = null!, rbWk = null!, rbWords = null!, rbChars = null!;
        List<(string key, string text)> ports = null!;
        (string, string)[] keyItems = null!, pttItems = null!;
        ComboBox portBox = null!, keyBox = null!, pttBox = null!;
        CheckBox cbWkOwn = null!, cbLive = null!, cbHand = null!;
        Control wkRow = null!, wkOwnRow = null!, liveRow = null!, handRow = null!;
        List<Control> serialRows = null!;
        Slider slHand = null!;
        TextBlock tbHand = null!;
        // Makra F1–F12: the editors, and per set (0 = zwykłe QSO, 1 = zawody) the names, texts and colours.
        TextBox[] names = null!, texts = null!;
        Button[] swatches = null!;
        string[][] bufN = null!, bufT = null!, bufC = null!;
        int curSet = 0;
        // The F-row marked as the current macro; no row carries that mark, so it stays -1.
        int curMacroIdx = -1;
        RadioButton rbSetC = null!;
        TextBlock txInfo = null!;
        // Window frame: page list and one ScrollViewer per page.
        ListBox list = null!;
        List<ScrollViewer> views = null!;

        StartTrace.Mark("SW ctor start");
        // The Background-priority post queues the last trace mark behind pending layout and render
        // work, so it records when the first drawn frame is done.
        Opened += (_, _) =>
        {
            StartTrace.Mark("SW Opened");
            // Po narysowaniu pierwszego obrazu zakładek.
            Dispatcher.UIThread.Post(() => StartTrace.Mark("SW po rysowaniu"), DispatcherPriority.Background);
        };
        // `Open` points to the live window. The Closed handler clears it only if it still points
        // here, so a newer window opened in the meantime is not forgotten.
        Open = this;
        Closed += (_, _) => { if (Open == this) Open = null; };
        Title = T(Sect, "Ustawienia");
        WindowLook.Apply(this);
        // The minimum size leaves room for the 200 px navigation list next to a usable page area.
        Width = 780; Height = 590; MinWidth = 600; MinHeight = 420;

        // Strony: lewa lista decyduje, która zawartość jest z prawej.
        _pages = new();
        // Holds the index a page will get. It is recorded just before that page's `Add`, which
        // marks the page as a sub-page.
        _subPages = new();

        // Page 0; its index also acts as the fallback start page when the help page is hidden.
        Add("pgGeneral", "Ogólne i wygląd", "", null);
        _cur.Children.Add(UpdateCheck.Row(this));
        // When no language files are found, the list falls back to the single entry pl-PL so the
        // picker is never empty.
        var langs = Settings.Lang.Available(Path.Combine(App.BaseDir, "LANGUAGES"));
        // An empty saved language means "not chosen yet", so the picker preselects the locale
        // currently in use.
        var curLang = _s.Language.Length > 0 ? _s.Language : App.Lang.Locale;
        var items = (langs.Length > 0 ? langs : new[] { "pl-PL" })
            .Select(l => (l, LangLabel(l))).ToArray();
        Row("language", "Język", "Po zmianie uruchom program ponownie.",
            Pick(items, curLang, v => _s.Language = v), null);
        // Linux: pozycja w menu programów (tworzy ikonę + comando/configure/readme w folderze obok programu).
        if (OperatingSystem.IsLinux() && File.Exists(Path.Combine(App.BaseDir, "install.sh")))
        {
            var menuInfo = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.85 };
            var menuBtn = new Button { Content = T("menuAdd", "Dodaj skrót do menu programów"), Classes = { "green" } };
            menuBtn.Click += (_, _) =>
            {
                try
                {
                    // The script runs through /bin/bash with the program folder as working
                    // directory; the path goes as one argument.
                    var r = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/bin/bash")
                        { ArgumentList = { Path.Combine(App.BaseDir, "install.sh") }, WorkingDirectory = App.BaseDir })!;
                    // Waits at most 15 s on the UI thread. On timeout the script keeps running and
                    // the user is only told to try again, so a second click can start a second
                    // run.
                    if (r.WaitForExit(15000))
                    {
                        menuInfo.Text = T("menuOk", "Skrót dodany. Podpowiedź: comando — komendy, configure — ustawienia, readme — opis.");
                        menuInfo.Foreground = new SolidColorBrush(Color.Parse("#86C254"));
                    }
                    else menuInfo.Text = T("menuSlow", "Tworzenie skrótu trwa — spróbuj jeszcze raz za chwilę.");
                }
                catch (Exception ex) { menuInfo.Text = ex.Message; }
            };
            Row("menuShortcut", "Skrót w menu programów",
                "Program działa z folderu, do którego go rozpakowano. Ten przycisk dodaje go do menu programów z ikoną (to samo co install.sh w folderze programu).",
                menuBtn, null);
            _cur.Children.Add(menuInfo);
        }
        // Range 8–24 points in steps of 1; the callback writes the chosen value straight into
        // `FontSize`.
        Row("fontSize", "Wielkość tekstu odczytu", "Od 8 do 24 punktów.",
            Number(_s.FontSize, 8, 24, 1, v => _s.FontSize = v), null);
        // Stored as a fraction, shown as a percentage: 0.6 appears as 60, and entering 65 stores
        // 0.65. The 0–100 range in steps of 5 keeps the stored value between 0 and 1.
        Row("uncertainPct", "Słowo słabo czytelne poniżej [%]",
            "Słowa o czytelności niższej niż ta wartość są podkreślone kropkami. 60% to rozsądny środek; wyżej — więcej podkreśleń. Czytelność to ocena sieci (jak R w RST), nie szansa trafienia.",
            Number(_s.UncertainBelow * 100, 0, 100, 5, v => _s.UncertainBelow = v / 100), null);
        // The picker keys are the enum member names. The current value is matched through
        // `ToString()` and the chosen key goes back through `Enum.Parse`, so the keys must match
        // `WaterfallMode` exactly.
        Row("waterfall", "Wodospad",
            "Obraz pasma nad tekstem. Na bardzo słabym komputerze można go wyłączyć.",
            Pick([("Auto", T("wfAuto", "automatycznie")), ("Always", T("wfAlways", "zawsze")), ("Never", T("wfNever", "nigdy"))],
                _s.Waterfall.ToString(), v => _s.Waterfall = Enum.Parse<Settings.WaterfallMode>(v)), null);
        Row("debugLog", "Dziennik diagnostyczny",
            "Program zawsze zapisuje w folderze LOGS dziennik zdarzeń i błędów (plik na dzień, 30 ostatnich). Po włączeniu zapisuje więcej szczegółów i czas w ms — przydatne przy zgłaszaniu problemu. To samo daje plik DEBUG.MODE obok programu. Hasła nigdy nie trafiają do dziennika.",
            Check(_s.DebugLog, v => _s.DebugLog = v), null);
        Row("keyStrip", "Pasek „klucz”",
            "Cienki pasek pod wodospadem: kiedy sieć słyszy wciśnięty klucz. Pomaga ocenić sygnał.",
            Check(_s.ShowKeyStrip, v => _s.ShowKeyStrip = v), null);
        Row("abbrevTips", "Objaśniaj skróty",
            "Po najechaniu myszką na skrót w tekście (CQ, QTH, 73, 5NN…) dymek mówi, co znaczy. Włącz, jeśli dopiero uczysz się CW. Przykład całej łączności: O programie → „Przykładowa łączność”.",
            Check(_s.AbbrevTips, v => _s.AbbrevTips = v), null);
        Row("showSenders", "Pokazuj nadawców w tekście (A, B, C…)",
            "Program rozpoznaje w rozmowie kolejnych nadawców (po tonie, sile i tempie) i oznacza ich literami i kolorami, a przy zmianie nadawcy zaczyna nowy wiersz. Wyłączone — bez liter i kolorów, wiersz łamie się tylko na przerwie. Dekodowanie się nie zmienia.",
            Check(_s.ShowSenders, v => _s.ShowSenders = v), null);
        Row("legendHelp", "Pokaż objaśnienia pod tekstem",
            "Linia pod tekstem odczytu: co znaczą litery stacji (A, B…), pogrubienie, kursywa, podkreślenie. Wyłączone — zostaje tam tylko przełącznik szarego tekstu.",
            Check(_s.LegendHelp, v => _s.LegendHelp = v), null);
        Row("provisionalGrey", "Pokaż na szaro, co może się jeszcze zmienić",
            "Tekst z ostatnich sekund może się jeszcze poprawić (czas w Dekoder → „Tekst pewny po”). Wyłączone — cały tekst ma jeden kolor, nic nie zmienia barwy. Ten sam przełącznik jest w linii pod tekstem.",
            Check(_s.ProvisionalGrey, v => _s.ProvisionalGrey = v), null);
        Row("compactView", "Widok zwarty",
            "Niższe paski przycisków u góry i pod tekstem, makra nadawania w jednym rzędzie, opis sposobu nadawania na pasku stanu (ostrzeżenia i nadawany tekst zostają przy polu nadawania). Więcej miejsca na tekst i na inne programy pod oknem dekodera.",
            Check(_s.CompactView, v => _s.CompactView = v), null);
        Row("showTooltips", "Pokazuj dymki podpowiedzi",
            "Krótkie objaśnienia po najechaniu myszą na przycisk albo pole. Wyłączone — żadne dymki nie wyskakują, w żadnym oknie programu.",
            Check(_s.ShowTooltips, v => _s.ShowTooltips = v), null);
        Row("qsoPanel", "Pokaż panel QSO",
            "Pola łączności po prawej stronie (znak, RST, imię, zapis do ADIF i do programu logującego). Wyłączone — gdy logujesz w innym programie: okno może być węższe; panel radia zostaje, jeśli jest włączony.",
            Check(_s.ShowQsoPanel, v => _s.ShowQsoPanel = v), null);

        // The third argument is a second description key for this page, used here and left null on
        // most pages.
        Add("pgAudio", "Audio i odsłuch",
            "Wejście wybierasz na górnym pasku (karta dźwiękowa radia). Tu: kanał dźwięku, szerokość filtra wokół wybranej stacji i głośnik.",
            "pgAudio_desc2");
        Row("autoStartLive", "Włącz nasłuch przy starcie",
            "Po uruchomieniu programu nasłuch włącza się sam na wejściu, z którego słuchałeś ostatnio (wybór na górnym pasku). Gdy tej karty dźwiękowej nie ma (np. radio jest odłączone), nasłuch nie startuje, a pasek stanu mówi dlaczego.",
            Check(_s.AutoStartLive, v => _s.AutoStartLive = v), null);
        // The four keys match `Settings.AudioChannel` member names, which is what lets
        // `Enum.Parse` turn the chosen key back into the setting.
        Row("audioChannel", "Kanał dźwięku",
            "Radia z dwoma odbiornikami (np. FTDX101D, IC-7610, IC-9700, K4D) dają przez USB odbiornik główny (MAIN) w lewym kanale, a drugi (SUB) w prawym. Automatycznie — lewy, a gdy lewy milczy — prawy. „Oba (średnia)” miesza oba odbiorniki: na wodospadzie widać wtedy stacje z obu, a „Dostrój” przestraja tylko główny — jego stacje się przesuwają, stacje z drugiego stoją w miejscu. Radio z jednym odbiornikiem daje ten sam dźwięk w obu kanałach — wybór nic nie zmienia.",
            Pick([
                ("Auto", T("chAuto", "automatycznie (lewy)")),
                ("Left", T("chLeftOpt", "lewy — odbiornik główny (MAIN)")),
                ("Right", T("chRightOpt", "prawy — drugi odbiornik (SUB)")),
                ("Mix", T("chMixOpt", "oba (średnia)"))],
                _s.AudioChannel.ToString(), v => _s.AudioChannel = Enum.Parse<Settings.AudioChannel>(v)), null);
        // 50–1000 Hz in 50 Hz steps, so the filter width always stays a multiple of 50.
        Row("filterWidth2", "Szerokość filtra wokół wybranej stacji [Hz]",
            "Kliknięcie stacji na wodospadzie to wybór stacji: zielony pas wokół niej, program czyta tylko ją; „×” przy napisie pasa — program znów wybiera sam. Wybór nie jest pamiętany (każde włączenie to inna sytuacja), szerokość tak. Zmienisz ją tutaj, przeciągając krawędź pasa albo klikając jego napis. Węższy (100–250 Hz) lepiej odcina sąsiadów, szerszy (400–600 Hz) wybacza niedokładne kliknięcie. Przy kilku stacjach tę samą szerokość ma każdy kanał.",
            Number(_s.WideFilterHz, 50, 1000, 50, v => _s.WideFilterHz = v), null);
        Row("monFiltered", "Odsłuch po filtrze",
            "Po wyborze stacji głośnik gra to, co dekoder (tylko ją). Wyłącz, aby słyszeć całe audio.",
            Check(_s.MonitorFiltered, v => _s.MonitorFiltered = v), "monFiltered_desc2");
        // Same percent-to-fraction scheme as the readability threshold: 40 on screen stores 0.4.
        Row("monVolume", "Głośność odsłuchu",
            "To samo co suwak przy głośniku na górnym pasku.",
            Number(_s.MonitorVolume * 100, 0, 100, 5, v => _s.MonitorVolume = v / 100), null);

        Add("pgDecoder", "Dekoder",
            "Program przy starcie sam sprawdza komputer i wybiera model. Zmieniaj tylko, gdy coś nie gra.",
            null);
        // Cleared before the model picker is built and set only after the multi notes exist. Until
        // then, any refresh through this delegate has nothing to run against controls that are not
        // created yet.
        multiRefresh = null;
        // Choosing a model also calls `MultiLimit`, because the station limit below is derived
        // from the model as well as the hardware profile.
        Row("model", "Model",
            "Max — model główny, najdokładniejszy. Eko — lżejszy, na słabszy komputer. Automatycznie — Max, jeśli komputer nadąża, inaczej Eko.",
            Pick([("Auto", T("mAuto", "automatycznie")), ("Max", "Max"), ("Eko", "Eko"), ("Classic", T("mClassic", "Klasyczny"))],
                _s.Model.ToString(), v => { _s.Model = Enum.Parse<Settings.ModelTier>(v); MultiLimit(); }), null);
        // Toggling multi mode stores the flag, passes the current `MultiMax` to `MultiGo`, and
        // then calls `Rebuild`.
        multiChk = Check(_s.MultiMode, v => { _s.MultiMode = v; MultiGo(_s.MultiMax); Rebuild(); });
        // The row is cast to Panel so the "not available" note can be added inside the same row
        // below the checkbox.
        var multiRow = (Panel)Row("multiOn2", "Kilka stacji naraz (multi)",
            "Do 4 stacji czytanych jednocześnie, każda własnym filtrem programu i we własnym polu tekstu. Kliki na wodospadzie: lewy = 1 (pole główne), prawy = 2, Ctrl+lewy = 3, Ctrl+prawy = 4 (Mac: ⌘); wolne kanały dobiera program.",
            multiChk, null);
        // Najwięcej stacji — limit z pomiaru wydajności sprzętu; bez pomiaru do 4.
        var phw = HardwareProfile.Parse(_s.HwProfile);
        // With no measured profile the tuple is null; otherwise `ModelText.Multi` gives CPU and
        // GPU station counts for the saved model and acceleration. Only the CPU count is used
        // here.
        var mh = phw is null ? ((int Streams, int Cap)?)null : ModelText.Multi(phw, _s.Model, _s.Accel);
        // With no profile the limit falls back to 4. Example: a profile giving cpu = 2 offers
        // "automatic", 1 and 2.
        int limit = mh?.Streams ?? 4;
        var mm = new List<(string, string)> { ("0", T("mmAuto", "automatycznie")) };
        // `Math.Max(1, limit)` keeps at least the option "1" even if the profile yields 0, so the
        // list is never only "automatic".
        for (int k = 1; k <= Math.Max(1, limit); k++) mm.Add(($"{k}", $"{k}"));
        // Key "0" stands for automatic; every key parses as an int, so `int.Parse` cannot fail on
        // a chosen item.
        multiMaxPick = Pick(mm.ToArray(), _s.MultiMax.ToString(), v => _s.MultiMax = int.Parse(v));
        Row("multiMax", "Najwięcej stacji naraz",
            "Automatycznie — tyle, ile komputer udźwignie (pomiar wydajności); mniej — lżej dla procesora.",
            multiMaxPick, null);
        // Starts hidden; `RefreshMultiNote` decides whether the hardware explanation is shown.
        multiWhy = Note(T("multiNoHw", "Niedostępne: ten komputer czyta jedną stację naraz (pomiar wydajności sprzętu)."));
        multiWhy.IsVisible = false;
        multiRow.Children.Add(multiWhy);
        // Powód limitu pod listą.
        multiMaxWhy = Note("");
        multiMaxWhy.IsVisible = false;
        ((Panel)multiMaxPick.Parent!.Parent!).Children.Add(multiMaxWhy);
        // Sets the notes once for the saved profile before the window is shown.
        RefreshMultiNote(HardwareProfile.Parse(_s.HwProfile));
        // Parses `HwProfile` again on every call, so a profile measured later in this dialog is
        // reflected without reopening it.
        multiRefresh = () => RefreshMultiNote(HardwareProfile.Parse(_s.HwProfile));
        // Wydajność komputera — raz zmierzony profil: ile kosztuje analiza na żywo. Z niego program
        // dobiera model i tempo analizy (automatycznie: Max co ~1 s → co 2 s → co 3 s → Eko).
        hwInfo = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.85 };
        hwBtn = new Button { Content = T("hwMeasure", "Zmierz wydajność sprzętu"), Classes = { "green" } };
        // Created before its row so the measure button can pass it to `MeasureHw`, which may then
        // read or change the acceleration choice.
        accPick = Pick([("Auto", T("aAuto", "automatycznie")), ("Cpu", T("aCpu", "tylko procesor"))],
            _s.Accel.ToString(), v => _s.Accel = Enum.Parse<Settings.Acceleration>(v));
        // The task is discarded on purpose so the click returns at once; `MeasureHw` reports into
        // `hwInfo` and the button itself.
        hwBtn.Click += (_, _) => _ = MeasureHw(hwBtn, hwInfo, accPick);
        Row("hwProfile", "Wydajność komputera",
            "Program raz mierzy, ile kosztuje analiza na żywo na tym komputerze, i na tej podstawie dobiera model i tempo analizy (Max co 1 s → co 2 s → co 3 s → Eko). Zmierz ponownie po zmianie sprzętu albo gdy coś nie gra.",
            hwBtn, null);
        _cur.Children.Add(hwInfo);
        // Fills `hwInfo` from the current profile before the first display.
        HwFill();
        Row("accel", "Przyspieszenie (karta graficzna)",
            "Automatycznie — sieć liczy karta graficzna, jeśli wychodzi szybciej niż procesor (każda karta z DirectX 12, bez instalowania sterowników CUDA). Tylko procesor — gdy karta sprawia kłopoty.",
            accPick, null);
        // 0–64 cores; 0 is the automatic value described in the row text.
        Row("netThreads", "Rdzenie procesora dla sieci",
            "Ile rdzeni procesora może liczyć sieć. 0 = automatycznie (połowa), zostawia resztę dla systemu, radia i innych programów.",
            Number(_s.NetThreads, 0, 64, 1, v => _s.NetThreads = (int)v), null);
        // Switching the button off also clears `MachineMode`, so the mode cannot stay active with
        // no button left to turn it off.
        Row("machineButton", "Przycisk „Stacja automatyczna”",
            "Pokazuje na górnym pasku przełącznik „Stacja automatyczna” — klik włącza, drugi klik wyłącza, bez wchodzenia w ustawienia. Włączaj, gdy rozmówca nadaje równo jak maszyna (W1AW, radiolatarnie, CQ z keyera); przy kluczu ręcznym i zwykłych QSO zostaw wyłączony. Na żywo: co 10 s osobny pasek z odczytem rytmem z ostatniej minuty (zwykły tekst bez zmian). Przy „Dekoduj plik” odczyt rytmem poprawia tylko słowa, których sieć nie umie odczytać — pewne słowa zostają. Uczciwie: na nagraniach z eteru zysk bywa zerowy; najlepiej działa na czystych plikach z idealnym kluczem (np. nagrania ćwiczeniowe).",
            Check(_s.MachineButton, v => { _s.MachineButton = v; if (!v) _s.MachineMode = false; }), null);
        // 3–20 s in whole seconds; this is the delay the General page's grey-text option refers
        // to.
        Row("commitDelay", "Tekst pewny po [s]",
            "Ile sekund program czeka, zanim uzna znak za pewny (szary tekst zmienia się w zwykły). Dłużej = mniej poprawek po fakcie, ale większe opóźnienie.",
            Number(_s.CommitDelayS, 3, 20, 1, v => _s.CommitDelayS = v), null);
        // 0.5–5 s in half-second steps.
        Row("interval", "Analiza co [s]",
            "Jak często odświeżany jest tekst. Przy przeciążeniu program sam rozrzedza analizę.",
            Number(_s.UpdateIntervalS, 0.5, 5, 0.5, v => _s.UpdateIntervalS = v), null);
        Row("autoStation", "Filtr na stacji przy tonie CW",
            "Bez kliknięcia stacji program sam wybiera najsilniejszą stację blisko Twojego tonu CW (±150 Hz) i czyta tylko ją, przez filtr programu — jak po kliknięciu. Na wodospadzie ma kółko „1” z samym obrysem; klik w inną stację zawsze wygrywa. Ton CW: z ustawień radia, z radia albo 600 Hz. Na naszych nagraniach błędnych znaków było wyraźnie mniej, najbardziej gdy obok nadawała druga stacja.",
            Check(_s.AutoStationFilter, v => _s.AutoStationFilter = v), null);

        // --- Radio przez CAT ---
        Add("pgRig", "Radio (CAT)", "", null);
        _cur.Children.Add(Note(T("rigIntro", "Dekoder ODCZYTUJE z radia częstotliwość i tryb — do logu, nazw plików, spotów i podpowiedzi. Sam z siebie nic nie nadaje i bez Twojego kliknięcia niczego w radiu nie zmienia. Połączenie przez Hamlib (rigctld) — najprościej uruchomić go programem HamlibStarter.")));
        // The extra note is added only on Windows, matching the backend list below.
        if (OperatingSystem.IsWindows())
            _cur.Children.Add(Note(T("rigIntroOmni", "Na Windows można też użyć OmniRig, jeśli masz go już skonfigurowanego.")));
        rigOn = Check(_s.RigEnabled, v => _s.RigEnabled = v);
        Row("rigOn", "Odczyt z radia",
            "Włącz, gdy radio jest podłączone przez CAT.", rigOn, null);
        // Windows offers two backends and flags `RigBackend.OmniRig` as missing when
        // `OmniRigCom.Installed` is false. Other systems get only Hamlib, so the saved backend
        // must also be Hamlib there to match an item.
        var backends = OperatingSystem.IsWindows()
            ? new[] { ("Hamlib", "Hamlib (rigctld)"),
                    ("OmniRig", "OmniRig" + (OmniRigCom.Installed ? "" : " — " + T("omniMissing", "nie zainstalowany"))) }
            : new[] { ("Hamlib", "Hamlib (rigctld)") };
        backend = Pick(backends, _s.RigBackend.ToString(), v => _s.RigBackend = Enum.Parse<RigBackend>(v));
        // The row is kept in a field so `RigRowsVisibility` can reach it together with the other
        // rig rows.
        rBackend = Row("rigBackend", "Połączenie z radiem",
            "OmniRig: tylko Windows. Uwaga: OmniRig i rigctld nie mogą naraz używać tego samego portu COM radia — wybierz jedno. OmniRig nie ustawia szerokości filtra radia (menu „Filtr” w panelu radia działa z Hamlib) — wtedy filtr zmieniasz w radiu.", backend, null);
        // The warning text differs by system only because the non-Windows list has a single
        // backend.
        rigWarn = Note(OperatingSystem.IsWindows()
            ? T("rigDriverWarn", "Uwaga: jeśli radio zachowuje się dziwnie (przełącza VFO, włącza split, zmienia tryb, przestaje odpowiadać), to zwykle wina sterownika OmniRig albo Hamlib, nie CW Dekodera. Program tylko czyta częstotliwość i tryb, a radio przestraja wyłącznie po Twoim kliknięciu. Spróbuj przełączyć się na drugi sterownik. Jeśli używasz Hamlib, zaktualizuj go do najnowszej wersji. OmniRig: tylko wersja 1.20 ze strony dxatlas.com.")
            : T("rigDriverWarnHamlib", "Uwaga: jeśli radio zachowuje się dziwnie (przełącza VFO, włącza split, zmienia tryb, przestaje odpowiadać), to zwykle wina Hamlib, nie CW Dekodera. Program tylko czyta częstotliwość i tryb, a radio przestraja wyłącznie po Twoim kliknięciu. Spróbuj zaktualizować Hamlib do najnowszej wersji."));
        rigWarn.Foreground = new SolidColorBrush(Color.Parse("#F5B971"));
        rigWarn.FontWeight = FontWeight.SemiBold;
        _cur.Children.Add(rigWarn);
        // Keys "1" and "2" parse straight into `OmniRigNo`.
        omniNo = Pick([("1", "Rig 1"), ("2", "Rig 2")], _s.OmniRigNo.ToString(),
            v => _s.OmniRigNo = int.Parse(v));
        rOmni = Row("omniRigNo", "Radio w OmniRig", "Rig 1 czy Rig 2 z ustawień OmniRig.", omniNo, null);
        // Trimmed on write and capped at 255 characters.
        host = Text(_s.RigHost, v => _s.RigHost = v.Trim(), 255);
        lHamlib = Link(T("hamlibStarter", "HamlibStarter — logbook.example"), "https://logbook.example/");
        _cur.Children.Add(lHamlib);
        rHost = Row("rigHost", "Adres rigctld",
            "127.0.0.1 = ten komputer.", host, null);
        // 1–65535 covers every valid TCP port.
        port = Number(_s.RigPort, 1, 65535, 1, v => _s.RigPort = (int)v);
        rPort = Row("rigPort", "Port rigctld",
            "Domyślnie 4532.", port, null);
        testResult = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        var btn = new Button { Content = T("rigTest", "Sprawdź połączenie") };
        // Awaited inside an async handler so the UI stays responsive while the connection test
        // runs; the result lands in `testResult`.
        btn.Click += (_, _) => TestRigConnection(testResult, host, port, backend, omniNo);
        rTest = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { btn, testResult } };
        _cur.Children.Add(rTest);
        tuneOn = Check(_s.TuneEnabled, v => _s.TuneEnabled = v);
        rTune = Row("tuneEnabled", "Sterowanie radiem z programu",
            "Po włączeniu w panelu radia: „Dostrój” (kliknij sygnał na wodospadzie, potem „Dostrój” — radio przestroi się tak, by ten sygnał brzmiał Twoim tonem CW, najwyżej o 3 kHz; bez wybranego sygnału — do tego, którego słucha sieć), „Znajdź stację” (najsilniejszy sygnał CW w dźwięku, potem „Dostrój”), strojenie na wyświetlaczu (kółko myszy nad cyfrą albo klik: górna połowa cyfry w górę, dolna w dół — w obrębie pasma), tryb (klik w tryb: CW / SSB / AM / FM, szerokość filtra bez zmian), filtr radia (klik w „Filtr”: szerokości, które Hamlib podaje dla tego radia) i VFO A / B (klik w VFO). Wszystko tylko na Twoje kliknięcie (przy pliku — nieaktywne). Strojenie nigdy nie przełącza radia na nadawanie i nie włącza splitu; VFO zawsze z odbiorem i nadawaniem na tym samym VFO.",
            tuneOn, null);
        // 0–1200 Hz in steps of 10; 0 means read the pitch from the radio, with 600 Hz as the
        // fallback named in the row text.
        rPitch = Row("cwPitch", "Ton CW radia [Hz]",
            "Wysokość tonu, na którą radio sprowadza dostrojony sygnał (pitch, zwykle 400–800 Hz). 0 = odczytaj z radia (Hamlib / OmniRig; gdy radio tego nie podaje — 600 Hz).",
            Number(_s.CwPitchHz, 0, 1200, 10, v => _s.CwPitchHz = v), null);

        // The rig checkbox, the tuning checkbox and the backend choice all feed
        // `RigRowsVisibility`. The direct call after the handlers sets the first state from the
        // saved values, since no change event fires at construction.
        rigOn.IsCheckedChanged += (_, _) => RigRowsVisibility();
        tuneOn.IsCheckedChanged += (_, _) => RigRowsVisibility();
        backend.SelectionChanged += (_, _) => RigRowsVisibility();
        RigRowsVisibility();

        // --- Logbook ---
        Add("pgLogbook", "Logbook",
            "QSO z panelu po prawej („Zapisz QSO”) trafiają do pliku ADIF i/lub do programów logujących przez sieć (UDP) — do trzech naraz.",
            null);
        // Suffix added only on Linux or macOS; on Windows the advert text stands alone.
        var rel = OperatingSystem.IsLinux() ? " " + T("ralAdLinux", "(na Linuksie działa przez Wine)")
            : OperatingSystem.IsMacOS() ? " " + T("ralAdMac", "(na Macu w Windows przez Parallels)") : "";
        var ral = Note(T("ralAd", "Nie masz programu do logu? DalvoBex od autora CW Dekodera: log, CAT, klastry POTA/SOTA, QRZ i LoTW. Przyjmuje QSO z dekodera jednym kliknięciem.") + rel);
        ral.Foreground = new SolidColorBrush(Color.Parse("#F5B971"));
        ral.Opacity = 0.9;
        _cur.Children.Add(ral);
        // A locale starting with "pl" (case-insensitive) gets one link target, every other locale
        // the English page.
        _cur.Children.Add(Link("logbook.example", App.Lang.Locale.StartsWith("pl", StringComparison.OrdinalIgnoreCase)
            ? "https://logbook.example/" : "https://logbook.example/en/"));
        // Stored trimmed and upper-cased, so " sp1abc " becomes "SP1ABC"; at most 20 characters.
        Row("myCallSet", "Mój znak", "Twój znak wywoławczy — trafia do każdego QSO (ADIF, programy logujące). To samo pole jest w panelu QSO.",
            Text(_s.MyCall, v => _s.MyCall = v.Trim().ToUpperInvariant(), 20), null);
        // A value that is neither empty nor a valid grid is dropped and the previous `MyGrid`
        // stays. An empty value is passed through `Maidenhead.Normalize` like a valid one.
        Row("myGrid", "Mój lokator", "Twój lokator QTH (np. KO02 albo KO02mf) — trafia do logu i pozwala policzyć odległość do rozmówcy. To samo pole jest w panelu QSO.",
            Text(_s.MyGrid, v => { if (v.Trim().Length == 0 || Maidenhead.IsGrid(v)) _s.MyGrid = Maidenhead.Normalize(v); }, 10), null);
        Row("adifFile", "Plik ADIF", "Ścieżka względna = obok programu.",
            Text(_s.AdifFile, v => _s.AdifFile = v.Trim(), 400), null);
        _cur.Children.Add(new TextBlock { Text = T("loggers", "Programy logujące"), FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 6, 0, 0) });
        _cur.Children.Add(Note(T("loggers_desc", "WSJT-X — ten sam sposób, w jaki WSJT-X wysyła QSO (QSO Logged + Logged ADIF). Przyjmuje go np. DalvoBex i wiele programów, które współpracują z WSJT-X — w programie logującym włącz odbiór z WSJT-X i wpisz ten sam port. ADIF — sam rekord ADIF w jednym pakiecie UDP (dla programów z odbiorem „ADIF przez UDP”). DalvoBex — jak WSJT-X, a do tego przycisk „Pokaż w DalvoBex” przy znaku rozmówcy (adres ustawia sam DalvoBex, gdy uruchamia dekoder). 127.0.0.1 = ten komputer. Dwa programy na tym samym komputerze muszą mieć różne porty.")));
        if (OperatingSystem.IsWindows())
            _cur.Children.Add(Note(T("loggersSpot", "Klik w spot w DalvoBex (lista spotów albo okno Klastrów) wpisuje znak rozmówcy w panelu QSO, a ze spotu POTA także lokator. Działa, gdy dekoder jest uruchomiony, a w DalvoBex wybrano: „Konfiguracja LogBooka i programu” → zakładka „CW” → „Zewnętrzny DORRARO CW Dekoder (odbiór i nadawanie)”.")));
        // Five columns: checkbox (auto), name (star), protocol (110 px), host (star), port (80
        // px).
        var tg = new Grid { ColumnSpacing = 8, RowSpacing = 6,
            ColumnDefinitions = new ColumnDefinitions("Auto,*,110,*,80") };
        // The first header is empty because the checkbox column needs no caption.
        string[] hdr = ["", T("tgName", "Nazwa"), T("tgProto", "Sposób"), T("tgHost", "Adres"), T("tgPort", "Port")];
        tg.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        for (int c = 0; c < hdr.Length; c++)
        {
            var h = new TextBlock { Text = hdr[c], FontSize = 12, Opacity = 0.7 };
            Grid.SetColumn(h, c);
            tg.Children.Add(h);
        }
        // Works on a copy of `LogTargets`, so edits live in `edited` and the settings list is not
        // touched by this constructor.
        edited = [.. _s.LogTargets];
        rowsT = _logRows;
        // Registered here because it checks the logger targets this page edits.
        _validate.Add(DuplicateTargetError);
        while (edited.Count < 3) edited.Add(new LogTarget(false, "", LogProtocol.Wsjtx, "127.0.0.1", 2237));
        for (int i = 0; i < 3; i++)
        {
            var t = edited[i];
            tg.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var en = new CheckBox { IsChecked = t.Enabled, VerticalAlignment = VerticalAlignment.Center };
            var name = new TextBox { Text = t.Name, MaxLength = 40, Watermark = T("tgNameHint2", "np. DalvoBex, Log4OM, N1MM") };
            var proto = new ComboBox
            {
                ItemsSource = new[] { "WSJT-X", "ADIF", "DalvoBex" },
                SelectedIndex = t.Protocol switch { LogProtocol.Adif => 1, LogProtocol.DalvoBex => 2, _ => 0 },
                HorizontalAlignment = HorizontalAlignment.Left
            };
            var thost = new TextBox { Text = t.Host, MaxLength = 255 };
            // The spinner buttons are hidden so the port is a plain number box, limited to
            // 1–65535.
            var tport = new NumericUpDown
            {
                Minimum = 1, Maximum = 65535, Value = t.Port, FormatString = "0",
                ShowButtonSpinner = false, HorizontalAlignment = HorizontalAlignment.Left
            };
            Control[] ctrls = [en, name, proto, thost, tport];
            // A per-row copy of the loop variable, so each apply delegate below writes its own
            // slot and not slot 3.
            int r = i;
            rowsT.Add((en, name, proto, thost, tport));
            foreach (var c in ctrls)
            {
                // Grid rows are offset by one because row 0 holds the headers; the column is the
                // control's position in `ctrls`.
                Grid.SetRow(c, r + 1);
                Grid.SetColumn(c, Array.IndexOf(ctrls, c));
                tg.Children.Add(c);
            }
            // On OK this rebuilds the row's target from the controls; the last row stores the list
            // in the settings (SaveLogTarget).
            _apply.Add(() => SaveLogTarget(edited, r, name, en, proto, thost, tport));
        }
        _cur.Children.Add(tg);
        // Applies only when a QRZ account is set on the QRZ page; the row text explains the
        // per-call rules.
        Row("adifQrz", "Dodawaj dane z QRZ do ADIF",
            "Przy „Zapisz QSO” program uzupełnia puste pola (imię, e-mail, QTH, lokator, kraj) danymi z QRZ.com — tylko z kontem w „QRZ i spoty”. Znak z dopiskiem (DL/DORRARO, DORRARO/P), którego nie ma w QRZ: z danych znaku bez dopisku tylko imię i e-mail — QTH, lokator i kraj „z domu” byłyby błędne (lepiej puste pole niż błędne; ta sama zasada co w DalvoBex). Każdy znak sprawdzany raz (odpowiedź zapamiętana na 30 dni). Bez odpowiedzi w 4 s QSO zapisuje się bez tych danych.",
            Check(_s.AdifQrz, v => _s.AdifQrz = v), null);
        Row("textLogAuto", "Dziennik odczytu (zapis w tle)",
            "Program sam, bez klikania, dopisuje każdą skończoną linię odczytu do pliku LOGS\\cw_RRRR-MM-DD.txt (jeden plik na dzień): czas UTC, częstotliwość (gdy jest radio), stacja A / B i słowa — słabo czytelne z czytelnością w nawiasie, poprawione słownikiem z odczytem z sygnału w {…}. Przydaje się, by wrócić do łączności po fakcie. To nie jest log QSO (ten to ADIF powyżej).",
            Check(_s.TextLogEnabled, v => _s.TextLogEnabled = v), null);

        // --- Nagrania i sesje ---
        Add("pgRec", "Nagrania i sesje",
            "„Nagrywaj” zapisuje dźwięk z wejścia (WAV) — Twoje nagranie w pełnej jakości, bez limitu czasu. „Zapisz…” zapisuje tekst (.txt) i dane słów (.json: każde słowo z czasem, odczytem z sygnału, czytelnością i Twoją poprawką), a do wyboru także dźwięk tej rozmowy (WAV albo FLAC). Wszystko zostaje na Twoim dysku.",
            null);
        // Trimmed on write, max 400 characters; the row text says a relative path is taken next to
        // the program.
        recBox = Text(_s.RecordingsFolder, v => _s.RecordingsFolder = v.Trim(), 400);
        var open = new Button { Content = T("recOpen", "Otwórz"), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        // Opens the saved recordings folder at click time, which may differ from text still being
        // typed in the box.
        open.Click += (_, _) => MainWindow.RevealInFolder(AppSettings.Resolve(App.DataDir, App.Settings.RecordingsFolder), this);
        // The button is docked right and added first, so the path box added last fills the
        // remaining width.
        var fb = new DockPanel();
        DockPanel.SetDock(open, Dock.Right);
        fb.Children.Add(open);
        fb.Children.Add(recBox);
        Row("recFolder", "Folder nagrań i sesji",
            "Ścieżka względna = obok programu.", fb, null);

        // --- Pomóc programowi ---
        Add("pgHelp", "Nagrania do nauki",
            "Dekoder uczy się na prawdziwych łącznościach.",
            null);
        // Placeholder text that stays until `HelpStateRefresh` updates it. That handler is
        // attached to Opened only when the help page is in use.
        helpState = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold, Opacity = 0.9, Text = T("helpStateChecking", "Sprawdzam stan „Nadaj test do nauki”…") };
        _cur.Children.Add(helpState);
        // Two brushes for the state line: green when the feature is available, orange when it is
        // not.
        stOk = new SolidColorBrush(Color.Parse("#86C254"));
        stOff = new SolidColorBrush(Color.Parse("#F5B971"));
        if (HelpPageUseful()) Opened += HelpStateRefresh;
        Row("helpTxTest", "Pokazuj przycisk „Nadaj test do nauki”",
            "Nadajesz znany tekst, a odbiornik w KO13ae go nagrywa. Przycisk widać tylko wtedy, gdy serwer pozwala Twojej instalacji (na razie testerzy).",
            Check(_s.TxTestShow, v => _s.TxTestShow = v), null);
        AddHelpQueue();
        AddTesterRow();
        _cur.Children.Add(new TextBlock { Text = T("helpPrivacyTitle", "Prywatność"), FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 10, 0, 0) });
        _cur.Children.Add(new SelectableTextBlock { Text = SampleWindow.PrivacyText(), TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.85 });
        _cur.Children.Add(Link(T("privacyPage", "Pełna informacja o prywatności (strona w przeglądarce)"), SampleWindow.PrivacyUrl));

        // --- Internetowe podpowiedzi: spoty (POTA / SOTA / DX Summit) i QRZ.com ---
        Add("pgSpotsQrz", "QRZ i spoty",
            "Podpowiedzi znaku z zewnątrz — zawsze tylko podpowiedź, nigdy pewnik: nic nie wpisuje się do znaku samo, decydujesz kliknięciem. Uczciwie: zysk jest niewielki — spoty pomagają, gdy stacja jest zgłoszona w pobliżu Twojej częstotliwości; QRZ głównie odsiewa fałszywe znaki i podpowiada imię / QTH.",
            null);
        _cur.Children.Add(new TextBlock { Text = T("spotsTitle", "Spoty"), FontWeight = FontWeight.SemiBold });
        Row("spotsEnabled", "Pobieraj spoty",
            "Co kilka minut program pobiera spoty CW z serwisów internetowych (bez telnetu) i trzyma je lokalnie w folderze DATA. W panelu QSO pojawia się lista „Spoty w pobliżu”, a odczytany znak podobny do spotu dostaje podpowiedź. Potrzebny odczyt częstotliwości z radia (Hamlib).",
            Check(_s.SpotsEnabled, v => _s.SpotsEnabled = v), null);

        var srcPanel = new WrapPanel();
        // Parses the saved comma list, trimming and dropping empty entries: "POTA, SOTA,," gives
        // {POTA, SOTA}.
        chosen = _s.SpotSources.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
        // One checkbox per key in `SpotSources.All`; the key is kept in Tag, and the apply
        // delegate reads it back.
        srcChecks = SpotSources.All.Select(k => new CheckBox
        {
            Tag = k, Content = k, IsChecked = chosen.Contains(k), Margin = new Thickness(0, 0, 14, 4),
            [ToolTip.TipProperty] = T("spotSrc_" + k, "")
        }).ToList();
        foreach (var cb in srcChecks) srcPanel.Children.Add(cb);
        // Rebuilds the list in `SpotSources.All` order from the checked boxes. A saved name that
        // is not in `All` has no box and is therefore dropped on OK.
        _apply.Add(() => _s.SpotSources = string.Join(",", from cb in srcChecks where cb.IsChecked == true select (string)cb.Tag!));
        Row("spotSources", "Źródła",
            "POTA i SOTA — aktywacje parków i szczytów; DX Summit i DXHeat — klastry DX (CW).", srcPanel, null);
        // 2–60 minutes between downloads.
        Row("spotsEvery", "Odświeżaj co [min]",
            "Rzadziej = mniej ruchu do serwisów.", Number(_s.SpotsEveryMin, 2, 60, 1, v => _s.SpotsEveryMin = (int)v), null);
        // 1–72 hours of retention.
        Row("spotsKeep", "Trzymaj spoty [h]",
            "Starsze wypadają same; baza ma najwyżej 5000 wpisów.", Number(_s.SpotsKeepH, 1, 72, 1, v => _s.SpotsKeepH = (int)v), null);
        clr = new Button { Content = T("spotsClear", "Wyczyść bazę spotów") };
        // Clears both the spot database and the QRZ cache at once, not on OK, so Cancel does not
        // bring them back.
        clr.Click += (_, _) => { MainWindow.Instance?.ClearHintStores(); WarnUi.Info(this, T("spotsClearedInfo", "Baza spotów i pamięć QRZ wyczyszczone.")); };
        _cur.Children.Add(clr);

        _cur.Children.Add(new TextBlock { Text = "QRZ.com", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 10, 0, 0) });
        Row("qrzEnabled", "Sprawdzaj znak w QRZ",
            "Po odczytaniu znaku program pyta QRZ (z umiarem: najwyżej 1 zapytanie na 5 s i limit dzienny; odpowiedzi pamiętane 30 dni). Wypełnia tylko PUSTE pola imię / QTH / lokator, z obramowaniem „sprawdź”. Brak w QRZ to nie dowód błędu — tylko sygnał, by sprawdzić znak.",
            Check(_s.QrzEnabled, v => _s.QrzEnabled = v), null);
        qUser = Text(_s.QrzUser, v => _s.QrzUser = v.Trim(), 64);
        Row("qrzUser", "Login QRZ", "Twój znak / login w QRZ.com. Potrzebna subskrypcja XML (darmowe konto daje bardzo mało).", qUser, null);
        // The box shows the unprotected password; the masking character only hides it on screen.
        qPass = new TextBox { PasswordChar = '•', MaxLength = 128, Text = Secret.Unprotect(_s.QrzPasswordProtected) };
        // On OK the current box text is protected again and stored, so the plain text is never
        // assigned to the settings object.
        _apply.Add(() => _s.QrzPasswordProtected = Secret.Protect(qPass.Text ?? ""));
        Row("qrzPass", "Hasło QRZ", "Zapisane zaszyfrowane (tylko dla Twojego konta na tym komputerze). Wysyłane wyłącznie do xmldata.qrz.com (HTTPS).", qPass, null);
        // 20–1000 queries per day in steps of 10.
        Row("qrzDaily", "Limit zapytań na dobę", "Ochrona przed blokadą konta przez QRZ.", Number(_s.QrzDailyMax, 20, 1000, 10, v => _s.QrzDailyMax = (int)v), null);
        qRes = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        var qTest = new Button { Content = T("qrzTest", "Sprawdź logowanie") };
        // The test logs in with the user and password typed in the boxes and shows ✓ with the
        // account kind, or ✗ with QRZ's error.
        qTest.Click += (_, _) => TestQrzLogin(qRes, qUser, qPass);
        _cur.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { qTest, qRes } });

        // --- Nadawanie (TX) ---
        Add("pgTx", "Nadawanie",
            "Nadawanie CW z paska pod tekstem (przycisk „Nadawanie” na górnym pasku): makra F1–F12, wpisany tekst i Enter. Program nadaje wyłącznie po Twoim kliknięciu albo klawiszu; ESC przerywa od razu. Podczas nadawania odczyt czeka, a nadany tekst trafia do tekstu jako czerwona linia „TX”.",
            null);
        // Builds a file URI from the local help file's full path, so the link opens the bundled
        // FAQ page.
        var faq = Link(T("txFaqLink", "jak podłączyć TRX? (pytania i odpowiedzi)"), new Uri(MainWindow.HelpFile("faq").FullName).AbsoluteUri);
        // Removes the tooltip that `Link` may set on this link.
        ToolTip.SetTip(faq, null);
        _cur.Children.Add(faq);

        // Keying through Hamlib reuses the CAT connection, so it counts as available only when rig
        // reading is on and its backend is Hamlib.
        bool hamlibOn = _s.RigEnabled && _s.RigBackend == RigBackend.Hamlib;
        // Hamlib jako sposób kluczowania wymaga włączonego Hamlib w dziale „Radio (CAT)”.
        var setBackend = _s.TxBackend == TxBackend.Hamlib && !hamlibOn ? TxBackend.None : _s.TxBackend;
        var rbNone = new RadioButton { GroupName = "txBk", Content = new TextBlock { Text = T("txBkNone", "brak — tylko ton w głośniku komputera (nauka, próba bez radia)"), TextWrapping = TextWrapping.Wrap }, IsChecked = setBackend == TxBackend.None };
        rbCom = new RadioButton { GroupName = "txBk", Content = new TextBlock { Text = T("txBkSerial", "linie DTR / RTS portu COM — zalecane: fizyczny port COM komputera albo osobna przejściówka USB-COM z interfejsem kluczującym; program sam odmierza kropki i wie, co poszło w eter. Port COM radia przez USB: dobrze, o ile w czasie nadawania żaden program (logger) nie pyta radia przez CAT, inaczej kropki się wydłużają"), TextWrapping = TextWrapping.Wrap }, IsChecked = setBackend == TxBackend.Serial };
        // Disabled rather than hidden, with the tooltip allowed on the disabled button so the user
        // sees why it cannot be picked.
        rbHamlib = new RadioButton { GroupName = "txBk", Content = new TextBlock { Text = T("txBkHamlib", "Hamlib — keyer radia (send_morse przez rigctld): rytm liczy radio, równo także przy pracującym loggerze; radio nie mówi jednak, co już nadało, a długi tekst idzie kawałkami z dłuższą przerwą"), TextWrapping = TextWrapping.Wrap }, IsChecked = setBackend == TxBackend.Hamlib, IsEnabled = hamlibOn };
        if (!hamlibOn)
        {
            ToolTip.SetTip(rbHamlib, T("txHamlibOff", "Najpierw włącz Hamlib w dziale „Radio (CAT)” — nadawanie używa tego samego rigctld."));
            ToolTip.SetShowOnDisabled(rbHamlib, true);
        }
        rbWk = new RadioButton { GroupName = "txBk", Content = new TextBlock { Text = T("txBkWk", "WinKeyer (USB) — zewnętrzny keyer (K1EL WK2/WK3, K3NG, ESP32): rytm liczy keyer, równo także przy pracującym loggerze, a echo nadanych znaków mówi, co już poszło w eter; PTT i klucz z wyjść keyera"), TextWrapping = TextWrapping.Wrap }, IsChecked = setBackend == TxBackend.WinKeyer };
        // Takes the first checked button in the order serial, Hamlib, WinKeyer; if none of those
        // is checked the result is None.
        _apply.Add(() => { _s.TxBackend = rbCom.IsChecked == true ? TxBackend.Serial : rbHamlib.IsChecked == true ? TxBackend.Hamlib : rbWk.IsChecked == true ? TxBackend.WinKeyer : TxBackend.None; });
        var backText = new StackPanel { Spacing = 4, Margin = new Thickness(12, 0, 0, 0), Children = { rbNone, rbCom, rbHamlib, rbWk } };
        // An empty Panel stands in for the control, and the real radio group is inserted into the
        // row afterwards.
        Row("txBackend", "Sposób kluczowania",
            "Linie DTR / RTS: program sam odmierza kropki i kreski na porcie COM interfejsu (jak w DalvoBex) — działa z każdym radiem z wejściem klucza. Hamlib: tekst idzie do keyera w radiu przez rigctld z działu „Radio (CAT)” (ten sam rigctld może obsługiwać inne programy). WinKeyer: tekst idzie do zewnętrznego keyera na USB, który kluczuje radio swoimi wyjściami. Aktywny jest jeden sposób naraz.",
            new Panel(), "txBackend_desc2");
        // Takes the row `Row` just appended as the last child. If it is not a StackPanel, the cast
        // gives null and the insert is skipped.
        var pgTxPanel = _cur.Children[_cur.Children.Count - 1] as StackPanel;
        // Index 1 places the radio group directly after the row's first child.
        pgTxPanel?.Children.Insert(1, backText);

        ports = PortNames();
        // A saved port that is not plugged in is put first with a "not connected" suffix, so it
        // stays selected instead of being lost.
        if (_s.TxPort.Length > 0 && ports.All(p => p.Item1 != _s.TxPort))
            ports.Insert(0, (_s.TxPort, _s.TxPort + " — " + T("txPortGone", "nie podłączony")));
        // With no ports at all, a single placeholder whose key is "" is shown; choosing it writes
        // an empty `TxPort`.
        if (ports.Count == 0) ports.Add(("", T("txPortsNone", "Nie wykryto portów COM — podłącz interfejs.")));
        portBox = Pick(ports.Select(p => (p.Item1, p.Item2)).ToArray(), _s.TxPort, v => _s.TxPort = v);
        // Key and PTT lists are kept in fields because the line-test getters below map combo
        // indexes back into them.
        keyItems = [("Dtr", "DTR"), ("Rts", "RTS")];
        keyBox = Pick(keyItems, _s.TxKeyLine.ToString(), v => _s.TxKeyLine = Enum.Parse<KeyLine>(v));
        // PTT offers None as well, meaning break-in on the radio; the key line has no such option.
        pttItems = [("Rts", "RTS"), ("Dtr", "DTR"), ("None", T("txPttNoneOpt", "brak (break-in radia)"))];
        pttBox = Pick(pttItems, _s.TxPttLine.ToString(), v => _s.TxPttLine = Enum.Parse<KeyLine>(v));

        // The WinKeyer port gets its own list built the same way as the serial one, so the two
        // saved ports are independent.
        var wkPorts = PortNames();
        if (_s.TxWkPort.Length > 0 && wkPorts.All(p => p.Item1 != _s.TxWkPort))
            wkPorts.Insert(0, (_s.TxWkPort, _s.TxWkPort + " — " + T("txPortGone", "nie podłączony")));
        if (wkPorts.Count == 0) wkPorts.Add(("", T("txPortsNone", "Nie wykryto portów COM — podłącz interfejs.")));
        var wkBox = Pick(wkPorts.Select(p => (p.Item1, p.Item2)).ToArray(), _s.TxWkPort, v => _s.TxWkPort = v);
        wkRow = Row("txWkPort", "Port WinKeyera",
            "Port USB keyera (WinKeyer, K3NG na Arduino, keyer na ESP32). Prędkość ustawia program; PTT, opóźnienia i kształt kropek ustawia sam keyer. Płytki Arduino przy otwarciu portu na chwilę się restartują — program czeka na nie do 3 s.",
            wkBox, null);
        // `Control` is used as the type so the row can take either the bare checkbox or the
        // checkbox with a link.
        cbWkOwn = Check(_s.TxWkOwn, v => _s.TxWkOwn = v);
        Control wkOwn = cbWkOwn;
        // The help link is added only when `OwnKeyerUrl` is not empty.
        if (OwnKeyerUrl.Length > 0)
            wkOwn = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, Children = { cbWkOwn, Link(T("txWkOwnLink", "co to jest i jak zbudować"), OwnKeyerUrl) } };
        wkOwnRow = Row("txWkOwn", "Wersja DORRARO (klucz na ESP32)",
            "Nasz klucz zgodny z WinKeyerem. Umie też styl „ręka” (niżej). Program sprawdza przy pierwszym nadaniu, czy to naprawdę ten klucz — oryginalny WinKeyer nadaje zawsze równo.",
            wkOwn, null);

        // Groups the serial-only rows so they can be treated together when the keying method
        // changes.
        serialRows = new List<Control>
        {
                Row("txPort", "Port COM klucza",
                    "Port interfejsu kluczującego (albo drugi port radia, np. IC-705 Serial Port B), nie port CAT. Linux i Mac: przy otwarciu portu system może na moment podnieść DTR / RTS (krótkie kliknięcie klucza). Program otwiera port raz, przy pierwszym nadaniu, i trzyma go do zmiany ustawień.", portBox, null),
                Row("txKeyLine", "Linia klucza",
                    "Którą linią portu interfejs kluczuje radio (najczęściej DTR). W menu radia to samo nazywa się np. „USB Keying (CW)” (Icom) albo „PC KEYING” (Yaesu) — ustaw tam ten sam port i tę samą linię.", keyBox, null),
                Row("txPttLine", "Linia PTT",
                    "Przełączanie na nadawanie. W menu radia np. „USB SEND” (Icom) — ustaw tam ten sam port i linię. „Brak” — radio przechodzi na nadawanie samo po wciśnięciu klucza (włączony BK-IN). Klucz i PTT muszą być na różnych liniach.", pttBox, null),
                Row("txLead", "PTT przed pierwszym znakiem [ms]",
                    "Czas na przełączenie przekaźników radia / wzmacniacza (domyślnie 30).",
                    Number(_s.TxLeadMs, 0, 1000, 10, v => _s.TxLeadMs = (int)v), null),
                Row("txTail", "PTT po ostatnim znaku [ms]",
                    "Podtrzymanie nadawania po ostatnim elemencie (domyślnie 0).",
                    Number(_s.TxTailMs, 0, 1000, 10, v => _s.TxTailMs = (int)v), null)
        };
        // The getters read the current, unsaved choices. An index outside `ports` falls back to
        // the saved `TxPort`, and a PTT index of 2 maps to "None" → `KeyLine.None`. This works
        // because each combo was built from the same arrays in the same order.
        serialRows.Add(Row("txLines", "Próba linii portu",
            "Ręczne włączanie linii DTR i RTS wybranego portu, jak w DalvoBex: sprawdzisz, która linia kluczuje radio. Uwaga: linia klucza włączona = radio nadaje. Włączona linia gaśnie sama po 10 s, a zamknięcie ustawień gasi obie. „Test CW” nadaje słowo TEST wybraną linią klucza, na bieżącej mocy radia.",
            LineTestBox(
                () => portBox.SelectedIndex >= 0 && portBox.SelectedIndex < ports.Count ? ports[portBox.SelectedIndex].Item1 : _s.TxPort,
                () => keyBox.SelectedIndex >= 0 ? Enum.Parse<KeyLine>(keyItems[keyBox.SelectedIndex].Item1) : _s.TxKeyLine,
                () => pttBox.SelectedIndex >= 0 ? Enum.Parse<KeyLine>(pttItems[pttBox.SelectedIndex].Item1) : _s.TxPttLine), null));
        // Nadawanie podczas pisania.
        cbLive = Check(_s.TxLive, v => _s.TxLive = v);
        // Replaces the checkbox caption with a wrapping TextBlock so the long label fits.
        cbLive.Content = new TextBlock { Text = T("txLiveOn", "włączone"), TextWrapping = TextWrapping.Wrap };
        // The two buttons are exclusive, so "words" is just the inverse of `TxLiveChars` and only
        // the chars button is read on OK.
        rbWords = new RadioButton { GroupName = "txLive", Content = new TextBlock { Text = T("txLiveWords", "całe wyrazy (po spacji)"), TextWrapping = TextWrapping.Wrap }, IsChecked = !_s.TxLiveChars };
        rbChars = new RadioButton { GroupName = "txLive", Content = new TextBlock { Text = T("txLiveChars", "każdy znak osobno"), TextWrapping = TextWrapping.Wrap }, IsChecked = _s.TxLiveChars };
        _apply.Add(() => _s.TxLiveChars = rbChars.IsChecked == true);
        var cbLivePanel = new StackPanel { Spacing = 4, Children = { cbLive, rbWords, rbChars } };
        liveRow = Row("txLive", "Nadawaj podczas pisania",
            "Tekst wpisany w pole nadawania idzie od razu, bez Enter: całymi wyrazami (po spacji — bezpieczniej) albo znak po znaku (jak CWType; przy wolnym pisaniu wyrazy się rozrywają). Backspace poprawia to, co jeszcze nie poszło; Enter nadaje resztę; ESC wstrzymuje (dowolny klawisz wznawia, drugie ESC czyści kolejkę). Działa przy „brak” (ton w głośniku, nauka) i przy liniach DTR / RTS. Przy Hamlib niedostępne: radio nie mówi, co już nadało, a kolejny tekst ucina poprzedni.",
            cbLivePanel, null);
        // When the row is a StackPanel whose second child is a TextBlock, that description gets an
        // extra sentence; otherwise nothing changes.
        if (liveRow is StackPanel { Children.Count: > 1 } xrow && xrow.Children[1] is TextBlock clTip)
            clTip.Text += " " + T("txLiveWk", "Działa też z WinKeyerem (echo nadanych znaków mówi, co już poszło).");
        // The mode buttons are enabled only while live sending is checked. `MacroNoteUpdate` runs
        // from here only while `_setupCx` is raised, which the macro set switch does around
        // `SwitchSet`.
        cbLive.IsCheckedChanged += (_, _) => { rbWords.IsEnabled = rbChars.IsEnabled = cbLive.IsChecked == true; if (_setupCx) MacroNoteUpdate(); };
        // Wiersz „Nadawaj podczas pisania” zaraz pod wyborem sposobu kluczowania.
        if (_cur.Children.Contains(liveRow) && pgTxPanel is not null)
        {
            _cur.Children.Remove(liveRow);
            _cur.Children.Insert(_cur.Children.IndexOf(pgTxPanel) + 1, liveRow);
        }

        // Styl „ręka”: rozrzut tempa i odstępów CW w % długości kropki.
        cbHand = Check(_s.TxHandOn, v => _s.TxHandOn = v);
        // Range 1–20 % in whole steps; a saved value outside it is clamped first, since the slider
        // would otherwise show a different value.
        slHand = new Slider { Minimum = 1, Maximum = 20, TickFrequency = 1, IsSnapToTickEnabled = true, Value = Math.Clamp(_s.TxHandPct, 1, 20), Width = 220, VerticalAlignment = VerticalAlignment.Center };
        tbHand = new TextBlock { VerticalAlignment = VerticalAlignment.Center, MinWidth = 44 };
        // Only Value changes refresh the label; other property changes on the slider are ignored.
        slHand.PropertyChanged += (_, e) => { if (e.Property == Slider.ValueProperty) UpdHand(); };
        cbHand.IsCheckedChanged += (_, _) => UpdHand();
        UpdHand();
        // Rounds to the nearest integer (7.6 → 8) before storing, and always resets `TxHandShape`
        // to 0.
        _apply.Add(() => { _s.TxHandPct = (int)(slHand.Value + 0.5); _s.TxHandShape = 0; });
        handRow = Row("txHandOn", "Styl „ręka”",
                "Nadawanie jak ręką: każda kropka, kreska i przerwa trochę inna, tempo lekko pływa. Suwak to rozrzut w % długości kropki: 2–5 % brzmi jak klucz elektroniczny, 7–18 % jak ręka albo bug (zmierzone na prawdziwych nagraniach z pasma). Tekst zostaje czytelny dla ucha i dekoderów. Przy liniach DTR / RTS i przy kluczu DORRARO; przy Hamlib i oryginalnym WinKeyerze nadaje keyer, zawsze równo.",
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { cbHand, slHand, tbHand } }, null);

        // Wiersze zależne od sposobu kluczowania.
        rbHamlib.IsCheckedChanged += (_, _) => SerialRowsVisibility();
        rbCom.IsCheckedChanged += (_, _) => SerialRowsVisibility();
        rbWk.IsCheckedChanged += (_, _) => SerialRowsVisibility();
        cbWkOwn.IsCheckedChanged += (_, _) => SerialRowsVisibility();
        SerialRowsVisibility();
        // Podsłuch kluczowania w głośniku komputera.
        Row("txSidetone", "Podsłuch nadawania w głośniku komputera",
            "Gdy odsłuch w programie gra (głośnik na górnym pasku), w czasie nadawania słychać ton kluczowania — przydatne przy pracy zdalnej, z wyciszonym radiem albo radiem podłączonym przez kartę dźwiękową. Ton ma wysokość CW radia. Przy wyłączonym odsłuchu nic nie gra.",
            Check(_s.TxSidetone, v => _s.TxSidetone = v), null);
        Row("txAirCheck", "Sprawdzaj, czy radio nadaje",
            "Gdy radio jest pod Hamlib: przez pierwsze ok. 1,5 s program pyta radio, czy przeszło na nadawanie. Nie przeszło — przerywa i podpowiada, co sprawdzić (BK-IN, PTT). Niektóre modele zawsze odpowiadają „odbiór”, nawet gdy nadają — wtedy wyłącz.",
            Check(_s.TxAirCheck, v => _s.TxAirCheck = v), null);
        // 5–50 WPM in whole steps.
        Row("txWpm", "Prędkość [WPM]",
            "To samo pole jest na pasku nadawania.",
            Number(_s.TxWpm, 5, 50, 1, v => _s.TxWpm = (int)v), null);
        // 10–600 s in steps of 10.
        Row("txMax", "Najdłuższe nadawanie [s]",
            "Bezpiecznik: dłuższego tekstu program nie nada, a nadawanie trwające dłużej przerywa (klucz i PTT puszczone).",
            Number(_s.TxMaxS, 10, 600, 10, v => _s.TxMaxS = (int)v), null);
        // Adds a keys table from `MainWindow` at the end of the page.
        _cur.Children.Add(MainWindow.KeysTable());

        // Recorded before `Add`, so the stored value is the index the next page will get: 9 here.
        _subPages.Add(_pages.Count);
        // Moje dane — podstrona „Nadawania”.
        Add("pgTxMy", "Moje dane",
            "Podstawiane w makrach. Znak i lokator to te same pola co w panelu QSO po prawej — zmiana tu zmienia też tam. Znak rozmówcy (!), raporty (<STTX>, <STRX>) i imię rozmówcy (<HIS_NAME>) program bierze z panelu QSO.",
            null);
        // A second editor for `MyCall` with the same trim and upper-case rule as the Logbook page.
        Row("txMyCall", "Mój znak  *", "", Text(_s.MyCall, v => _s.MyCall = v.Trim().ToUpperInvariant(), 20), null);
        // Unlike the Logbook field, this one trims before the grid check, so " KO02mf " is
        // accepted.
        Row("txMyGrid", "Mój lokator  <GRID>", "", Text(_s.MyGrid, v => { var t = v.Trim(); if (t.Length == 0 || Maidenhead.IsGrid(t)) _s.MyGrid = Maidenhead.Normalize(t); }, 10), null);
        var tbName = Text(_s.TxMyName, v => _s.TxMyName = v, 60);
        var tbQth = Text(_s.TxMyQth, v => _s.TxMyQth = v, 60);
        var tbRig = Text(_s.TxMyRig, v => _s.TxMyRig = v, 60);
        var tbAnt = Text(_s.TxMyAntenna, v => _s.TxMyAntenna = v, 60);
        var tbPwr = Text(_s.TxMyPower, v => _s.TxMyPower = v, 60);
        var tbCty = Text(_s.TxMyCountry, v => _s.TxMyCountry = v, 60);
        var tbInf = Text(_s.TxMyAddInfo, v => _s.TxMyAddInfo = v, 60);

        // Nagłówek kolumn nad siatką makr (jeden wspólny dla wszystkich 12 wierszy, bez powtarzania na każdym przycisku).
        TextBlock Head(string key, string sv, double ui)
        {
            return new TextBlock { Text = T(key, sv), FontSize = 12, Opacity = 0.7, Width = ui, Margin = new Thickness(0, 4, 0, 0), TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
        }
        Row("txMyName", "Imię  <NAME>", "", tbName, null);
        Row("txMyQth", "QTH  <QTH>", "", tbQth, null);
        Row("txMyRig", "Radio  <RIG>", "", tbRig, null);
        Row("txMyAnt", "Antena  <ANTENNA>", "", tbAnt, null);
        // Stored as typed; the row text shows how the macro spells it out.
        Row("txMyPwr", "Moc [W]  <POWER>", "W makrze jako „PWR=100W”.", tbPwr, null);
        Row("txMyCountry", "Kraj  <COUNTRY>", "", tbCty, null);
        Row("txMyInfo", "Dodatkowo  <MY_ADD_INFO>", "", tbInf, null);
        // Marks page 10, the macro page, as a sub-page in the same way.
        _subPages.Add(_pages.Count);

        // --- Makra F1–F12 ---
        Add("pgTxMacros", "Makra F1–F12", "", null);
        _cur.Children.Add(Note(T("txMacrosNote", "Nazwa na przycisku i treść. Znaczniki jak w DalvoBex:") + " " + string.Join(" ", TxMacros.Tokens)));
        // Twelve name and text boxes shared by both sets; switching sets refills them from the
        // buffers instead of creating new boxes.
        names = new TextBox[12];
        texts = new TextBox[12];
        // Dwa zestawy makr: 0 = zwykłe QSO, 1 = zawody.
        curSet = _s.ContestOn ? 1 : 0;
        // Index 0 is always the normal set and index 1 the contest set. The `TxMacro*` arrays hold
        // whichever set is active: with contest off, set 0 comes from `TxMacroNames` and set 1
        // from `ContestMacroNames`.
        bufN = [[.. (_s.ContestOn ? _s.NormalMacroNames : _s.TxMacroNames)], [.. (_s.ContestOn ? _s.TxMacroNames : _s.ContestMacroNames)]];
        bufT = [[.. (_s.ContestOn ? _s.NormalMacroTexts : _s.TxMacroTexts)], [.. (_s.ContestOn ? _s.TxMacroTexts : _s.ContestMacroTexts)]];
        bufC = [[.. (_s.ContestOn ? _s.NormalMacroColors : _s.TxMacroColors)], [.. (_s.ContestOn ? _s.TxMacroColors : _s.ContestMacroColors)]];
        swatches = new Button[12];
        var rbNormal = new RadioButton { Content = T("txSetNormal", "Zwykłe QSO"), GroupName = "macroSet", IsChecked = curSet == 0 };
        rbSetC = new RadioButton { Content = T("txSetContest", "Zawody"), GroupName = "macroSet", IsChecked = curSet == 1 };
        // `_setupCx` stays raised for the whole `SwitchSet` call and is cleared in finally even if
        // it throws; the note is refreshed only after the flag is down.
        rbSetC.IsCheckedChanged += (_, _) => { _setupCx = true; try { SwitchSet(rbSetC.IsChecked == true ? 1 : 0); } finally { _setupCx = false; } MacroNoteUpdate(); };
        _cur.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, Children = { new TextBlock { Text = T("txSetLabel", "Zestaw:"), FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center }, rbNormal, rbSetC } });
        _cur.Children.Add(Note(T("txSetNote", "W zawodach przyciski F1–F12 biorą zestaw „Zawody”, poza zawodami — „Zwykłe QSO”. Każdy zestaw ma swoje kolory.")));
        // On OK the visible editors are flushed into the current set's buffer first. The set of the
        // active mode goes to the live `TxMacro*` arrays and the other one to its store, as the
        // buffers were filled above, and the main window's macro bar is rebuilt if it exists.
        _apply.Add(() => { bufN[curSet] = [.. names.Select(c => c.Text ?? "")]; bufT[curSet] = [.. texts.Select(c => c.Text ?? "")]; bufC[curSet] = [.. bufC[curSet]];
            int live = _s.ContestOn ? 1 : 0;
            _s.TxMacroNames = [.. bufN[live]]; _s.TxMacroTexts = [.. bufT[live]]; _s.TxMacroColors = [.. bufC[live]];
            if (_s.ContestOn) { _s.NormalMacroNames = [.. bufN[0]]; _s.NormalMacroTexts = [.. bufT[0]]; _s.NormalMacroColors = [.. bufC[0]]; }
            else { _s.ContestMacroNames = [.. bufN[1]]; _s.ContestMacroTexts = [.. bufT[1]]; _s.ContestMacroColors = [.. bufC[1]]; }
            MainWindow.Instance?.BuildTxMacros(); });

        // Nagłówki kolumn dla siatki makr (Kolor / Nazwa / Makro) nad wierszami bezpośrednio pod przyciskami.
        _cur.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { new TextBlock { Width = 34 }, Head("txHdrColor", "Kolor", 42), Head("txHdrName", "Nazwa", 138), Head("txHdrText", "Makro", double.NaN) } });
        // Builds twelve rows labelled F1–F12; k is copied so each row's closures keep their own
        // index.
        for (int i = 0; i < 12; i++)
        {
            int k = i;
            names[k] = new TextBox { Text = bufN[curSet][k], MaxLength = 20, Width = 130, Margin = new Thickness(0, 0, 8, 0) };
            texts[k] = new TextBox { Text = bufT[curSet][k], MaxLength = 250 };
            // The getter reads `bufC[curSet][k]` at call time, so after a set switch the same
            // swatch shows the other set's color. The setter also applies the color to the main
            // window's button when k is the current macro.
            swatches[k] = ColorPicker(() => bufC[curSet][k], v => { bufC[curSet][k] = v; ApplyMacroColor(curMacroIdx == k, v); });
            var row = new DockPanel();
            var lb = new TextBlock { Text = $"F{k + 1}", Width = 34, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeight.Medium };
            // Label, swatch and name are docked left in that order, and the macro text added last
            // fills the rest of the row.
            DockPanel.SetDock(lb, Dock.Left);
            DockPanel.SetDock(swatches[k], Dock.Left);
            DockPanel.SetDock(names[k], Dock.Left);
            row.Children.Add(lb);
            row.Children.Add(swatches[k]);
            row.Children.Add(names[k]);
            row.Children.Add(texts[k]);
            _cur.Children.Add(row);
        }
        // Remembers the position right after the twelve rows, so the buttons and info text can be
        // inserted there later, ahead of the options panel added next.
        int at = _cur.Children.Count;
        // Opcje przycisków makr.
        var cbOnTx = Check(_s.TxMacroListOnTx, v => _s.TxMacroListOnTx = v);
        // These captions are read from the MainWindow section, so the texts match the same options
        // in the main window.
        cbOnTx.Content = App.Lang.Get("MainWindow", "txOptMacroOnTx", "Otwieraj okno makr przy starcie i przy włączeniu nadawania");
        var cbFKeys = Check(_s.TxShowFKeys, v => _s.TxShowFKeys = v);
        cbFKeys.Content = App.Lang.Get("MainWindow", "txOptFKeys", "Pokazuj przyciski F1–F12 w głównym oknie");
        var cbBig = Check(_s.TxBigMacros, v => _s.TxBigMacros = v);
        cbBig.Content = T("txBigMacros", "Duże przyciski F1–F12 (większy napis, do 4 rzędów)");
        _cur.Children.Add(new StackPanel { Spacing = 0, Margin = new Thickness(0, 6, 0, 0), Children = { cbOnTx, cbFKeys, cbBig } });
        txInfo = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.85 };
        var restore = new Button { Content = T("txRestore", "Przywróć domyślne makra tego zestawu") };
        // Resets only the current set, and only in the buffers and editors. The contest set gets
        // the contest defaults, and nothing is stored until OK.
        restore.Click += (_, _) =>
        {
            var d = curSet == 1 ? TxMacros.ContestDefaults : TxMacros.Defaults;
            bufN[curSet] = [.. d.Select(x => x.Fkey)];
            bufT[curSet] = [.. d.Select(x => x.Macro)];
            bufC[curSet] = MacroColors.Defaults();
            for (int i = 0; i < 12; i++)
            {
                names![i].Text = bufN[curSet][i];
                texts![i].Text = bufT[curSet][i];
            }
            // -1 asks `RefreshSwatches` to redraw every swatch rather than a single one.
            RefreshSwatches(-1);
        };
        var resets = new Button { Content = T("txResetColors", "Resetuj kolory tego zestawu") };
        // Resets only the colors of the current set, leaving names and texts as they are.
        resets.Click += (_, _) => { bufC[curSet] = MacroColors.Defaults(); RefreshSwatches(-1); };
        // Inserted at the saved index and then one after it, so the final order is: macro rows,
        // buttons, info text, options.
        _cur.Children.Insert(at, new WrapPanel { Orientation = Orientation.Horizontal, Children = { restore, resets }, ItemSpacing = 10, LineSpacing = 6 });
        _cur.Children.Insert(at + 1, txInfo); // opis za przyciskami

        // --- Zawody ---
        Add("pgContest", "Zawody",
            "Tryb zawodów: pola „Wysł.” i „Odebr.” w panelu QSO zamiast imienia i QTH, osobny zestaw makr F1–F12 z numerem (<STX_STRING> — nasz, <SRX_STRING> — odebrany) i mniej dymków. „Zapisz QSO” niczego nie blokuje: QSO czeka w kolejce na dysku i wychodzi po kolei, nic nie ginie. DalvoBex sam włącza i wyłącza zawody i podaje nasz numer.",
            null);
        _cur.Children.Add(new WrapPanel
        {
            Orientation = Orientation.Horizontal, ItemSpacing = 6,
            Children =
            {
                new TextBlock
                {
                    Text = T("contestBestWith", "Program najlepiej współpracuje z logbookiem DalvoBex:"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = new SolidColorBrush(Color.Parse("#F5B971")),
                    FontWeight = FontWeight.SemiBold
                },
                Link("logbook.example", App.Lang.Locale.StartsWith("pl", StringComparison.OrdinalIgnoreCase)
                    ? "https://logbook.example/" : "https://logbook.example/en/")
            }
        });
        // `ContestFromRal` is cleared only when `SetContest` reports true and the new value is on.
        Row("contestOn", "Włącz zawody",
            "Przyciski F1–F12 biorą wtedy zestaw „Zawody” — ustawiasz go w „Makra F1–F12” (przełącznik „Zestaw” na górze), w każdej chwili.",
            Check(_s.ContestOn, v => { if (_s.SetContest(v) && v) _s.ContestFromRal = false; }), null);
        Row("contestName", "Nazwa zawodów",
            "Trafia do ADIF (CONTEST_ID). Podaje ją DalvoBex; wpisz sam, gdy pracujesz bez niego.",
            Text(_s.ContestName, v => _s.ContestName = v.Trim(), 40), null);
        Row("contestRal", "Współpraca z DalvoBex",
            "DalvoBex włącza i wyłącza zawody, podaje nasz numer (pole „Wysł.”) i ostrzega przed dubletem przy kliknięciu spotu. Numer podbija tylko DalvoBex — dekoder nigdy sam.",
            Check(_s.ContestRal, v => _s.ContestRal = v), null);
        // Keys 0–2 parse straight into `ContestCut`.
        Row("contestCut", "Skracaj cyfry numeru w eterze",
            "Makro z <STX_STRING> nadaje numer skrótem; w logu zawsze cyfry. Odbiór skrótów (A5 = 15) działa zawsze.",
            Pick([("0", T("contestCut0", "brak (15, 001)")), ("1", T("contestCut1", "T i N — zalecane (001 → TT1, 199 → 1NN)")), ("2", T("contestCut2", "T, A, E, N (15 → AE)"))], _s.ContestCut.ToString(), v => _s.ContestCut = int.Parse(v)), null);
        Row("contestNoQrz", "Nie pytaj QRZ w zawodach",
            "Zalecane: zaznaczone. Danymi z QRZ zarządza program logujący.",
            Check(_s.ContestNoQrz, v => _s.ContestNoQrz = v), null);
        Row("contestNoNet", "Nie odpytuj spotów i innych akcji internetowych",
            "W czasie zawodów bez pobierania spotów i podpowiedzi z internetu — nic nie zabiera uwagi ani łącza.",
            Check(_s.ContestNoNet, v => _s.ContestNoNet = v), null);
        _cur.Children.Add(Note(T("contestOff", "W trybie zawodów celowo wyłączone:")
            + "\n• " + T("contestOff1", "imię, QTH, lokator i odległość w panelu QSO (zamiast nich „Wysł.” i „Odebr.”)")
            + "\n• " + T("contestOff2", "dymki podpowiedzi")
            + "\n• " + T("contestOff3", "„Wypróbuj na próbce” i opis w pustym polu tekstu")
            + "\n• " + T("contestOff4", "spoty i podpowiedzi z internetu oraz pytania do QRZ — gdy zaznaczone opcje wyżej")));
        var logBtn = new Button { Content = new TextBlock { Text = T("contestToLogbook", "Skonfiguruj wysyłanie do programu logującego"),
            TextDecorations = TextDecorations.Underline, Foreground = new SolidColorBrush(Color.Parse("#5AA9FF")) },
            Classes = { "link" }, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand), HorizontalAlignment = HorizontalAlignment.Left };
        // Page 4 is the Logbook page (General 0, Audio 1, Decoder 2, Rig 3, Logbook 4). `_goPage`
        // is assigned only near the end of the constructor, hence the null-conditional call.
        logBtn.Click += (_, _) => _goPage?.Invoke(PageLogbook);
        _cur.Children.Add(logBtn);

        // Asystent AI: zestawienie ustawień.
        Add("pgAiPage2", "Asystent AI", "", null);
        // The page content comes entirely from `DeepAiConfigWindow.SettingsSummary`, which
        // receives this window.
        _cur.Children.Add(DeepAiConfigWindow.SettingsSummary(this));

        // Wsparcie autora — na końcu, z kodem QR.
        Add("pgSupport", "Wsparcie",
            "CW Dekoder jest darmowy. Powstaje po godzinach: trening sieci na tysiącach nagrań, zbieranie prawdziwych łączności z eteru, testy z różnym sprzętem i na różnych komputerach. Jeśli program Ci się przydaje, możesz wesprzeć jego dalszy rozwój — każda pomoc to więcej czasu na lepszy odczyt słabych sygnałów. Dziękujemy! 73, DORRARO",
            null);
        _cur.Children.Add(new TextBlock { Text = T("coffeeHead", "Postaw autorowi kawę ☕"), FontSize = 15, FontWeight = FontWeight.SemiBold });
        // QR code 180 px wide, built from this window.
        _cur.Children.Add(SupportQr(this, 180, null));
        _cur.Children.Add(Note(T("supportQr", "Zeskanuj telefonem albo kliknij:")));
        _cur.Children.Add(Link(MainWindow.SupportUrl, MainWindow.SupportUrl));
        var don = DonateButton(this);
        don.Margin = new Thickness(0, 14, 0, 0);
        _cur.Children.Add(don);

        // Układ okna: lewa lista poza paskiem przewijania — pasek siada dopiero przy treści, nie przy oknie.
        page = Math.Clamp(page, 0, _pages.Count - 1);
        // The list shows only the labels; the pages are reached by the same index.
        var navItems = _pages.Select(p => p.Item1).ToList();
        bool mayHelp = HelpPageUseful();
        // Index 6 is the recordings-for-training page. When it is not in use, a request for it
        // falls back to page 0.
        if (!mayHelp && page == PageHelp) page = 0;
        list = new ListBox { ItemsSource = navItems, Width = 200 };
        list.SelectedIndex = page;
        // Hides the list item for index 6 instead of removing it, so every other page keeps its
        // index and `_goPage(PageLogbook)` still lands on the Logbook page.
        if (!mayHelp)
            list.ContainerPrepared += (_, e) => { if (e.Index == PageHelp) e.Container!.IsVisible = false; };
        _goPage = p => list.SelectedIndex = p;
        // Each page is wrapped in its own ScrollViewer once, so the scroll position is kept when
        // the user switches back and forth.
        views = _pages.Select(p => new ScrollViewer { Content = p.Item2 }).ToList();
        // Index -1 (no selection) is ignored, so the current page stays visible.
        list.SelectionChanged += (_, _) => { if (list.SelectedIndex >= 0) _page.Content = views[list.SelectedIndex]; };
        _page.Content = views[page];
        var ok = new Button { Content = App.Lang.G("OK", "OK"), IsDefault = true, MinWidth = 80, Classes = { "green" } };
        var cancel = new Button { Content = App.Lang.G("Cancel", "Anuluj"), IsCancel = true, MinWidth = 80 };
        // Validators run before any apply delegate, so a refused dialog leaves the settings
        // exactly as they were.
        ok.Click += async (_, _) =>
        {
            // Runs the validators in registration order and stops at the first non-null message.
            var v = _validate.Select(f => f()).FirstOrDefault(e => e is not null);
            if (v is not null) { _err.Text = v; return; }
            // Keeps the language shown before the apply step (the one in use when none was
            // chosen yet), to notice a change made on the General page.
            var prev = curLang;
            foreach (var f in _apply) f();
            // A failed save is swallowed and the window still closes; the new values stay in
            // memory.
            try { _s.Save(); } catch { }
            // The comparison ignores case, so "pl-pl" versus "pl-PL" does not trigger the restart
            // notice.
            if (!string.Equals(prev, _s.Language, StringComparison.OrdinalIgnoreCase))
                await LangRestartInfo();
            // `true` tells the caller that OK was pressed, as opposed to `false` from Cancel.
            Close(true);
        };
        cancel.Click += (_, _) => Close(false);

        // The error text sits in the same row as the buttons so a failed validation shows right
        // next to OK.
        var bottom = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(14, 10), Children = { _err, ok, cancel }
        };
        var nav = new Border { Child = list, BorderThickness = new Thickness(0, 0, 1, 0), Padding = new Thickness(6),
            BorderBrush = new SolidColorBrush(Color.Parse("#3A3A3A")), Background = new SolidColorBrush(Color.Parse("#1A1A1A")) };
        // Bottom and left children are docked first; `_page`, added last, takes the remaining
        // space.
        var frame = new DockPanel();
        DockPanel.SetDock(bottom, Dock.Bottom);
        DockPanel.SetDock(nav, Dock.Left);
        frame.Children.Add(bottom);
        frame.Children.Add(nav);
        frame.Children.Add(_page);
        Content = frame;
        // Called after every page is built, once all the text lookups of this constructor have
        // run.
        App.Lang.SaveIfChanged();
        StartTrace.Mark("SW ctor koniec");

        // ----- Dekoder: multi -----

        // Station limit of the saved profile for the model now in `_s` (4 without a measurement). Item k
        // of the station pick is k stations, so a pick above the limit is brought down to it; run from
        // the model's apply step, this keeps the cap that the pick's own apply step stores within reach.
        void MultiLimit()
        {
            var hw = HardwareProfile.Parse(_s.HwProfile);
            int lim = Math.Max(1, (hw is null ? null : ModelText.Multi(hw, _s.Model, _s.Accel))?.Streams ?? 4);
            if (multiMaxPick.SelectedIndex > lim) multiMaxPick.SelectedIndex = lim;
            Rebuild();
        }

        // Records the multi switch and the station cap it goes with (0 = automatic) in the program log.
        void MultiGo(int max) => AppLog.Add("ustawienia", _s.MultiMode
            ? "multi włączone, najwięcej stacji: " + (max > 0 ? max.ToString() : "automatycznie")
            : "multi wyłączone");

        // Re-derives the multi notes from the saved profile; does nothing before the notes exist.
        void Rebuild() => multiRefresh?.Invoke();

        // "Not available" under the multi switch when the measured computer reads one station only, and
        // under the station pick the reason of a limit below 4. Without a measurement both stay hidden.
        void RefreshMultiNote(HardwareProfile? hw)
        {
            var m = hw is null ? null : ModelText.Multi(hw, _s.Model, _s.Accel);
            multiWhy.IsVisible = m is { Streams: < 2 };
            multiMaxWhy.IsVisible = m is { Streams: >= 2 and < 4 };
            if (m is { } x)
                multiMaxWhy.Text = T("multiMaxWhy", "Więcej niż # stacji naraz ten komputer nie udźwignie (pomiar wydajności sprzętu).")
                    .Replace("#", $"{x.Streams}");
        }

        // ----- Dekoder: wydajność sprzętu -----

        // Measures the hardware on demand, like „Zmierz ponownie” at start: the graphics card is tried
        // again, and the profile is stored with acceleration back on automatic (one result ranks both).
        // Progress goes to `info`; the button stays disabled and says so until the measurement ends.
        async Task MeasureHw(Button b, TextBlock info, ComboBox acc)
        {
            var dir = MainWindow.ModelDir();
            if (dir is null) { info.Text = T("hwNoModel", "Nie znaleziono modelu sieci — nie ma czego mierzyć."); return; }
            var caption = b.Content;
            b.IsEnabled = false;
            b.Content = T("hwMeasuring", "Mierzę…");
            info.Text = T("hwWait2", "mierzę wydajność komputera… (ok. 20–60 s; także ile stacji naraz)");
            _s.GpuBlocked = false; _s.GpuBlockedSig = ""; _s.GpuUnusableSig = "";
            int th = MainWindow.NetThreads(), mx = MainWindow.MaxThreads();
            var main = MainWindow.Instance!;
            // Progress is posted from the measuring thread and may arrive after the result: then it is dropped.
            bool running = true;
            try
            {
                var p = await Task.Run(() => MeasureInProcess(dir, th, mx, main,
                    m => Dispatcher.UIThread.Post(() => { if (running) info.Text = m; })));
                running = false;
                _s.HwProfile = p.Serialize();
                _s.Accel = Acceleration.Auto;
                acc.SelectedIndex = 0;
                try { _s.Save(); } catch { }
                HwFill();
                multiRefresh?.Invoke();
            }
            catch (Exception ex)
            {
                running = false;
                App.LogError("model", ex);
                info.Text = T("hwFail", "pomiar się nie udał — program wybierze model przy nasłuchu") + " (" + ex.Message + ")";
            }
            finally { b.Content = caption; b.IsEnabled = true; }
        }

        // The verdict for the saved profile, its multi sentence and, with a graphics card present, why
        // the card is off or uncertain — the same text as the start wizard's hardware page.
        void HwFill()
        {
            var p = HardwareProfile.Parse(_s.HwProfile);
            try
            {
                hwInfo.Text = p is null
                    ? T("hwNone", "Jeszcze nie zmierzono — program zmierzy przy pierwszym nasłuchu albo po kliknięciu przycisku.")
                    : ModelText.Verdict(p, _s.Accel) + "\n" + ModelText.MultiVerdict(p, _s.Accel);
            }
            catch (InvalidOperationException) { hwInfo.Text = T("hwNoPlan", "Zmierzony profil nie pasuje do wybranego przyspieszenia — zmierz ponownie."); }
            if (_s.GpuBlocked && CwNet.GpuAvailable) hwInfo.Text += "\n" + ModelText.GpuBlockedNote;
            else if (p?.GpuBusy == true && CwNet.GpuAvailable) hwInfo.Text += "\n" + ModelText.GpuBusyNote;
        }

        // ----- Radio (CAT) -----

        // Rig rows only while rig reading is on; OmniRig's number for the OmniRig backend, the rigctld
        // address, port and HamlibStarter link for Hamlib; the CW pitch with tuning from the program on.
        void RigRowsVisibility()
        {
            bool on = rigOn.IsChecked == true;
            bool omni = backend.SelectedIndex == 1;
            rBackend.IsVisible = rigWarn.IsVisible = rTest.IsVisible = rTune.IsVisible = on;
            rOmni.IsVisible = on && omni;
            rHost.IsVisible = rPort.IsVisible = lHamlib.IsVisible = on && !omni;
            rPitch.IsVisible = on && tuneOn.IsChecked == true;
        }

        // ----- Logbook -----

        // Two enabled logger targets on one address and port would both land in one program; the
        // Logbook text asks for a port per program. Reads the rows, since validation runs before apply.
        string? DuplicateTargetError()
        {
            var dup = rowsT.Where(x => x.On.IsChecked == true)
                .Select(x => (Host: string.IsNullOrWhiteSpace(x.Host.Text) ? "127.0.0.1" : x.Host.Text.Trim().ToLowerInvariant(),
                    Port: (int)(x.Port.Value ?? 2237)))
                .GroupBy(x => x).FirstOrDefault(g => g.Count() > 1);
            return dup is null ? null
                : string.Format(T("tgSamePort", "Dwa programy logujące mają ten sam adres i port ({0}:{1}) — każdy program potrzebuje własnego portu."),
                    dup.Key.Host, dup.Key.Port);
        }

        // ----- Nagrania do nauki -----

        // Asks the collection server for the state of „Nadaj test do nauki” once the window is open.
        async void HelpStateRefresh(object? sender, EventArgs e) => await RefreshHelpState(helpState, stOk, stOff);

        // ----- Nadawanie -----

        // Hand style: the slider and its value only with the style on; the value in whole percent.
        void UpdHand()
        {
            bool on = cbHand.IsChecked == true;
            slHand.IsEnabled = on;
            tbHand.Opacity = on ? 1 : 0.5;
            tbHand.Text = $"{(int)(slHand.Value + 0.5)} %";
        }

        // Rows that belong to the chosen keying method: port and lines for DTR / RTS, the keyer's port and
        // the DORRARO switch for WinKeyer, live sending for all but Hamlib, hand style where the program
        // shapes the dots itself (DTR / RTS, DORRARO keyer).
        void SerialRowsVisibility()
        {
            bool com = rbCom.IsChecked == true, wk = rbWk.IsChecked == true;
            foreach (var r in serialRows) r.IsVisible = com;
            wkRow.IsVisible = wkOwnRow.IsVisible = wk;
            liveRow.IsVisible = rbHamlib.IsChecked != true;
            handRow.IsVisible = com || (wk && cbWkOwn.IsChecked == true);
        }

        // ----- Makra F1–F12 -----

        // The note under the buttons: which set the editors hold and whether F1–F12 use it now.
        void MacroNoteUpdate()
        {
            txInfo.Text = (curSet == 1
                    ? T("txInfoContest", "Zestaw „Zawody”: przyciski F1–F12 biorą go, gdy zawody są włączone.")
                    : T("txInfoNormal", "Zestaw „Zwykłe QSO”: przyciski F1–F12 biorą go poza zawodami."))
                + " " + (curSet == (_s.ContestOn ? 1 : 0) ? T("txInfoInUse", "Teraz w użyciu.") : T("txInfoIdle", "Teraz nieużywany."));
        }

        // Keeps what the editors hold in the outgoing set's buffers and shows the other set.
        void SwitchSet(int set)
        {
            if (set == curSet) return;
            bufN[curSet] = [.. names.Select(c => c.Text ?? "")];
            bufT[curSet] = [.. texts.Select(c => c.Text ?? "")];
            curSet = set;
            for (int i = 0; i < names.Length; i++)
            {
                names[i].Text = bufN[curSet][i];
                texts[i].Text = bufT[curSet][i];
            }
            RefreshSwatches(-1);
        }

        // A picked colour waits in `bufC` until OK; the note under the buttons says so, naming the key when
        // it is the row marked current.
        void ApplyMacroColor(bool current, string hex)
        {
            var what = MacroColors.Normalize(hex).Length > 0 ? T("txColorSet", "Kolor wybrany") : T("txColorNone", "Bez koloru");
            txInfo.Text = (current ? $"F{curMacroIdx + 1}: " : "") + what + " — " + T("txColorOk", "przyciski w głównym oknie zmienią się po OK.");
        }

        // Redraws swatch `idx` from the shown set's colours, or every swatch for -1.
        void RefreshSwatches(int idx)
        {
            for (int i = 0; i < swatches.Length; i++)
                if (idx < 0 || i == idx) SwatchShow(swatches[i], bufC[curSet][i]);
        }
    }
}
