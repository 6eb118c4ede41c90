/*
 * Strict or uniform resolution; WorkerJob sends the choice as one byte.
 */
namespace Pelrifen.Simulation {
    public enum Resolver : byte {
        Strict,
        Uniform
    }
}
