/*
 * Gives the app late-bound COM access to one OmniRig rig, with every caller sharing a single
 * OmniRig.OmniRigX engine. Connect creates the engine on first use, under a lock, and wraps Rig1
 * or Rig2 in a Port. A COM failure drops the engine, so the next Connect tries again. Release
 * frees the engine without stopping the OmniRig process. Port checks whether the rig can read or
 * write a parameter before using it.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using CwDecoder.Core;

namespace CwDecoder.App.Audio;

/// <summary>
/// Most do OmniRig przez IDispatch (dynamic).
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class OmniRigCom
{
    /// <summary>
    /// Lock guards _engine, which every Port reuses until Release or a COM error clears it.
    /// </summary>
    private static readonly object Lock = new();
    private static object? _engine;

    /// <summary>
    /// These are bit flags that name rig parameters. They are passed to IsParamReadable and
    /// IsParamWriteable, and compared with the bits of Vfo and Split.
    /// </summary>
    const int PmFreq   = 0x2;
    const int PmFreqA  = 0x4;
    const int PmFreqB  = 0x8;
    const int PmVfoBA  = 0x200;
    const int PmVfoBB  = 0x400;
    const int PmVfoB   = 0x1000;
    const int PmVfoAA  = 0x80;
    const int PmVfoAB  = 0x100;
    const int PmVfoA   = 0x800;
    const int PmSplitOn = 0x8000;

    public static bool Installed => Type.GetTypeFromProgID("OmniRig.OmniRigX") != null;

    /// <summary>
    /// rigNo 1/2 — którą pozycję (RIG1/RIG2) OmniRiga bierzemy.
    /// </summary>
    public static IOmniRigPort? Connect(int rigNo)
    {
        lock (Lock)
        {
            try
            {
                if (_engine == null)
                {
                    var t = Type.GetTypeFromProgID("OmniRig.OmniRigX");
                    if (t == null) return null;
                    _engine = Activator.CreateInstance(t)!;
                }
                dynamic engine = _engine;
                // Any rigNo other than 2 selects Rig1, so 0 or 3 both give RIG1.
                return new Port(rigNo == 2 ? engine.Rig2 : engine.Rig1);
            }
            catch (COMException)
            {
                // Clearing the engine stops later calls from reusing a broken object.
                _engine = null;
                return null;
            }
        }
    }

    /// <summary>
    /// Uwalniamy obiekt OmniRig.OmniRigX. OmniRiga NIE zamykamy.
    /// </summary>
    public static void Release()
    {
        lock (Lock)
        {
            if (_engine == null) return;
            try { Marshal.FinalReleaseComObject(_engine); } catch { }
            _engine = null;
        }
        // The collection runs twice around the finalizer wait, so COM wrappers held only by
        // dropped objects get finalized.
        System.GC.Collect();
        System.GC.WaitForPendingFinalizers();
        System.GC.Collect();
    }

    public static bool ProcessRunning
    {
        get { try { return Process.GetProcessesByName("OmniRig").Length > 0; } catch { return false; } }
    }

    /// <summary>
    /// Reads _engine without the lock.
    /// </summary>
    public static bool Running => _engine != null || ProcessRunning;

    /// <summary>
    /// Wszystko late-bindingiem (dynamic).
    /// </summary>
    private sealed class Port : IOmniRigPort
    {
        private readonly dynamic _r;
        public Port(object rig) => _r = rig;

        public int Status => (int)_r.Status;

        /// <summary>
        /// If the combined Freq is not readable, the getter reads FreqB while receiving on B, and
        /// FreqA otherwise.
        /// </summary>
        public int Freq
        {
            // Na split BIERZEMY TĘ, z której DEKODUJEMY.
            get => (_r.IsParamReadable(PmFreq) ? _r.Freq : RxOnB ? _r.FreqB : _r.FreqA);
            set
            {
                // The order is the combined frequency, then FreqB (only when receiving on B), then
                // FreqA. A rig that is receiving on B but can only write FreqA gets FreqA.
                if (_r.IsParamWriteable(PmFreq)) { _r.Freq = value; return; }
                if (RxOnB) { if (_r.IsParamWriteable(PmFreqB)) { _r.FreqB = value; return; } }
                if (_r.IsParamWriteable(PmFreqA)) { _r.FreqA = value; return; }
                throw new InvalidOperationException("OmniRig: to radio nie pozwala ustawić częstotliwości");
            }
        }

        /// <summary>
        /// Any B bit means B. For example, Vfo 0x200 (PmVfoBA) gives true.
        /// </summary>
        private bool RxOnB => ((int)_r.Vfo & (PmVfoB | PmVfoBB | PmVfoBA)) != 0;

        // VFO czytamy ZAWSZE z radia.
        public string Vfo
        {
            get
            {
                var v = (int)_r.Vfo;
                // B wins when both A and B bits are set, and an empty string means neither is set.
                return (v & (PmVfoB | PmVfoBB | PmVfoBA)) != 0 ? "B" : (v & (PmVfoA | PmVfoAA | PmVfoAB)) != 0 ? "A" : "";
            }
        }
        public int Mode
        {
            get => (int)_r.Mode;
            set
            {
                // The mode value itself is checked as a parameter flag.
                if (!_r.IsParamWriteable(value))
                    throw new InvalidOperationException("OmniRig: to radio nie pozwala ustawić tego trybu");
                _r.Mode = value;
            }
        }
        public bool Split
        {
            get
            {
                if ((bool)_r.IsParamReadable(PmSplitOn) && (int)_r.Split == PmSplitOn) return true;
                var v = (int)_r.Vfo;
                // Only an exact AB or BA value counts as split, so 0x100 does, but 0x100 combined
                // with other bits does not.
                return v == PmVfoAB || v == PmVfoBA;
            }
        }
        public bool SelectVfo(string vfo)
        {
            // Anything other than "B" selects A's pair of flags.
            int ab = vfo == "B" ? PmVfoB : PmVfoA, bb = vfo == "B" ? PmVfoBB : PmVfoAA;
            bool okAb = _r.IsParamWriteable(ab), okBb = _r.IsParamWriteable(bb);
            if (!okAb && !okBb) return false;   // nie kłamiemy "OK", gdy radio nic nie przyjmie
            // When both flags are writeable, both writes are sent, 50 ms apart, and the second one
            // takes effect last.
            if (okAb) { _r.Vfo = ab; Thread.Sleep(50); }
            if (okBb) _r.Vfo = bb;
            return true;
        }
        public int Pitch => (int)_r.Pitch;
        public string RigType => (string)_r.RigType;
    }
}
