using System.Runtime.InteropServices;

namespace CwDecoder.Core.Tx;

/// <summary>
/// Dokładniejszy zegar systemu na czas nadawania: na Windows timeBeginPeriod(1) / timeEndPeriod(1),
/// liczone parami; gdzie indziej nic nie robi.
/// </summary>
public static class FineTimer
{
    static int _users;

    [DllImport("winmm.dll")] static extern uint timeBeginPeriod(uint ms);
    [DllImport("winmm.dll")] static extern uint timeEndPeriod(uint ms);

    public static void Begin()
    {
        if (Interlocked.Increment(ref _users) == 1 && OperatingSystem.IsWindows())
            try { timeBeginPeriod(1); } catch { }
    }

    public static void End()
    {
        if (Interlocked.Decrement(ref _users) == 0 && OperatingSystem.IsWindows())
            try { timeEndPeriod(1); } catch { }
    }
}
