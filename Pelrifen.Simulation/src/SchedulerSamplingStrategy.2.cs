/*
 * Defines byte-backed options for the scheduler sampling strategy, the model type to simulate as,
 * and whether simulation runs multithreaded or distributed. Description attributes give the text
 * for each choice. Auto is zero in the first two enums, so an unset value means automatic
 * selection, which matches the default noted in their descriptions.
 */
using System.ComponentModel;

namespace Pelrifen.Simulation
{
    public enum SchedulerSamplingStrategy : byte
    {
        [Description("Select the most appropriate strategy for each property (default)")]
        Auto = 0,

        [Description("Sequential sampling")]
        Sequential = 1,

        [Description("Two-phase sampling")]
        TwoPhase = 2,

        [Description("Smart sampling")]
        Smart = 3,

        [Description("Batched interruptible sampling")]
        Interruptible = 4
    }

    public enum ModelType : byte
    {
        [Description("Auto-detect an appropriate simulation model type (default).")]
        Auto = 0,

        [Description("Simulate as a Markov automaton model.")]
        MA = 1,

        [Description("Simulate as a Markov decision process model.")]
        MDP = 2,

        [Description("Simulate as a probabilistic timed automaton model using regions.")]
        RegionPTA = 3,

        [Description("Simulate as a probabilistic timed automaton model using regions with an efficient data structure.")]
        RepresentativePTA = 4,

        [Description("Simulate as a probabilistic timed automaton model using zones.")]
        ZonePTA = 5,

        [Description("Simulate as a stochastic hybrid automata model.")]
        SHA = 6
    }

    /// <summary>
    /// Has no descriptions; MultiThreaded is its zero value.
    /// </summary>
    public enum SimulationType : byte
    {
        MultiThreaded = 0,
        Distributed = 1
    }
}
