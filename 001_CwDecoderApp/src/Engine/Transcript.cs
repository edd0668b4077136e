/*
 * Builds the line-by-line transcript from two inputs: live decoder state and ready-made words. In
 * live state, committed characters collect in a pending word until a space or a line break
 * finishes it, while ready-made words go straight into lines. Finished words pass through the
 * vocabulary corrector and, if it leaves them unchanged, through the contact memory; the original
 * is kept in Heard only when the shown text differs. Lines split on a sender change or a pause,
 * and LineFinished fires before a new line starts or on Close. Static helpers rebuild lines from
 * words, carry manual edits onto a re-decoded transcript and format log lines.
 */
using System.Globalization;
using System.Text;
using CwDecoder.Core;
using static CwDecoder.Core.Stage2;

namespace CwDecoder.App.Engine;

/// <summary>
/// Zapis dekodowania: zatwierdzony tekst jest trwały, provisional zmienia się
/// tylko na końcu. Słownik zmienia Word.Text, Heard trzyma to, co usłyszano.
/// Linia = jeden nadawca albo odcinek do pauzy.
/// Linie jako klasa (nie record): edycja w miejscu i wiązanie 2-way.
/// </summary>
public sealed class Transcript(Vocab? vocab, DateTime startUtc)
{
	/// <summary>
	/// PauseS is used only by FromWords; the live paths below split lines at a fixed 3.0 s gap.
	/// </summary>
	public const double PauseS = 2.5;
	/// <summary>
	/// Once the list holds more than this many lines, the oldest one is removed each time a line is
	/// added.
	/// </summary>
	public const int MaxLines = 500;
	/// <summary>Rozdział linii po nadawcy. Domyślnie włączony; bez niego
	/// linie dzieli tylko pauza.</summary>
	public static bool SplitSenders { get; set; } = true;
	private readonly Corrector? _corr = vocab is null ? null : new Corrector(vocab);
	private readonly Vocab? _vocab = vocab;
	private double _curT0;
	private readonly DateTime _startUtc = startUtc;
	public ContactMemory? Memory { get; private set; } = vocab is null ? null : new ContactMemory(vocab.Words);
	private readonly List<TLine> _lines = [];
	private readonly StringBuilder _cur = new();
	/// <summary>
	/// _lastT1 starts at negative infinity so the first gap test always passes, and LastT1 reports
	/// 0 until a character or word arrives.
	/// </summary>
	private double _curConf = 1.0, _lastT1 = double.NegativeInfinity;
	private int _curOp = -1;
	public IReadOnlyList<TLine> Lines => _lines;
	public string Provisional { get; private set; } = "";
	public IReadOnlyList<LiveChar> ProvisionalChars { get; private set; } = [];
	public bool ProvisionalContinues { get; private set; }
	public string Pending => _cur.ToString();
	public double PendingConf => _curConf;
	/// <summary>Przesunięcie czasu dodawane do czasów znaków i słów, np. po
	/// przeskoku w nagraniu, żeby pauzy i czasy linii liczyły się względem
	/// właściwego miejsca.</summary>
	public double TimeOffset { get; set; }
	public double LastT1 => double.IsNegativeInfinity(_lastT1) ? 0 : _lastT1;

	public void Apply(LiveState st)
	{
		int c = 0;
		foreach (char ch in st.CommittedNew)
		{
			if (ch is ' ' or '\n' or '\r') { FinishWord(); continue; }
			// A character beyond the anchor list gets a LiveChar built from the current sender and
			// the previous end time, which already includes TimeOffset, so the offset is added
			// only to real anchors.
			bool hasAnchor = c < st.CommittedNewChars.Count;
			LiveChar a = hasAnchor
				? st.CommittedNewChars[c++]
				: new LiveChar(ch, 1, _curOp, _lastT1);
			double t1 = hasAnchor ? a.T1 + TimeOffset : a.T1;
			// Example: with _lastT1 = 10.0 and a character ending at 13.2, the 3.2 s gap starts a
			// new line, and the pending word is finished first so it stays on the old line.
			bool newLine = _lines.Count == 0 || _lines[^1].Note != null || (SplitSenders && a.Op != _lines[^1].Op) || t1 - _lastT1 >= 3.0;
			if (newLine && _cur.Length > 0) FinishWord();
			if (newLine) NewLine(a.Op, t1);
			// A new word takes its start time from its first character and restarts its confidence
			// at 1; each character's Conf multiplies in, so a word's Conf is the product of its
			// letters' Conf values.
			if (_cur.Length == 0) { _curT0 = t1; _curConf = 1; }
			_cur.Append(ch); _curConf *= a.Conf; _curOp = a.Op; _lastT1 = t1;
			// The line's Wpm follows the sender of the latest character whenever the state holds a
			// speed for that sender.
			if (st.Wpm.TryGetValue(a.Op, out var w)) _lines[^1].Wpm = w;
		}
		Provisional = st.Provisional;
		ProvisionalChars = st.ProvisionalChars;
		ProvisionalContinues = st.ProvisionalContinues;
	}

	/// <summary>Gotowe słowa wchodzą od razu do zapisu. Słownik zmienia
	/// Text, pierwotne słowo zostaje w Heard.</summary>
	public void ApplyWords(IEnumerable<(string Text, double T0, double T1, double Conf, int Op)> words)
	{
		foreach (var (w, sT0, sT1, conf, op) in words)
		{
			// czas bez TimeOffset był od razu porównywany ze _lastT1 z rzeczywistego zapisu, przekierowanie na znacznik posuwu
			// skracało pauzę i sklejało stare słowa z nowymi, narastająco ku końcowi na wodospadzie czasu
			double t0 = sT0 + TimeOffset, t1 = sT1 + TimeOffset;
			// A note line is never extended: the next word always opens a new line after it.
			if (_lines.Count == 0 || _lines[^1].Note != null || (SplitSenders && op != _lines[^1].Op) || t0 - _lastT1 >= 3.0)
				NewLine(op, t0);
			string show = _corr?.CorrectWord(w, conf) ?? w;
			_lines[^1].Words.Add(new TWord { Text = show, Heard = show != w ? w : null,
				Conf = conf, T0 = t0, T1 = t1 });
			_lastT1 = t1; _curOp = op;
		}
	}

	/// <summary>
	/// Finishes the pending word and reports the current line before appending the note as its own
	/// line with Op -1, so a note never splits a word.
	/// </summary>
	public void AddNote(string note, double t) { FinishWord(); LineDone(); _lines.Add(new TLine { Op = -1, Note = note, StartUtc = _startUtc.AddSeconds(Math.Max(0, t + TimeOffset)) }); if (_lines.Count > MaxLines) _lines.RemoveAt(0); }
	public void SetProvisional(string text, IReadOnlyList<LiveChar>? chars = null)
	{
		Provisional = text;
		ProvisionalChars = chars ?? [];
	}

	/// <summary>Zamiana zawartości z drugim transkryptem w miejscu: dekodowanie
	/// offline odkłada w tle do oddzielnego, a po wybraniu ścieżki w panel.
	/// Zapis (_lines i bieżące słowo) jest polem readonly, więc przypisanie
	/// referencji nie wchodzi w grę.</summary>
	public void SwapContent(Transcript o)
	{
		if (ReferenceEquals(this, o)) return;
		// The current lines are copied first because both lists are cleared and refilled in place;
		// the done-line markers are swapped too, so LineFinished tracking follows the content.
		var l = _lines.ToList();
		_lines.Clear(); _lines.AddRange(o._lines);
		o._lines.Clear(); o._lines.AddRange(l);
		string cur = _cur.ToString();
		_cur.Clear().Append(o._cur);
		o._cur.Clear().Append(cur);
		(_curConf, o._curConf) = (o._curConf, _curConf);
		(_curT0, o._curT0) = (o._curT0, _curT0);
		(_lastT1, o._lastT1) = (o._lastT1, _lastT1);
		(_curOp, o._curOp) = (o._curOp, _curOp);
		(_doneLine, o._doneLine) = (o._doneLine, _doneLine);
		(_doneWords, o._doneWords) = (o._doneWords, _doneWords);
		(Provisional, o.Provisional) = (o.Provisional, Provisional);
		(ProvisionalChars, o.ProvisionalChars) = (o.ProvisionalChars, ProvisionalChars);
		(ProvisionalContinues, o.ProvisionalContinues) = (o.ProvisionalContinues, ProvisionalContinues);
		(Memory, o.Memory) = (o.Memory, Memory);
	}

	/// <summary>
	/// Finishes the pending word, reports the last line, then empties the provisional text.
	/// </summary>
	public void Close() { FinishWord(); LineDone(); Provisional = ""; ProvisionalChars = []; ProvisionalContinues = false; }

	/// <summary>Zgłasza linię zapisu jako zakończoną, gdy zaczyna się nowa
	/// albo zapis się zamyka.</summary>
	public event Action<TLine>? LineFinished;
	/// <summary>
	/// These remember which line was last reported and how many words it had, so LineDone fires
	/// LineFinished again only after that line grew or a different line became last.
	/// </summary>
	private TLine? _doneLine; private int _doneWords;
	private void LineDone()
	{
		if (_lines.Count == 0) return;
		var last = _lines[^1];
		if (ReferenceEquals(last, _doneLine) && last.Words.Count == _doneWords) return;
		_doneLine = last; _doneWords = last.Words.Count;
		LineFinished?.Invoke(last);
	}

	/// <summary>
	/// StartUtc counts from the transcript start, and negative times are clamped to it.
	/// </summary>
	private void NewLine(int op, double t) { LineDone(); _lines.Add(new TLine { Op = op, StartUtc = _startUtc.AddSeconds(Math.Max(0, t)) }); if (_lines.Count > MaxLines) _lines.RemoveAt(0); }
	private void FinishWord()
	{
		if (_cur.Length == 0) return;
		string raw = _cur.ToString();
		string word = _corr?.CorrectWord(raw, _curConf) ?? raw;
		// słownik zawsze wygrywa; pamięć rozmowy działa tylko na słowach, których nie zmienił
		bool fromCtx = false;
		// The memory learns the word before correcting it, and only a result with Src "kontekst"
		// replaces the word and sets FromContext.
		if (Memory is not null && word == raw)
		{
			var w = new Word(raw, _curConf, _curT0, _lastT1, "", 0);
			Memory.Add(new[] { w });
			var fixedW = Memory.Correct(new[] { w })[0];
			if (fixedW.Src == "kontekst") { word = fixedW.Text; fromCtx = true; }
		}
		// If no line exists yet, one is opened for the current sender, with -1 clamped to 0.
		if (_lines.Count == 0) NewLine(Math.Max(0, _curOp), _curT0);
		_lines[^1].Words.Add(new TWord { Text = word, Heard = word != raw ? raw : null, Conf = _curConf, T0 = _curT0, T1 = _lastT1, FromContext = fromCtx });
		_cur.Clear(); _curConf = 1;
	}

	/// <summary>Linie z gotowych słów: nowa linia przy zmianie nadawcy albo
	/// przerwie ≥ 2,5s. Słowa ze słownika dostają Heard "?".</summary>
	public static List<TLine> FromWords(IEnumerable<Word> words, DateTime startUtc)
	{
		var lines = new List<TLine>();
		Word? prev = null;
		foreach (var w in words)
		{
			// Example: a word ending at 7.0 followed by one starting at 9.5 leaves a 2.5 s gap,
			// which meets PauseS and opens a new line.
			if (prev is null || (SplitSenders && w.Op != prev.Op) || w.T0 - prev.T1 >= PauseS)
				lines.Add(new TLine { Op = w.Op, StartUtc = startUtc.AddSeconds(Math.Max(0, w.T0)) });
			lines[^1].Words.Add(new TWord
			{
				Text = w.Text, Heard = w.Src == "słownik" ? "?" : null,
				Conf = w.Conf, T0 = w.T0, T1 = w.T1,
			});
			prev = w;
		}
		return lines;
	}

	/// <summary>Ponowne dekodowanie: przenosi ręczne poprawki słów na nowy
	/// zapis. Poprawka trafia na słowo o największej części wspólnej w czasie,
	/// a bez niej na najbliższe, o ile leży najwyżej 0,5 s dalej.</summary>
	public static int CarryEdits(IEnumerable<TLine> from, List<TLine> to)
	{
		int n = 0;
		foreach (TWord w in from.SelectMany(l => l.Words).Where(w => w.Edited))
		{
			TWord? best = null;
			double score = double.NegativeInfinity;
			foreach (TWord o in to.SelectMany(l => l.Words))
			{
				// wspólna cząstka, w przerwie odległość na minus
				double ov = Math.Min(w.T1, o.T1) - Math.Max(w.T0, o.T0);
				// Overlapping candidates score their shared seconds, and all others score minus
				// (gap + 1000), so any overlap beats any gap and nearer gaps score higher.
				// Example: edited 4.0–4.6 and candidate 5.0–5.3 give a gap of 0.4 and a score of
				// -1000.4, which passes the -1000.5 limit. On a tie, the first candidate is kept.
				double s = ov > 0 ? ov : -(Math.Min(Math.Abs(o.T0 - w.T1), Math.Abs(w.T0 - o.T1)) + 1000);
				if (s > score) { score = s; best = o; }
			}
			if (best is null || score < -1000.5) continue;   // najbliższe słowo dalej niż 0,5 s
			// The target's Heard takes its Signal before Text is overwritten with the edited text.
			if (best.Text != w.Text) { best.Heard = best.Signal; best.Text = w.Text; }
			if (w.Mark is not null) best.SetMark(w.Mark);  // korektor znakiem to też edycja ręczna
			if (w.CallMark is not null) best.CallMark = w.CallMark;
			best.Edited = true; best.FromContext = false; n++;
			// inne słowa, które w ponad 60% leżą pod poprawionym, wypadają
			foreach (var l in to) l.Words.RemoveAll(o => !ReferenceEquals(o, best) && o.T1 > o.T0
				&& (Math.Min(w.T1, o.T1) - Math.Max(w.T0, o.T0)) / (o.T1 - o.T0) > 0.6);
		}
		// Lines emptied by the removals are dropped, and the return value counts the edits carried
		// over.
		to.RemoveAll(l => l.Words.Count == 0);
		return n;
	}

	public static string LogLine(TLine l, double uncertainBelow)
	{
		if (l.Note is not null) return l.StartUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "Z  " + l.Note;
		var sb = new StringBuilder();
		// The sender is shown as a letter: Op 0 is A and Op 27 is B.
		sb.Append(l.StartUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).Append("Z  ").Append((char)('A' + l.Op % 26)).Append("  ");
		foreach (var w in l.Words)
		{
			sb.Append(w.Text);
			if (w.Heard is not null) sb.Append('{').Append(w.Heard).Append('}');
			// Example: Conf 0.42 with uncertainBelow 0.6 appends "(42%)".
			if (w.Conf < uncertainBelow) sb.Append('(').Append((w.Conf * 100).ToString("0", CultureInfo.InvariantCulture)).Append("%)");
			sb.Append(' ');
		}
		return sb.ToString().TrimEnd();
	}
}
