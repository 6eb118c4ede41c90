/*
 * Binary operations for combining importance values: sum, maximum, minimum or product; Add is
 * zero.
 */
using System.ComponentModel;

namespace Pelrifen.Simulation {
    public enum ImportanceOperation : byte {
        [Description("Addition")]
        Add,
        [Description("Maximum")]
        Max,
        [Description("Minimum")]
        Min,
        [Description("Multiplication")]
        Mul,
    }
}
