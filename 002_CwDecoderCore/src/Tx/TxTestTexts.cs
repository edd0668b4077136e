/*
 * Generates randomized Morse test transmissions. Pick chooses a short or long template, avoiding
 * ones already used and the one just skipped. Make expands the template's placeholders from fixed
 * word pools with a seeded Random and wraps the body in a "VVV TEST DE call call =" header and an
 * "= TEST DE call K" trailer. For long tests it pads the body up to LongS seconds, and for any
 * test it trims words while the text runs past MaxS. Timing comes from DurationS, which plans the
 * cleaned text through CwSchedule at the given speed, so padding and trimming depend on wpm.
 */
using System.Globalization;

namespace CwDecoder.Core.Tx;

public static class TxTestTexts
{
     /// <summary>
     /// Each entry holds a name and two kHz values; BandOf returns the first entry whose Contains
     /// accepts the frequency, or null when none does.
     /// </summary>
     public static readonly SydanixBand[] Bands = new SydanixBand[]
    {
        new("160 m", 1810, 1838), new("80 m", 3500, 3570),  new("40 m", 7000, 7040),
        new("30 m", 10100, 10130),new("20 m", 14000, 14070),new("17 m", 18068, 18095),
        new("15 m", 21000, 21070),new("12 m", 24890, 24915),new("10 m", 28000, 28070),
    };
    /// <summary>
    /// First throws if no entry is named exactly "40 m", so renaming that band breaks Default.
    /// </summary>
    public static SydanixBand Default => Bands.First(b => b.Name == "40 m");
    public static SydanixBand? BandOf(double khz) => Bands.FirstOrDefault(b => b.Contains(khz));

    /// <summary>
    /// Clamps the requested speed to 12..35 wpm, e.g. 40 becomes 35 and 8 becomes 12; DurationS
    /// applies its own wider 5..60 clamp.
    /// </summary>
    public static int Wpm(int userWpm) => Math.Clamp(userWpm, 12, 35);

     /// <summary>
     /// Long selects which pool Pick draws from; Body is space-separated tokens, where braced
     /// tokens are replaced by Make and all others pass through verbatim.
     /// </summary>
     public sealed record Template(string Id, bool Long, string Body);
    /// <summary>
    /// Seconds of keyed text: long tests are padded until they reach at least LongS, and every test
    /// is trimmed while it exceeds MaxS.
    /// </summary>
    public const double ShortS = 50.0, LongS = 95.0, MaxS = 115.0;

    // ============================ SZABLONY ============================

    public static readonly Template[] Templates = new Template[]
    {

        new("S01", false, "GM DR OM TNX FER CALL UR RST {RST} {RST} HR NAME {NAME} {NAME} QTH {QTH} HW? BK"),
        new("S02", false, "R R TNX FER RPT ES NAME OM UR {RST} 5NN WX HR {TEMP} C RIG {RIG} PWR {PWR} W ANT {ANT} KN"),
        new("S03", false, "QRL? QRL? CQ CQ CQ DE {NAME} PSE K QRZ? AGN PSE UR CALL QSB QRM SRI {A} {A} K"),
        new("S04", false, "TU 5NN {NR} {NR} TU QRZ TEST {A} {A} 599 {NR} BK TU GL ES 73"),
        new("S05", false, "FB OM CFM QSL VIA BURO ES LOTW TNX FER NICE QSO {A} {A} HPE CUL 73 SK"),
        new("S06", false, "GE OM {NAME} UR SIGS {RST} HR QTH {QTH} WX {TEMP} C ES {A} RIG {RIG} 73 GL"),
        new("S07", false, "NW QRS PSE QRM HR {A} {A} RPT AGN UR NAME ES QTH HW CPY? {RST} BK"),
        new("S08", false, "GA ES TNX FER QSO {NAME} UR RST {RST} PWR {PWR} W ANT {ANT} {M} 88 73 TU"),
        new("S09", false, "{A} {A} {A} DE TEST {RST} {NR} {QTH} {NAME} {A} {A} K"),
        new("S10", false, "OK OM ALL CPY FB UR {RIG} ES {ANT} VY GUD SIGS {RST} {M} CUL AGN SK"),

        new("L01", true, "WX HR TODAY CONSIDERABLY COLDER WID SNOWMOBILES ON SLIPPERY ROADS TEMP {TEMP} C {W} {W} {W}"),
        new("L02", true, "MY STATION IS EQUIPPED WID A {RIG} AND SPECIALIZED FILTERS ANT {ANT} PWR {PWR} W {W} {W} {W}"),
        new("L03", true, "THE GENERAL CONDITIONS ON THE BAND ARE INCREDIBLY GOOD SIGNAL {RST} PROPAGATION CONSTANTLY CHANGES {W} {W}"),
        new("L04", true, "VOLUNTEERS PROVIDED ADDITIONAL SERVICES DURING THE DXPEDITION DEPARTURE SOON {W} {W} {W} {W}"),
        new("L05", true, "THE COMMANDER DEPARTED INTO THE FOURTH GATHERING OF PARTICIPANTS FOR SAFETY PURPOSES {W} {W} {W}"),
        new("L06", true, "SENSITIVITY OF THE TRANSVERTER COMPARED TO MY SYNTHESIZER IS SLIGHTLY REDUCED {W} {W} {W} {W}"),
        new("L07", true, "NAME {NAME} QTH {QTH} I NOTICED THE SIGNAL CLEARED DESPITE THE COMPLAINT ABOUT DIVIDERS {W} {W}"),
        new("L08", true, "TESTING THE DECODER WID TYPICALLY DISCERNABLE WORDS IS IMPORTANT FOR THE GREATEST QUALITY {W} {W} {W}"),
        new("L09", true, "{M} OM TNX FER THE PERFECT CONTACT UR SIGNAL WORSENS SLOWLY BUT REMAINS COMPLETELY READABLE {W} {W}"),
        new("L10", true, "THE REGULATORS VISITED THE HOSPITAL AND NEEDED ACCESS TO THE MEDICAL DETAILS {W} {W} {W} {W}"),
    };

    /// <summary>Wylosuj szablon: krótki lub długi, bez używanych, bez powtórki po Skip.</summary>
    public static Template Pick(bool longTest, IReadOnlyCollection<string> used, Random rnd, string? skip = null)
    {
        var pool = Templates.Where(t => t.Long == longTest).ToList();
        // Candidates exclude both used ids and skip; e.g. with S01..S09 used and skip "S10", the
        // list is empty and the fallbacks below apply.
        var pick = pool.Where(t => !used.Contains(t.Id) && t.Id != skip).ToList();
        // When every template is used, only skip is excluded; when the pool holds just the skipped
        // template, the whole pool is used.
        if (pick.Count == 0) pick = pool.Where(t => t.Id != skip).ToList();
        if (pick.Count == 0) pick = pool;
        // The list is never empty here because each kind has ten templates.
        return pick[rnd.Next(pick.Count)];
    }

    /// <summary>Czy wszystkie szablony danego rodzaju już zostały użyte.</summary>
    public static bool AllUsed(bool longTest, IReadOnlyCollection<string> used)
        => Templates.Where(t => t.Long == longTest).All(t => used.Contains(t.Id));

    /// <summary>
    /// Make queues Distinct, shuffled copies of these arrays, so a word is dealt once before draws
    /// fall back to the raw array.
    /// </summary>
    internal static readonly string[] Abbrev = new[]
    {
        "CQ","DE","UR","RST","5NN","599","579","559","TU","TNX","FB","OM","GM","GA","GE","GN","HR",
        "NAME","QTH","RIG","ANT","PWR","WX","HW?","AGN","PSE","BK","KN","SK","73","88","ES","CUL",
        "GL","DX","QRZ?","QSL","QRL?","QSB","QRM","QRN","QRS","QSY","OP","SRI","ABT","CFM","NR","RPT",
        "WKD","BURO","LOTW","TEMP","FER","VY","GUD","HPE","AGN","QRP","QRO","INFO","WID","ALL","BEST",
        "DR","OB","YL","XYL","UFB","TKS"
    };

    /// <summary>
    /// Source for {W} and for padding long tests.
    /// </summary>
    internal static readonly string[] Long = new[]
    {
        "SNOWMOBILES","CONSIDERABLY","COLDER","INTO","SOON","DEPARTURE","DIVIDERS","DISCERNABLE",
        "GENERAL","COMMANDER","PROVIDED","DEPARTED","VOLUNTEERS","FORTH","INCREDIBLY","BEAR","COMPARES",
        "SLIPPERY","SYNTHESIZERS","VISITED","WORSENS","CONSTANTLY","GIGAHERTZ","SERVICES","COMPLAINT",
        "CONTROLLED","DEGREES","GATHERING","REGULATORS","SPECIALIZED","DXPEDITION","FILTERS","TYPICALLY",
        "NEEDED","ACCESS","ADDITIONAL","ANTENNA","COMPARED","DETAILS","EQUIPPED","FOURTH","GREATEST",
        "HOSPITAL","PERFECT","POSSIBLE","REFERENCE","SENSITIVITY","SLIGHTLY","TESTING","TESTS",
        "TRANSVERTER","NEVER","SYNTHESIZER","COMPLETELY","ADVENTURE","AIRLINE","ANTENNAS","BECOMES",
        "CLEARED","CREATED","DESPITE","DOES","DOUBLING","EXAMPLE","IMPORTANT","LEAVE","LUGGAGE","MEDICAL",
        "MODERN","NOTICED","ONLY","PARTICIPANTS","PURPOSES","RECEIVED","REDUCED","SAFETY","SWITCHABLE",
        "TEAM","TOOK","WAITING","THAT","DURING","POWER","OPERATIONS","STATION","WEATHER","CONDITIONS",
        "PROPAGATION","CONTEST","SIGNAL","REPORT","AMATEUR","RADIO","OPERATOR","VERTICAL","DIPOLE",
        "EVENING","MORNING"
    };

    /// <summary>
    /// Used for {M} and for padding only when languages is "mix"; otherwise {M} draws from Abbrev.
    /// </summary>
    internal static readonly string[] Mix = new[]
    {
        "DANKE","GRUSS","VIELEN","GRACIAS","SALUDOS","AMIGO","MERCI","BONJOUR","GRAZIE","CIAO","OBRIGADO",
        "DZIEKI","POZDRAWIAM","DOBRY","SPASIBO","DIKY","HVALA","TACK","KIITOS","BEDANKT","MULTUMESC","KOSZONOM"
    };

    /// <summary>
    /// Drawn with replacement per placeholder, so "{NAME} {NAME}" can yield two different names.
    /// </summary>
    private static readonly string[] Names = new[] { "TOM","JOHN","ANNA","PETER","HANS","JOSE","MARIO","ADAM","STAN","WOLF","KEN","BOB","EVA","OLE","JAN" };
    private static readonly string[] Qths = new[] { "WARSAW","BERLIN","VIENNA","MADRID","ROME","PRAGUE","OSLO","LONDON","PARIS","TALLINN","RIGA","BUDAPEST","LODZ","GDANSK" };
    private static readonly string[] Rsts = new[] { "599","579","559","449","5NN","589","569","339" };
    private static readonly string[] Rigs = new[] { "IC7300","FT991A","K3","IC705","FTDX10","TS590","FT891","KX2","QRP","HOMEMADE" };
    private static readonly string[] Ants = new[] { "DIPOLE","VERTICAL","YAGI","EFHW","WINDOM","LOOP","GP","LW" };
    private static readonly string[] Pwrs = new[] { "5","10","50","100","400","20" };

    /// <summary>
    /// Fabryka zdania: podstawia znak, otwiera/zamyka testowy (VVV TEST DE X X = ... = TEST DE X K),
    /// rozwija {W}/{M}/{A} z pulami bez powtórek, długie dopełnia do LongS, watchdog przycina do MaxS.
    /// </summary>
    public static string Make(Template t, string call, int wpm, string languages, int seed)
    {
        // The same upper-cased, trimmed call is used in both header and trailer.
        call = call.Trim().ToUpperInvariant();
        // Every random choice comes from this one generator, so a given seed reproduces the output
        // only while the order of draws stays the same.
        var rnd = new Random(seed);

        // --- puste znaki: VVV TEST DE CALL CALL = ... = TEST DE CALL K ---
        var head = $"VVV TEST DE {call} {call} =";
        var tail = $"= TEST DE {call} K";

        // Sorting by a random key shuffles each pool; dequeuing then deals each word at most once
        // per call.
        var qWords = new Queue<string>(Long.Distinct().OrderBy(_ => rnd.Next()));
        var qAbbr = new Queue<string>(Abbrev.Distinct().OrderBy(_ => rnd.Next()));
        var qMix = new Queue<string>(Mix.Distinct().OrderBy(_ => rnd.Next()));
        var words = new List<string>();

        string Pool(Queue<string> q, string[] pool)
        {
            // Once the queue is exhausted, draws are uniform over the full array and may repeat.
            if (q.Count > 0) return q.Dequeue();
            return pool[rnd.Next(pool.Length)];
        }

        // Słowo losowe, którego NIE ma już w zdaniu.
        var have = new HashSet<string>(
            t.Body.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(x => !x.StartsWith('{')));
        string Uniq(Queue<string> q, string[] pool)
        {
            // Tries up to 400 draws for a word not yet in the sentence, counting the template's
            // literal words; after that it accepts a possible repeat, so it always ends.
            for (int t = 0; t < 400; t++)
            { var v = Pool(q, pool); if (have.Add(v)) return v; }
            return Pool(q, pool);
        }

        // Every emitted piece enters have, so later {W} and {M} draws avoid placeholder values
        // too.
        void Emit(string x) { have.Add(x); words.Add(x); }

        foreach (var raw in t.Body.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // {TEMP} falls in -15..30 and {NR} in 1..998 because upper bounds are exclusive, e.g.
            // 7 prints as "007"; {A} uses Pool, so abbreviations can repeat; unknown braced tokens
            // pass through unchanged.
            string piece = raw switch
            {
                "{NAME}" => Names[rnd.Next(Names.Length)],
                "{QTH}" => Qths[rnd.Next(Qths.Length)],
                "{RST}" => Rsts[rnd.Next(Rsts.Length)],
                "{RIG}" => Rigs[rnd.Next(Rigs.Length)],
                "{ANT}" => Ants[rnd.Next(Ants.Length)],
                "{PWR}" => Pwrs[rnd.Next(Pwrs.Length)],
                "{TEMP}" => rnd.Next(-15, 31).ToString(CultureInfo.InvariantCulture),
                "{W}" => Uniq(qWords, Long),
                "{A}" => Pool(qAbbr, Abbrev),
                "{M}" => languages == "mix" ? Uniq(qMix, Mix) : Pool(qAbbr, Abbrev),
                "{NR}" => rnd.Next(1, 999).ToString("000", CultureInfo.InvariantCulture),
                _ => raw,
            };
            Emit(piece);
        }

        // --- długość: dolej trudne słowa do obwiedni LongS ---
        if (t.Long)
        {
            // The full duration is recomputed after each added word; in mix mode about a quarter
            // of the added words come from Mix.
            while (DurationS(head + " " + string.Join(" ", words) + " " + tail, wpm) < LongS)
            {
                // Caps the body at 200 words so the loop ends even if LongS is never reached.
                if (words.Count >= 200) break;
                words.Add(languages == "mix" && rnd.NextDouble() < 0.25 ? Uniq(qMix, Mix) : Uniq(qWords, Long));
            }
        }
        // watchdog: za długie → usuń ogonek słów (zostają VVV / TEST DE itp.)
        while (words.Count > 3 && DurationS(head + " " + string.Join(" ", words) + " " + tail, wpm) > MaxS)
        {
            // Drops the last body word while over MaxS, keeping at least three; header and trailer
            // are never trimmed, so the result can still exceed MaxS.
            words.RemoveAt(words.Count - 1);
        }
        return head + " " + string.Join(" ", words) + " " + tail;
    }

    /// <summary>Wygodne podejście bez pamięci użytych (losowy pasujący szablon).</summary>
    public static string Make(bool longTest, string call, int wpm, string languages, int seed)
        => Make(Pick(longTest, Array.Empty<string>(), new Random(seed)), call, wpm, languages, seed);

    /// <summary>Czas trwania w sekundach przy danym WPM.</summary>
    public static double DurationS(string text, int wpm)
        => CwSchedule.DurationMs(CwSchedule.Plan(CwSchedule.Clean(text), Math.Clamp(wpm, 5, 60), 0, null, 3, 3)) / 1000.0;
}
