/*
 * Lists the long-run average simulation methods as byte-backed values; None, zero, is the only
 * member.
 */
using System.ComponentModel;

namespace Pelrifen.Simulation
{
    public enum LongRunAverageSimulationMethod : byte
    {
        [Description("Long-run average simulation is not yet implemented (default)")]
        None = 0x00,
    }
}
