/*
 * Stack of unmanaged values over caller-supplied native memory. When it is full, the resize
 * delegate is asked for a larger block, and the pointer it returns replaces the old one.
 */
using System.Numerics;

namespace Pelrifen.StateSpace
{
    public sealed unsafe class UnsafeStack<T>
        where T : unmanaged
    {
        private T* memory;
        private readonly MemoryResizer<T> resize;

        public long Capacity { get; private set; }
        public long Count { get; private set; }

        public UnsafeStack(T* memory, MemoryResizer<T> resize, long initialCapacity)
        {
            if (memory == null)
            {
                throw new ArgumentNullException(nameof(memory));
            }

            if (resize == null)
            {
                throw new ArgumentNullException(nameof(resize));
            }

            if (initialCapacity < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(initialCapacity));
            }

            this.memory = memory;
            this.resize = resize;
            this.Capacity = initialCapacity;
        }

        public void Push(T value)
        {
            if (Capacity == Count)
                Expand();

            memory[Count++] = value;
        }

        public T Peek()
        {
            // Peek and Pop require Count > 0. Pop leaves the popped value in memory.
            return memory[Count - 1];
        }

        public T Pop()
        {
            return memory[--Count];
        }

        private void Expand()
        {
            // Grows to the next power of two above Capacity: 0 becomes 1, 5 becomes 8, 8 becomes
            // 16. Once Capacity reaches 2^62, the rounded value no longer fits a positive long, so
            // the check throws.
            Capacity = (long) BitOperations.RoundUpToPowerOf2((ulong) (Capacity + 1));
            if (Capacity <= 0)
                throw new OverflowException();

            memory = resize(Capacity, false);
        }
    }
}
