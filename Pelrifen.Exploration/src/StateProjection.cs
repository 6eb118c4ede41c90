using System;
using Pelrifen.Automaton;
using Pelrifen.Expressions;

namespace Pelrifen.Exploration;

/// <summary>
/// Defines a projection of the state of a system onto a set of automata and/or variables.
/// </summary>
public record StateProjection(Func<Automaton.Automaton, bool> ContainsAutomaton, Func<VariableSymbol, bool> ContainsVariable);
