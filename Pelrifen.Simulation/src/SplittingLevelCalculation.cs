/*
 * Ways to choose importance splitting levels: two dynamic methods, two static limits, and a manual
 * list. ExpectedSuccess is member 0 and therefore the default value; the two static options bound
 * either the level count or the level width.
 */
using System.ComponentModel;

namespace Pelrifen.Simulation {
    public enum SplittingLevelCalculation : byte {
        [Description("Dynamic selection of levels and splitting factors for an expected number of successes (default).")]
        ExpectedSuccess,
        [Description("Dynamic selection of levels following the ideas of the sequential Monte Carlo method.")]
        SequentialMonteCarlo,
        [Description("Select levels such that the number of levels is at most the specified value.")]
        StaticNumber,
        [Description("Select levels such that the width of each level is at most the specified value.")]
        StaticWidth,
        [Description("Use the provided list of levels and splitting factors.")]
        Manual
    }
}
