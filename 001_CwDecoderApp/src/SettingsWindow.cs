/*
 * Reads and writes the Logbook tab's log-target rows, each a tuple of checkbox, name box, protocol
 * combo, host box and port spinner held in _logRows. LogTargetsNow builds LogTarget records from
 * the controls' current values, and SetLogTargets writes records back into them by position. Both
 * must keep the same combo-index order for protocols: 0 Wsjtx, 1 Adif, 2 DalvoBex. HelpPageUseful
 * decides from app settings and the help queue whether the Help page is listed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using CwDecoder.Core;
using CwDecoder.Core.Settings;
using CwDecoder.Core.Tx;

namespace CwDecoder.App;

/// <summary>The settings window: tabs on the left, the chosen tab's controls on the right.</summary>
public sealed partial class SettingsWindow : Window
{
    private const string Sect = "SettingsWindow";
    private string T(string key, string def) => App.Lang.Get(Sect, key, def);

    public const int PageDecoder = 2;
    public const int PageLogbook = 4;
    public const int PageRecordings = 5;
    public const int PageHelp = 6;
    public const int PageTx = 8;
    public const int PageTxMacros = 10;
    public const int PageContest = 11;

    public static SettingsWindow? Open { get; private set; }

    /// <summary>True while the Help page belongs on the page list: the help tester is on, help messages are still queued,
    /// or the help has been neither closed nor hidden.</summary>
    public static bool HelpPageUseful()
    {
        var s = App.Settings;
        if (s.HelpTester) { return true; }
        try
        {
            // Any exception while reading the queue is swallowed, so the answer falls through to
            // the closed and hidden flags.
            if (Engine.HelpSender.Queue.Pending().Count > 0) { return true; }
        }
        catch { }
        return !s.HelpClosed && !s.HelpHidden;
    }

    private readonly AppSettings _s;
    private readonly List<Action> _apply = [];
    private readonly List<Func<string>> _validate = [];
    private readonly TextBlock _err;
    private StackPanel _cur = null!;
    private readonly ContentControl _page = new();
    private Action<int> _goPage = null!;
    private readonly List<(CheckBox On, TextBox Name, ComboBox Proto, TextBox Host, NumericUpDown Port)> _logRows = [];
    private LineTester? _lineTester;

    /// <summary>The log targets as the Logbook tab's rows show them right now; a blank host means the local machine.</summary>
    public List<LogTarget> LogTargetsNow() => _logRows.Select(r =>
    {
        var name = (r.Name.Text ?? "").Trim();
        // Index 0, no selection (-1) and any unknown index all yield Wsjtx.
        var proto = r.Proto.SelectedIndex switch
        {
            1 => LogProtocol.Adif,
            2 => LogProtocol.DalvoBex,
            _ => LogProtocol.Wsjtx,
        };
        // A null port becomes 2237, and the decimal cast drops any fraction, so 2237.9 gives 2237.
        return new LogTarget(r.On.IsChecked ?? false, name, proto,
            string.IsNullOrWhiteSpace(r.Host.Text) ? "127.0.0.1" : r.Host.Text.Trim(),
            (int)(r.Port.Value ?? 2237m));
    }).ToList();

    /// <summary>Fills the Logbook tab's rows from the given targets, as many as there are rows for.</summary>
    public void SetLogTargets(IReadOnlyList<LogTarget> list)
    {
        // Extra targets beyond the row count are ignored, and rows past the list's end keep their
        // current values.
        for (var i = 0; i < _logRows.Count && i < list.Count; i++)
        {
            var (on, name, proto, host, port) = _logRows[i];
            var t = list[i];
            on.IsChecked = t.Enabled;
            name.Text = t.Name;
            proto.SelectedIndex = t.Protocol switch
            {
                LogProtocol.Adif => 1,
                LogProtocol.DalvoBex => 2,
                _ => 0,
            };
            host.Text = t.Host;
            port.Value = t.Port;
        }
    }
}
