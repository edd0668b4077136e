/*
 * Turns the text of a rigctl caps dump into a per-mode table of filter widths, each with an
 * optional label. Parse walks the dump line by line and gathers widths from the «Filters:» and
 * «Bandwidths:» sections into sorted sets, keeping labels in a side dictionary. It then freezes
 * both into the table. For answers with the rig's own list if there is one, then the Typical
 * presets for modes marked «Any», else an empty list.
 */
using System.Text.RegularExpressions;

namespace CwDecoder.Core;

/// <summary>One rig passband: width in Hz plus the rig's own label («Wide», «Narrow», «Normal») where the<br/>
/// rigctl caps dump gave one.</summary>
public sealed record RigFilter(int Hz, string Name = "");

/// <summary>Which filter widths a rig offers per mode — from the rigctl backend's caps dump.<br/>
/// Modes appear uppercased («CW», «USB»).</summary>
public sealed partial class RigFilterTable
{
    /// <summary>
    /// A table with no modes, so For returns an empty list for every query.
    /// </summary>
    public static readonly RigFilterTable Empty = new([], []);
    private readonly Dictionary<string, List<RigFilter>> _byMode;   // narrowest first
    private readonly HashSet<string> _any;                          // modes that take any width — For falls back to Typical

    private RigFilterTable(Dictionary<string, List<RigFilter>> byMode, HashSet<string> any)
    {
        _byMode = byMode;
        _any = any;
    }

    /// <summary>The rig's real list for this mode. A mode listed under «Any» has none: fall back to the typical preset widths.</summary>
    public IReadOnlyList<RigFilter> For(string mode)
    {
        mode = mode.ToUpperInvariant();
        // A mode with its own widths wins even if it is also listed under «Any». An «Any» mode
        // other than CW, CWR, USB or LSB still gets an empty list from Typical.
        return _byMode.TryGetValue(mode, out var w) && w.Count > 0 ? w : _any.Contains(mode) ? Typical(mode) : (IReadOnlyList<RigFilter>)[];
    }

    /// <summary>Typical widths per mode, offered for modes whose rig accepts any width.</summary>
    public static IReadOnlyList<RigFilter> Typical(string mode) => mode.ToUpperInvariant() switch
    {
        "CW" or "CWR" => [new(250), new(500), new(1000), new(2400)],
        "USB" or "LSB" => [new(1800), new(2400), new(2700), new(3000)],
        _ => [],
    };
    /// <summary>Parses the rigctl "Filters:" and "Bandwidths:" sections of a caps dump. Widths listed under «Any» → use Typical list.</summary>
    public static RigFilterTable Parse(string caps)
    {
        var widths = new Dictionary<string, SortedSet<int>>();
        var names = new Dictionary<(string Mode, int Hz), string>();
        var any = new HashSet<string>();
        void Add(string mode, int hz) { if (!widths.TryGetValue(mode, out var s)) widths[mode] = s = []; s.Add(hz); }
        var section = "";
        foreach (var raw in (caps ?? "").Split('\n'))
        {
            var ln = raw.TrimEnd('\r');
            if (ln.Trim().Length == 0) continue;
            // An unindented line is a section header. Any header other than the two known ones
            // sets section to "", so its indented lines are skipped until the next header.
            if (!char.IsWhiteSpace(ln[0])) { section = ln.Trim() == "Filters:" ? "F" : ln.Trim() == "Bandwidths:" ? "B" : ""; continue; }
            var line = ln.Trim();
            if (section == "F")
            {   // «2.4 kHz: USB LSB» — a width, then the modes that offer it; «Any: CW» marks modes taking any width
                var i = line.IndexOf(':');
                if (i < 0) continue;
                // This is the text before the colon: a width such as «2.4 kHz», or the word «Any».
                var head = line[..i].Trim();
                var list = line[(i + 1)..].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Select(m => m.ToUpperInvariant());
                // «2.4 kHz: USB LSB» adds 2400 to both USB and LSB. If Hz cannot read the width,
                // or it lies outside 50–4000 Hz, the whole line is dropped.
                if (head.Equals("ANY", StringComparison.OrdinalIgnoreCase)) { foreach (var m in list) any.Add(m); }
                else if (Hz(head) is { } width)
                    foreach (var m in list) Add(m, width);
            }
            else if (section == "B")
            {   // «CW Normal: 500 Hz, Narrow: 250 Hz» — a mode, then labelled widths
                var m = Regex.Match(line, @"^(\S+)\s+(.*)$");
                if (!m.Success) continue;
                var mode = m.Groups[1].Value.ToUpperInvariant();
                // «CW Normal: 500 Hz, Narrow: 250 Hz» gives CW 250 «Narrow» and 500 «Normal».
                // Labels other than Normal, Narrow and Wide are not matched.
                foreach (Match wm in BandwidthRx().Matches(m.Groups[2].Value))
                    if (Hz(wm.Groups[2].Value) is { } hz) { Add(mode, hz); names.TryAdd((mode, hz), wm.Groups[1].Value); }   // first label per width wins
            }
        }
        // Widths from both sections merge per mode without duplicates. Only Bandwidths entries
        // carry a label, so a width seen only under Filters gets an empty name.
        return new RigFilterTable(
            widths.ToDictionary(kv => kv.Key, kv => kv.Value.Select(hz => new RigFilter(hz, names.TryGetValue((kv.Key, hz), out var n) ? n : "")).ToList()),
            any);
    }

    [GeneratedRegex(@"(Normal|Narrow|Wide):\s*([0-9]+(?:\.[0-9]+)?\s*[kM]?Hz)")]
    private static partial Regex BandwidthRx();

    /// <summary>«2.1 kHz» → 2100. Below 50 Hz or above 4 kHz — not an SSB/CW width anyone uses.</summary>
    private static int? Hz(string s)
    {
        var m = Regex.Match(s.Trim(), @"^([0-9]+(?:\.[0-9]+)?)\s*(Hz|kHz|MHz)$");
        if (!m.Success) return null;
        // Invariant culture makes «2.4» parse with a dot whatever the system locale. «2.1 kHz»
        // gives 2.1 × 1000 = 2100, rounded to the nearest Hz.
        var w = (int)Math.Round(double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)
            * m.Groups[2].Value switch { "kHz" => 1e3, "MHz" => 1e6, _ => 1 });
        // «6 kHz» yields 6000 and is rejected here, so that width never reaches the table.
        return w is >= 50 and <= 4000 ? w : null;
    }
}
