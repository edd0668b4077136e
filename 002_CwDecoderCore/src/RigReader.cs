/*
 * Opens one short TCP connection per read, sends the frequency, mode and VFO queries in turn over
 * the same stream, and builds a RigStatus from the answers. The out reason advances as the read
 * gets further: NoService until the connection opens, NotResponding after that, and None only once
 * a status is built. Any exception therefore leaves the last stage reached. Query is the only
 * place bytes are written, and it treats an RPRT error like silence.
 */
using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace CwDecoder.Core;

/// <summary>
/// Reads the rig's frequency, mode and VFO over Hamlib's rigctld line protocol.
/// </summary>
/// <remarks>
/// Three read-only commands, each answered with plain lines of text:
///
/// <code>
/// → f     ← frequency in Hz
/// → m     ← mode, passband in Hz
/// → v     ← VFO name
/// </code>
/// </remarks>
public static class RigReader
{
    /// <summary>The rig's frequency and mode, or <see langword="null"/> if nothing
    /// is there or it didn't say.</summary>
    public static RigStatus? TryRead(string host, int port, int timeoutMs = 800)
        => TryRead(host, port, out _, timeoutMs);

    /// <summary>As <see cref="TryRead(string,int,int)"/>, and says which of
    /// "nothing there", "there but not saying" or "answered" it was.</summary>
    public static RigStatus? TryRead(string host, int port, out RigWhy why, int timeoutMs = 800)
    {
        why = RigWhy.NoService;
        try
        {
            using var client = new TcpClient();
            if (!TcpConnect.Try(client, host, port, timeoutMs)) return null;
            why = RigWhy.NotResponding;
            // Both timeouts bound every read and write, so a silent rigctld ends in an exception
            // caught below rather than a hang.
            client.ReceiveTimeout = client.SendTimeout = timeoutMs;
            using var s = client.GetStream();

            var info = Query(s, "f", 1);
            var md   = Query(s, "m", 2);
            // Too few lines or an RPRT reply to either query gives null with NotResponding; a
            // frequency that won't parse throws and is caught the same way.
            if (info.Length < 1 || md.Length < 2) return null;

            // The VFO is its own query: not every rigctld accepts "m v" on
            // one line, and one that refuses it would cost the whole status.
            // A rig that can't say its VFO still gives frequency and mode.
            string[] vf;
            try { vf = Query(s, "v", 1); } catch { vf = Array.Empty<string>(); }

            // A passband that isn't a number becomes 0, and the VFO is kept only when exactly one
            // line came back, then normalised by VfoName.
            var st = new RigStatus(
                double.Parse(info[0], CultureInfo.InvariantCulture),
                md[0],
                int.TryParse(md[1], out var pb) ? pb : 0)
            {
                Vfo   = vf.Length == 1 ? RigStatus.VfoName(vf[0]) : "",
            };

            why = RigWhy.None;
            return st;
        }
        catch { return null; }
    }

    // The only commands ever sent, all of them reads:
    //   f → frequency; m → mode and passband; v → VFO name.
    private static readonly HashSet<string> Allowed = new() { "f", "m", "v" };

    /// <summary>One command out, up to as many lines back — each one
    /// completed with end-of-line.</summary>
    /// <remarks>
    /// Reads byte by byte, so nothing past the expected lines is read ahead
    /// and lost to the next query.
    /// </remarks>
    static string[] Query(NetworkStream s, string cmd, int lines)
    {
        if (!Allowed.Contains(cmd))                // defensive: keep read-only queries in one place
            throw new InvalidOperationException("tylko odczyt");
        var req = Encoding.ASCII.GetBytes(cmd + "\n");
        s.Write(req, 0, req.Length);

        var got = new List<string>();
        var cur = new StringBuilder();
        var one = new byte[1];
        // Stops after the requested number of lines or when the peer closes the stream and Read
        // returns 0; Trim removes any '\r' left from a CRLF ending.
        while (got.Count < lines && s.Read(one, 0, 1) == 1)
        {
            if (one[0] == (byte)'\n') { got.Add(cur.ToString().Trim()); cur.Clear(); }
            else cur.Append((char)one[0]);
        }
        // An error comes back as "RPRT -11"; to this reader that is the same
        // as not being there.
        if (got.Count > 0 && got[0].StartsWith("RPRT")) return Array.Empty<string>();
        return got.ToArray();
    }
}
