/*
 * Turns one word of decoded Morse text into a short plain-language explanation in the current
 * interface language, or null when the word is not recognised. Explain and MeaningOf both trim and
 * upper-case the word, then call Meaning. Meaning tries, in order: the abbreviation table, the
 * table again with one trailing question mark removed, a three-character signal report, and a call
 * sign followed by a slash suffix. Each text is fetched through Lang when it is asked for, so a
 * language switch shows up on the next lookup. The lookup dictionary is built once, on the first
 * call.
 */
using System.Text.RegularExpressions;
using CwDecoder.Core;

namespace CwDecoder.App.Engine;

/// <summary>
/// Skróty używane w eterze i co znaczą. Do tłumaczenia na planszy: człowiek
/// widzi słowo „ES”, a słownik podpowiada „i”.
/// </summary>
public static class Abbrev
{
    /// <summary>
    /// Section name passed with every Lang lookup, so all keys here are read from one section.
    /// </summary>
    const string Sect = "Abbrev";

    /// <summary>
    /// Looks up key in this section and passes the built-in Polish text as the default.
    /// </summary>
    static string T(string key, string def) => App.Lang.Get(Sect, key, def);

    /// <summary>Tłumaczenie w pełnej formie — jak w zestawieniu.</summary>
    public static string? Explain(string word)
    {
        // Normalising here lets "es " and "ES" both match the upper-case table keys.
        var w = word.Trim().ToUpperInvariant();
        var m = Meaning(w);
        if (m is null) return null;
        // Report texts from Meaning already start with "= normalised value — ", so they get only a
        // space. For example, an input that normalises to 599 reads "w = 599 — report…". All other
        // texts are joined to the word with a dash.
        return m.StartsWith("= ") ? $"{w} {m}" : $"{w} — {m}";
    }

    /// <summary>Samo tłumaczenie, bez powtarzania skrótu.</summary>
    public static string? MeaningOf(string word)
        => Meaning(word.Trim().ToUpperInvariant());

    /// <summary>Skrótów jest około osiemdziesięciu — słownik budowany raz,
    /// przy pierwszym użyciu.</summary>
    static Dictionary<string, Func<string>>? _map;

    /// <summary>Wywoływane leniwie, bo stałego tekstu w takim przepisie
    /// i tak nie ma — zawsze do języka.</summary>
    static readonly (string key, Func<string> m)[] Table =
    {
        ("CQ",  () => T("x_CQ",  "wywołanie ogólne — każdy może odpowiedzieć")),
        ("DE",  () => T("x_DE",  "„od” — po nim znak tego, kto nadaje (DORRARO DE DL2ABC = do DORRARO od DL2ABC)")),
        ("K",   () => T("x_K",   "proszę, nadawaj — koniec mojej kolejki")),
        ("KN",  () => T("x_KN",  "nadawaj, ale tylko stacja, z którą rozmawiam")),
        ("BK",  () => T("x_BK",  "oddaję głos (szybka wymiana)")),
        ("AR",  () => T("x_AR",  "koniec wiadomości")),
        ("SK",  () => T("x_SK",  "koniec łączności")),
        ("R",   () => T("x_R",   "odebrałem, zrozumiałem")),
        ("RR",  () => T("x_RR",  "odebrałem, wszystko jasne")),
        ("TU",  () => T("x_TU",  "dziękuję (w zawodach też: zapisane, następny)")),
        ("TNX", () => T("x_TNX", "dzięki")), ("TKS", () => T("x_TNX", "dzięki")),
        ("FB",  () => T("x_FB",  "świetnie")),
        ("GM",  () => T("x_GM",  "dzień dobry (rano)")),
        ("GA",  () => T("x_GA",  "dzień dobry (po południu)")),
        ("GE",  () => T("x_GE",  "dobry wieczór")),
        ("GN",  () => T("x_GN",  "dobranoc")),
        ("OM",  () => T("x_OM",  "kolega krótkofalowiec")),
        ("YL",  () => T("x_YL",  "operatorka (Young Lady) — każda pani w eterze, bez względu na wiek")),
        ("XYL", () => T("x_XYL", "żona")),
        ("UR",  () => T("x_UR",  "twój, twoje")),
        ("RPRT",() => T("x_RPRT","raport")),
        ("RST", () => T("x_RST", "raport: czytelność (1–5), siła (1–9), ton (1–9)")),
        ("NAME",() => T("x_NAME","dalej imię nadawcy")),
        ("OP",  () => T("x_OP",  "operator, dalej jego imię")),
        ("QTH", () => T("x_QTH", "dalej miejscowość, z której nadaje")),
        ("LOC", () => T("x_LOC", "lokator — kwadrat na mapie (np. JO94KB)")),
        ("QRA", () => T("x_LOC", "lokator — kwadrat na mapie (np. JO94KB)")),
        ("HW",  () => T("x_HW",  "jak? (HW CPY? = jak mnie odbierasz?)")),
        ("CPY", () => T("x_CPY", "odbiór, odbieram")),
        ("PSE", () => T("x_PSE", "proszę")),
        ("AGN", () => T("x_AGN", "jeszcze raz")),
        ("ES",  () => T("x_ES",  "i")),
        ("FER", () => T("x_FER", "dla, za")), ("FR", () => T("x_FER", "dla, za")),
        ("ABT", () => T("x_ABT", "około")),
        ("WX",  () => T("x_WX",  "pogoda")),
        ("RIG", () => T("x_RIG", "radio, sprzęt")),
        ("TRX", () => T("x_RIG", "radio, sprzęt")),
        ("ANT", () => T("x_ANT", "antena")),
        ("PWR", () => T("x_PWR", "moc nadajnika")),
        ("DR",  () => T("x_DR",  "drogi (kolego)")),
        ("VY",  () => T("x_VY",  "bardzo")),
        ("HR",  () => T("x_HR",  "tutaj, u mnie")),
        ("HPE", () => T("x_HPE", "mam nadzieję")),
        ("CUAGN",()=> T("x_CUAGN","do usłyszenia znowu")),
        ("CUL", () => T("x_CUL", "do usłyszenia później")),
        ("GL",  () => T("x_GL",  "powodzenia")),
        ("GB",  () => T("x_GB",  "do widzenia, trzymaj się")),
        ("73",  () => T("x_73",  "pozdrowienia")),
        ("88",  () => T("x_88",  "uściski (zwykle dla koleżanki)")),
        ("TEST",() => T("x_TEST","zawody — stacja woła w zawodach")),
        ("DX",  () => T("x_DX",  "daleka stacja (zwykle z innego kontynentu)")),
        ("QSO", () => T("x_QSO", "łączność")),
        ("QSL", () => T("x_QSL", "potwierdzam; też karta potwierdzająca łączność")),
        ("QRZ", () => T("x_QRZ", "kto mnie woła?")),
        ("QRL", () => T("x_QRL", "czy częstotliwość zajęta?")),
        ("QRM", () => T("x_QRM", "zakłócenia od innych stacji")),
        ("QRN", () => T("x_QRN", "zakłócenia atmosferyczne (trzaski)")),
        ("QSB", () => T("x_QSB", "zanikanie sygnału")),
        ("QRP", () => T("x_QRP", "mała moc (do 5 W)")),
        ("QRO", () => T("x_QRO", "duża moc")),
        ("QRS", () => T("x_QRS", "nadawaj wolniej")),
        ("QRQ", () => T("x_QRQ", "nadawaj szybciej")),
        ("QRT", () => T("x_QRT", "kończę pracę stacji")),
        ("QRV", () => T("x_QRV", "jestem gotowy")),
        ("QRX", () => T("x_QRX", "zaczekaj")),
        ("QSY", () => T("x_QSY", "zmieniam częstotliwość")),
        ("QRU", () => T("x_QRU", "nie mam nic więcej")),
        ("POTA",() => T("x_POTA","stacja nadaje z parku (Parks on the Air)")),
        ("SOTA",() => T("x_SOTA","stacja nadaje ze szczytu (Summits on the Air)")),
        ("NR",  () => T("x_NR",  "numer")),
        ("MNI", () => T("x_MNI", "wiele")),
        ("SIG", () => T("x_SIG", "sygnał")),
        ("SRI", () => T("x_SRI", "przepraszam")),
        ("GUD", () => T("x_GUD", "dobry")),
        ("NW",  () => T("x_NW",  "teraz")),
        ("BURO",() => T("x_BURO","biuro QSL — karty przez związek krótkofalowców")),
        ("LOTW",() => T("x_LOTW","elektroniczne potwierdzenie łączności")),
        ("EQSL",() => T("x_LOTW","elektroniczne potwierdzenie łączności")),
        ("CFM", () => T("x_CFM", "potwierdzam")),
        ("=",   () => T("x_BT",  "przerwa — nowa myśl, nowe zdanie")),
        ("?",   () => T("x_Q",   "pytanie albo prośba o powtórzenie")),
    };

    /// <summary>
    /// Only Explain and MeaningOf call this, always with a trimmed, upper-case word. Checks run
    /// from the most specific to the most general, and the first hit wins.
    /// </summary>
    static string? Meaning(string w)
    {
        // Built on first use. Keys must stay unique, because ToDictionary throws on a duplicate
        // key. Synonyms such as TNX and TKS therefore use separate keys that share one translation
        // key.
        _map ??= Table.ToDictionary(x => x.key, x => x.m);
        // An empty or all-blank input stops here, before any index or slicing below.
        if (w.Length == 0) return null;

        // Values are delegates, so the translation is fetched now, not when the map was built. A
        // lone "?" matches its own entry here. "QSL?" misses this lookup and is caught on the next
        // line as "QSL".
        if (_map.TryGetValue(w, out var m)) return m();
        // QSL? — z wątpliwością, znaczy tyle co QSL.
        if (w.Length > 1 && w.EndsWith('?') && _map.TryGetValue(w[..^1], out m)) return m();

        // Raport odbioru: trzy cyfry, pierwsza od 1 do 5, i sensowna dalsza część.
        // Nie wszystko, co ma trzy cyfry, to raport — 599 i 579 tak, 123 nie.
        if (w.Length == 3 && w[0] is >= '1' and <= '5')
        {
            // Only three-character words whose first character is 1–5 reach this point. The other
            // two characters are not checked until after normalisation.
            var r = QsoExtractor.NormalizeRst(w);
            // The result is accepted only if it has three characters, a third character of at
            // least '7' and a second of at least '1'. For example, 599 gives "readability 5/5,
            // strength 9/9, tone 9/9" with no prefix, because w equals r. 123 is rejected because
            // its third character is below '7'.
            if (r is { Length: 3 } && r[2] >= '7' && r[1] >= '1')
                return (w == r ? "" : "= " + r + " — ")
                     + Tn("rst3", "raport: czytelność #/5, siła #/9, ton #/9",
                          r[0].ToString(), r[1].ToString(), r[2].ToString());
        }

        // Znak stacji ze znacznikiem miejsca (DORRARO/P).
        if (w.Contains('/') && Calls.IsCall(w.Split('/')[0]))
        {
            // The suffix is taken after the last slash, while the call check uses the part before
            // the first slash. For "DL2ABC/P", the call part is DL2ABC and the suffix is "P".
            var tail = w[(w.LastIndexOf('/') + 1)..];
            // Suffixes must match exactly after upper-casing. Any other tail falls through to
            // null.
            if (tail == "P")  return T("x_slashP",  "stacja przenośna (np. z parku albo szczytu) — QTH inne niż w QRZ");
            if (tail == "M")  return T("x_slashM",  "stacja w samochodzie");
            if (tail == "MM") return T("x_slashMM", "stacja na statku");
            // Reuses the x_QRP key from the table, so "/QRP" and a bare QRP show the same text.
            if (tail == "QRP")return T("x_QRP",     "mała moc (do 5 W)");
        }
        // Every check has failed, so callers get null instead of a guessed meaning.
        return null;
    }

    /// <summary>Napis z wartościami wstawianymi po kolei w miejsca # — żeby
    /// język, w którym wyraz stoi gdzie indziej, nie rozsypał się przez to.
    /// Gdy wartości zabraknie, # zostaje.</summary>
    static string Tn(string key, string def, params string[] args)
    {
        // Counter shared by the replacement callback, so each # takes the next argument in order.
        var k = 0;
        // For example, "#/5, #/9" with arguments 5 and 9 gives "5/5, 9/9". A third # with no
        // argument left would stay as "#".
        return Regex.Replace(T(key, def), "#", _ =>
            k < args.Length ? args[k++] : "#");
    }
}
