/*
 * Sets up the live-typing path: text changes go to LiveTextChanged, a timer calls LivePump, and a
 * tunnel TextInput handler swallows one keystroke arriving before _liveSwallowUntil.
 */
using Avalonia.Input;
using Avalonia.Interactivity;
using CwDecoder.Core;
using CwDecoder.Core.Tx;

namespace CwDecoder.App;

public partial class MainWindow
{
    // tryb LIVE wyłączony
    private static bool LiveOn() => false;

    private void InitTxLive()
    {
        txTx.MaxLength = 250;
        txTx.TextChanged += (_, _) => LiveTextChanged();
        // przez chwilę po Stop połykaj wpisywany znak
        txTx.AddHandler(InputElement.TextInputEvent, (_, e) =>
        {
            if (DateTime.UtcNow < _liveSwallowUntil)
            {
                // Resetting the deadline means only the first keystroke is swallowed.
                _liveSwallowUntil = DateTime.MinValue;
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel, false);
        _liveTimer.Tick += (_, _) => LivePump();
        _liveTimer.Start();
    }
}
