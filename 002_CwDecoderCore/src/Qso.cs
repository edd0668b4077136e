/*
 * Builds one ADIF record from a contact's fields and appends it to a log file. ToAdif writes each
 * non-blank field as a tag whose length counts UTF-8 bytes, and ends the record with EOR.
 * AppendToAdif creates the folder if needed. A missing or empty file gets the header first. An
 * existing file first goes through FixLineEnds, so that old lone LFs become CRLF before the new
 * CRLF-terminated line is added.
 */
using System.Globalization;
using System.Text;

namespace CwDecoder.Core;

/// <summary>
/// En post i QSO-loggen: kaldesignaler, udvekslede rapporter, navn, QTH, lokator, tider,
/// bånd, frekvens, mode og contest-udveksling. Posten kan skrives som en ADIF-record og
/// føjes til en ADIF-fil.
/// </summary>
public sealed class Qso
{
    public string MyCall { get; set; } = "";
    public string Call { get; set; } = "";
    /// <summary>Den rapport, vi sender til stationen, og rapporten, vi selv har fået fra den.</summary>
    public string RstSent { get; set; } = "599";
    public string RstRcvd { get; set; } = "";
    public string Name { get; set; } = "";
    public string Qth { get; set; } = "";
    public string Grid { get; set; } = "";
    public string MyGrid { get; set; } = "";
    public string Comment { get; set; } = "";
    /// <summary>
    /// Both times default to the moment the object is created, so StartUtc and EndUtc should be set
    /// explicitly for a real contact.
    /// </summary>
    public DateTime StartUtc { get; set; } = DateTime.UtcNow;
    public DateTime EndUtc { get; set; } = DateTime.UtcNow;
    public string Band { get; set; } = "";
    /// <summary>Frekvens i Hz; 0 betyder ukendt.</summary>
    public double FreqHz { get; set; }
    public string Mode { get; set; } = "CW";
    public string Country { get; set; } = "";
    public int Dxcc { get; set; }
    public string Email { get; set; } = "";
    public bool Swl { get; set; }
    public string SrxString { get; set; } = "";
    public string StxString { get; set; } = "";
    public string ContestId { get; set; } = "";
    public bool FromSpot { get; set; }

    // ----- ADIF -----

    public const string AdifHeader = "CW decoder ADIF export\r\n" +
                                     "<ADIF_VER:5>3.1.4<PROGRAMID:9>CwDecoder<EOH>\r\n";

    public string ToAdif()
    {
        var sb = new StringBuilder();

        // Skips null or whitespace values, so empty fields are left out entirely. The length is
        // counted in UTF-8 bytes, not characters: QTH "Århus" is written as <QTH:6>Århus.
        void F(string tag, string? v)
        {
            if (string.IsNullOrWhiteSpace(v)) return;
            sb.Append('<').Append(tag).Append(':').Append(Encoding.UTF8.GetByteCount(v)).Append('>').Append(v);
        }

        F("CALL", Call.ToUpperInvariant());
        F("QSO_DATE", StartUtc.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
        F("TIME_ON", StartUtc.ToString("HHmmss", CultureInfo.InvariantCulture));
        F("QSO_DATE_OFF", EndUtc.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
        F("TIME_OFF", EndUtc.ToString("HHmmss", CultureInfo.InvariantCulture));
        F("BAND", Band);
        // Example: 7030000 Hz becomes 7.030000 MHz, written as <FREQ:8>7.030000. An unknown
        // frequency (zero) writes no FREQ tag.
        if (FreqHz > 0)
            F("FREQ", (FreqHz / 1e6).ToString("0.000000", CultureInfo.InvariantCulture));
        F("MODE", Mode);
        F("RST_SENT", RstSent);
        F("RST_RCVD", RstRcvd);
        F("NAME", Name);
        F("QTH", Qth);
        // If Normalize returns a blank string, the grid tag is left out like any other empty
        // field.
        F("GRIDSQUARE", Maidenhead.Normalize(Grid));
        F("MY_GRIDSQUARE", Maidenhead.Normalize(MyGrid));
        F("COUNTRY", Country);
        if (Dxcc > 0)
            F("DXCC", Dxcc.ToString(CultureInfo.InvariantCulture));
        F("EMAIL", Email);
        F("COMMENT", Comment);
        if (Swl) F("SWL", "Y");
        F("CONTEST_ID", ContestId);
        // The string form is always written when not blank. The numeric SRX or STX tag is added as
        // well only when the trimmed text is all digits, so " 042 " gives both SRX_STRING and SRX
        // as "042", while "5NN 14" gives only SRX_STRING.
        F("SRX_STRING", SrxString.Trim());
        if (IsNumber(SrxString)) F("SRX", SrxString.Trim());
        F("STX_STRING", StxString.Trim());
        if (IsNumber(StxString)) F("STX", StxString.Trim());
        F("STATION_CALLSIGN", MyCall.ToUpperInvariant());
        F("OPERATOR", MyCall.ToUpperInvariant());

        sb.Append("<EOR>");
        return sb.ToString();
    }

    /// <summary>
    /// Accepts one to nine characters after trimming, all matching char.IsDigit. Null and blank
    /// input return false.
    /// </summary>
    public static bool IsNumber(string? s)
    {
        var t = (s ?? "").Trim();
        return t.Length is > 0 and <= 9 && t.All(char.IsDigit);
    }

    /// <summary>Skriver posten på en ny linje på slutningen af en ADIF-fil.</summary>
    public void AppendToAdif(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // En eksisterende fil normaliseres til CRLF først; en tom/ny fil får ADIF-overskriften.
        bool newFile = !File.Exists(path) || new FileInfo(path).Length == 0;
        // Runs before the append, so the whole file ends up with consistent CRLF endings. A new or
        // empty file has nothing to fix, and the header goes in front of the record instead.
        if (!newFile) FixLineEnds(path);
        // Writes UTF-8 without a byte order mark.
        File.AppendAllText(path, (newFile ? AdifHeader : "") + ToAdif() + "\r\n",
                           new UTF8Encoding(false));
    }

    /// <summary>Omskriver en ADIF-fil, så hvert enligt LF bliver til CRLF. Filer uden
    /// enlige LF omskrives ikke.</summary>
    public static void FixLineEnds(string path)
    {
        var b = File.ReadAllBytes(path);
        bool needsFix = false;
        // Stops scanning at the first LF that has no CR before it. An LF at index 0 counts as such
        // a lone LF.
        for (int i = 0; i < b.Length && !needsFix; i++)
            needsFix = b[i] == (byte)'\n' && (i == 0 || b[i - 1] != (byte)'\r');
        if (!needsFix) return;
        // Reserves about 5% extra room for the CR bytes that get inserted.
        var o = new List<byte>(b.Length + b.Length / 20);
        for (int i = 0; i < b.Length; i++)
        {
            if (b[i] == (byte)'\n' && (i == 0 || b[i - 1] != (byte)'\r')) o.Add((byte)'\r');
            o.Add(b[i]);
        }
        File.WriteAllBytes(path, o.ToArray());
    }
}
