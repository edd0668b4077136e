namespace CwDecoder.App;

/// <summary>Co kreator pierwszego uruchomienia dostaje od okna głównego i co mu oddaje.</summary>
public sealed class WizardContext
{
    public List<string> Devices { get; init; } = [];
    /// <summary>Wybrane wejście (indeks w <see cref="Devices"/>); -1 = żadne.</summary>
    public int DeviceIndex { get; set; } = -1;
    /// <summary>Czeka na wybór modelu (pomiar sprzętu przy pierwszym starcie).</summary>
    public Func<Task> WaitModel { get; init; } = () => Task.CompletedTask;
    /// <summary>Mierzy sprzęt od nowa.</summary>
    public Func<Task> Remeasure { get; init; } = () => Task.CompletedTask;
    public bool ShowTutorial { get; set; }
    public bool ShowRadioGuide { get; set; }
    public bool OpenSupport { get; set; }
}
