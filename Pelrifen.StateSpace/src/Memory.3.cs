/*
 * Owns a block of native memory that comes either from the unmanaged heap or from a memory-mapped
 * file. The block's length is tracked, and a zero length still reserves one byte. Clearing writes
 * zeros through a pointer obtained from Get, which is released when the returned disposer is
 * disposed. The release helpers decrement a counter of outstanding pointers.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Pelrifen.StateSpace
{
    public sealed partial class Memory : IDisposable
    {
        private long length;
        private IntPtr memory;
        private readonly string path;
        private MemoryMappedFile file;
        private readonly bool deleteOnDispose;
        private MemoryMappedViewAccessor accessor;

        /// <summary>
        /// Counts pointers handed out and not yet released, and each release helper decrements it.
        /// </summary>
        private int refCounter = 0;

        public Memory(long length, bool zeroMemory = false)
        {
            if (length < 0)
                throw new ArgumentOutOfRangeException(nameof(length));

            this.length = length;
            IntPtr size;
            try
            {
                // On a platform where the length does not fit in a native-sized integer, the
                // overflow is reported as an out-of-memory condition.
                size = new IntPtr(Math.Max(length, 1));
            }
            catch (OverflowException)
            {
                throw new OutOfMemoryException();
            }
            // Heap memory starts with undefined contents unless zeroMemory is set.
            memory = Marshal.AllocHGlobal(size);

            if (zeroMemory)
                Clear();
        }

        public Memory(long length, string path, FileMode fileMode = FileMode.OpenOrCreate, bool zeroMemory = false, bool deleteOnDispose = true)
        {
            if (length < 0)
                throw new ArgumentOutOfRangeException(nameof(length));
            if (path == null)
                throw new ArgumentNullException(nameof(path));

            this.length = length;
            this.path = path;
            // The capacity is at least one byte, the same minimum as the heap constructor, even
            // when the requested length is zero.
            file = MemoryMappedFile.CreateFromFile(path, fileMode, null, Math.Max(length, 1), MemoryMappedFileAccess.ReadWrite);
            this.deleteOnDispose = deleteOnDispose;

            if (zeroMemory)
                Clear();
        }

        public void Clear()
        {
            // A zero-length block is skipped because the ranged overload rejects any start offset
            // when Length is 0.
            if (length != 0)
                Clear(0, length);
        }

        public unsafe void Clear(long from, long length)
        {
            // from must lie strictly inside the block, so a call like Clear(Length, 0) throws even
            // though it would clear nothing.
            if (from < 0 || from >= this.length)
                throw new ArgumentOutOfRangeException(nameof(from));
            if (length < 0 || from + length > this.length)
                throw new ArgumentOutOfRangeException(nameof(length));
            if (length == 0)
                return;

            byte* basePtr;
            using (var disposer = Get(out basePtr))
            {
                var ptr = basePtr + from;

                // InitBlock takes a 32-bit count, so large ranges are cleared in chunks. For
                // example, 5,000,000,000 bytes is cleared as 4,294,967,295 bytes followed by
                // 705,032,705 bytes.
                while (length > uint.MaxValue)
                {
                    Unsafe.InitBlock(ptr, 0, uint.MaxValue);
                    length -= uint.MaxValue;
                    ptr += uint.MaxValue;
                }

                Unsafe.InitBlock(ptr, 0, (uint)length);
            }
        }

        private void ReleaseMemoryPointer()
        {
            refCounter--;
        }

        private void ReleaseAccessorPointer()
        {
            // The view handle's pointer is released before the counter is decremented.
            accessor.SafeMemoryMappedViewHandle.ReleasePointer();
            refCounter--;
        }

        public long Length { get => length; }
    }
}
