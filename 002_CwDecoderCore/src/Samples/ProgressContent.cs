/*
 * Two HttpContent bodies write an upload in chunks and call an optional callback with the running
 * byte count after each chunk. ProgressStreamContent copies from a source stream in 1 MB reads,
 * and ProgressContent slices an in-memory array into 64 KB writes. Both declare their length up
 * front, so the request carries a known size.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace CwDecoder.Core.Samples;

/// <summary>
/// HttpContent that reports upload progress while writing to the wire, WITHOUT
/// buffering the stream in memory (unlike StreamContent-load-into-byte[]).
/// </summary>
internal sealed class ProgressStreamContent : HttpContent
{
    private readonly Stream _src;
    private readonly long _length;
    private readonly Action<long>? _progress;

    public ProgressStreamContent(Stream src, long length, Action<long>? progress)
    {
        _src = src;
        _length = length;
        _progress = progress;
    }

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken ct)
    {
        byte[] buf = new byte[1 << 20]; // 1 MB chunks
        long done = 0;
        int n;
        // Reads from the source's current position until ReadAsync returns zero. A read may return
        // less than 1 MB, so progress steps can be uneven.
        while ((n = await _src.ReadAsync(buf, ct)) > 0)
        {
            await stream.WriteAsync(buf.AsMemory(0, n), ct);
            done += n;
            _progress?.Invoke(done);
        }
    }

    protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        => SerializeToStreamAsync(stream, context, CancellationToken.None);

    /// <summary>
    /// The length given by the caller is reported as is and is not checked against what the source
    /// yields.
    /// </summary>
    protected override bool TryComputeLength(out long len) { len = _length; return true; }
}

internal sealed class ProgressContent : HttpContent
{
    private readonly byte[] _data;
    private readonly Action<long>? _progress;

    public ProgressContent(byte[] data, Action<long>? progress)
    {
        _data = data;
        _progress = progress;
    }

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken ct)
    {
        int sent = 0;
        const int chunk = 64 * 1024;
        // For 150,000 bytes the writes are 65,536, 65,536 and 18,928 bytes, reporting 65,536,
        // 131,072 and 150,000. Empty data writes nothing and reports nothing.
        while (sent < _data.Length)
        {
            ct.ThrowIfCancellationRequested();
            int n = Math.Min(chunk, _data.Length - sent);
            await stream.WriteAsync(_data.AsMemory(sent, n), ct);
            _progress?.Invoke(sent + n);
            sent += chunk;
        }
    }

    protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        => SerializeToStreamAsync(stream, context, CancellationToken.None);

    protected override bool TryComputeLength(out long length) { length = _data.Length; return true; }
}
