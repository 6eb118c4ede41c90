/*
 * Defines the byte-backed choices of statistical evaluation method and random number generator,
 * each member carrying a Description attribute with its display text. Auto and MersenneTwister
 * have value zero and are the defaults named in their descriptions, so a zero-initialized setting
 * selects them.
 */
using System.ComponentModel;

namespace Pelrifen.Simulation
{
    public enum EvaluationMethod : byte
    {
        [Description("Select the most appropriate method for each property (default)")]
        Auto = 0,

        [Description("New adaptive sampling method by Chen and Xu")]
        Adaptive = 1,

        [Description("Okamoto bound")]
        Okamoto = 2,

        [Description("Confidence intervals")]
        CI = 3,

        [Description("Sequential probability ratio test")]
        SPRT = 4
    }

    /// <summary>
    /// Written as a single byte when a worker job is serialized, so member values must stay the
    /// same on the side that writes that data and the side that reads it.
    /// </summary>
    public enum RNGType : byte
    {
        [Description("Mersenne Twister 19937 generator (default)")]
        MersenneTwister = 0,

        [Description("Modified version of Knuth's subtractive generator")]
        Subtractive = 1,

        [Description("Multiply-with-carry XOR-shift generator")]
        XorShift = 2,

        [Description("Multiplicative congruental generator using a modulus of 2^31-1 and a multiplier of 1132489760")]
        MCG31 = 3,

        [Description("Multiplicative congruental generator using a modulus of 2^59 and a multiplier of 13^13")]
        MCG59 = 4,

        [Description("Wichmann-Hill's 1982 combined multiplicative congruental generator")]
        WH1982 = 5,

        [Description("Wichmann-Hill's 2006 combined multiplicative congruental generator")]
        WH2006 = 6,

        [Description("32-bit combined multiple recursive generator with 2 components of order 3")]
        MRG32 = 7,

        [Description("Parallel Additive Lagged Fibonacci generator")]
        Fibonacci = 8,
    }
}
