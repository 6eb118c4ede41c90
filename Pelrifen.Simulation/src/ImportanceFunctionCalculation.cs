/*
 * Whether importance values are computed from distance or from probability.
 */
namespace Pelrifen.Simulation {
    public enum ImportanceFunctionCalculation : byte {
        Distance,
        Probability
    }
}
