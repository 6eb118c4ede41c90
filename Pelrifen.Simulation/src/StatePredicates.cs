/*
 * DeadlockAndTimelock is 0x6, which contains the Deadlock bit 0x2, so a Deadlock test matches both
 * values.
 */
using System;

namespace Pelrifen.Simulation {
    [Flags]
    internal enum StatePredicates {
        None = 0,
        Initial = 0x1,
        Deadlock = 0x2,
        DeadlockAndTimelock = 0x6,
        CycleDetected = 0x8,
        RestartIntermediate = 0x10
    }
}
