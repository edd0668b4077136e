/*
 * Writes decoded lines to a daily text log and runs the startup attention cues. At startup,
 * StartupBlinks counts the start, makes the About button blink when a newer release is already
 * known, and triggers a weekly release check. WeeklyUpdateCheck stores its result in the settings
 * so the next start can use it. UpdateTip shows the update tooltip once per run.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using CwDecoder.Core;
using CwDecoder.Core.Settings;

namespace CwDecoder.App
{
    public partial class MainWindow
    {
        private void OpenLog()
        {
            // Any failure to create the folder or open the file leaves `_log` null, which silently
            // turns WriteLog off.
            if (!App.Settings.TextLogEnabled) return;
            try
            {
                var dir = AppSettings.Resolve(App.DataDir, App.Settings.TextLogFolder);
                Directory.CreateDirectory(dir);
                // The file name takes the UTC date at the moment of opening. The file is opened in
                // append mode with AutoFlush, so each line reaches the file as soon as it is
                // written.
                _log = new StreamWriter(Path.Combine(dir, $"cw_{DateTime.UtcNow:yyyy-MM-dd}.txt"), append: true) { AutoFlush = true };
            }
            catch { _log = null; }
        }

        private void WriteLog(Engine.TLine line)
        {
            if (_log == null || line.Words.Count == 0) return;
            // When a rig is attached, its frequency is added as a prefix in kHz with one decimal:
            // 7025300 Hz becomes "7025.3 kHz  ".
            var freq = _rig is { } r ? $"{r.FreqHz / 1000.0:0.0} kHz  " : "";
            try { _log.WriteLine(freq + Engine.Transcript.LogLine(line, App.Settings.UncertainBelow)); }
            catch { }
        }

        // ---- uruchomienie aplikacji: mignij „O programie” i „Pomoc” ----
        private static string? BlinkArg()
        {
            var a = Environment.GetCommandLineArgs();
            var i = Array.IndexOf(a, "--blink-test");
            // Returns the argument after "--blink-test", or null when the flag is missing or is
            // the last argument.
            return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
        }

        private void StartupBlinks()
        {
            var test = BlinkArg();
            // A blink test always runs. Otherwise the cues run only on a plain start without
            // ShotOnly.
            if (test == null && (ShotOnly || !App.PlainStart())) return;    // --shot i --port/--source nie budzą
            var s = App.Settings;
            if (test == null) { s.Starts++; try { s.Save(); } catch { } }   // --blink-test nie liczy uruchomień
            // klik gasi mignięcie
            btnAbout.Click += (_, _) => { _blinkAbout = false; BlinkTick(); };
            btnHelp.Click += (_, _) => { _blinkHelp = false; BlinkTick(); };
            _blinkHelp = false;
            // About blinks when the stored latest release is newer than the running version, or
            // when the test asks for "about". Help starts off.
            _blinkAbout = Newer(s.UpdLatest) || test == "about";
            _blinkHelpUntil = _blinkAboutUntil = DateTime.UtcNow.AddSeconds(5);
            BlinkStart();
            if (_blinkAbout) _ = UpdateTip();
            if (test == null) _ = WeeklyUpdateCheck();
        }

        private static bool Newer(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return false;
            // An empty value or a failed comparison counts as not newer.
            try { return Versions.Compare(v, AppInfo.Version) > 0; } catch { return false; }
        }

        /// <summary>Raz na 7 dni sprawdź najnowszą wersję; gdy jest nowsza — mignij „O programie” i pokaż dymek.</summary>
        private async System.Threading.Tasks.Task WeeklyUpdateCheck()
        {
            var s = App.Settings;
            // An unparseable or missing timestamp lets the check run. A check inside the last 7
            // days skips it.
            if (DateTime.TryParse(s.UpdLastCheckUtc, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var last) &&
                DateTime.UtcNow - last < TimeSpan.FromDays(7)) return;
            await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(30));          // nie w chwili startu
            var rel = await Engine.UpdateCheck.LatestAsync();
            // When no release is returned, the time is not recorded, so the next start tries
            // again.
            if (rel == null) return;
            // The time is written in the "o" round-trip format, which the invariant parse above
            // reads back as UTC.
            s.UpdLastCheckUtc = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            s.UpdLatest = rel;
            try { s.Save(); } catch { }
            if (Newer(rel))
            {
                _blinkAbout = true;
                _blinkAboutUntil = DateTime.UtcNow.AddSeconds(5);
                BlinkStart();
                UpdateTip();
            }
        }

        /// <summary>Jedno pokazanie dymka przy „O programie”; po 5 s zamknij go i przywróć poprzednią podpowiedź.</summary>
        private async System.Threading.Tasks.Task UpdateTip()
        {
            if (_updTipShown) return;
            // The tooltip is shown once per run, even when both startup and the weekly check ask
            // for it.
            _updTipShown = true;                                                     // pojedyncze jest w spec
            var old = ToolTip.GetTip(btnAbout);                                      // poprzednia podpowiedź
            ToolTip.SetTip(btnAbout, T("updAvailTip", "Jest dostępna aktualizacja, kliknij"));
            ToolTip.SetIsOpen(btnAbout, true);
            AppLog.Add("aktualizacja", "dymek przy „O programie” otwarty: " + ToolTip.GetIsOpen(btnAbout));
            await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(5));
            ToolTip.SetIsOpen(btnAbout, false);                                      // jawne zamknięcie dymka (klik zostaje)
            // The tooltip the button had before is restored after five seconds.
            ToolTip.SetTip(btnAbout, old);
        }
    }
}
