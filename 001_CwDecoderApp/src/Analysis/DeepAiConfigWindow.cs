/*
 * Builds a settings dialog for an outside command-line AI helper and writes its choices to the app
 * settings and to prompt files. The constructor creates the shared controls (the on/off box, the
 * command field and the two prompt editors). It then builds every page once and shows one at a
 * time beside a list on the left. Tool pages only fill in the command field and the check box. The
 * Test page writes the edited prompt to disk before each run. OK saves the settings and both
 * prompts, while Cancel writes back the prompt texts the window opened with.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using CwDecoder.Core.Settings;
using Avalonia.Input.Platform;

namespace CwDecoder.App.Analysis;

/// <summary>Window for configuring the optional external AI assistant (command line tool).</summary>
public sealed class DeepAiConfigWindow : Window
{
    /// <summary>
    /// Looks up a localized string in the "DeepWindow" section, with the given Polish text as the
    /// fallback when the key is missing.
    /// </summary>
    private static string T(string key, string def) => App.Lang.Get("DeepWindow", key, def);

    /// <summary>
    /// Status colours: grey for neutral or pending text, green for success, red for failure and
    /// amber for warnings.
    /// </summary>
    private static readonly IBrush Grey = new SolidColorBrush(Color.Parse("#A8A8A8"));
    private static readonly IBrush Good = new SolidColorBrush(Color.Parse("#A8E07E"));
    private static readonly IBrush Bad = new SolidColorBrush(Color.Parse("#FF8A7A"));
    private static readonly IBrush Warn = new SolidColorBrush(Color.Parse("#F0C060"));
    /// <summary>
    /// A list of fallback families, so prompt editors and commands stay monospaced on Windows,
    /// macOS and Linux.
    /// </summary>
    private static readonly FontFamily Mono = new("Consolas, Menlo, monospace");

    /// <summary>
    /// One supported tool. The install commands are chosen by OS, Command is what "Use this tool"
    /// puts in the command field, and LoginCmd is run in a terminal. Node adds a Node.js download
    /// step, Tested false adds a "(beta)" suffix and a warning, and the Note pair is shown only
    /// when both parts are set.
    /// </summary>
    private sealed record Tool(string Name, string InstallWin, string InstallUnix, string Command,
        string LoginCmd, string LoginKey, string LoginDef, string Docs, bool Node, bool Tested,
        string? NoteKey = null, string? NoteDef = null);

    /// <summary>Supported command line tools: install, login and documentation details.</summary>
    private static readonly Tool[] Tools =
    {
        new("Claude (Anthropic)",
            "irm https://claude.ai/install.ps1 | iex",
            "curl -fsSL https://claude.ai/install.sh | bash",
            "claude",
            "claude", "cfgLoginClaude",
            "„Zaloguj się” otwiera narzędzie w oknie: zaloguj się kontem w przeglądarce, potem wpisz /exit i zamknij okno.",
            "https://docs.claude.com/en/docs/claude-code/setup",
            Node: false, Tested: true),
        new("Gemini (Google)",
            "npm install -g @google/gemini-cli",
            "npm install -g @google/gemini-cli",
            "gemini",
            "gemini", "cfgLoginGemini",
            "„Zaloguj się” otwiera narzędzie w oknie: wybierz „Sign in with Google”, zatwierdź w przeglądarce, potem wpisz /quit i zamknij okno.",
            "https://github.com/google-gemini/gemini-cli",
            Node: true, Tested: false,
            NoteKey: "cfgGeminiNote", NoteDef:
                "Uwaga: według Google od 18.06.2026 Gemini CLI jest dla kont płatnych (dla darmowych i Google One zastąpiło je Antigravity CLI). Z darmowym kontem może nie działać."),
        new("ChatGPT (OpenAI Codex)",
            "powershell -ExecutionPolicy ByPass -c \"irm https://chatgpt.com/codex/install.ps1 | iex\"",
            "curl -fsSL https://chatgpt.com/codex/install.sh | sh",
            "codex exec --skip-git-repo-check -",
            "codex login", "cfgLoginCodex2",
            "„Zaloguj się” otwiera okno logowania: zaloguj się kontem ChatGPT w przeglądarce (plan Plus, Pro, Business, Edu albo Enterprise — tak podaje instrukcja OpenAI) i zatwierdź; gdy okno napisze, że jesteś zalogowany, zamknij je.",
            "https://github.com/openai/codex",
            Node: false, Tested: false),
    };

    /// <summary>
    /// These four controls exist once and are reused by every page that shows them. Editing the
    /// command on a tool page is therefore what the General page and the Test page see.
    /// </summary>
    private readonly Avalonia.Controls.CheckBox _on;
    private readonly TextBox _path;
    private readonly TextBox _pFix, _pExplain;

    public DeepAiConfigWindow()
    {
        var s = App.Settings;
        Title = T("cfgTitle3", "Asystent AI — konfiguracja");
        Width = 900; Height = 640; MinWidth = 640; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = DeepWindow.Bg;

        _on = new Avalonia.Controls.CheckBox
        {
            Content = T("cfgOn2", "Asystent AI po odczycie programu"),
            IsChecked = s.DeepAi,
            FontWeight = FontWeight.SemiBold,
        };
        _path = new TextBox { Text = s.DeepAiPath, Width = 360 };
        // The prompt editors start from DeepAi.CurrentPrompt. The starting texts are kept below,
        // so Cancel can undo prompt files written during a test run.
        _pFix = PromptBox(DeepAi.Kind.Fix);
        _pExplain = PromptBox(DeepAi.Kind.Explain);
        var startFix = _pFix.Text ?? "";
        var startExplain = _pExplain.Text ?? "";

        // Navigation on the left, one page at a time on the right.
        var pages = new List<(string Name, Func<Control> Make)>
        {
            (T("cfgPgGeneral2", "Asystent AI"), General),
        };
        // foreach gives each iteration its own t, so each tool page lambda builds the page for its
        // own tool.
        foreach (var t in Tools) pages.Add((t.Name + (t.Tested ? "" : " (beta)"), () => ToolPage(t)));
        pages.Add((T("cfgOther", "Inne narzędzie"), OtherPage));
        pages.Add((T("cfgPgFix", "Polecenie: poprawa"), () => PromptPage(DeepAi.Kind.Fix)));
        pages.Add((T("cfgPgExplain", "Polecenie: po ludzku"), () => PromptPage(DeepAi.Kind.Explain)));
        pages.Add((T("cfgPgTest", "Test"), TestPage));

        // Every page is built here, once, and each is wrapped in a padded ScrollViewer. Switching
        // pages only swaps the content, so text typed on a page survives moving away and back.
        var built = pages.Select(p => (Control)new ScrollViewer
        {
            Content = new Avalonia.Controls.Border { Padding = new Thickness(18, 14), Child = p.Make() },
        }).ToList();

        var list = new ListBox
        {
            ItemsSource = pages.Select(p => p.Name).ToList(),
            Width = 230,
            SelectedIndex = 0,
        };
        list.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 when nothing is selected, and the guard keeps the current page
            // instead of indexing out of range.
            if (list.SelectedIndex >= 0) _page.Content = built[list.SelectedIndex];
        };
        // _page is a field initializer, so it already exists here even though it is declared
        // further down.
        _page.Content = built[0];

        var ok = new Button { Content = App.Lang.G("OK", "OK"), IsDefault = true, MinWidth = 80 };
        ok.Classes.Add("green");
        var cancel = new Button { Content = App.Lang.G("Cancel", "Anuluj"), IsCancel = true, MinWidth = 80 };
        var saved = false;
        ok.Click += (_, _) =>
        {
            s.DeepAi = _on.IsChecked == true;
            // An empty or whitespace command is stored as "claude", the same fallback the summary
            // text shows. For example, "  " is saved as "claude".
            s.DeepAiPath = (_path.Text ?? "").Trim() is { Length: > 0 } p ? p : "claude";
            // A failure to save the settings is ignored, so the prompts are still saved and the
            // window still closes.
            try { s.Save(); } catch { }
            SavePrompt(DeepAi.Kind.Fix, _pFix.Text ?? "");
            SavePrompt(DeepAi.Kind.Explain, _pExplain.Text ?? "");
            saved = true;
            Close();
        };
        cancel.Click += (_, _) => Close();
        // The Test page saves prompts to their files before each run, so closing without OK, by
        // Cancel or the window's own button, writes the starting texts back to leave the files as
        // they were.
        Closed += (_, _) =>
        {
            if (saved) return;
            // the prompts are reverted too
            SavePrompt(DeepAi.Kind.Fix, startFix);
            SavePrompt(DeepAi.Kind.Explain, startExplain);
        };

        var buttons = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(14, 8, 14, 12),
            Children = { ok, cancel },
        };

        // The docked children are added first so they take the bottom and left edges; the last
        // child, the page host, fills the space left over.
        var root = new DockPanel();
        DockPanel.SetDock(buttons, Dock.Bottom);
        DockPanel.SetDock(list, Dock.Left);
        root.Children.Add(buttons);
        root.Children.Add(new Avalonia.Controls.Border { Child = list, Margin = new Thickness(10, 10, 0, 0) });
        root.Children.Add(_page);
        Content = root;
    }

    /// <summary>Summary block for the main settings dialog: state + configure button.</summary>
    internal static Control SettingsSummary(Window owner)
    {
        var state = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold };
        // Rebuilds the status line from the current settings. It is called once now and again
        // after the dialog closes, so changes made with OK show up at once.
        void Refresh()
        {
            var s = App.Settings;
            state.Text = s.DeepAi
                ? string.Format(T("sumOn", "Włączone. Polecenie: {0}"),
                    s.DeepAiPath.Trim().Length > 0 ? s.DeepAiPath.Trim() : "claude")
                : T("sumOff", "Wyłączone. Włączysz w „Konfiguruj…”.");
            state.Foreground = s.DeepAi ? Good : Grey;
        }
        Refresh();

        var btn = new Button { Content = T("sumConfigure", "Konfiguruj…"), HorizontalAlignment = HorizontalAlignment.Left };
        btn.Click += async (_, _) =>
        {
            // ShowDialog blocks this handler until the window closes, so Refresh runs after OK or
            // Cancel has already written its changes.
            await new DeepAiConfigWindow().ShowDialog(owner);
            Refresh();
        };

        return new StackPanel
        {
            Spacing = 10,
            Children =
            {
                new TextBlock
                {
                    Text = T("sumOptional2",
                        "Program działa w pełni bez zewnętrznego AI — dekoduje sam. Jeśli chcesz dodatkowo poprawiać, opisywać po ludzku albo tłumaczyć rozmowy, możesz włączyć asystenta AI w „Konfiguruj…”. To opcja, nie wymóg."),
                    TextWrapping = TextWrapping.Wrap,
                },
                new TextBlock
                {
                    Text = T("cfgMistakes", "Pamiętaj: AI może popełniać błędy."),
                    Foreground = Warn,
                    FontWeight = FontWeight.SemiBold,
                },
                new TextBlock
                {
                    Text = T("cfgCosts",
                        "Narzędzia AI działają na Twoim koncie: mogą być płatne i zużywać limity lub tokeny Twojego planu. Używając ich tutaj, akceptujesz to i regulamin wybranej usługi."),
                    Foreground = Warn,
                    TextWrapping = TextWrapping.Wrap,
                },
                state,
                btn,
            },
        };
    }

    private static Avalonia.Controls.TextBlock Head(string t) => new()
    {
        Text = t, FontWeight = FontWeight.SemiBold, FontSize = 16,
        Margin = new Thickness(0, 0, 0, 4),
    };

    private static Avalonia.Controls.TextBlock Sub(string t) => new()
    {
        Text = t, FontWeight = FontWeight.SemiBold, FontSize = 14,
        Margin = new Thickness(0, 8, 0, 0),
    };

    private static Avalonia.Controls.TextBlock Para(string t) => new()
    {
        Text = t, TextWrapping = TextWrapping.Wrap, Foreground = Grey,
    };

    private readonly ContentControl _page = new();

    /// <summary>
    /// A multi-line editor preloaded with the prompt currently in effect for that kind.
    /// </summary>
    private TextBox PromptBox(DeepAi.Kind k) => new()
    {
        Text = DeepAi.CurrentPrompt(k), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
        Height = 320, FontFamily = Mono, FontSize = 12,
    };

    private Control General()
    {
        var check = new Button { Content = T("cfgCheck", "Sprawdź") };
        var res = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        // The button is disabled while DeepAi.Check runs, so a second click cannot start an
        // overlapping check. It is enabled again when the check finishes.
        check.Click += async (_, _) =>
        {
            check.IsEnabled = false;
            res.Text = T("cfgChecking", "Sprawdzam…"); res.Foreground = Grey;
            // Checks the command as it is typed now, trimmed, and not the saved setting.
            var (ok, msg) = await DeepAi.Check((_path.Text ?? "").Trim());
            res.Text = ok ? T("cfgOk", "Działa:") + " " + msg
                          : T("cfgBad", "Nie działa:") + " " + msg.Split('\n')[0];
            res.Foreground = ok ? Good : Bad;
            check.IsEnabled = true;
        };

        return new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Head(T("cfgPgGeneral2", "Asystent AI")),
                new Avalonia.Controls.TextBlock
                {
                    Text = T("cfgOptional2",
                        "Program działa w pełni bez zewnętrznego AI — dekoduje sam. Jeśli chcesz dodatkowo poprawiać, opisywać po ludzku albo tłumaczyć rozmowy, możesz tu włączyć asystenta AI. To opcja, nie wymóg."),
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4),
                },
                // AI can make mistakes — and uses the user's own account
                new Avalonia.Controls.TextBlock
                {
                    Text = T("cfgMistakes", "Pamiętaj: AI może popełniać błędy."),
                    Foreground = Warn,
                    FontWeight = FontWeight.SemiBold,
                },
                new Avalonia.Controls.TextBlock
                {
                    Text = T("cfgCosts",
                        "Narzędzia AI działają na Twoim koncie: mogą być płatne i zużywać limity lub tokeny Twojego planu. Używając ich tutaj, akceptujesz to i regulamin wybranej usługi."),
                    Foreground = Warn,
                    TextWrapping = TextWrapping.Wrap,
                },
                _on,
                Sub(T("cfgNeedHead2", "Co trzeba mieć")),
                Para(T("cfgNeed2", "Konto w usłudze AI (np. Claude, Gemini, ChatGPT) z planem, który pozwala używać jej narzędzia z wiersza poleceń, i to narzędzie zainstalowane na tym komputerze. Program sam nie łączy się z żadną usługą: przekazuje tekst rozmowy (bez dźwięku) do tego narzędzia, które działa na Twoim koncie. Program nie zna i nie przechowuje haseł ani kluczy.")),
                Para(T("cfgPickTool", "Instalacja i logowanie: wybierz po lewej swoje narzędzie.")),
                Sub(T("cfgCmdHead4", "Polecenie")),
                Para(T("cfgCmd3", "Wypełnia się samo po kliknięciu „Użyj tego narzędzia” na stronie narzędzia. Możesz też wpisać pełną ścieżkę do programu albo polecenie innego narzędzia razem z opcjami.")),
                new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8,
                    Children =
                    {
                        new Avalonia.Controls.TextBlock { Text = T("cfgPath", "Polecenie:"), VerticalAlignment = VerticalAlignment.Center },
                        _path,
                        check,
                    },
                },
                res,
            },
        };
    }

    private Control ToolPage(Tool t)
    {
        // The install command and the wording ("PowerShell" or "Terminal") follow the OS the
        // program runs on.
        var isWin = OperatingSystem.IsWindows();
        var cmd = isWin ? t.InstallWin : t.InstallUnix;
        var sp = new StackPanel { Spacing = 8 };
        sp.Children.Add(Head(t.Name));
        if (!t.Tested)
        {
            sp.Children.Add(new TextBlock
            {
                Text = T("cfgBeta", "Beta — nie testowano. Sprawdź na stronie „Test”."),
                Foreground = Warn, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap,
            });
        }
        if (t.NoteKey != null && t.NoteDef != null)
        {
            sp.Children.Add(new TextBlock
            {
                Text = T(t.NoteKey, t.NoteDef), Foreground = Warn, TextWrapping = TextWrapping.Wrap,
            });
        }

        if (t.Node)
        {
            // browser install — opened only on the user's own click
            var nodeBtn = new Button { Content = T("cfgNode", "Pobierz Node.js (nodejs.org)"), Padding = new Thickness(10, 3), HorizontalAlignment = HorizontalAlignment.Left };
            nodeBtn.Click += async (_, _) =>
            {
                // Launcher and Clipboard come from the window and can be null; the pattern checks
                // skip the action instead of throwing.
                if (Launcher is { } la) await la.LaunchUriAsync(new Uri("https://nodejs.org"));
            };
            sp.Children.Add(Sub(T("cfgNodeHead", "0. Node.js")));
            sp.Children.Add(Para(T("cfgNodeNeed", "To narzędzie instaluje się przez Node.js. Jeśli go nie masz: pobierz wersję LTS, zainstaluj z domyślnymi ustawieniami i uruchom ten program ponownie.")));
            sp.Children.Add(nodeBtn);
        }

        // 1. install in a terminal window — the user watches it run
        var install = new Button { Content = T("cfgInstall", "Zainstaluj"), Padding = new Thickness(14, 4) };
        install.Classes.Add("green");
        // The install command runs in a visible terminal, not as a hidden process, so the user
        // sees its progress and any prompts it shows.
        install.Click += (_, _) => RunInTerminal(cmd);
        var copy = new Button { Content = T("cfgCopy", "Kopiuj"), Padding = new Thickness(10, 3) };
        copy.Click += async (_, _) =>
        {
            if (Clipboard is { } c) await c.SetTextAsync(cmd);
        };
        sp.Children.Add(Sub(T("cfgInstHead2", "1. Instalacja (raz)")));
        sp.Children.Add(Para(string.Format(T("cfgInstall2",
            "„Zainstaluj” otwiera okno {0} z gotowym poleceniem — poczekaj, aż skończy, i zamknij okno. Uprawnienia administratora nie są potrzebne (instalacja na Twoim koncie). Albo skopiuj polecenie i wklej je sam:"),
            isWin ? "PowerShell" : "Terminal")));
        sp.Children.Add(new WrapPanel
        {
            Children =
            {
                new Avalonia.Controls.Border { Child = install, Margin = new Thickness(0, 0, 10, 6) },
                new SelectableTextBlock { Text = cmd, FontFamily = Mono, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 6) },
                new Avalonia.Controls.Border { Child = copy, Margin = new Thickness(0, 0, 0, 6) },
            },
        });

        // 2. login in a terminal window — the user logs in with their own account
        var login = new Button { Content = T("cfgLogin2", "Zaloguj się"), Padding = new Thickness(14, 4) };
        login.Click += (_, _) =>
        {
            // Separates the program from its arguments, passes the program through DeepAi.Resolve
            // and quotes it if it contains a space. It then joins everything back with single
            // spaces before handing it to the terminal.
            var (exe0, rest) = DeepAi.Split(t.LoginCmd);
            RunInTerminal(string.Join(' ', new[] { Quote(DeepAi.Resolve(exe0)) }.Concat(rest)));
        };
        sp.Children.Add(Sub(T("cfgLoginHead2", "2. Logowanie (raz)")));
        sp.Children.Add(Para(T(t.LoginKey, t.LoginDef)));
        sp.Children.Add(login);

        // 3. use it
        var use = new Button { Content = T("cfgUse", "Użyj tego narzędzia"), Padding = new Thickness(14, 4) };
        use.Classes.Add("green");
        var used = new TextBlock { Foreground = Good, VerticalAlignment = VerticalAlignment.Center };
        // Only fills the command field and ticks the on/off box. Nothing is saved until OK; for
        // example, the "codex exec --skip-git-repo-check -" command goes into the field with its
        // options.
        use.Click += (_, _) =>
        {
            _path.Text = t.Command;
            _on.IsChecked = true;
            used.Text = T("cfgUsed", "Ustawione:") + " " + t.Command;
        };
        var docs = new Button { Content = T("cfgDocs2", "Strona narzędzia (instrukcja)"), Padding = new Thickness(10, 3) };
        docs.Click += async (_, _) =>
        {
            if (Launcher is { } l) await l.LaunchUriAsync(new Uri(t.Docs));
        };
        sp.Children.Add(Sub(T("cfgUseHead", "3. W programie")));
        sp.Children.Add(new StackPanel
        { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10, Children = { use, used } });
        sp.Children.Add(docs);
        return sp;
    }

    private Control OtherPage()
    {
        var sp = new StackPanel { Spacing = 8 };
        sp.Children.Add(Head(T("cfgOther", "Inne narzędzie")));
        sp.Children.Add(Para(T("cfgOtherHow2", "Inne narzędzie AI z wiersza poleceń: zainstaluj je i zaloguj według jego instrukcji, a na stronie „Asystent AI” wpisz jego polecenie razem z opcjami. Program podaje zadanie na wejście i czyta odpowiedź z wyjścia. Na koniec sprawdź na stronie „Test”.")));
        return sp;
    }

    /// <summary>
    /// Only paths containing a space are changed. On Windows, "C:\My Tools\x.exe" becomes "&amp;
    /// 'C:\My Tools\x.exe'", using the PowerShell call operator so the quoted path runs as a
    /// command. Elsewhere it becomes "'C:\My Tools\x.exe'".
    /// </summary>
    private static string Quote(string p) =>
        p.Contains(' ') ? (OperatingSystem.IsWindows() ? "& '" + p + "'" : "'" + p + "'") : p;

    /// <summary>Runs a command in its own visible terminal window (user watches progress).</summary>
    private static void RunInTerminal(string command)
    {
        // Failures to start the terminal are logged and not thrown, so a missing terminal program
        // leaves the dialog working.
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // NoExit: the window stays open so the user sees the result and can close it
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("powershell.exe")
                {
                    UseShellExecute = false,
                    CreateNoWindow = false,
                    ArgumentList = { "-NoExit", "-NoProfile", "-Command", command },
                });
            }
            else if (OperatingSystem.IsMacOS())
            {
                // The command is embedded in an AppleScript string literal. Backslashes are
                // doubled first and quotes escaped second; in the other order the backslashes
                // added before quotes would be doubled again. For example, say "hi" becomes say
                // \"hi\".
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("osascript")
                {
                    UseShellExecute = false,
                    ArgumentList = { "-e",
                        "tell application \"Terminal\" to do script \"" + command.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
                        "-e", "tell application \"Terminal\" to activate" },
                });
            }
            else
            {
                // "exec bash" after the command replaces the finished shell with an interactive
                // one, so the terminal window stays open and shows the result.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("x-terminal-emulator")
                {
                    UseShellExecute = false,
                    ArgumentList = { "-e", "bash", "-c", command + "; exec bash" },
                });
            }
        }
        catch (Exception e)
        {
            AppLog.Add("dokładna analiza", "terminal: " + e.Message);
        }
    }

    /// <summary>Prompt text page — editable, one per mode.</summary>
    private Control PromptPage(DeepAi.Kind k)
    {
        // The page edits the same editor the constructor made, so OK, Cancel and the Test page all
        // see its text.
        var box = k == DeepAi.Kind.Fix ? _pFix : _pExplain;
        var restore = new Button { Content = T("cfgRestore", "Przywróć domyślne"), Padding = new Thickness(10, 3) };
        // Restores the built-in default. On the Explain page a second handler is added later; it
        // runs after this one and replaces the text with the preset for the selected style.
        restore.Click += (_, _) => box.Text = DeepAi.DefaultPrompt(k);
        var sp = new StackPanel { Spacing = 8 };
        sp.Children.Add(Head(k == DeepAi.Kind.Fix
            ? T("cfgPgFix", "Polecenie: poprawa") : T("cfgPgExplain", "Polecenie: po ludzku")));
        sp.Children.Add(Para(k == DeepAi.Kind.Fix
            ? T("cfgFixWhat", "„Popraw z AI”: AI poprawia odczyt (rozcięte słowa, litery różniące się jedną kropką lub kreską), dodaje polskie znaki i wielkie litery. Znaki stacji przepisuje co do litery.")
            : T("cfgExplainWhat", "„Po ludzku (AI)”: AI opisuje zwykłym językiem, o czym jest rozmowa, i objaśnia skróty (QTH, 73, RST…). Odpowiada w języku programu ({LANGUAGE} w poleceniu).")));
        sp.Children.Add(new TextBlock
        {
            Text = T("cfgPromptWarn", "Zmieniasz na własne ryzyko — od tego zależy, czy AI nie zmyśla (np. znaków stacji do logu)."),
            Foreground = Warn, TextWrapping = TextWrapping.Wrap,
        });
        sp.Children.Add(box);
        sp.Children.Add(restore);
        // Only the Explain page gets the two style presets. Exactly one starts checked: bold when
        // the trimmed text equals the bold preset, careful otherwise, including for custom text.
        if (k == DeepAi.Kind.Explain)
        {
            var careful = new RadioButton
            {
                GroupName = "explainKind",
                Content = T("cfgExplainCareful", "Ostrożna — tylko to, co wynika z liter; nieczytelne nazywa nieczytelnym"),
                IsChecked = (box.Text ?? "").Trim() !=
                    DeepAi.ExplainBoldInstructions.Trim(),
            };
            var boldRb = new RadioButton
            {
                GroupName = "explainKind",
                Content = T("cfgExplainBold", "Śmiała — dopowiada z kontekstu, co pewnie powiedziano, zawsze z dopiskiem „(prawdopodobnie: …)”"),
                IsChecked = (box.Text ?? "").Trim() ==
                    DeepAi.ExplainBoldInstructions.Trim(),
            };
            // The handlers are added after IsChecked was set in the initializers, so building the
            // page does not overwrite the text already in the editor. Later, choosing a style
            // replaces any edits with that preset.
            careful.IsCheckedChanged += (_, _) =>
            {
                if (careful.IsChecked == true)
                    box.Text = DeepAi.ExplainInstructions;
            };
            boldRb.IsCheckedChanged += (_, _) =>
            {
                if (boldRb.IsChecked == true)
                    box.Text = DeepAi.ExplainBoldInstructions;
            };
            restore.Click += (_, _) => box.Text = boldRb.IsChecked == true
                ? DeepAi.ExplainBoldInstructions
                : DeepAi.ExplainInstructions;
            // Index 2 places the radio buttons right after the heading and the description, before
            // the warning and the editor.
            sp.Children.Insert(2, careful);
            sp.Children.Insert(3, boldRb);
        }
        return sp;
    }

    /// <summary>
    /// Empty or whitespace text, or text equal to the default after trimming, deletes the prompt
    /// file instead of writing it. For example, "   " removes the file. Any other text is written,
    /// after creating the folder if needed. Errors are logged, not thrown.
    /// </summary>
    private static void SavePrompt(DeepAi.Kind k, string text)
    {
        try
        {
            var f = DeepAi.FileOf(k);
            if (text.Trim().Length == 0 || text.Trim() == DeepAi.DefaultPrompt(k).Trim())
            {
                if (System.IO.File.Exists(f)) System.IO.File.Delete(f);
            }
            else
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(f)!);
                System.IO.File.WriteAllText(f, text);
            }
        }
        catch (Exception e)
        {
            AppLog.Add("dokładna analiza", "polecenie dla AI: " + e.Message);
        }
    }

    /// <summary>Test page: sends a sample QSO with the current settings and shows the answer.</summary>
    private Control TestPage()
    {
        var res = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12 };

        // Makes a test button for one prompt kind, and all the buttons report into the shared
        // result block.
        Avalonia.Controls.Button B(DeepAi.Kind k, string label)
        {
            var b = new Avalonia.Controls.Button { Content = label };
            b.Click += async (_, _) =>
            {
                // The button stays disabled until the run ends, whether it succeeds or fails, so
                // one button cannot start two runs at once.
                b.IsEnabled = false;
                res.Foreground = Grey; res.Text = T("cfgTesting", "Testuję (zwykle do minuty)…");
                // Writes the edited prompt to its file before the run, because only the kind is
                // passed to DeepAi.Run, not the text. This is also why Cancel writes the starting
                // text back.
                SavePrompt(k, (k == DeepAi.Kind.Fix ? _pFix : _pExplain).Text ?? "");
                try
                {
                    // The run is limited to DeepAi.Timeout by a token source that is disposed when
                    // the try block ends.
                    using var cts = new CancellationTokenSource(DeepAi.Timeout);
                    var r = await DeepAi.Run((_path.Text ?? "").Trim(), k, TestText, cts.Token);
                    res.Foreground = Good;
                    res.Text = T("cfgTestOk", "Test OK — AI zwróciło:") + "\n" + r;
                }
                catch (Exception e)
                {
                    res.Foreground = Bad;
                    // Any exception from the run shows in red, and only the first line of its
                    // message.
                    res.Text = T("cfgTestBad", "Test nie wyszedł:") + " " + e.Message.Split('\n')[0];
                }
                b.IsEnabled = true;
            };
            return b;
        }

        return new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Head(T("cfgPgTest", "Test")),
                Para(T("cfgTestWhat2", "Krótkie przykładowe QSO z typowymi błędami odczytu idzie do narzędzia z pola „Polecenie” (strona „Asystent AI”) i z obecnym poleceniem dla AI.")),
                new SelectableTextBlock
                {
                    Foreground = Grey,
                    FontFamily = Mono,
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Text = TestText,
                },
                new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8,
                    Children = { B(DeepAi.Kind.Fix, T("cfgTestFix", "Testuj poprawę")), B(DeepAi.Kind.Explain, T("cfgTestExplain", "Testuj „po ludzku”")) },
                },
                res,
            },
        };
    }

    /// <summary>
    /// A short three-turn sample in the same "time speaker: text" line format the prompts describe.
    /// It includes words split across spaces, such as "BER LIN" and "KRA KOW", and a bracketed
    /// uncertain word, so the Fix and Explain prompts both have something to work on.
    /// </summary>
    private const string TestText = "12:00:01 A: CQ CQ DE SP9XYZ SP9XYZ K\n"
        + "12:00:12 B: SP9XYZ DE DL1ABC GM UR 5NN 5NN NAME HANS HANS QTH BER LIN BER LIN HW? SP9XYZ DE DL1ABC K\n"
        + "12:00:40 A: DL1ABC DE SP9XYZ R TNX HANS UR 599 NAME JAN QTH KRA KOW KRAKOW 73 [ES] GL SK EE\n";
}
