/*
 * Defines the byte-backed Resolver and Scheduler options; Strict is the zero default of both.
 */
namespace Pelrifen.Simulation
{
    public enum Resolver : byte
    {
        Strict = 0,
        Uniform = 1
    }

    public enum Scheduler : byte
    {
        Strict = 0,
        ASAP = 1,
        ALAP = 2,
        Uniform = 3
    }
}
