/*
 * Reports the end of a CW keying test back to the window. Finish can be called off the window
 * thread: it packs the run and an optional reason into a TestCwDone and posts Apply to the UI
 * thread, which disposes the keyer, re-enables the panel's test control and writes the status
 * line.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using CwDecoder.Core.Tx;

namespace CwDecoder.App;

/// <summary>Okno ustawień.</summary>
public sealed partial class SettingsWindow : Window
{
    /// <summary>Test CW: po zakończeniu nadawania zwalnia klucz linii
    /// i zgłasza wynik w oknie (na wątku okna).</summary>
    private sealed class TestCwRun {

        public string p;

        public LineKeyer keyer;

        public KeyLine k;

        public SettingsWindow.pv panel;

        internal void Finish(string why)
        {
            // A separate object carries the run and the reason, so the posted callback still has
            // them after Finish returns.
            SettingsWindow.TestCwDone done = new SettingsWindow.TestCwDone();
            done.run = this;
            done.why = why;
            Dispatcher.UIThread.Post(done.Apply);
        }

    }

    private sealed class TestCwDone
    {

        public string why;

        public SettingsWindow.TestCwRun run;

        internal void Apply()
        {
            TestCwRun run = this.run;

            run.keyer.Dispose();
            run.panel.test.IsEnabled = true;
            // A null reason means success and shows the localized done message; any other reason
            // is shown as it is.
            run.panel.state.Text = ((why == null) ? string.Format(run.panel.dfs.T("txTestCwDone", "Test CW nadany: {0}, linia klucza {1}."), run.p, run.k.ToString().ToUpperInvariant()) : why);
        }

    }
}
