/*
 * Gives the rest of the program one IRigSource to read and retune the rig, backed either by
 * rigctld or by OmniRig. HamlibSource keeps only host and port, hands every call to RigReader or
 * RigTuner with a fixed timeout, and caches the filter table after its first successful read.
 * OmniRigSource calls connect anew for every operation and refuses unless the port reports Status
 * online. It then lets RigTuner's planners turn the change down, and only after that writes the
 * new value and polls it back. Failures come back as TuneResult messages in Polish, not as
 * exceptions.
 */
using System.Runtime.InteropServices;

namespace CwDecoder.Core;

/// <summary>Where the rig's frequency comes from.</summary>
/// <remarks>
/// Each source answers the same question — what the rig is doing now — and
/// can retune it.
/// </remarks>
public interface IRigSource
{
    /// <summary>What to call it in the log — "Hamlib 127.0.0.1:4532",
    /// "OmniRig Rig2" — so an alarm can say WHICH rig has stopped answering,
    /// not just that something has.</summary>
    string Name { get; }

    /// <summary>
    /// Why there was no answer last time — so a silence can say WHICH silence.
    /// </summary>
    RigWhy Why => RigWhy.None;

    /// <summary>What the rig is doing now, or <see langword="null"/> if it
    /// didn't answer.</summary>
    RigStatus? TryRead();

    /// <summary>The rig's CW pitch in Hz, or <see langword="null"/> if it
    /// won't say.</summary>
    double? ReadPitch();

    /// <summary>Retune so a decode lands at <paramref name="toneHz"/>.</summary>
    TuneResult Tune(double toneHz, double pitchHz);

    /// <summary>Tune to an exact frequency in Hz.</summary>
    TuneResult TuneTo(double hz, bool bandJump = false);

    /// <summary>Change the rig's mode (CW, CWR, USB, …) without retuning.</summary>
    TuneResult SetMode(string mode);

    /// <summary>Select a VFO: "A" or "B".</summary>
    TuneResult SetVfo(string vfo);

    /// <summary>The rig's filter steps for a mode; empty when the source
    /// can't say.</summary>
    IReadOnlyList<RigFilter> Filters(string mode);

    /// <summary>Set the rig's receive passband to exactly <paramref name="hz"/>.</summary>
    TuneResult SetPassband(int hz);
}

/// <summary>A radio program asked through Hamlib's rigctld protocol.</summary>
/// <remarks>
/// Reading is <see cref="RigReader"/>'s, changing the rig is
/// <see cref="RigTuner"/>'s.
/// </remarks>
public sealed class HamlibSource : IRigSource
{
    /// <summary>
    /// Passed unchanged to every RigReader and RigTuner call.
    /// </summary>
    string host;
    int port;
    /// <summary>
    /// Null until capabilities have been read and parsed once.
    /// </summary>
    RigFilterTable? _filters;
    public HamlibSource(string host, int port) { this.host = host; this.port = port; }
    public string Name => $"Hamlib {host}:{port}";
    /// <summary>
    /// Updated only by TryRead, so it describes the latest read, not the latest retune.
    /// </summary>
    public RigWhy Why { get; private set; }
    public RigStatus? TryRead()
    {
        var st = RigReader.TryRead(host, port, out var why);
        Why = why;
        return st;
    }
    /// <summary>
    /// Reads wait 800 ms, changes 1500 ms, and the capability read below 3000 ms.
    /// </summary>
    public double? ReadPitch() => RigTuner.ReadPitch(host, port, 800);
    public TuneResult Tune(double toneHz, double pitchHz) => RigTuner.Tune(host, port, toneHz, pitchHz, 1500);
    public TuneResult TuneTo(double hz, bool bandJump = false) => RigTuner.TuneTo(host, port, hz, 1500, bandJump);
    public TuneResult SetMode(string mode) => RigTuner.SetMode(host, port, mode, 1500);
    public TuneResult SetVfo(string vfo) => RigTuner.SetVfo(host, port, vfo, 1500);
    public TuneResult SetPassband(int hz) => RigTuner.SetPassband(host, port, hz, 1500);
    public IReadOnlyList<RigFilter> Filters(string mode)
    {
        // When ReadCaps gives null the field stays null, so the next call asks again; once a table
        // is parsed it is kept for the life of the source.
        _filters ??= RigTuner.ReadCaps(host, port, 3000) is { } c ? RigFilterTable.Parse(c) : null;
        return _filters?.For(mode) ?? Array.Empty<RigFilter>();
    }
}

/// <summary>The subset of OmniRig's rig interface the daemon uses.</summary>
/// <remarks>
/// An interface rather than the COM type, so the whole class is testable
/// without OmniRig installed. Mode bits are OmniRig's (PM_CW_U = 0x800000,
/// PM_SSB_L = 0x4000000).
/// </remarks>
public interface IOmniRigPort
{
    /// <summary>
    /// Compared against StOnline (4) before any other member is trusted.
    /// </summary>
    int Status { get; }
    /// <summary>
    /// Whole hertz, so every target is rounded before it is written.
    /// </summary>
    int Freq { get; set; }
    /// <summary>
    /// A set of PM_ bits: ModeName reads it and ModeBit produces one to write.
    /// </summary>
    int Mode { get; set; }
    /// <summary>RX audio pitch in Hz; rigs that don't report one give a value
    /// outside 200–1200, which is then ignored.</summary>
    int Pitch { get; }
    /// <summary>The rig engine's name for the rig it bound — "IC-7300". Empty
    /// until the engine is up and has loaded it.</summary>
    string RigType { get; }

    /// <summary>Which VFO the radio is on, or empty when the radio driver
    /// doesn't say.</summary>
    string Vfo => "";

    /// <summary>Set the VFO if the radio supports it. Returns false for rigs
    /// whose driver cannot switch it.</summary>
    bool SelectVfo(string vfo) => false;

    /// <summary>True when the radio reports split mode on — TX on one VFO,
    /// RX on the other. Switching VFO while split is on is ambiguous, so the
    /// caller must refuse and tell the operator.</summary>
    bool Split => false;
}

/// <summary>The rig through OmniRig.</summary>
/// <remarks>
/// The port comes from the supplied connect function; a null port means
/// OmniRig isn't there.
/// </remarks>
public sealed class OmniRigSource : IRigSource
{
    /// <summary>
    /// Called afresh by every operation, so no port is held between calls.
    /// </summary>
    Func<IOmniRigPort?> connect;
    /// <summary>
    /// Used only in Name.
    /// </summary>
    int rigNo;
    public OmniRigSource(Func<IOmniRigPort?> connect, int rigNo) { this.connect = connect; this.rigNo = rigNo; }
    public string Name => $"OmniRig Rig{rigNo}";

    /// <summary>Why the last read got no answer.</summary>
    public RigWhy Why { get; private set; }

    // OmniRig's Status values: 0 NotConfigured, 1 Disabled, 2 PortBusy,
    // 3 NotResponding, 4 Online.
    public const int StOnline = 4;

    /// <summary>OmniRig's Status as the reason for no answer.</summary>
    public static RigWhy WhyOf(int status) => status switch
    {
        StOnline => RigWhy.None, 0 => RigWhy.NotConfigured, 1 => RigWhy.Disabled,
        2 => RigWhy.PortBusy, _ => RigWhy.NotResponding,
    };

    public IReadOnlyList<RigFilter> Filters(string mode) => Array.Empty<RigFilter>();

    /// <summary>
    /// Always fails, telling the operator to change the width on the radio or to use Hamlib.
    /// </summary>
    public TuneResult SetPassband(int hz) =>
        new TuneResult(false, "OmniRig nie ustawia szerokości filtra — zmień ją w radiu (albo użyj Hamlib)");

    /// <summary>OmniRig's PM_ mode bit for a mode name (0 for any other).</summary>
    public static int ModeBit(string mode) => mode switch
    {
        "CW" => PmCwU, "CWR" => PmCwL, "USB" => PmSsbU, "LSB" => PmSsbL,
        "AM" => PmAm, "FM" => PmFm, _ => 0,
    };

    /// <summary>
    /// Refuses first when OmniRig is absent or offline, then lets RigTuner.PlanMode answer instead;
    /// only a null plan lets the new mode bit be written and polled back.
    /// </summary>
    public TuneResult SetMode(string mode)
    {
        try
        {
            var rr = connect();
            if (rr is null)
                return new TuneResult(false, "OmniRig niedostępny (zainstalowany i skonfigurowany?)");
            if (rr.Status != StOnline)
                return new TuneResult(false, "OmniRig: radio nie odpowiada");
            // Kept so that the drift check and the result's From and To all refer to the frequency
            // before the change.
            double before = rr.Freq;
            var plan = RigTuner.PlanMode(
                new RigStatus(before, ModeName(rr.Mode), 0),
                mode);
            if (plan is not null) return plan;
            rr.Mode = ModeBit(mode);
            // Switching modes can nudge the dial, so wait for the mode to settle
            // and then put the frequency back if it moved.
            for (int i = 0; i < 15; i++)
            {
                // Polls up to 15 times at 100 ms, about 1.5 s, and stops at the first read showing
                // the wanted mode.
                Thread.Sleep(100);
                if (ModeName(rr.Mode) == mode) break;
            }
            if (ModeName(rr.Mode) != mode)
                return new TuneResult(false, "radio jest w trybie " + ModeName(rr.Mode) + " zamiast " + mode, before, before);
            var note = "";
            double after = rr.Freq;
            // Only a shift of 300–900 Hz is undone: before 7030000 and after 7030600 gives a drift
            // of 600, so the dial is put back and the note says +600 Hz; a 100 Hz or 1000 Hz shift
            // is left alone and reported as plain success.
            double drift = Math.Abs(after - before);
            if (drift >= 300 && drift <= 900)
            {
                rr.Freq = (int)Math.Round(before);
                note = $" (radio przesunęło {after - before:+0;-0} Hz — przywrócone)";
            }
            return new TuneResult(true, "tryb " + mode + note, before, before);
        }
        catch (Exception ex) { return new TuneResult(false, "OmniRig: " + ex.Message); }
    }

    /// <summary>
    /// Only the exact strings "A" and "B" pass, so a lowercase "a" is rejected before connect is
    /// even called.
    /// </summary>
    public TuneResult SetVfo(string vfo)
    {
        if (vfo != "A" && vfo != "B")
            return new TuneResult(false, "VFO " + vfo + "?");
        try
        {
            var rr = connect();
            if (rr is null)
                return new TuneResult(false, "OmniRig niedostępny (zainstalowany i skonfigurowany?)");
            if (rr.Status != StOnline)
                return new TuneResult(false, "OmniRig: radio nie odpowiada");
            // With split on, switching VFO here is ambiguous — refuse and say why.
            if (rr.Split)
                return new TuneResult(false, "split włączony w radiu — VFO przełącz w radiu");
            // Reached only with split off.
            if (!rr.SelectVfo(vfo))
                return new TuneResult(false, "OmniRig: to radio nie pozwala przełączyć VFO");
            // OmniRig switches asynchronously, so wait for the new VFO to show.
            for (int i = 0; i < 15; i++)
            {
                // Polls up to 15 times at 100 ms, and the first read showing the wanted VFO
                // succeeds at once.
                Thread.Sleep(100);
                if (rr.Vfo == vfo)
                    return new TuneResult(true, "VFO " + vfo);
            }
            // After the wait an empty Vfo counts as success, while any other value is reported as
            // a mismatch.
            if (rr.Vfo.Length == 0)
                // Drivers that don't report the VFO: accept rather than fail.
                return new TuneResult(true, "VFO " + vfo);
            return new TuneResult(false, "radio jest na VFO " + rr.Vfo + " zamiast " + vfo);
        }
        catch (Exception ex) { return new TuneResult(false, "OmniRig: " + ex.Message); }
    }

    /// <summary>
    /// Bits are tested in a fixed order and the first set bit wins, so a value carrying both PmCwU
    /// and PmSsbU reads as CW; a value with none of these bits gives "?".
    /// </summary>
    public static string ModeName(int m) =>
        (m & PmCwU) != 0 ? "CW" : (m & PmCwL) != 0 ? "CWR" : (m & PmSsbU) != 0 ? "USB"
      : (m & PmSsbL) != 0 ? "LSB" : (m & PmDigU) != 0 ? "PKTUSB" : (m & PmDigL) != 0 ? "PKTLSB"
      : (m & PmAm) != 0 ? "AM" : (m & PmFm) != 0 ? "FM" : "?";

    /// <summary>
    /// Every path sets Why, the exception path included, so Why always matches this call's outcome.
    /// </summary>
    public RigStatus? TryRead()
    {
        try
        {
            var r = connect();
            if (r is null) { Why = RigWhy.NoProgram; return null; }
            var st = r.Status;
            if (st != StOnline) { Why = WhyOf(st); return null; }
            if (r.Freq <= 0) { Why = RigWhy.Starting; return null; }   // rig engine not up yet
            Why = RigWhy.None;
            // Passband is 0 because OmniRig supplies none here, and a null RigType or Vfo becomes
            // an empty string.
            return new RigStatus(r.Freq, ModeName(r.Mode), 0) { Rig = r.RigType ?? "", Vfo = r.Vfo ?? "" };
        }
        catch { Why = RigWhy.NotResponding; return null; }
    }

    /// <summary>
    /// Runs the same guards as SetMode, with RigTuner.PlanTo deciding whether the move is allowed
    /// before anything is written.
    /// </summary>
    public TuneResult TuneTo(double hz, bool bandJump = false)
    {
        try
        {
            var r = connect();
            if (r is null)
                return new TuneResult(false, "OmniRig niedostępny (zainstalowany i skonfigurowany?)");
            if (r.Status != StOnline)
                return new TuneResult(false, "OmniRig: radio nie odpowiada");
            var cur = new RigStatus(r.Freq, ModeName(r.Mode), 0);
            var plan = RigTuner.PlanTo(cur, hz, bandJump);
            if (plan is not null) return plan;
            r.Freq = (int)Math.Round(hz);
            // 600 ms gives six polls, and the target passed is the rounded value that was actually
            // written.
            return Check(r, cur.FreqHz, Math.Round(hz), 600);
        }
        catch (Exception ex) { return new TuneResult(false, "OmniRig: " + ex.Message); }
    }

    /// <summary>
    /// Reads Freq every 100 ms for waitMs / 100 rounds and succeeds at the first read within 20 Hz
    /// of the target: aiming at 14030000, a read of 14030015 succeeds and reports the offset from
    /// the starting frequency.
    /// </summary>
    private static TuneResult Check(IOmniRigPort r, double from, double to, int waitMs)
    {
        double got = double.NaN;
        for (int i = 0; i < waitMs / 100; i++)
        {
            Thread.Sleep(100);
            got = r.Freq;
            if (Math.Abs(got - to) <= 20) return new TuneResult(true, $"dostrojone {to - from:+0;-0} Hz", from, to);
        }
        // On failure the message quotes the last frequency read, in kHz.
        return new TuneResult(false, $"radio stoi na {got / 1000:0.00} kHz zamiast {to / 1000:0.00} kHz", from, to);
    }

    /// <summary>
    /// Absence, an offline status, an exception or a pitch outside 200–1200 Hz all give null, so 0
    /// becomes null while 600 stays 600.
    /// </summary>
    public double? ReadPitch()
    {
        try
        {
            var r = connect();
            if (r is null || r.Status != StOnline) return null;
            int p = r.Pitch;
            return p >= 200 && p <= 1200 ? p : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Plan may refuse the retune, and only when it returns null is the target computed, rounded
    /// and written.
    /// </summary>
    public TuneResult Tune(double toneHz, double pitchHz)
    {
        try
        {
            var r = connect();
            if (r is null)
                return new TuneResult(false, "OmniRig niedostępny (zainstalowany i skonfigurowany?)");
            if (r.Status != StOnline)
                return new TuneResult(false, "OmniRig: radio nie odpowiada");
            var cur = new RigStatus(r.Freq, ModeName(r.Mode), 0);
            var plan = RigTuner.Plan(cur, toneHz, pitchHz);
            if (plan is not null) return plan;
            double target = RigTuner.Target(cur, toneHz, pitchHz).Value;
            r.Freq = (int)Math.Round(target);
            // The unrounded target is checked against Check's 20 Hz tolerance over fifteen 100 ms
            // polls.
            return Check(r, cur.FreqHz, target, 1500);
        }
        catch (Exception ex) { return new TuneResult(false, "OmniRig: " + ex.Message); }
    }

    // ---- OmniRig mode bits ----
    public const int PmCwU = 0x00800000, PmCwL = 0x01000000, PmSsbU = 0x02000000,
                     PmSsbL = 0x04000000, PmDigU = 0x08000000, PmDigL = 0x10000000,
                     PmAm = 0x20000000, PmFm = 0x40000000;
}
