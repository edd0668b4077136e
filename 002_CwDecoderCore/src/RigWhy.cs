namespace CwDecoder.Core;

/// <summary>Czemu radio nie odpowiada.</summary>
public enum RigWhy
{
    None,
    /// <summary>Pod adresem nie działa rigctld.</summary>
    NoService,
    NotResponding,
    /// <summary>OmniRig: radio nieustawione.</summary>
    NotConfigured,
    /// <summary>OmniRig: radio wyłączone.</summary>
    Disabled,
    PortBusy,
    /// <summary>OmniRig nie zainstalowany albo nie ruszył.</summary>
    NoProgram,
    /// <summary>Silnik radia jeszcze nie podał częstotliwości.</summary>
    Starting
}
