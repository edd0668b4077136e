/*
 * Describes one logging endpoint, which is stored as a pipe-separated line. It sends each
 * confirmed QSO by UDP, either as WsjtxUdp's pair of datagrams or as one UTF-8 ADIF datagram.
 * ParseHostPort vets a typed «host:port» before it goes into a target.
 */
using System.Net.Sockets;
using System.Text;

namespace CwDecoder.Core;

/// <summary>One logging-software endpoint. Stored as one string (see <see cref="Serialize"/>).</summary>
/// <param name="Enabled">Sent to?</param>
/// <param name="Name">A label.</param>
/// <param name="Protocol">How to send a QSO.</param>
/// <param name="Host">Host name or IP address.</param>
/// <param name="Port">UDP port.</param>
public sealed record LogTarget(bool Enabled, string Name, LogProtocol Protocol, string Host, int Port)
{
    /// <summary>«on|Name|Adif|host|port».<br/>A «|» in the name becomes «/».</summary>
    public string Serialize() => $"{(Enabled ? 1 : 0)}|{Name.Replace("|", "/")}|{Protocol}|{Host}|{Port}";

    /// <summary>Reads what <see cref="Serialize"/> wrote.<br/>Returns <c>null</c> on anything that is not one of these rows.</summary>
    public static LogTarget? Parse(string s)
    {
        // Exactly five fields are required, which is why Serialize replaces «|» in the name. The
        // flag is on only for «1», and the protocol name is matched case-insensitively.
        var p = s.Split('|');
        return p.Length == 5 && int.TryParse(p[4], out var port) && Enum.TryParse<LogProtocol>(p[2], true, out var proto)
            ? new LogTarget(p[0] == "1", p[1], proto, p[3], port)
            : null;
    }

    /// <summary>Logs one confirmed QSO.<br/>WSJT-X and DalvoBex targets get the WSJT-X datagrams, all others a bare ADIF record.</summary>
    public void Send(Qso q)
    {
        if (Protocol is LogProtocol.Wsjtx or LogProtocol.DalvoBex)
        {
            WsjtxUdp.Send(q, Host, Port);
            return;
        }
        var b = Encoding.UTF8.GetBytes(q.ToAdif());
        // A fresh UdpClient is created for each QSO and disposed after its single datagram.
        using var u = new UdpClient();
        u.Send(b, b.Length, Host, Port);
    }

    public override string ToString() =>
        $"{Name} ({Protocol switch { LogProtocol.Wsjtx => "WSJT-X", LogProtocol.DalvoBex => "DalvoBex", _ => "ADIF" }} {Host}:{Port})";

    /// <summary>&quot;host:port&quot;. <c>null</c> for nonsense.</summary>
    public static (string Host, int Port)? ParseHostPort(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // hostnames have no reason to end in «:digits»: split on the last colon
        var i = s.LastIndexOf(':');
        // i <= 0 rejects input with no colon or with nothing before it. «localhost:2237» yields
        // («localhost», 2237), while «localhost:0» and «localhost:70000» fail the range check.
        if (i <= 0 || !int.TryParse(s[(i + 1)..], out var port) || port is < 1 or > 65535) return null;
        var host = s[..i].Trim();
        // A «|» in the host is refused because it would break the five-field line that Serialize
        // writes.
        return host.Length > 0 && !host.Contains('|') ? (host, port) : null;
    }
}
