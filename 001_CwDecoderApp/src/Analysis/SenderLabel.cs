using CwDecoder.Core.Scan;

namespace CwDecoder.App.Analysis;

/// <summary>Nadawca na początku wiersza analizy: litera stacji (A, B…) albo TX własnego nadawania.
/// Stacje tylko przy włączonym „pokazuj nadawców”, własne nadawanie zawsze.</summary>
internal static class SenderLabel
{
    public static bool Show(int op) => op == ScanLine.OwnOp || App.Settings.ShowSenders;
    public static string Head(int op) => Show(op) ? ScanReport.OpLabel(op) + ":" : "";
}
