/*
 * Signals to pause or resume threads; None is zero, the default.
 */
namespace Pelrifen.Simulation {
    internal enum ThreadThrottlingMessage {
        None = 0, Pause = 0x1, Resume = 0x2
    }
}
