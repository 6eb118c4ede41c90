using Pelrifen.Automaton;
using Pelrifen.Expressions;

namespace Pelrifen.StateSpace;

/// <summary>
/// Builds the state projections of a network for the exploration compiler, one per automaton.
/// </summary>
public static class AutomatonStateProjections
{
    public static Pelrifen.Exploration.StateProjection[] Create(AutomataNetwork model, bool includeWrittenVariables, bool excludeNonDiscreteVariables, bool unused)
    {
        var p = StateProjections.Create(model, includeWrittenVariables, excludeNonDiscreteVariables);
        return p.AutomataProjections.Select((a, i) => new Pelrifen.Exploration.StateProjection(x => a.Contains(x), v => p.VariableProjections[i].Contains(v))).ToArray();
    }
}
