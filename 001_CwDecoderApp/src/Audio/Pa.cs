/*
 * PortAudio bootstrap shared by capture (PortAudioSource) and playback (AudioMonitor): initialises
 * the library once, keeps its last error text, lists the input devices and finds one again by its
 * id. The id is "host API/device name", so it survives the renumbering of devices between runs.
 */
using System.Runtime.Versioning;
using PortAudioSharp;

namespace CwDecoder.App.Audio;

/// <summary>PortAudio: start biblioteki i lista wejść. Używany poza Windowsem; na Windowsie dźwięk idzie przez WASAPI.</summary>
public static class Pa
{
    private static readonly object Gate = new();
    private static bool _ready;

    /// <summary>Czy program używa PortAudio (poza Windowsem zawsze).</summary>
    [UnsupportedOSPlatformGuard("windows")]
    public static bool Use { get; } = !OperatingSystem.IsWindows();

    /// <summary>Tekst ostatniego błędu PortAudio (brak biblioteki, nieudany start, błąd listy); null gdy nie było.</summary>
    public static string? Error { get; private set; }

    /// <summary>Uruchamia PortAudio przy pierwszym wywołaniu; false z tekstem w <see cref="Error"/>, gdy się nie da.</summary>
    public static bool Ensure()
    {
        lock (Gate)
        {
            if (_ready) return true;
            // A failure is not remembered, so a later call tries again (e.g. after the library was
            // installed). DllNotFoundException comes when libportaudio is missing.
            try { PortAudio.Initialize(); _ready = true; Error = null; }
            catch (Exception e) { Error = e.Message; }
            return _ready;
        }
    }

    /// <summary>Wejścia dźwięku PortAudio w kolejności PortAudio; pusta lista, gdy PortAudio nie działa.
    /// Nazwa powtarzająca się w kilku interfejsach (np. ALSA i JACK) dostaje nazwę interfejsu w nawiasie.</summary>
    public static List<(string Id, string Name)> InputDevices()
    {
        var list = new List<(string Id, string Name)>();
        if (!Ensure()) return list;
        lock (Gate)
        {
            try
            {
                var found = new List<(string Host, string Name)>();
                for (int i = 0, n = PortAudio.DeviceCount; i < n; i++)
                {
                    var d = PortAudio.GetDeviceInfo(i);
                    if (d.maxInputChannels > 0) found.Add((PortAudio.GetHostApiInfo(d.hostApi).name, d.name));
                }
                foreach (var (host, name) in found)
                    list.Add((host + "/" + name, found.Count(f => f.Name == name) > 1 ? $"{name} ({host})" : name));
            }
            catch (PortAudioException e) { Error = e.Message; }
        }
        return list;
    }

    /// <summary>Numer urządzenia PortAudio dla id z <see cref="InputDevices"/>; pusty id = domyślne wejście; -1 gdy nie ma.</summary>
    internal static int FindInput(string id)
    {
        lock (Gate)
        {
            if (id.Length == 0) return PortAudio.DefaultInputDevice;
            for (int i = 0, n = PortAudio.DeviceCount; i < n; i++)
            {
                var d = PortAudio.GetDeviceInfo(i);
                if (d.maxInputChannels > 0 && PortAudio.GetHostApiInfo(d.hostApi).name + "/" + d.name == id) return i;
            }
            return -1;
        }
    }
}
