/*
 * Records mono 16-bit audio from one remote receiver over a WebSocket and can save it as a WAV
 * file. StartAsync connects, logs in and starts a background Receive loop. That loop sends text
 * MSG frames to OnMsg, which answers rate announcements and tunes the receiver, and sends SND
 * frames to OnSnd, which decodes audio into a sample list guarded by _gate. StopAsync cancels the
 * loop, closes the socket and returns a copy of what was collected.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Text;

namespace CwDecoder.Core.Kiwi;

/// <summary>
/// Klient KiwiSDR (protokół /kiwi/&lt;ts&gt;/SND): stroi odbiornik w USB tak, by stacja dawała ton 1000 Hz,
/// i zbiera PCM mono (ADPCM IMA lub 16-bit).
/// </summary>
public sealed class KiwiRecorder(KiwiReceiver receiver) : IAsyncDisposable
{
    public KiwiReceiver Receiver { get; } = receiver;
    public const double ToneHz = 1000.0;
    public double SampleRate { get; private set; } = 12000;
    public DateTime? FirstSampleUtc { get; private set; }
    /// <summary>Pierwszy błąd połączenia lub odmowa serwera (MSG "too_busy=", "badp=", "down=").</summary>
    public string? Error { get; private set; }
    /// <summary>
    /// Read under the same lock that OnSnd appends under, so polling from another thread sees a
    /// consistent count.
    /// </summary>
    public int SampleCount { get { lock (_gate) return _samples.Count; } }
    /// <summary>Podgląd komunikatów MSG i zamknięcia połączenia.</summary>
    public Action<string>? Trace { get; set; }

    private readonly ClientWebSocket _ws = new();
    private readonly List<short> _samples = [];
    private readonly object _gate = new();
    private CancellationTokenSource? _cts;
    private Task? _rx;
    /// <summary>
    /// Decoder state carried across SND frames: _adpcmIndex selects the entry in Step and
    /// _adpcmPrev is the last output sample; an audio_adpcm_state message resets both.
    /// </summary>
    private int _adpcmIndex;
    private int _adpcmPrev;

    private static readonly int[] Step = [7,8,9,10,11,12,13,14,16,17,19,21,23,25,28,31,34,37,41,45,50,55,60,66,73,80,88,97,107,118,130,143,157,173,190,209,230,253,279,307,337,371,408,449,494,544,598,658,724,796,876,963,1060,1166,1282,1411,1552,1707,1878,2066,2272,2499,2749,3024,3327,3660,4026,4428,4871,5358,5894,6484,7132,7845,8630,9493,10442,11487,12635,13899,15289,16818,18500,20350,22385,24623,27086,29794,32767];
    private static readonly int[] IndexAdj = [-1,-1,-1,-1,2,4,6,8,-1,-1,-1,-1,2,4,6,8];

    public async Task StartAsync(double stationHz, CancellationToken ct)
    {
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _ws.Options.SetRequestHeader("User-Agent", "cw-decoder");
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        Exception? last = null;
        // The two path forms are tried in order, and the loop stops at the first that connects. If
        // a failed attempt has already moved the socket out of None, it cannot be used for another
        // ConnectAsync, so the loop gives up and the error is rethrown.
        foreach (var path in new[] { $"/kiwi/{ts}/SND", $"/{ts}/SND" })
        {
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                // Each attempt gets its own 10 s limit, which the caller's token can also cancel;
                // a timeout surfaces as OperationCanceledException.
                timeout.CancelAfter(TimeSpan.FromSeconds(10));
                await _ws.ConnectAsync(new Uri($"ws://{Receiver.Host}:{Receiver.Port}{path}"), timeout.Token);
                last = null; break;
            }
            catch (Exception ex) { last = ex; if (_ws.State != WebSocketState.None) break; }
        }
        if (last != null) throw last;
        await Send("SET auth t=kiwi p=");
        // Returns as soon as the login is sent; tuning happens later inside Receive, when the
        // server reports its sample rate.
        _rx = Task.Run(() => Receive(stationHz, _cts.Token));
    }

    private async Task Send(string msg) =>
        await _ws.SendAsync(Encoding.ASCII.GetBytes(msg), WebSocketMessageType.Text, true, _cts?.Token ?? default);

    private async Task Receive(double stationHz, CancellationToken ct)
    {
        var buf = new byte[65536];
        var ms = new MemoryStream();
        var lastKeep = DateTime.UtcNow;
        try
        {
            while (!ct.IsCancellationRequested && _ws.State == WebSocketState.Open)
            {
                // A message can arrive in several fragments, so they are appended to ms until
                // EndOfMessage and then handled as one buffer.
                ms.SetLength(0);
                WebSocketReceiveResult r;
                do
                {
                    r = await _ws.ReceiveAsync(buf, ct);
                    if (r.MessageType == WebSocketMessageType.Close) { Trace?.Invoke($"zamknięcie: {r.CloseStatus} {r.CloseStatusDescription}"); Error ??= $"odbiornik zamknął połączenie{(string.IsNullOrEmpty(r.CloseStatusDescription) ? "" : $" ({r.CloseStatusDescription})")}"; return; }
                    ms.Write(buf, 0, r.Count);
                } while (!r.EndOfMessage);
                var d = ms.ToArray();
                if (d.Length < 3) continue;
                var tag = Encoding.ASCII.GetString(d, 0, 3);
                // The first three bytes tag the message; for MSG the text body starts at byte 4,
                // after a separator.
                if (tag == "MSG") Trace?.Invoke(Encoding.UTF8.GetString(d, 4, Math.Max(0, d.Length - 4)));
                if (tag == "MSG") await OnMsg(Encoding.UTF8.GetString(d, 4, Math.Max(0, d.Length - 4)), stationHz);
                else if (tag == "SND") OnSnd(d);
                // The keepalive is only checked after a message has been handled, so it is sent at
                // most once a second and only while traffic arrives.
                if (DateTime.UtcNow - lastKeep >= TimeSpan.FromSeconds(1))
                {
                    await Send("SET keepalive");
                    lastKeep = DateTime.UtcNow;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Error ??= ex.Message; }
    }

    private async Task OnMsg(string body, double stationHz)
    {
        foreach (var kv in body.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var p = kv.Split('=', 2);
            var key = p[0]; var val = p.Length > 1 ? p[1] : "";
            switch (key)
            {
                // These keys set Error, which KiwiConnect treats as a refusal, and it then stops
                // waiting for sound.
                case "too_busy": Error = val != "0" ? $"odbiornik zajęty (too_busy={val})" : "odbiornik nie wpuszcza programów (too_busy=0, tylko przeglądarka)"; break;
                // badp=1 to "nie wiem" (np. między rozłączeniem a ponownym połączeniem), nie odmowa — odmowę znaczy badp=2.
                case "badp": if (val == "2") Error = "odbiornik wymaga hasła (badp)"; break;
                case "down": Error = "odbiornik wyłączony (down)"; break;
                case "audio_rate":
                    await Send($"SET AR OK in={val} out=44100");
                    break;
                case "sample_rate":
                    if (double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var sr)) SampleRate = sr;
                    // The dial is set 1000 Hz below the station, in kHz, so in USB the station is
                    // heard as a 1000 Hz tone; e.g. stationHz 7030000 gives (7030000 - 1000) /
                    // 1000 = 7029.000.
                    var want = (stationHz - ToneHz) / 1000;
                    await Send("SET squelch=0 max=0");
                    await Send("SET genattn=0");
                    await Send("SET gen=0 mix=-1");
                    await Send(string.Create(CultureInfo.InvariantCulture, $"SET mod=usb low_cut=200 high_cut=2800 freq={want:0.000}"));
                    await Send("SET agc=1 hang=0 thresh=-100 slope=6 decay=1000 manGain=50");
                    await Send("SET compression=0");
                    await Send("SET ident_user=cw-decoder");
                    await Send("SET keepalive");
                    break;
                case "audio_adpcm_state":
                    var parts = val.Split(',');
                    // If either part fails to parse, TryParse sets that field to 0.
                    if (parts.Length == 2) { int.TryParse(parts[0], out _adpcmIndex); int.TryParse(parts[1], out _adpcmPrev); }
                    break;
            }
        }
    }

    private void OnSnd(byte[] d)
    {
        // SND frames carry a 10-byte header with the flags at byte 3; shorter frames are dropped.
        if (d.Length < 10) return;
        byte flags = d[3];
        int pos = 10;
        var outS = new List<short>((d.Length - pos) * 2);
        // ADPCM packs two 4-bit codes per byte, low nibble first, so each payload byte yields two
        // samples; the list capacity is sized for this case.
        if ((flags & 0x10) != 0) // ADPCM
        {
            for (int i = pos; i < d.Length; i++)
            {
                outS.Add(Adpcm(d[i] & 0x0F));
                outS.Add(Adpcm(d[i] >> 4));
            }
        }
        else
        {
            // Otherwise the payload holds 16-bit pairs: with flag 0x80 the first byte is the low
            // one, without it the high one; an odd trailing byte is ignored.
            bool littleEndian = (flags & 0x80) != 0;
            for (int i = pos; i + 1 < d.Length; i += 2)
                outS.Add(littleEndian ? (short)(d[i] | d[i + 1] << 8) : (short)(d[i] << 8 | d[i + 1]));
        }
        lock (_gate)
        {
            // Stamped once, by the first frame that gets past the length check, even if that frame
            // carries no samples.
            if (FirstSampleUtc == null)
                FirstSampleUtc = DateTime.UtcNow;
            _samples.AddRange(outS);
        }
    }

    private short Adpcm(int code)
    {
        // The step is read before the index moves, so the current code is scaled by the old step.
        // Example: code 5 with step 16 gives diff = 2 + 4 + 16 = 22, positive because bit 8 is
        // clear, and the index rises by 4.
        int step = Step[_adpcmIndex];
        _adpcmIndex = Math.Clamp(_adpcmIndex + IndexAdj[code], 0, Step.Length - 1);
        int diff = step >> 3;
        if ((code & 1) != 0) diff += step >> 2;
        if ((code & 2) != 0) diff += step >> 1;
        if ((code & 4) != 0) diff += step;
        if ((code & 8) != 0) diff = -diff;
        // The running sample is clamped to the 16-bit range first, so the cast never wraps.
        _adpcmPrev = Math.Clamp(_adpcmPrev + diff, -32768, 32767);
        return (short)_adpcmPrev;
    }

    /// <summary>Zatrzymuje nagrywanie i oddaje PCM s16 mono @ SampleRate.</summary>
    public async Task<short[]> StopAsync()
    {
        // Each step swallows its own exceptions, so stopping after a failed start, or a second
        // time from DisposeAsync, still reaches the copy of the samples.
        try { _cts?.Cancel(); } catch { }
        try
        {
            if (_ws.State == WebSocketState.Open)
                await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }
        catch { }
        // Awaiting the receive task before copying means no SND frame is added after the returned
        // array is made.
        try { if (_rx != null) await _rx; } catch { }
        lock (_gate) return [.. _samples];
    }

    public static void WriteWav(string path, short[] s, double rate)
    {
        int sr = (int)Math.Round(rate);
        using var w = new BinaryWriter(File.Create(path));
        // RIFF size is 36 plus the data bytes, then format 1, one channel, byte rate sr * 2 and
        // block align 2 for 16-bit samples; e.g. 12000 samples give a data size of 24000 and a
        // RIFF size of 24036.
        w.Write("RIFF"u8); w.Write(36 + s.Length * 2);
        w.Write("WAVE"u8); w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(sr); w.Write(sr * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(s.Length * 2);
        foreach (var v in s) w.Write(v);
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        _ws.Dispose();
        _cts?.Dispose();
    }
}
