/*
 * Names the pseudo-random generator for a job; Worker.GetRNG builds each member's generator from
 * the job's seed. MersenneTwister is member 0 and therefore the default value.
 */
using System.ComponentModel;

namespace Pelrifen.Simulation {
    /// <summary>
    /// WorkerJob sends this as one byte, so the member order fixes the serialized codes.
    /// </summary>
    public enum RNGType : byte {
        [Description("Mersenne Twister 19937 generator (default)")]
        MersenneTwister,
        /// <summary>
        /// Worker.GetRNG maps this member to a seeded System.Random rather than to a MathNet
        /// generator.
        /// </summary>
        [Description("Modified version of Knuth's subtractive generator")]
        Subtractive,
        [Description("Multiply-with-carry XOR-shift generator")]
        XorShift,
        [Description("Multiplicative congruental generator using a modulus of 2^31-1 and a multiplier of 1132489760")]
        MCG31,
        [Description("Multiplicative congruental generator using a modulus of 2^59 and a multiplier of 13^13")]
        MCG59,
        [Description("Wichmann-Hill's 1982 combined multiplicative congruental generator")]
        WH1982,
        [Description("Wichmann-Hill's 2006 combined multiplicative congruental generator")]
        WH2006,
        [Description("32-bit combined multiple recursive generator with 2 components of order 3")]
        MRG32,
        [Description("Parallel Additive Lagged Fibonacci generator")]
        Fibonacci,
    }
}
