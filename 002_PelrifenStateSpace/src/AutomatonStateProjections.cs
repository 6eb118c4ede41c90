using Pelrifen.Automaton;
using Pelrifen.Expressions;

namespace Pelrifen.StateSpace;

/// <summary>
/// Static class with no members; offers no projection operations yet.
/// </summary>
public static class AutomatonStateProjections
{
}
