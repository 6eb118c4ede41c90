/*
 * Two kinds of importance function: ad hoc or compositional.
 */
namespace Pelrifen.Simulation {
    internal enum ImportanceFunctionType : byte {
        AdHoc,
        Compositional
    }
}
