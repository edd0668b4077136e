/*
 * Declares two private enums nested in the window: a four-value mode and a bit-flag set whose
 * values can be combined.
 */
using Avalonia.Controls;

namespace CwDecoder.App;

public partial class MainWindow : Window
{
    private enum FMode
    {
        Idle = 0,
        Play = 1,
        Fast = 2,
        Final = 3,
    }

    [Flags]
    private enum Lg
    {
        None = 0,
        Call = 1,
        Fixed = 2,
        Weak = 4,
        Grey = 8,
        Hidden = 16,
    }
}
