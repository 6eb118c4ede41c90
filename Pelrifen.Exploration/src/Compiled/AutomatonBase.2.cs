/*
 * Declares an abstract base for automata over a struct state type and a second struct type,
 * deriving from Component.
 */
using Pelrifen.Automaton;
using System.ComponentModel.Composition;

namespace Pelrifen.Exploration.Compiled
{
    public abstract class AutomatonBase<T, TT> : Component<T, TT> where T : struct, IState<T> where TT : struct
    {
        protected AutomatonBase()
        {
        }
    }
}
