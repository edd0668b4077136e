// TEMPORARY throwaway declarations - to be replaced
namespace CwDecoder.Core.Publishing { public static class Publisher { } }
namespace CwDecoder.App.Engine { public sealed class SessionRecorder { } public static class SaveAudio { public sealed record Fragment(short[] Pcm, int Fs, double T0, string From); } public sealed class MultiText { } }
namespace CwDecoder.App.Controls { public enum WfSpot { None, Channel, Remove, Selection, SoftEdge, RadioEdge, Listen, Scale } }
namespace CwDecoder.App.Controls { public class WaterfallControl : Avalonia.Controls.Control { } public class FrequencyDisplay : Avalonia.Controls.Control { } }
namespace CwDecoder.App.Engine { public sealed class FileReplaySource { } }
namespace CwDecoder.App.Controls { public class Gloss : Avalonia.Controls.Control { } }
namespace CwDecoder.App.Audio { public sealed class TxSidetone { } public static class Pa { } public sealed class PortAudioSource { } public sealed class WasapiSource { } }
