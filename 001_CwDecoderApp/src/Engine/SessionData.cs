/*
 * Writes a session to disk as two files with one base name: .json with the metadata and every
 * line and word (shown text, what was heard, confidence, times and the user's marks), and .txt
 * with the plain transcript, one line per sender or note, in the transcript log's layout. Both are
 * UTF-8 without a byte-order mark.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace CwDecoder.App.Engine;

/// <summary>Zapis sesji: tekst i metadane.</summary>
public static class SessionData
{
    public const string Format = "cwdecoder-session/1";

    /// <summary>Zapisuje baseName.json i baseName.txt.</summary>
    public static void Save(string baseName, IReadOnlyList<TLine> lines, SessionMeta meta)
    {
        var utf8 = new UTF8Encoding(false);
        File.WriteAllText(baseName + ".json", Json(lines, meta), utf8);
        File.WriteAllText(baseName + ".txt", Text(lines), utf8);
    }

    /// <summary>Sesja jako JSON: metadane i linie ze słowami. Czasy słów w sekundach sesji.</summary>
    public static string Json(IReadOnlyList<TLine> lines, SessionMeta meta) => JsonSerializer.Serialize(new
    {
        format = Format,
        app = meta.App,
        model = meta.Model,
        source = meta.Source,
        start_utc = Utc(meta.StartUtc),
        freq_hz = meta.FreqHz,
        rig_mode = meta.Mode,
        audio = meta.Audio,
        audio_offset_s = Math.Round(meta.AudioOffsetS, 3),
        consent = meta.Consent,
        my_call = meta.MyCall,
        lines = lines.Select(l => new
        {
            start_utc = Utc(l.StartUtc),
            op = l.Op,
            note = l.Note,
            wpm = Math.Round(l.Wpm, 1),
            words = l.Words.Select(w => new
            {
                text = w.Text, heard = w.Heard, conf = Math.Round(w.Conf, 3),
                t0 = Math.Round(w.T0, 3), t1 = Math.Round(w.T1, 3),
                from_context = w.FromContext, edited = w.Edited, mark = w.Mark, call_mark = w.CallMark,
            }),
        }),
        note = "Czas słowa t (s od start_utc) leży w pliku audio w t − audio_offset_s. heard: odczyt z sygnału, gdy pokazany tekst jest inny (\"?\" = zmienił go słownik).",
    }, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

    /// <summary>Czysty tekst: linia na nadawcę albo notatkę — czas UTC, litera nadawcy i pokazane słowa.</summary>
    public static string Text(IReadOnlyList<TLine> lines)
    {
        var sb = new StringBuilder();
        foreach (var l in lines)
        {
            if (l.Note is null && l.Words.Count == 0) continue;
            sb.Append(l.StartUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).Append("Z  ");
            // The sender letter follows Transcript.LogLine: Op 0 is A, a note has none.
            if (l.Note is not null) sb.Append(l.Note);
            else sb.Append((char)('A' + l.Op % 26)).Append("  ").AppendJoin(' ', l.Words.Select(w => w.Text));
            sb.AppendLine();
        }
        return sb.ToString();
    }

    private static string Utc(DateTime t) => t.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
}
