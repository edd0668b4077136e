/*
 * Writes named arrays into a ZIP archive as one .npy entry each. Every Add overload picks a NumPy
 * type string and shape, and Entry writes a version 1.0 .npy header followed by the data's raw
 * bytes. Entries are written as they are added, and the archive is complete only after Dispose,
 * which closes the ZipArchive so it can write its directory, then the FileStream it left open.
 */
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace CwDecoder.Core.Factory;

/// <summary>
/// Minimalistic writer of <c>.npz</c> (ZIP with <c>.npy</c>) — for reading in Python without compiling.
/// </summary>
public sealed class NpzWriter : IDisposable
{
    private readonly FileStream _file;
    private readonly ZipArchive _zip;

    public NpzWriter(string path)
    {
        this._file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 65536);
        this._zip = new ZipArchive(this._file, ZipArchiveMode.Create, true);
    }

    public void Dispose()
    {
        this._zip.Dispose();
        this._file.Dispose();
    }

    private void Entry(string name, string descr, string shape, ReadOnlySpan<byte> data)
    {
        var header = "{'descr': '" + descr + "', 'fortran_order': False, 'shape': " + shape + ", }";
        var padded = header.Length + 1; // +1 for new line
        // Pads with spaces so the 10-byte preamble plus header ends on a 64-byte boundary. For
        // example, a 70-character header gives padded 71, 10 + 71 = 81, pad 47 and 128 bytes in
        // total.
        var pad = (64 - ((10 + padded) % 64)) % 64;
        var buf = new byte[10 + padded + pad];
        // The preamble is byte 0x93 and the NUMPY marker, then the two version bytes and a 2-byte
        // header length.
        buf[0] = 0x93;
        "NUMPY"u8.CopyTo(buf.AsSpan(1));
        buf[6] = 1; // major 1
        buf[7] = 0; // minor 0
        // The length counts the header text, padding and newline but not the 10-byte preamble.
        BitConverter.TryWriteBytes(buf.AsSpan(8), (ushort)(padded + pad)); // header length (storing 1.0)
        Encoding.ASCII.GetBytes(header + new string(' ', pad) + "\n").CopyTo(buf, 10);
        using var w = this._zip.CreateEntry(name + ".npy", CompressionLevel.Optimal).Open();
        w.Write(buf);
        w.Write(data);
    }

    /// <summary>
    /// A one-element tuple needs the trailing comma, as in (5,).
    /// </summary>
    private static string Shape(int n) => "(" + n.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",)";

    private static string Shape(int rows, int cols) => "(" + rows.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + cols.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";

    /// <summary>
    /// Each overload reinterprets the span's memory as bytes without converting elements; bool and
    /// sbyte take one byte each.
    /// </summary>
    public void Add(string name, ReadOnlySpan<float> a) => this.Entry(name, "<f4", Shape(a.Length), System.Runtime.InteropServices.MemoryMarshal.AsBytes(a));

    public void Add(string name, ReadOnlySpan<double> a) => this.Entry(name, "<f8", Shape(a.Length), System.Runtime.InteropServices.MemoryMarshal.AsBytes(a));

    public void Add(string name, ReadOnlySpan<bool> a) => this.Entry(name, "|b1", Shape(a.Length), System.Runtime.InteropServices.MemoryMarshal.AsBytes(a));

    public void Add(string name, ReadOnlySpan<sbyte> a) => this.Entry(name, "|i1", Shape(a.Length), System.Runtime.InteropServices.MemoryMarshal.AsBytes(a));

    /// <summary>
    /// A scalar uses the empty shape ().
    /// </summary>
    public void Add(string name, double v) => this.Entry(name, "<f8", "()", BitConverter.GetBytes(v));

    /// <summary>
    /// 2D array (<paramref name="a"/> - <paramref name="cols"/> columns; row n = a[n×cols...]).
    /// </summary>
    public void Add(string name, ReadOnlySpan<float> a, int cols)
        => this.Entry(name, "<f4", Shape(a.Length / cols, cols), System.Runtime.InteropServices.MemoryMarshal.AsBytes(a));

    /// <summary>
    /// Unicode strings (numpy dtype <c>U</c>, UTF-32) — e.g. texts from windows.
    /// </summary>
    public void Add(string name, IReadOnlyList<string> a)
    {
        // An empty list is written as a zero-length float64 array instead of a string array.
        if (a.Count == 0)
        {
            this.Entry(name, "<f8", "(0,)", ReadOnlySpan<byte>.Empty);
            return;
        }

        // Strings are split into Unicode scalar values, so a character outside the Basic
        // Multilingual Plane counts once. The width is the longest string's length, and at least
        // 1.
        var runes = a.Select(s => s.EnumerateRunes().ToArray()).ToArray();
        var maxLen = Math.Max(1, runes.Max(r => r.Length));
        // The buffer is zero-filled, so shorter strings are padded with code point 0; for example,
        // ab and c give width 2, 16 bytes and type <U2.
        var buf = new byte[a.Count * maxLen * 4];
        for (var i = 0; i < runes.Length; i++)
        {
            for (var j = 0; j < runes[i].Length; j++)
            {
                BitConverter.TryWriteBytes(buf.AsSpan((i * maxLen + j) * 4), runes[i][j].Value);
            }
        }

        this.Entry(name, "<U" + maxLen.ToString(System.Globalization.CultureInfo.InvariantCulture), Shape(a.Count), buf);
    }
}
