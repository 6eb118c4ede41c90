/*
 * Scheduling choices for a job; WorkerJob sends the selection as one byte.
 */
namespace Pelrifen.Simulation {
    public enum Scheduler : byte {
        Strict, ASAP, ALAP, Uniform
    }
}
