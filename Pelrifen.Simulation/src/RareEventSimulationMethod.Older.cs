/*
 * Chooses plain Monte Carlo or one of three importance splitting methods; WorkerJob sends it as a
 * byte, together with its parameter and effort.
 */
using System.ComponentModel;

namespace Pelrifen.Simulation {
    public enum RareEventSimulationMethod : byte {
        [Description("Perform standard Monte Carlo simulation.")]
        None,
        [Description("Use importance splitting with the RESTART method.")]
        Restart,
        [Description("Use importance splitting with the fixed effort method.")]
        FixedEffort,
        [Description("Use importance splitting with the weighted fixed effort method.")]
        WeightedFixedEffort
    }
}
