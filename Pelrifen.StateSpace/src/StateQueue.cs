/*
 * FIFO ring buffer of states in a power-of-two array, indexed by masking instead of modulo.
 * Callers write in place: Reserve returns a ref to the next free slot, the caller fills it, and
 * Add commits it. Get and Remove then read and drop the front.
 */
using System.Numerics;
using Pelrifen.Exploration;

namespace Pelrifen.StateSpace
{
    public class StateQueue<T> where T : struct, IState<T>
    {
        private T[] states;
        private long offset;
        private long count;
        private long mask;

        public StateQueue(long initialSize = 16)
        {
            if (initialSize <= 0L)
            {
                throw new ArgumentOutOfRangeException(nameof(initialSize));
            }

            // A size of 10 becomes 16 with mask 15, so (offset + i) & mask wraps like % 16.
            ulong roundedUpInitialSize = BitOperations.RoundUpToPowerOf2((ulong) initialSize);
            this.states = new T[roundedUpInitialSize];
            this.mask = checked((long) (roundedUpInitialSize - 1));
        }

        public ref T Reserve()
        {
            if (states.Length == count)
                Expand();

            return ref states[(offset + count) & mask];
        }

        private void Expand()
        {
            T[] oldStates = states;
            states = new T[states.Length * 2L];

            // Unrolls the ring into the front of the new array. With length 16, offset 14 and
            // count 16, two items come from slots 14–15, then fourteen from slots 0–13.
            long firstCopyCount = Math.Min(count, oldStates.Length - offset);
            Array.Copy(oldStates, offset, states, 0, firstCopyCount);

            long secondCopyCount = count - firstCopyCount;
            if (secondCopyCount > 0)
            {
                Array.Copy(oldStates, 0, states, firstCopyCount, secondCopyCount);
            }

            offset = 0;
            mask = states.Length - 1;
        }

        public void Add() => ++count;

        public ref T Get()
        {
            return ref states[offset];
        }

        public void Remove()
        {
            // Count must be positive before calling. Clearing the slot drops any references the
            // state may hold.
            states[offset] = default;
            offset = (offset + 1) & mask;
            --count;
        }

        public ref T this[long index]
        {
            get
            {
                return ref states[(offset + index) & mask];
            }
        }

        public long Count => count;
        public long Capacity => states.Length;
    }
}
