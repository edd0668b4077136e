/*
 * Builds the settings dialog's behaviour: each option's setter writes its control value straight
 * into the shared settings object `_s`, converting it where the control holds a percentage, a
 * double or an enum name. OK runs every validator, then every apply action, then saves, and asks
 * for a restart only when the language changed. A palette flyout lets the user set a colour on
 * each macro button. The static `Open` reference is cleared when this window closes.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CwDecoder.App.Controls;
using CwDecoder.Core;
using CwDecoder.Core.Settings;
using CwDecoder.Core.Tx;

namespace CwDecoder.App;

public sealed partial class SettingsWindow : Window
{
	private void ClearOpen(object? a, EventArgs e)
	{
		// Clears `Open` only while it still points at this instance, so a newer window stored
		// there is not dropped.
		if (Open == this) Open = null;
	}

	private void SetFontSize(double v) => _s.FontSize = v;

	/// <summary>
	/// Converts the slider's percentage into a fraction, for example 75 becomes 0.75.
	/// </summary>
	private void SetUncertainBelow(double v) => _s.UncertainBelow = v / 100.0;

	/// <summary>
	/// `Enum.Parse` throws if the text is not a `WaterfallMode` member name, so the control must
	/// supply exact member names.
	/// </summary>
	private void SetWaterfall(string v) => _s.Waterfall = Enum.Parse<WaterfallMode>(v);

	private void SetDebugLog(bool v) => _s.DebugLog = v;

	private void SetShowKeyStrip(bool v) => _s.ShowKeyStrip = v;

	private void SetAbbrevTips(bool v) => _s.AbbrevTips = v;

	private void SetShowSenders(bool v) => _s.ShowSenders = v;

	private void SetLegendHelp(bool v) => _s.LegendHelp = v;

	private void SetProvisionalGrey(bool v) => _s.ProvisionalGrey = v;

	private void SetCompactView(bool v) => _s.CompactView = v;

	private void SetShowTooltips(bool v) => _s.ShowTooltips = v;

	private void SetShowQsoPanel(bool v) => _s.ShowQsoPanel = v;

	private void SetAutoStartLive(bool v) => _s.AutoStartLive = v;

	private void SetAudioChannel(string v) => _s.AudioChannel = Enum.Parse<AudioChannel>(v);

	private void SetWideFilterHz(double v) => _s.WideFilterHz = v;

	private void SetMonitorFiltered(bool v) => _s.MonitorFiltered = v;

	/// <summary>
	/// Converts the percentage slider into a fraction, for example 50 becomes 0.5.
	/// </summary>
	private void SetMonitorVolume(double v) => _s.MonitorVolume = v / 100.0;

	/// <summary>
	/// `int.Parse` throws on non-numeric text, so the choices must all be integers.
	/// </summary>
	private void SetMultiMax(string v) => _s.MultiMax = int.Parse(v);

	private void SetAccel(string v) => _s.Accel = Enum.Parse<Acceleration>(v);

	/// <summary>
	/// The cast truncates toward zero, so 3.9 becomes 3 threads.
	/// </summary>
	private void SetNetThreads(double v) => _s.NetThreads = (int)v;

	/// <summary>
	/// Hiding the machine button also turns `MachineMode` off, so that mode cannot stay active with
	/// no button to switch it off.
	/// </summary>
	private void SetMachineButton(bool v) { _s.MachineButton = v; if (!v) _s.MachineMode = false; }

	private void SetContestOn(bool v)
	{
		// `ContestFromRal` is reset only when `SetContest` returns true and contest mode is being
		// switched on.
		if (_s.SetContest(v) && v) _s.ContestFromRal = false;
	}

	private void SetContestName(string v) => _s.ContestName = v.Trim();

	private void SetContestRal(bool v) => _s.ContestRal = v;

	private void SetContestCut(string v) => _s.ContestCut = int.Parse(v);

	private void SetContestNoQrz(bool v) => _s.ContestNoQrz = v;

	private void SetContestNoNet(bool v) => _s.ContestNoNet = v;

	private void SetCommitDelay(double v) => _s.CommitDelayS = v;

	private void SetUpdateInterval(double v) => _s.UpdateIntervalS = v;

	private void SetAutoStationFilter(bool v) => _s.AutoStationFilter = v;

	private void SetRigEnabled(bool v) => _s.RigEnabled = v;

	private void SetRigBackend(string v) => _s.RigBackend = Enum.Parse<RigBackend>(v);

	private void SetOmniRigNo(string v) => _s.OmniRigNo = int.Parse(v);

	private void SetRigHost(string v) => _s.RigHost = v.Trim();

	private void SetRigPort(double v) => _s.RigPort = (int)v;

	private void SetTuneEnabled(bool v) => _s.TuneEnabled = v;

	private void SetCwPitch(double v) => _s.CwPitchHz = v;

	/// <summary>
	/// Stored trimmed and in upper case, for example " sp5abc" becomes "SP5ABC".
	/// </summary>
	private void SetMyCall(string v) => _s.MyCall = v.Trim().ToUpperInvariant();

	/// <summary>
	/// Accepts a blank value or a valid locator; any other input is ignored and the earlier
	/// `MyGrid` stays. The untrimmed text goes to `Normalize`.
	/// </summary>
	private void SetMyGrid(string v) { if (v.Trim().Length == 0 || Maidenhead.IsGrid(v)) _s.MyGrid = Maidenhead.Normalize(v); }

	private void SetAdifFile(string v) => _s.AdifFile = v.Trim();

	private void SetAdifQrz(bool v) => _s.AdifQrz = v;

	private void SetTextLogEnabled(bool v) => _s.TextLogEnabled = v;

	private void SetRecordingsFolder(string v) => _s.RecordingsFolder = v.Trim();

	private void SetTxTestShow(bool v) => _s.TxTestShow = v;

	private void SetSpotsEnabled(bool v) => _s.SpotsEnabled = v;

	private void SetSpotsEveryMin(double v) => _s.SpotsEveryMin = (int)v;

	private void SetSpotsKeepH(double v) => _s.SpotsKeepH = (int)v;

	private void SetQrzEnabled(bool v) => _s.QrzEnabled = v;

	private void SetQrzUser(string v) => _s.QrzUser = v.Trim();

	private void SetQrzDailyMax(double v) => _s.QrzDailyMax = (int)v;

	/// <summary>
	/// Compares only the port tuple's first item with the saved port; the second item plays no part
	/// in the match.
	/// </summary>
	private bool IsTxPort(ValueTuple<string, string> p) => p.Item1 == _s.TxPort;

	private void SetTxPort(string v) => _s.TxPort = v;

	private void SetTxKeyLine(string v) => _s.TxKeyLine = Enum.Parse<KeyLine>(v);

	private void SetTxPttLine(string v) => _s.TxPttLine = Enum.Parse<KeyLine>(v);

	private bool IsTxWkPort(ValueTuple<string, string> p) => p.Item1 == _s.TxWkPort;

	private void SetTxWkPort(string v) => _s.TxWkPort = v;

	private void SetTxWkOwn(bool v) => _s.TxWkOwn = v;

	private void SetTxLeadMs(double v) => _s.TxLeadMs = (int)v;

	private void SetTxTailMs(double v) => _s.TxTailMs = (int)v;

	private void SetTxLive(bool v) => _s.TxLive = v;

	private void SetTxHandOn(bool v) => _s.TxHandOn = v;

	private void SetTxSidetone(bool v) => _s.TxSidetone = v;

	private void SetTxAirCheck(bool v) => _s.TxAirCheck = v;

	private void SetTxWpm(double v) => _s.TxWpm = (int)v;

	private void SetTxMaxS(double v) => _s.TxMaxS = (int)v;

	// Pola „Moje dane" przenosza sie do zakladki TX.
	// Wartosci SA w _s.MyCall/_s.MyGrid — jedyne miejsce przechowywania jakie mamy.
	private void SetTxMyCall(string v) => _s.MyCall = v.Trim().ToUpperInvariant();

	/// <summary>
	/// Uses the same rule as `SetMyGrid`, but it trims first, so the trimmed text is both checked
	/// and normalised.
	/// </summary>
	private void SetTxMyGrid(string v) { var g = v.Trim(); if (g.Length == 0 || Maidenhead.IsGrid(g)) _s.MyGrid = Maidenhead.Normalize(g); }

	private void SetTxMyName(string v) => _s.TxMyName = v;

	private void SetTxMyQth(string v) => _s.TxMyQth = v;

	private void SetTxMyRig(string v) => _s.TxMyRig = v;

	private void SetTxMyAntenna(string v) => _s.TxMyAntenna = v;

	private void SetTxMyPower(string v) => _s.TxMyPower = v;

	private void SetTxMyCountry(string v) => _s.TxMyCountry = v;

	private void SetTxMyAddInfo(string v) => _s.TxMyAddInfo = v;

	/// <summary>
	/// Builds a small, dimmed hint line of fixed width `w`, cut off with an ellipsis when the
	/// translated text is too long.
	/// </summary>
	private TextBlock HintLabel(string key, string def, double w)
	{
	return new TextBlock { Text = T(key, def), FontSize = 12, Opacity = 0.7, Width = w, Margin = new Thickness(0, 4, 0, 0), TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
	}

	private void SetTxMacroListOnTx(bool v) => _s.TxMacroListOnTx = v;

	private void SetTxShowFKeys(bool v) => _s.TxShowFKeys = v;

	private void SetTxBigMacros(bool v) => _s.TxBigMacros = v;

	/// <summary>
	/// Static, so every settings window shares it; keys are compared without regard to case.
	/// </summary>
	private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> LangLabels = new(StringComparer.OrdinalIgnoreCase);

	private void GoPage4(object? a, RoutedEventArgs e)
	{
	// Does nothing when no page-navigation callback was set.
	if (_goPage != null)
	{
	_goPage(PageLogbook);
	}
	}

	private async void OnOk(object? _, RoutedEventArgs _1)
	{
		// `Select` is lazy and `FirstOrDefault` stops at the first non-null message, so validators
		// after the first failure never run.
		var error = _validate.Select(v => v()).FirstOrDefault(e => e != null);

		if (error != null)
		{
			// The window stays open with the message shown, and no setting is applied or saved.
			_err.Text = error;

			return;
		}

		// Taken before the apply actions run, because they may overwrite `Language`.
		var prevLang = _s.Language;

		foreach (var a in _apply) a(); // najpierw Z OKNA do _s — Save utrwala już gotowy obraz

		// Any exception from saving is swallowed, so the window still closes with a true result.
		try { _s.Save(); } catch { }

		// Case-insensitive, so a change from "pl" to "PL" brings no restart prompt.
		if (!string.Equals(prevLang, _s.Language, StringComparison.OrdinalIgnoreCase))
			await LangRestartInfo();

		// Runs only after the restart notice has been awaited, so the dialog stays up until the
		// user has seen it.
		Close(true);
	}

	private void OnCancel(object? a, RoutedEventArgs b)
	{
	Close(false);
	}

	/// <summary>ON / off — tekst stanu włącznika.</summary>
	internal static string OnOff(bool on) => on ? "ON" : "off";

	/// <summary>
	/// `get` is read once, when the button is built, to draw its first swatch; after that the
	/// swatch changes only through this flyout.
	/// </summary>
	private Button ColorPicker(Func<string> get, Action<string> set)
	{
		var b = new Button
		{
			Width = 34,
			MinWidth = 0,
			Padding = new Thickness(4),
			Margin = new Thickness(0, 0, 8, 0),
			VerticalAlignment = VerticalAlignment.Center
		};

		ToolTip.SetTip(b, T("txColorTip", "Kolor przycisku makra — kliknij, żeby wybrać"));
		SwatchShow(b, get());

		var fly = new Flyout { Placement = PlacementMode.Bottom };
		// Four columns, so the palette wraps into rows of four.
		var grid = new UniformGrid { Columns = 4 };

		foreach (var hex in MacroColors.Palette)
		{
			// Each click handler captures its own colour value.
			var h = hex;

			var btn = new Button
			{
				Width = 34,
				Height = 30,
				MinWidth = 0,
				MinHeight = 0,
				Padding = new Thickness(3),
				Margin = new Thickness(2),
				Content = new Border
				{
					Background = new SolidColorBrush(MacroLook.ToColor(h)),
					Width = 24,
					Height = 20,
					CornerRadius = new CornerRadius(3)
				}
			};

			// Stores the colour, redraws the preview on the owning button, then closes the flyout.
			btn.Click += (_, _) => { set(h); SwatchShow(b, h); fly.Hide(); };
			grid.Children.Add(btn);
		}

		var none = new Button
		{
			Content = T("txNoColor", "Bez koloru"),
			HorizontalAlignment = HorizontalAlignment.Stretch,
			Margin = new Thickness(2, 6, 2, 2)
		};

		// An empty string means no colour, and `SwatchShow` then draws an empty grey frame.
		none.Click += (_, _) => { set(""); SwatchShow(b, ""); fly.Hide(); };

		fly.Content = new StackPanel { Children = { grid, none } };
		b.Flyout = fly;
		return b;
	}

	// Podgląd koloru w samym przycisku: wybrany hex, a bez koloru — szara pusta ramka.
	private static void SwatchShow(Button b, string hex)
	{
		// When normalisation returns an empty result, the swatch is transparent with a one-pixel
		// grey border instead of a fill.
		var n = MacroColors.Normalize(hex);

		b.Content = new Border
		{
			Width = 22,
			Height = 18,
			CornerRadius = new CornerRadius(3),
			Background = n.Length > 0 ? new SolidColorBrush(MacroLook.ToColor(n)) : Brushes.Transparent,
			BorderBrush = n.Length > 0 ? null : new SolidColorBrush(Color.FromRgb(110, 110, 110)),
			BorderThickness = new Thickness(n.Length > 0 ? 0 : 1)
		};
	}

}
