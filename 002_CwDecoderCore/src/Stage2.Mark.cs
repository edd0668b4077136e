/*
 * Holds Stage2's positional mark, whose Dur is recomputed as T1 minus T0 on each read. (The
 * settings record Config is declared whole, with its defaults, in Stage2.RepeatsAndConfig.cs.)
 */
using System; using System.Runtime.CompilerServices; using System.Collections.Generic; using System.Linq; using System.Security.Cryptography; using System.Text; using System.Text.Json; using System.Text.RegularExpressions;
namespace CwDecoder.Core;

public sealed partial class Stage2
{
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
