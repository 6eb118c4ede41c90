/*
 * Strategies for sampling schedulers; Auto is member 0, so the default value lets each property
 * pick its own strategy.
 */
using System.ComponentModel;

namespace Pelrifen.Simulation {
    public enum SchedulerSamplingStrategy : byte {
        [Description("Select the most appropriate strategy for each property (default)")]
        Auto,
        [Description("Sequential sampling")]
        Sequential,
        [Description("Two-phase sampling")]
        TwoPhase,
        [Description("Smart sampling")]
        Smart,
        [Description("Batched interruptible sampling")]
        Interruptible
    }
}
