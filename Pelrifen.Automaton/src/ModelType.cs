namespace Pelrifen.Automaton
{
    /// <summary>
    /// Types of automata networks.
    /// </summary>
    public enum ModelType
    {
        /// <summary>
        /// An invalid model type.
        /// </summary>
        Invalid,
        /// <summary>
        /// A network of automata with interactions but no probability or stochastic timing.
        /// </summary>
        LTS,
        /// <summary>
        /// A network of automata with probability but no nondeterminism.
        /// </summary>
        DTMC,
        /// <summary>
        /// A network of automata with probability and stochastic timing by Markovian transitions.
        /// </summary>
        CTMC,
        /// <summary>
        /// A network of automata with nondeterminism and probability.
        /// </summary>
        MDP,
        /// <summary>
        /// A network of automata with probability, nondeterminism, and stochastic timing by Markovian transitions.
        /// </summary>
        CTMDP,
        /// <summary>
        /// A network of automata with interactions and Markovian transitions.
        /// </summary>
        MA,
        /// <summary>
        /// A network of automata with an uncountable set of control locations, timed nondeterministic transitions and trajectories.
        /// </summary>
        TA,
        /// <summary>
        /// A network of automata with an uncountable set of control locations, timed probabilistic transitions and trajectories.
        /// </summary>
        PTA,
        /// <summary>
        /// A network of automata with an uncountable set of control locations, stochastically timed nondeterministic transitions and trajectories.
        /// </summary>
        STA,
        /// <summary>
        /// A network of automata with an uncountable set of control locations, deterministic timed transitions and trajectories, and continuous variables.
        /// </summary>
        HA,
        /// <summary>
        /// A network of automata with an uncountable set of control locations, deterministic and probabilistic timed transitions and trajectories, and continuous variables.
        /// </summary>
        PHA,
        /// <summary>
        /// A network of automata with an uncountable set of control locations, deterministic and stochastically timed nondeterministic transitions and trajectories, and continuous variables.
        /// </summary>
        SHA,
        // Other spellings used by callers.
        Unknown = Invalid,
        None = Invalid,
        Dtmc = DTMC,
        DiscreteTimeMarkovChain = DTMC,
        Ctmc = CTMC,
        ContinuousTimeMarkovChain = CTMC,
        Mdp = MDP,
        Ma = MA,
        MarkovAutomaton = MA,
        Sha = SHA
    }
}
