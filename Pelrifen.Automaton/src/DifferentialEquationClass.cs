using Pelrifen.Expressions;

namespace Pelrifen.Automaton
{
    /// <summary>
    /// Classes of differential equations that analyses can tell apart.
    /// </summary>
    public enum DifferentialEquationClass
    {
        Singular,
        FirstOrder,
        DontCare,
        // Classes named by the callers of ExtractDifferentialEquations.
        Automaton,
        Timed,
        Clock,
        None
    }
}
