namespace CwDecoder.Core;

/// <summary>Czym program czyta radio: rigctld (Hamlib) albo OmniRig (Windows).</summary>
public enum RigBackend { Hamlib, OmniRig }
