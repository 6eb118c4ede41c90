/*
 * Multi-threaded or distributed simulation; MultiThreaded is zero, the default.
 */
namespace Pelrifen.Simulation {
    public enum SimulationType : byte {
        MultiThreaded,
        Distributed
    }
}
