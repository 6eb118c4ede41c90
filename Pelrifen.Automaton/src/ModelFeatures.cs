using System;

namespace Pelrifen.Automaton
{
    /// <summary>
    /// A flags-style enumeration of features of automata networks.
    /// </summary>
    [Flags]
    public enum ModelFeatures : uint
    {
        /// <summary>
        /// No features.
        /// </summary>
        None,
        /// <summary>
        /// Derived operators.
        /// </summary>
        DerivedOperators = 0x01,
        /// <summary>
        /// Nondeterministic selection operators.
        /// </summary>
        NondeterministicSelection = 0x02,
        /// <summary>
        /// Arrays.
        /// </summary>
        Arrays = 0x04,
        /// <summary>
        /// Datatype definitions.
        /// </summary>
        Datatypes = 0x08,
        /// <summary>
        /// Function definitions and calls.
        /// </summary>
        Functions = 0x10,
        /// <summary>
        /// Trigonometric functions.
        /// </summary>
        TrigonometricFunctions = 0x20,
        /// <summary>
        /// Hyperbolic functions.
        /// </summary>
        HyperbolicFunctions = 0x40,
        /// <summary>
        /// Named expressions.
        /// </summary>
        NamedExpressions = 0x80,
        /// <summary>
        /// Reward values on exit from a location.
        /// </summary>
        ExitRewards = 0x100,
        /// <summary>
        /// All features provided by the format.
        /// </summary>
        All = DerivedOperators | NondeterministicSelection | Arrays | Datatypes | Functions | TrigonometricFunctions | HyperbolicFunctions | NamedExpressions | ExitRewards,
    }
}
