/*
 * Plain codes, not flags: CycleDetected 0x3 equals Deadlock | DeadlockAndTimelock, so compare the
 * values by equality only.
 */
using Pelrifen.Exploration;

namespace Pelrifen.Simulation {
    public enum TraceEnd {
        None = 0, Deadlock = 0x1, DeadlockAndTimelock = 0x2, CycleDetected = 0x3, Error = 0x4, Open = 0x5
    }
}
