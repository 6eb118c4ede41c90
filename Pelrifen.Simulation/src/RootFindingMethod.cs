/*
 * Names the root-finding algorithm a job uses. WorkerJob writes it as one byte in RootFinding,
 * followed by the RootFindingSpec string, so the member order fixes the serialized codes.
 * Bisection is member 0 and therefore the default value.
 */
using System.ComponentModel;

namespace Pelrifen.Simulation {
    public enum RootFindingMethod : byte {
        [Description("Bisection.")]
        Bisection,
        [Description("A modification of the Brent algorithm with a configurable maximal order for the invert polynomial root search. Additional parameters: \"fun-accuracy\" (function value accuracy; default: 1e-15) and \"max-order\" (maximal order for the invert polynomial root search; default: 5).")]
        BracketingNthOrderBrent,
        [Description("The Brent algorithm. Additional parameters: \"fun-accuracy\" (function value accuracy, default: 1e-15).")]
        Brent,
        [Description("The Illinois method, which is a modified Regula Falsi method. Additional parameters: \"fun-accuracy\" (function value accuracy; default: 1e-15).")]
        Illinois,
        /// <summary>
        /// Muller falls back to bisection, while Muller2 drops the bracketing requirement; Muller
        /// needs a start interval that brackets a root, and Muller2 and Secant do not keep one.
        /// </summary>
        [Description("Muller's method, using bisection as a fallback.")]
        Muller,
        [Description("A variant of Muller's method that does not require the bracketing condition.")]
        Muller2,
        [Description("The Pegasus method, which is a modified Regula Falsi method. Additional parameters: \"fun-accuracy\" (function value accuracy; default: 1e-15).")]
        Pegasus,
        [Description("The Regula Falsi or false position method, which is a modified Secant method. Included for education, testing, and comparison purposes, but not to be used for actual problems. Additional parameters: \"fun-accuracy\" (function value accuracy; default: 1e-15).")]
        RegulaFalsi,
        [Description("Ridder's method.")]
        Ridders,
        [Description("The Secant method. The solution that is maintained is not bracketed, and as such convergence is not guaranteed.")]
        Secant,
    }
}
