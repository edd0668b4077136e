/*
 * Keeps an ordered list of Qso records in memory and mirrors it to a file after every change. The
 * constructor loads the file, Enqueue appends at the tail and RemoveHead drops the oldest. Each
 * change is then written out by Persist.
 */
using System.Text;
using System.Text.Json;

namespace CwDecoder.Core;

/// <summary>
/// The queue of logged QSOs, kept in one file: one JSON-serialised QSO per
/// line, oldest first.
/// </summary>
public sealed class QsoQueue
{
    private readonly string _path;
    private readonly List<Qso> _items = [];

    public QsoQueue(string path)
    {
        _path = path;
        try
        {
            if (File.Exists(path))
            {
                // Blank lines are skipped, and a line that deserialises to null is ignored. Any
                // exception, even from one bad line, discards everything already read.
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    if (line.Trim().Length == 0)
                    {
                        continue;
                    }

                    var q = JsonSerializer.Deserialize<Qso>(line, Json);
                    if (q != null)
                    {
                        _items.Add(q);
                    }
                }
            }
        }
        catch
        {
            // A damaged queue file does not end the program: it is moved aside and the queue starts empty.
            try
            {
                // An existing .bad file is overwritten. If the move itself fails, the damaged file
                // stays and is replaced or deleted on the next save.
                File.Move(path, path + ".bad", true);
            }
            catch
            {
            }

            _items.Clear();
        }
    }

    public int Count => _items.Count;

    /// <summary>
    /// Null on an empty queue.
    /// </summary>
    public Qso? Head => _items.Count > 0 ? _items[0] : null;

    /// <summary>All the queued QSOs in order, oldest first.</summary>
    public IReadOnlyList<Qso> Items => _items;

    public void Enqueue(Qso q)
    {
        _items.Add(q);
        Persist();
    }

    public void RemoveHead()
    {
        if (_items.Count == 0)
        {
            return;
        }

        _items.RemoveAt(0);
        Persist();
    }

    /// <summary>
    /// Errors are swallowed, so the in-memory list keeps the change even when the file could not be
    /// updated.
    /// </summary>
    private void Persist()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            // An empty queue is stored as no file at all.
            if (_items.Count == 0)
            {
                if (File.Exists(_path))
                {
                    File.Delete(_path);
                }

                return;
            }

            // Written then renamed: a cut-off write never leaves the queue half-written.
            string tmp = _path + ".tmp";
            // Written as UTF-8 without a byte order mark, which the constructor's UTF-8 read
            // accepts.
            File.WriteAllLines(tmp, _items.Select(q => JsonSerializer.Serialize(q, Json)),
                new UTF8Encoding(false));
            File.Move(tmp, _path, true);
        }
        catch
        {
        }
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };
}
