namespace CwDecoder.Core.Tx;

/// <summary>Nadajnik CW: wysyła tekst w osobnym wątku i powiadamia o postępie zdarzeniami.</summary>
public interface ICwKeyer : IDisposable
{
    bool Busy { get; }
    /// <summary>Początek nadawania (tekst).</summary>
    event Action<string>? Started;
    /// <summary>Indeks znaku tekstu, który właśnie poszedł.</summary>
    event Action<int>? Progress;
    /// <summary>Koniec nadawania: null = powodzenie, inaczej powód.</summary>
    event Action<string?>? Finished;
    /// <summary>Klucz wciśnięty / puszczony.</summary>
    event Action<bool>? Key;
    /// <summary>true = nadawanie ruszyło; inaczej <paramref name="why"/> mówi czemu nie.</summary>
    bool Send(string text, int wpm, out string? why);
    void Stop();
    /// <summary>Czy klucz jest wciśnięty i zostanie taki jeszcze co najmniej <paramref name="ms"/> ms.</summary>
    bool KeyDownFor(double ms) => false;
}
