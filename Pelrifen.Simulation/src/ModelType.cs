/*
 * Chooses how a model is simulated: as a Markov automaton, a Markov decision process, one of three
 * probabilistic timed automaton encodings, or one of two stochastic hybrid automaton kinds. Auto
 * is member 0, so the enum's default value asks for auto-detection.
 */
using System.ComponentModel;

namespace Pelrifen.Simulation {
    public enum ModelType : byte {
        [Description("Auto-detect an appropriate simulation model type (default).")]
        Auto,
        [Description("Simulate as a Markov automaton model.")]
        MA,
        [Description("Simulate as a Markov decision process model.")]
        MDP,
        [Description("Simulate as a probabilistic timed automaton model using regions.")]
        RegionPTA,
        [Description("Simulate as a probabilistic timed automaton model using regions with an efficient data structure.")]
        RepresentativePTA,
        [Description("Simulate as a probabilistic timed automaton model using zones.")]
        ZonePTA,
        [Description("Simulate as a stochastic singular automaton model.")]
        SingularSHA,
        [Description("Simulate as a non-linear stochastic hybrid automaton model.")]
        NonlinearSHA,
    }
}
