/*
 * Array-backed LIFO of states with the same Reserve-then-Add protocol as StateQueue: the caller
 * fills the returned slot in place, and only Add makes it part of the stack.
 */
using Pelrifen.Exploration;

namespace Pelrifen.StateSpace
{
    public class StateStack<T> where T : struct, IState<T>
    {
        private T[] states;
        private long count;

        public StateStack(long initialSize = 16)
        {
            if (initialSize <= 0L)
            {
                throw new ArgumentOutOfRangeException(nameof(initialSize));
            }

            this.states = new T[initialSize];
        }

        public ref T Reserve()
        {
            if (states.Length == count)
                Array.Resize(ref states, states.Length * 2);

            return ref states[count];
        }

        public void Add() => ++count;

        public ref T Get()
        {
            return ref states[count - 1];
        }

        public void Remove()
        {
            // Requires Count > 0. The slot is reset so the array keeps no stale state.
            states[count - 1] = default;
            --count;
        }

        public ref T this[long index]
        {
            get
            {
                return ref states[index];
            }
        }

        public long Count => count;
        public long Capacity => states.Length;
    }
}
