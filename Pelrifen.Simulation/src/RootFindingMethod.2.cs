using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Pelrifen.Simulation
{
	/// <summary>
	/// Root-finding algorithms selectable by the user, each described in a Description attribute;
	/// as no value is explicit, Bisection is 0 and the default, and the rest follow in declaration
	/// order up to Secant at 9.
	/// </summary>
	public enum RootFindingMethod : byte
	{
        [Description("Bisection.")]
        Bisection,
        /// <summary>
        /// The parameter names and defaults ("fun-accuracy" 1e-15, "max-order" 5) exist only in
        /// this text; whatever reads the selection must supply them, since the enum stores nothing
        /// but the choice.
        /// </summary>
        [Description("A modification of the Brent algorithm with a configurable maximal order for the invert polynomial root search. Additional parameters: \"fun-accuracy\" (function value accuracy; default: 1e-15) and \"max-order\" (maximal order for the invert polynomial root search; default: 5).")]
        BracketingNthOrderBrent,
        [Description("The Brent algorithm. Additional parameters: \"fun-accuracy\" (function value accuracy, default: 1e-15).")]
        Brent,
        [Description("The Illinois method, which is a modified Regula Falsi method. Additional parameters: \"fun-accuracy\" (function value accuracy; default: 1e-15).")]
        Illinois,
        [Description("Muller's method, using bisection as a fallback.")]
        Muller,
        /// <summary>
        /// Per its text, this variant and Secant are the ones not relying on a bracketing interval,
        /// so they may run from start values that do not enclose a sign change.
        /// </summary>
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
