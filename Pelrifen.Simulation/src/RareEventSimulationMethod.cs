using System.ComponentModel;

namespace Pelrifen.Simulation
{
    /// <summary>
    /// Specifies a rare event simulation method.
    /// </summary>
    public enum RareEventSimulationMethod : byte
    {
        /// <summary>
        /// No special rare event handling, i.e., perform standard Monte Carlo simulation.
        /// </summary>
        [Description(@"Perform standard Monte Carlo simulation.")]
        None = 0,

        /// <summary>
        /// Importance splitting with the RESTART method.
        /// </summary>
        [Description(@"Use importance splitting with the RESTART method.")]
        Restart = 1,

        /// <summary>
        /// Importance splitting with the fixed effort method.
        /// </summary>
        [Description(@"Use importance splitting with the fixed effort method.")]
        FixedEffort = 2,

        /// <summary>
        /// Importance splitting with the weighted fixed effort method.
        /// </summary>
        [Description(@"Use importance splitting with the weighted fixed effort method.")]
        WeightedFixedEffort = 3,

        /// <summary>
        /// Importance splitting with the fixed success method. Caution: Simulation runs using this
        /// method may diverge if the model contains BSCCs/end components without target
        /// states.
        /// </summary>
        [Description(@"Use importance splitting with the fixed success method. Caution: Simulation runs using this method may diverge if the model contains BSCCs/end components without target states.")]
        FixedSuccess = 4
    }
}
