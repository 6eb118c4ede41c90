/*
 * Enumerates the pause and resume signals for thread throttling, with None as zero.
 */
namespace Pelrifen.Simulation
{
    internal enum ThreadThrottlingMessage : int
    {
        None = 0,
        Pause = 1,
        Resume = 2
    }
}
