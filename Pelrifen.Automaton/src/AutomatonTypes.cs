using System;

namespace Pelrifen.Automaton
{
    /// <summary>
    /// A flags-style enumeration of stochastic automata types.
    /// </summary>
    [Flags]
    public enum AutomatonTypes
    {
        /// <summary>
        /// These values share bits. SHA (1) is a subset of PHA (3) and STA (5), so a flag test for
        /// SHA also matches those types.
        /// </summary>
        STA = 5,
        HA = 11,
        PTA = 23,
        TA = 63,
        MDP = 87,
        DTMC = 343,
        LTS = 255,
        /// <summary>
        /// Probabilistic hybrid automaton.
        /// </summary>
        PHA = 3,
        /// <summary>
        /// Stochastic hybrid automaton.
        /// </summary>
        SHA = 1
    }
}
