/*
 * Declares the byte-backed option enums for importance-based simulation: how importance values are
 * computed, how splitting levels are chosen, which kind of importance function is used and which
 * operation combines importance values. Each member has an explicit value, so its numeric code
 * stays fixed even if members are reordered.
 */
using Pelrifen.Exploration;
using System.Collections.Concurrent;

namespace Pelrifen.Simulation
{
    public enum ImportanceFunctionCalculation : byte
    {
        Distance = 0,
        Probability = 1
    }

    public enum SplittingLevelCalculation : byte
    {
        [System.ComponentModel.Description("Dynamic selection of levels and splitting factors for an expected number of successes (default).")]
        ExpectedSuccess = 0,

        [System.ComponentModel.Description("Dynamic selection of levels following the ideas of the sequential Monte Carlo method.")]
        SequentialMonteCarlo = 1,

        [System.ComponentModel.Description("Select levels such that the number of levels is at most the specified value.")]
        StaticNumber = 2,

        [System.ComponentModel.Description("Select levels such that the width of each level is at most the specified value.")]
        StaticWidth = 3
    }

    /// <summary>
    /// Declared without an access modifier, so it is internal to the assembly, unlike the public
    /// enums around it.
    /// </summary>
    enum ImportanceFunctionType : byte
    {
        AdHoc = 0,
        Compositional = 1
    }

    public enum ImportanceOperation : byte
    {
        [System.ComponentModel.Description("Addition")]
        Add = 0,

        [System.ComponentModel.Description("Maximum")]
        Max = 1,

        [System.ComponentModel.Description("Minimum")]
        Min = 2,

        [System.ComponentModel.Description("Multiplication")]
        Mul = 3
    }
}
