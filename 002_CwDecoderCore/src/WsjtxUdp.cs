/*
 * Builds WSJT-X protocol datagrams by hand and sends each batch over UDP from a short-lived
 * UdpClient. Every message starts with the header from Writer.Header, followed by fields in a
 * fixed order. The receiver reads those fields by position, so adding, dropping or reordering a
 * Writer call shifts every later field. Send emits QsoLogged and then LoggedAdif to the same
 * endpoint. Status carries the current DX station, frequency and TX state.
 */
using System.Net.Sockets;
using System.Text;

namespace CwDecoder.Core;

/// <summary>QSO logging to logging software over the WSJT-X UDP protocol (v2 schema).<br/>
/// Big-endian per the QDataStream layout; QUtf8 strings prefixed with a u32 byte length.<br/>
/// Message types 0 Heartbeat / 1 Status / 2 Decode / 5 QsoLogged / 12 LoggedAdif</summary>
public static class WsjtxUdp
{
    public const uint Magic = 0xADBCCBDA, Schema = 2;
    public const string Id = "CwDecoder";

    /// <summary>Message type 5 for WSJT-X and DalvoBex.</summary>
    public static byte[] QsoLogged(Qso q)
    {
        var w = new Writer();
        w.Header(5);
        // Time off comes first and is taken from the QSO end; time on follows later and is taken
        // from StartUtc.
        w.DateTime(q.EndUtc);
        w.Str(q.Call.ToUpperInvariant());
        // An invalid or empty grid goes out as an empty string, never as raw text.
        w.Str(Maidenhead.Normalize(q.Grid));
        // A negative frequency is clamped to 0 before the cast, so it cannot wrap to a huge
        // unsigned value.
        w.U64((ulong)Math.Max(0, q.FreqHz));
        w.Str(q.Mode);
        w.Str(q.RstSent); w.Str(q.RstRcvd);
        w.Str("");                                 // Tx Power
        w.Str(q.Comment);
        w.Str(q.Name);
        w.DateTime(q.StartUtc);                    // Time On
        // The own call fills two consecutive string slots, upper-cased both times.
        w.Str(q.MyCall.ToUpperInvariant());
        w.Str(q.MyCall.ToUpperInvariant());
        w.Str(Maidenhead.Normalize(q.MyGrid));
        w.Str(q.StxString.Trim());
        w.Str(q.SrxString.Trim());
        w.Str("");
        return w.Bytes();
    }

    /// <summary>Message type 12: &lt;EOH&gt; + ADIF record.</summary>
    public static byte[] LoggedAdif(Qso q)
    {
        var w = new Writer();
        w.Header(12);
        // The ADIF header, <EOH> and the record travel as one length-prefixed UTF-8 string, not as
        // separate fields.
        w.Str("\n<adif_ver:5>3.1.4<programid:9>CwDecoder<EOH>\n" + q.ToAdif());
        return w.Bytes();
    }

    /// <summary>Message type 1 Status.</summary>
    public static byte[] Status(string dxCall, string dxGrid, double freqHz, string myCall, string myGrid,
        string report = "", bool transmitting = false, string config = "CW Dekoder")
    {
        var w = new Writer();
        w.Header(1);
        w.U64((ulong)Math.Max(0, freqHz));
        w.Str("CW");
        w.Str(dxCall.Trim().ToUpperInvariant());
        w.Str(report);
        w.Str("CW");
        w.Bool(transmitting); w.Bool(transmitting);     // TX enabled / transmitting
        w.Bool(false);                                  // Decoding
        w.U32(0); w.U32(0);                             // Rx DF, Tx DF
        w.Str(myCall.Trim().ToUpperInvariant());
        w.Str(Maidenhead.Normalize(myGrid));
        // A DX grid that is not a valid locator is sent empty.
        w.Str(Maidenhead.IsGrid(dxGrid.Trim()) ? Maidenhead.Normalize(dxGrid.Trim()) : "");
        w.Bool(false);                                  // TX watchdog
        w.Str("");                                      // Sub-mode
        w.Bool(false);                                  // Fast mode
        w.U8(0);                                        // Special op mode: NONE
        w.U32(0); w.U32(0);                             // Frequency Tolerance, T/R Period
        w.Str(config);
        w.Str("");
        return w.Bytes();
    }

    public static void SendStatus(string host, int port, string dxCall, string dxGrid, double freqHz, string myCall, string myGrid, bool transmitting = false, string config = "CW Dekoder")
    {
        using var u = new UdpClient();
        var d = Status(dxCall, dxGrid, freqHz, myCall, myGrid, "", transmitting, config);
        u.Send(d, d.Length, host, port);
    }

    /// <summary>Only the TX state: empty call, report, freq and grid. Most software shows those fields as they arrive —
    /// sending zeros would wipe out the decode in progress — and transmitting + myCall are all that matters.</summary>
    public static void SendTxStatus(string host, int port, bool transmitting, string config, string myCall, string myGrid)
    {
        using var u = new UdpClient();
        var d = Status("", "", 0, myCall, myGrid, "", transmitting, config);
        u.Send(d, d.Length, host, port);
    }

    /// <summary>The Qso Logged datagram first, then Logged ADIF.</summary>
    public static void Send(Qso q, string host, int port)
    {
        using var u = new UdpClient();
        // One socket carries both datagrams, and QsoLogged always goes first.
        foreach (var d in new[] { QsoLogged(q), LoggedAdif(q) }) u.Send(d, d.Length, host, port);
    }

    private sealed class Writer
    {
        private readonly List<byte> _b = [];
        /// <summary>
        /// Most significant byte first: 0x12345678 becomes 12 34 56 78.
        /// </summary>
        public void U32(uint v) { _b.Add((byte)(v >> 24)); _b.Add((byte)(v >> 16)); _b.Add((byte)(v >> 8)); _b.Add((byte)v); }
        /// <summary>
        /// The high 32 bits go first, so the 64-bit value stays big-endian as well.
        /// </summary>
        public void U64(ulong v) { U32((uint)(v >> 32)); U32((uint)v); }
        public void U8(byte v) => _b.Add(v);
        public void Bool(bool v) => _b.Add(v ? (byte)1 : (byte)0);
        /// <summary>
        /// The length prefix counts UTF-8 bytes, not characters, so «Ä» has length 2.
        /// </summary>
        public void Str(string s) { var b = Encoding.UTF8.GetBytes(s); U32((uint)b.Length); _b.AddRange(b); }
        public void Header(uint type) { U32(Magic); U32(Schema); U32(type); Str(Id); }
        public void DateTime(DateTime utc)
        {
            // Whole days since the epoch in the code, plus 2400001, give the Julian day number, so
            // the epoch day itself becomes 2400001. Only the date part counts here; the time of
            // day goes into the next field.
            var jd = (utc.Date - new DateTime(1858, 11, 17)).Days + 2400001L;
            U64((ulong)jd);                       // QDate is a Julian day number, not a date string
            // Milliseconds since midnight are at most 86,399,999, which fits a u32. The DateTime's
            // Kind is not checked: the value is written as given and flagged UTC.
            U32((uint)utc.TimeOfDay.TotalMilliseconds);
            U8(1);                                // Qt::UTC
        }
        public byte[] Bytes() => [.. _b];
    }
}
