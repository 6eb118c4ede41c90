/*
 * Defines combinable state predicate flags and the reasons a trace can end.
 */
using System;

namespace Pelrifen.Simulation
{
    [Flags]
    internal enum StatePredicates : int
    {
        /// <summary>
        /// DeadlockAndTimelock is 6 and contains the Deadlock bit, so a test for Deadlock also
        /// matches it.
        /// </summary>
        None = 0, Initial = 1, Deadlock = 2, DeadlockAndTimelock = 2 | 4, CycleDetected = 8
    }

    public enum TraceEnd : int
    {
        None, Deadlock, DeadlockAndTimelock, CycleDetected, Error
    }
}
