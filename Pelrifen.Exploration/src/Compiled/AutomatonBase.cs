/*
 * Declares an abstract generic automaton base with no members of its own, deriving from Component
 * and requiring a struct state type that implements IState of itself.
 */
using System.Linq.Expressions;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace Pelrifen.Exploration.Compiled
{
    public abstract class AutomatonBase<T, TT> : Component<T, TT>
        where T : struct, IState<T>
        where TT : struct
    {
        protected AutomatonBase()
        {
        }
    }
}
