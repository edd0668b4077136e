using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using CwDecoder.Core.Tx;

namespace CwDecoder.Core.Samples;

/// <summary>Identyfikator próbki i złożenie paczki do wysyłki — czysta logika bez
/// dostępu do plików, Internetu i zegara.</summary>
public static class SamplePackage
{
    public const string Format = "cwdecoder-sample/1";

    /// <summary>P–data–czas(UTC)–4 losowe znaki; alfabet bez I, O, 0, 1.</summary>
    public static string NewId(DateTime utc)
    {
        Span<byte> bytes = stackalloc byte[4];
        RandomNumberGenerator.Fill(bytes);
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var chars = new char[4];
        for (var i = 0; i < 4; i++) chars[i] = alphabet[bytes[i] % alphabet.Length];
        return $"P-{utc:yyyyMMdd-HHmmss}-{new string(chars)}";
    }

    public static short[] Concat(IEnumerable<short[]> parts)
    {
        var list = parts.ToList();
        var result = new short[list.Sum(p => p.Length)];
        var at = 0;
        foreach (var p in list)
        {
            p.CopyTo(result, at);
            at += p.Length;
        }
        return result;
    }

    public static string InfoJson(SampleInfo s) => JsonSerializer.Serialize(new
    {
        format = Format,
        id = s.Id,
        created_utc = s.CreatedUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
        app = s.App,
        model = s.Model,
        os = s.Os,
        install = s.Install,
        net = s.Net,
        net_device = s.NetDevice,
        net_file = s.NetFile,
        hw = s.HwCpu == null ? null : new
        {
            cpu = s.HwCpu,
            threads = s.HwThreads,
            ram_gb = s.HwRamGb,
            gpu = s.HwGpu,
            live_ms = s.LiveMs == null ? (double?)null : Math.Round(s.LiveMs.Value, 1),
            live_interval_s = s.LiveIntervalS,
            costs = s.HwCosts
        },
        decoder = s.Decoder,
        automat_on = s.MachineOn,
        automat_wpm = s.MachineWpm == null ? (double?)null : Math.Round(s.MachineWpm.Value, 1),
        automat_replaced = s.MachineReplaced,
        source = s.Source,
        file_name = s.FileName,
        file_format = s.FileFormat,
        freq_hz = s.FreqHz,
        rig_mode = s.Mode,
        passband_hz = s.PassbandHz,
        cw_pitch_hz = s.PitchHz,
        audio_channel = s.Channel,
        audio = s.Id + ".flac",
        audio_rate = 8000,
        audio_s = Math.Round(s.AudioS, 2),
        words = s.Words,
        corrections = s.Corrections,
        consent = s.Consent,
        thanks = s.Thanks,
        tags = s.Tags,
        auto_tags = s.AutoTags,
        no_fix = s.NoFix,
        user_note = s.UserNote,
        segments = s.Segments.Select(g => new
        {
            src_t0 = Math.Round(g.SrcT0, 3),
            src_t1 = Math.Round(g.SrcT1, 3),
            audio_t0 = Math.Round(g.AudioT0, 3)
        }),
        tx = s.Tx?.Select(e => new
        {
            utc = e.Utc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            text = e.Text,
            wpm = e.Wpm,
            freq_hz = e.FreqHz,
            rig_mode = e.Mode,
            keyer = e.Keyer,
            source = e.Source,
            aborted = e.Aborted,
            timing = e.Keyer == "Hamlib" ? "szacunek z planu" : "dokładne"
        }),
        note = "Kawałki z tekstem sklejone w jedno nagranie: słowo z czasem t (w pliku słów) leży w dźwięku paczki w audio_t0 + (t − src_t0) kawałka, do którego należy."
    }, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

    /// <summary>Paczka ZIPem w pamięci (plik .flac bez kompresji, reszta Deflate).</summary>
    public static byte[] Zip(SampleInfo info, byte[] flac, string sessionJson, string text)
    {
        using var ms = new MemoryStream();
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            void Add(string name, byte[] data, CompressionLevel level)
            {
                var entry = z.CreateEntry(name, level);
                entry.LastWriteTime = new DateTimeOffset(info.CreatedUtc, TimeSpan.Zero);
                using var stream = entry.Open();
                stream.Write(data);
            }
            var utf8 = new UTF8Encoding(false);
            Add("paczka.json", utf8.GetBytes(InfoJson(info)), CompressionLevel.Optimal);
            Add(info.Id + ".flac", flac, CompressionLevel.NoCompression);
            Add(info.Id + ".json", utf8.GetBytes(sessionJson), CompressionLevel.Optimal);
            Add(info.Id + ".txt", utf8.GetBytes(text), CompressionLevel.Optimal);
        }
        return ms.ToArray();
    }
}
