/*
 * Holds collected-sample metadata as init-only properties, so values are set once in an object
 * initializer and changed only by copying with a `with` expression.
 */
using System;
using System.Collections.Generic;

namespace CwDecoder.Core.Samples;

/*
 * Metadata for a collected CW sample.
 */
public sealed record SampleInfo
{
    public string Id { get; init; } = "";
    /// <summary>
    /// Evaluated separately for each new instance unless an initializer sets it; copies made with
    /// `with` keep the source's timestamp.
    /// </summary>
    public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;
    public string App { get; init; } = "";
    public string Model { get; init; } = "";
    public string Install { get; init; } = "";
    public string Net { get; init; } = "";
    public string NetDevice { get; init; } = "";
    public string NetFile { get; init; } = "";
    public string Decoder { get; init; } = "siec";
    public bool MachineOn { get; init; }
    public double? MachineWpm { get; init; }
    public int MachineReplaced { get; init; }
    public string Os { get; init; } = "";
    /// <summary>
    /// Unlike the empty-string defaults above, this and the other properties without an initializer
    /// start as null.
    /// </summary>
    public string HwCpu { get; init; }
    public int? HwThreads { get; init; }
    public double? HwRamGb { get; init; }
    public string HwGpu { get; init; }
    public double? LiveMs { get; init; }
    public double? LiveIntervalS { get; init; }
    public string HwCosts { get; init; }
    public string Source { get; init; } = "";
    public string FileName { get; init; }
    public string FileFormat { get; init; }
    public double? FreqHz { get; init; }
    public string Mode { get; init; }
    public int? PassbandHz { get; init; }
    public double? PitchHz { get; init; }
    public string Channel { get; init; }
    public double AudioS { get; init; }
    public int Words { get; init; }
    public int Corrections { get; init; }
    public bool Consent { get; init; }
    /// <summary>
    /// Tags starts as an empty list while AutoTags stays null; record equality compares these lists
    /// by reference, not by their elements.
    /// </summary>
    public IReadOnlyList<string> Tags { get; init; } = [];
    public IReadOnlyList<string> AutoTags { get; init; }
    public string Thanks { get; init; }
    public bool NoFix { get; init; }
    public string UserNote { get; init; }
    public IReadOnlyList<SampleSegment> Segments { get; init; } = [];
    /// <summary>
    /// Tx has no initializer, so it is null unless set.
    /// </summary>
    public IReadOnlyList<CwDecoder.Core.Tx.TxEvent> Tx { get; init; }
}
