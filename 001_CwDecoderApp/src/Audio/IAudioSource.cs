namespace CwDecoder.App;

/// <summary>Źródło dźwięku: urządzenie, plik odtwarzany w czasie rzeczywistym albo cisza.</summary>
public interface IAudioSource : IDisposable
{
    int SampleRate { get; }
    string Name { get; }
    /// <summary>Kolejna paczka próbek mono.</summary>
    event Action<float[]>? Samples;
    /// <summary>Źródło ustało: null = zatrzymane, inaczej powód (np. urządzenie odłączone).</summary>
    event Action<string?>? Stopped;
    void Start();
    void Stop();
}
