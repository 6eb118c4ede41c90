/*
 * Optimisation direction: take it from the property, maximise, or minimise.
 */
namespace Pelrifen.Simulation {
    public enum LearningOptimisation {
        AsInProperty,
        Maximise,
        Minimise
    }
}
