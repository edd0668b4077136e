/*
 * Holds Stage2's data records: settings set only at creation with no defaults, and a positional
 * mark whose Dur is recomputed as T1 minus T0 on each read.
 */
using System; using System.Runtime.CompilerServices; using System.Collections.Generic; using System.Linq; using System.Security.Cryptography; using System.Text; using System.Text.Json; using System.Text.RegularExpressions;
namespace CwDecoder.Core;

public sealed partial class Stage2
{
    public sealed partial record Config
    {
        /// <summary>
        /// No property here has an initializer, so anything left unset stays zero, false or null.
        /// </summary>
        public double RhythmMinDb { get; init; }
        public double RhythmBackoffS { get; init; }
        public bool StackRepeats { get; init; }
        public double RepMinS { get; init; }
        public double RepMaxS { get; init; }
        public int RepPeriods { get; init; }
        /// <summary>
        /// A with-copy of Config shares this same array with the original.
        /// </summary>
        public int[] RepCopies { get; init; }
        public int RepMinLen { get; init; }
        public int RepMaxLen { get; init; }
        public double RepTrust { get; init; }
        public int RepStrongPos { get; init; }
        public int RepStrongInst { get; init; }
        public int RepWeakPos { get; init; }
        public int RepWeakInst { get; init; }
        public double RepIslandDb { get; init; }
        public double RepIslandGapS { get; init; }
        public bool Contact { get; init; }
    }

    public sealed partial record Mark(double T0, double T1, double Evidence, double Freq)
    {
        /// Длительность метки.
        public double Dur => T1 - T0;
        /// <summary>
        /// Only Station can be reassigned after a mark is created.
        /// </summary>
        public int Station { get; set; }
        public double Level { get; init; }
        /// <summary>
        /// Defaults to -1, not zero, when left unset.
        /// </summary>
        public double PNoise { get; init; } = -1;
        public double PJoin { get; init; }
    }
}
