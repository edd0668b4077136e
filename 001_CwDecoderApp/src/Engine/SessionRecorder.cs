/*
 * Records the raw input of a listening session as 16-bit mono WAV. The file path comes from the
 * caller for the time a part starts; a new part begins when the UTC day changes (so each part sits
 * in its day's folder) or when the data would pass 2 GiB. The header sizes are refreshed about
 * once a second, so the file being written can already be read back (saving a fragment) and
 * survives a crash; Dispose writes the final sizes. PartFor maps a session time to the part that
 * holds it.
 */
using CwDecoder.Core.Settings;

namespace CwDecoder.App.Engine;

/// <summary>Nagrywanie surowego wejścia sesji do WAV 16 bit mono, w razie potrzeby w kilku częściach.</summary>
public sealed class SessionRecorder : IDisposable
{
    /// <summary>Największe dane jednej części: 2 GiB, bo wielu czytników liczy rozmiar WAV ze znakiem.</summary>
    private const long MaxDataBytes = int.MaxValue - 1;

    private readonly Func<DateTime, string> _pathFor;
    private readonly int _fs;
    private readonly DateTime _startUtc = DateTime.UtcNow;
    private readonly object _gate = new();
    /// <summary>Części w kolejności: ścieżka i czas sesji (s), w którym się zaczyna.</summary>
    private readonly List<(string Path, double StartS)> _parts = [];
    private FileStream? _out;
    private DateTime _partDay;
    private long _partSamples, _total, _sinceHeader;
    private byte[] _buf = [];

    /// <param name="pathFor">Ścieżka pliku dla czasu UTC początku części.</param>
    /// <param name="fs">Częstotliwość próbkowania wejścia.</param>
    /// <param name="offsetS">Czas sesji (s) pierwszej nagranej próbki.</param>
    public SessionRecorder(Func<DateTime, string> pathFor, int fs, double offsetS)
    {
        _pathFor = pathFor;
        _fs = fs;
        OffsetS = offsetS;
        Open(_startUtc);
    }

    /// <summary>Wolna ścieżka: bez pliku o tej samej nazwie (z dowolnym rozszerzeniem), inaczej z dopiskiem _2, _3…</summary>
    public static string UniquePath(string path)
    {
        string dir = System.IO.Path.GetDirectoryName(path) ?? "", stem = System.IO.Path.GetFileNameWithoutExtension(path),
            ext = System.IO.Path.GetExtension(path);
        // Any extension counts, so a base name never collides with an older session's .wav,
        // .txt or .json.
        bool taken(string s) => Directory.Exists(dir) && Directory.EnumerateFiles(dir, s + ".*").Any();
        string name = stem;
        for (int n = 2; taken(name); n++) name = $"{stem}_{n}";
        return System.IO.Path.Combine(dir, name + ext);
    }

    /// <summary>Plik pierwszej części (obok niego zapisuje się tekst sesji).</summary>
    public string FirstPath { get { lock (_gate) return _parts[0].Path; } }
    /// <summary>Plik bieżącej (ostatniej) części.</summary>
    public string Path { get { lock (_gate) return _parts[^1].Path; } }
    /// <summary>Długość całego nagrania we wszystkich częściach, w sekundach.</summary>
    public double DurationS => Interlocked.Read(ref _total) / (double)_fs;
    /// <summary>Czas sesji (s), od którego zaczyna się nagranie.</summary>
    public double OffsetS { get; }

    /// <summary>Część z czasem sesji t: jej plik i czas sesji jej początku. Czas sprzed nagrania daje
    /// pierwszą część, czas po końcu ostatnią.</summary>
    public (string, double)? PartFor(double t)
    {
        lock (_gate)
        {
            var p = _parts.LastOrDefault(x => x.StartS <= t);
            return p.Path != null ? (p.Path, p.StartS) : (_parts[0].Path, _parts[0].StartS);
        }
    }

    /// <summary>Dopisuje próbki (wątek dźwięku); po błędzie zapisu albo po Dispose nic nie robi.</summary>
    public void Push(float[] x)
    {
        lock (_gate)
        {
            if (_out == null || x.Length == 0) return;
            try
            {
                // Where the chunk starts in wall-clock time decides a day change; a chunk is never
                // split between parts.
                var at = _startUtc.AddSeconds((double)_total / _fs);
                if (at.Date != _partDay || (_partSamples + x.Length) * 2 > MaxDataBytes)
                {
                    Close();
                    Open(at);
                }
                if (_buf.Length < x.Length * 2) _buf = new byte[x.Length * 2];
                for (int i = 0; i < x.Length; i++)
                {
                    short v = (short)Math.Clamp(Math.Round(x[i] * 32767.0), short.MinValue, short.MaxValue);
                    _buf[2 * i] = (byte)v; _buf[2 * i + 1] = (byte)(v >> 8);
                }
                _out.Write(_buf, 0, x.Length * 2);
                _partSamples += x.Length; _sinceHeader += x.Length;
                Interlocked.Add(ref _total, x.Length);
                if (_sinceHeader >= _fs) { WriteSizes(_out); _out.Flush(); _sinceHeader = 0; }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A full disk must not stop listening: the recording ends here, the file keeps
                // what was written.
                AppLog.Add("nagranie", $"błąd zapisu, nagrywanie przerwane: {ex.Message}");
                Close();
            }
        }
    }

    /// <summary>Kończy nagranie: ostateczne rozmiary w nagłówku i zamknięcie pliku.</summary>
    public void Dispose()
    {
        lock (_gate) Close();
    }

    /// <summary>Nowa część od czasu UTC at: plik z nagłówkiem o zerowej długości danych.</summary>
    private void Open(DateTime at)
    {
        string path = UniquePath(_pathFor(at));
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // Readers may open the file while it is written (saving a fragment of the running
        // recording).
        var f = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 1 << 16);
        var w = new BinaryWriter(f);
        w.Write("RIFF"u8); w.Write(36); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(_fs); w.Write(_fs * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(0);
        w.Flush();
        _out = f;
        _partDay = at.Date;
        _partSamples = 0; _sinceHeader = 0;
        _parts.Add((path, OffsetS + (double)_total / _fs));
    }

    /// <summary>RIFF i data z bieżącą długością; pozycja zapisu wraca na koniec.</summary>
    private void WriteSizes(FileStream f)
    {
        long end = f.Position;
        Span<byte> b = stackalloc byte[4];
        BitConverter.TryWriteBytes(b, (int)(36 + _partSamples * 2));
        f.Position = 4; f.Write(b);
        BitConverter.TryWriteBytes(b, (int)(_partSamples * 2));
        f.Position = 40; f.Write(b);
        f.Position = end;
    }

    /// <summary>Zamyka bieżącą część z ostatecznymi rozmiarami; błąd zapisu tylko trafia do dziennika.</summary>
    private void Close()
    {
        if (_out is not { } f) return;
        _out = null;
        try { WriteSizes(f); f.Dispose(); }
        catch (IOException ex)
        {
            AppLog.Add("nagranie", $"błąd zamykania {System.IO.Path.GetFileName(f.Name)}: {ex.Message}");
            try { f.Dispose(); } catch (IOException) { }
        }
    }
}
