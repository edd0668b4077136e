/*
 * Collects the committed characters of the multi-station channels into words tagged with the
 * channel's frequency and slot. A word is finished by a space, by a gap of 3 s before the next
 * character, by its channel closing, or when no character has come for AgeS (a channel decoder
 * holds its last word break). A finished word then waits HoldS so the copies other channels hear of
 * the same signal can arrive, and is released unless it is a copy: the same text at the same time
 * within NearHz of a word the main channel read (AddReference), of a word already released, or of a
 * word on a louder channel. Times are in stream seconds (channel time + the channel's StartAbs).
 */
using System.Text;
using CwDecoder.Core;

namespace CwDecoder.App.Engine;

/// <summary>Zbiorówka trybu wielu stacji: gotowe słowa z kanałów, bez kopii tej samej stacji słyszanej
/// w sąsiednich kanałach.</summary>
public sealed class MultiText
{
    /// <summary>Słowo kanału: tekst, czasy w sekundach strumienia, pewność, częstotliwość i numer kanału.</summary>
    public sealed record Word(string Text, double T0, double T1, double Conf, double Hz, int Slot);

    /// <summary>Słowo bez nowego znaku przez tyle sekund (czasu wejścia) jest skończone.</summary>
    private const double AgeS = 5;
    /// <summary>Tyle czeka skończone słowo na kopie z innych kanałów (jeden obieg odświeżania kanałów).</summary>
    private const double HoldS = 3;
    /// <summary>Przerwa między znakami, która kończy słowo (jak podział linii w <see cref="Transcript"/>).</summary>
    private const double GapS = 3;
    /// <summary>Sąsiad tak blisko może przeciekać do pasma kanału (połowa szerokiego filtra 300 Hz
    /// i margines tonu).</summary>
    private const double NearHz = 200;
    /// <summary>Kopia: początek i koniec słowa najwyżej tyle od oryginału.</summary>
    private const double SameS = 0.5;
    /// <summary>Jak długo (s przed chwilą bieżącą) słowa wydane i słowa kanału głównego służą do porównań;
    /// pokrywa okno, które nowy kanał dekoduje od nowa.</summary>
    private const double KeepS = 60;

    /// <summary>Słowo w budowie: tekst, czas pierwszego i ostatniego znaku, pewność i kiedy (czas wejścia)
    /// przyszedł ostatni znak.</summary>
    private sealed class Draft
    {
        public readonly StringBuilder Text = new();
        public double T0, T1, Conf = 1, Seen;
    }

    private sealed class Chan
    {
        public int Slot;
        public double Hz, LevelDb;
        public readonly Draft Cur = new();
    }

    /// <summary>Skończone słowo kanału id, czekające na wydanie.</summary>
    private sealed record Held(Word W, int Id, double LevelDb, double Seen);

    private readonly Dictionary<int, Chan> _ch = [];
    private readonly List<Held> _held = [];
    private readonly List<Word> _shown = [];
    private readonly List<Word> _ref = [];
    private readonly Draft _refCur = new();
    private double _refHz;

    /// <summary>Nowe zatwierdzone znaki kanału id (czasy znaków względem startu kanału startAbs).</summary>
    public void Add(int id, int slot, double hz, double levelDb, double startAbs, string committedNew,
        IReadOnlyList<LiveChar> chars, double now)
    {
        if (!_ch.TryGetValue(id, out var c)) _ch[id] = c = new Chan();
        c.Slot = slot; c.Hz = hz; c.LevelDb = levelDb;
        Feed(c.Cur, committedNew, chars, startAbs, now, () => Finish(id, c));
    }

    /// <summary>Kanał id się skończył: jego ostatnie słowo jest gotowe.</summary>
    public void Close(int id, int slot, double hz, double levelDb, double startAbs, double now)
    {
        if (!_ch.Remove(id, out var c)) return;
        c.Slot = slot; c.Hz = hz; c.LevelDb = levelDb;
        Finish(id, c);
    }

    /// <summary>Słowa gotowe do pokazania, w kolejności czasu: skończone i odczekane albo, przy
    /// <paramref name="closed"/>, wszystkie skończone od razu. Kopie wypadają.</summary>
    public IEnumerable<Word> Release(double now, bool closed)
    {
        foreach (var (id, c) in _ch)
            if (c.Cur.Text.Length > 0 && now - c.Cur.Seen >= AgeS) Finish(id, c);
        var ready = _held.Where(h => closed || now - h.Seen >= HoldS).OrderBy(h => h.W.T0).ToList();
        var outWords = new List<Word>();
        foreach (var h in ready)
        {
            // A held copy is judged while the louder original is still held, so both leave together.
            if (!IsCopy(h)) { outWords.Add(h.W); _shown.Add(h.W); }
        }
        _held.RemoveAll(ready.Contains);
        _shown.RemoveAll(w => w.T1 < now - KeepS);
        _ref.RemoveAll(w => w.T1 < now - KeepS);
        return outWords;
    }

    /// <summary>Nowy tekst kanału głównego na częstotliwości hz (czasy znaków już w sekundach strumienia):
    /// to samo słowo w tym samym czasie w kanale obok jest jego kopią.</summary>
    public void AddReference(double hz, string committedNew, IReadOnlyList<LiveChar> chars)
    {
        _refHz = hz;
        Feed(_refCur, committedNew, chars, 0, 0, () =>
        {
            _ref.Add(new Word(_refCur.Text.ToString(), _refCur.T0, _refCur.T1, _refCur.Conf, _refHz, 1));
            _refCur.Text.Clear();
        });
    }

    /// <summary>
    /// Appends committed text to a draft the way <see cref="Transcript.Apply"/> reads it: a space ends
    /// the word, every other character takes the next anchor (or, past the anchors, the previous end
    /// time and confidence 1), and a gap of GapS ends the word before the character.
    /// </summary>
    private static void Feed(Draft d, string text, IReadOnlyList<LiveChar> chars, double startAbs, double now, Action finish)
    {
        int k = 0;
        foreach (char ch in text)
        {
            if (ch == ' ') { if (d.Text.Length > 0) finish(); continue; }
            bool anchor = k < chars.Count;
            var a = anchor ? chars[k++] : default;
            double t1 = anchor ? a.T1 + startAbs : d.T1;
            if (d.Text.Length > 0 && t1 - d.T1 >= GapS) finish();
            if (d.Text.Length == 0) { d.T0 = t1; d.Conf = 1; }
            d.Text.Append(ch);
            d.Conf *= anchor ? a.Conf : 1;
            d.T1 = t1; d.Seen = now;
        }
    }

    private void Finish(int id, Chan c)
    {
        var d = c.Cur;
        if (d.Text.Length == 0) return;
        _held.Add(new Held(new Word(d.Text.ToString(), d.T0, d.T1, d.Conf, c.Hz, c.Slot), id, c.LevelDb, d.Seen));
        d.Text.Clear();
    }

    /// <summary>
    /// A copy matches, within NearHz and SameS, a main-channel word (finished or in progress), a word
    /// already released, or a word of another channel that is louder (on equal level, the lower slot
    /// wins), whether that word is held or still being built.
    /// </summary>
    private bool IsCopy(Held h)
    {
        var w = h.W;
        bool same(Word o) => o.Text == w.Text && Math.Abs(o.Hz - w.Hz) <= NearHz
            && Math.Abs(o.T0 - w.T0) <= SameS && Math.Abs(o.T1 - w.T1) <= SameS;
        bool louder(double db, int slot) => db > h.LevelDb || (db == h.LevelDb && slot < w.Slot);
        if (_ref.Any(same) || _shown.Any(same)) return true;
        if (_refCur.Text.Length > 0 && same(new Word(_refCur.Text.ToString(), _refCur.T0, _refCur.T1, 1, _refHz, 1))) return true;
        if (_held.Any(o => o.Id != h.Id && same(o.W) && louder(o.LevelDb, o.W.Slot))) return true;
        return _ch.Any(kv => kv.Key != h.Id && kv.Value.Cur.Text.Length > 0 && louder(kv.Value.LevelDb, kv.Value.Slot)
            && same(new Word(kv.Value.Cur.Text.ToString(), kv.Value.Cur.T0, kv.Value.Cur.T1, 1, kv.Value.Hz, kv.Value.Slot)));
    }
}
