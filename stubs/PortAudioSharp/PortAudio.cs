/*
 * Stand-in for the PortAudioSharp package (not served on NuGet): the members the program calls,
 * handed on to the system's PortAudio library (Debian's libportaudio2, libportaudio.so.2) through
 * P/Invoke. Errors from PortAudio become PortAudioException with PortAudio's own text.
 */
using System.Runtime.InteropServices;

namespace PortAudioSharp;

public enum SampleFormat : uint { Float32 = 0x1, Int32 = 0x2, Int16 = 0x8 }

[Flags]
public enum StreamFlags : uint { NoFlag = 0, ClipOff = 0x1, DitherOff = 0x2 }

[Flags]
public enum StreamCallbackFlags : uint { InputUnderflow = 0x1, InputOverflow = 0x2, OutputUnderflow = 0x4, OutputOverflow = 0x8, PrimingOutput = 0x10 }

public enum StreamCallbackResult { Continue = 0, Complete = 1, Abort = 2 }

[StructLayout(LayoutKind.Sequential)]
public struct StreamCallbackTimeInfo
{
    public double inputBufferAdcTime, currentTime, outputBufferDacTime;
}

public struct StreamParameters
{
    public int device;
    public int channelCount;
    public SampleFormat sampleFormat;
    public double suggestedLatency;
    public IntPtr hostApiSpecificStreamInfo;
}

public struct DeviceInfo
{
    public string name;
    public int hostApi;
    public int maxInputChannels, maxOutputChannels;
    public double defaultLowInputLatency, defaultLowOutputLatency, defaultHighInputLatency, defaultHighOutputLatency;
    public double defaultSampleRate;
}

public struct HostApiInfo
{
    public string name;
}

public sealed class PortAudioException(string message, int code) : Exception(message)
{
    public int ErrorCode { get; } = code;
}

public static class PortAudio
{
    internal const string Lib = "portaudio";

    static PortAudio()
    {
        NativeLibrary.SetDllImportResolver(typeof(PortAudio).Assembly, (name, asm, path) =>
        {
            if (name != Lib) return IntPtr.Zero;
            foreach (var n in new[] { "libportaudio.so.2", "libportaudio.so", "libportaudio.2.dylib", "portaudio_x64", "portaudio" })
                if (NativeLibrary.TryLoad(n, asm, path, out var h)) return h;
            return IntPtr.Zero;
        });
    }

    public static void Initialize() => Check(Native.Pa_Initialize());
    public static void Terminate() => Check(Native.Pa_Terminate());

    public static int DeviceCount => Check(Native.Pa_GetDeviceCount());
    public static int DefaultInputDevice => Native.Pa_GetDefaultInputDevice();
    public static int DefaultOutputDevice => Native.Pa_GetDefaultOutputDevice();

    public static DeviceInfo GetDeviceInfo(int device)
    {
        var p = Native.Pa_GetDeviceInfo(device);
        if (p == IntPtr.Zero) throw new PortAudioException("Invalid device index", -9996);
        var d = Marshal.PtrToStructure<Native.PaDeviceInfo>(p);
        return new DeviceInfo
        {
            name = Marshal.PtrToStringUTF8(d.name) ?? "", hostApi = d.hostApi,
            maxInputChannels = d.maxInputChannels, maxOutputChannels = d.maxOutputChannels,
            defaultLowInputLatency = d.defaultLowInputLatency, defaultLowOutputLatency = d.defaultLowOutputLatency,
            defaultHighInputLatency = d.defaultHighInputLatency, defaultHighOutputLatency = d.defaultHighOutputLatency,
            defaultSampleRate = d.defaultSampleRate,
        };
    }

    public static HostApiInfo GetHostApiInfo(int hostApi)
    {
        var p = Native.Pa_GetHostApiInfo(hostApi);
        if (p == IntPtr.Zero) throw new PortAudioException("Invalid host API index", -9978);
        var h = Marshal.PtrToStructure<Native.PaHostApiInfo>(p);
        return new HostApiInfo { name = Marshal.PtrToStringUTF8(h.name) ?? "" };
    }

    public static string GetErrorText(int code) => Marshal.PtrToStringUTF8(Native.Pa_GetErrorText(code)) ?? code.ToString();

    internal static int Check(int code) => code < 0 ? throw new PortAudioException(GetErrorText(code), code) : code;
}

/// <summary>Strumień wejścia i/lub wyjścia z wywołaniem zwrotnym.</summary>
public sealed class Stream : IDisposable
{
    public delegate StreamCallbackResult Callback(nint input, nint output, uint frameCount,
        ref StreamCallbackTimeInfo timeInfo, StreamCallbackFlags statusFlags, nint userData);

    IntPtr _stream;
    readonly Callback _callback;
    readonly Native.PaStreamCallback _native;   // held so the collector keeps it while PortAudio calls it

    public Stream(StreamParameters? inParams, StreamParameters? outParams, double sampleRate, uint framesPerBuffer,
        StreamFlags flags, Callback callback, IntPtr userData)
    {
        _callback = callback;
        _native = (i, o, n, t, f, u) =>
        {
            var ti = t == IntPtr.Zero ? default : Marshal.PtrToStructure<StreamCallbackTimeInfo>(t);
            return (int)_callback(i, o, (uint)n.Value, ref ti, (StreamCallbackFlags)f.Value, u);
        };
        var ip = Pin(inParams);
        var op = Pin(outParams);
        try
        {
            PortAudio.Check(Native.Pa_OpenStream(out _stream, ip, op, sampleRate, new CULong(framesPerBuffer),
                new CULong((uint)flags), _native, userData));
        }
        finally { Marshal.FreeHGlobal(ip); Marshal.FreeHGlobal(op); }
    }

    static IntPtr Pin(StreamParameters? p)
    {
        if (p is not { } v) return IntPtr.Zero;
        var n = new Native.PaStreamParameters
        {
            device = v.device, channelCount = v.channelCount, sampleFormat = new CULong((uint)v.sampleFormat),
            suggestedLatency = v.suggestedLatency, hostApiSpecificStreamInfo = v.hostApiSpecificStreamInfo,
        };
        var ptr = Marshal.AllocHGlobal(Marshal.SizeOf<Native.PaStreamParameters>());
        Marshal.StructureToPtr(n, ptr, false);
        return ptr;
    }

    public void Start() => PortAudio.Check(Native.Pa_StartStream(_stream));
    public void Stop() => PortAudio.Check(Native.Pa_StopStream(_stream));

    public void Dispose()
    {
        if (_stream == IntPtr.Zero) return;
        Native.Pa_CloseStream(_stream);
        _stream = IntPtr.Zero;
    }
}

static class Native
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int PaStreamCallback(IntPtr input, IntPtr output, CULong frameCount, IntPtr timeInfo, CULong statusFlags, IntPtr userData);

    [StructLayout(LayoutKind.Sequential)]
    public struct PaDeviceInfo
    {
        public int structVersion;
        public IntPtr name;
        public int hostApi, maxInputChannels, maxOutputChannels;
        public double defaultLowInputLatency, defaultLowOutputLatency, defaultHighInputLatency, defaultHighOutputLatency;
        public double defaultSampleRate;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PaHostApiInfo
    {
        public int structVersion, type;
        public IntPtr name;
        public int deviceCount, defaultInputDevice, defaultOutputDevice;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PaStreamParameters
    {
        public int device, channelCount;
        public CULong sampleFormat;
        public double suggestedLatency;
        public IntPtr hostApiSpecificStreamInfo;
    }

    [DllImport(PortAudio.Lib)] public static extern int Pa_Initialize();
    [DllImport(PortAudio.Lib)] public static extern int Pa_Terminate();
    [DllImport(PortAudio.Lib)] public static extern int Pa_GetDeviceCount();
    [DllImport(PortAudio.Lib)] public static extern int Pa_GetDefaultInputDevice();
    [DllImport(PortAudio.Lib)] public static extern int Pa_GetDefaultOutputDevice();
    [DllImport(PortAudio.Lib)] public static extern IntPtr Pa_GetDeviceInfo(int device);
    [DllImport(PortAudio.Lib)] public static extern IntPtr Pa_GetHostApiInfo(int hostApi);
    [DllImport(PortAudio.Lib)] public static extern IntPtr Pa_GetErrorText(int code);
    [DllImport(PortAudio.Lib)] public static extern int Pa_OpenStream(out IntPtr stream, IntPtr inParams, IntPtr outParams,
        double sampleRate, CULong framesPerBuffer, CULong flags, PaStreamCallback callback, IntPtr userData);
    [DllImport(PortAudio.Lib)] public static extern int Pa_StartStream(IntPtr stream);
    [DllImport(PortAudio.Lib)] public static extern int Pa_StopStream(IntPtr stream);
    [DllImport(PortAudio.Lib)] public static extern int Pa_CloseStream(IntPtr stream);
}
