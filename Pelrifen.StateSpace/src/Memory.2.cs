using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Pelrifen.StateSpace
{
    /// <summary>
    ///     Represents native memory, either in-memory or memory-mapped from disk via a file.
    /// </summary>
    /// <typeparam name="T">An unmanaged type.</typeparam>
    public sealed unsafe class Memory<T> : Memory
        where T : unmanaged
    {
        /// <summary>
        /// Alignment is not used by the shown members.
        /// </summary>
        private const nuint Alignment = 16;

        private T* memory;
        private string? path;
        private MemoryMappedFile? file;
        private readonly bool deleteOnDispose;
        private MemoryMappedViewAccessor? accessor;
        private int refCounter;

        private Memory(long count, void* memory, string? path, MemoryMappedFile? file, bool deleteOnDispose,
            MemoryMappedViewAccessor? accessor)
        {
            this.count = count;
            this.memory = (T*)memory;
            this.path = path;
            this.file = file;
            this.deleteOnDispose = deleteOnDispose;
            this.accessor = accessor;
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="Memory{T}" /> class.
        /// </summary>
        /// <param name="count">The number of elements.</param>
        /// <param name="zeroMemory">
        ///     If set to <c>true</c> the allocated memory will be initialized to zero; otherwise <c>false</c>.
        /// </param>
        public Memory(long count, bool zeroMemory = false)
        {
            if (count < 0)
                throw new ArgumentOutOfRangeException(nameof(count));

            this.count = count;

            nuint nativeLength = GetNativeLength();

            if (zeroMemory)
            {
                // Reads the count field for its size, so count must be assigned before this call.
                memory = (T*)NativeMemory.AllocZeroed(nativeLength);
            }
            else
            {
                memory = (T*)NativeMemory.Alloc(nativeLength);
            }
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="Memory{T}" /> class.
        /// </summary>
        /// <param name="count">The number of elements.</param>
        /// <param name="path">The memory file.</param>
        /// <param name="fileMode">The file mode (defaults to <see cref="FileMode.OpenOrCreate" />).</param>
        /// <param name="zeroMemory">
        ///     If set to <c>true</c> the allocated memory will be initialized to zero; otherwise <c>false</c>.
        /// </param>
        /// <param name="deleteOnDispose">Whether to delete the file on dispose.</param>
        public Memory(long count, string path, FileMode fileMode = FileMode.OpenOrCreate, bool zeroMemory = false,
            bool deleteOnDispose = true)
        {
            if (count < 0)
                throw new ArgumentOutOfRangeException(nameof(count));
            if (path == null)
                throw new ArgumentNullException(nameof(path));

            this.count = count;
            this.path = path;
            this.deleteOnDispose = deleteOnDispose;

            if (zeroMemory)
            {
                // Deleting the file first makes the mapping start from an empty file. Outside
                // Windows a newly extended file reads as zero, so only Windows gets the explicit
                // Clear below.
                File.Delete(path);
            }

            file = MemoryMappedFile.CreateFromFile(path, fileMode, null,
                Math.Max(checked(count * sizeof(T)), 1),
                MemoryMappedFileAccess.ReadWrite);

            if (zeroMemory && RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                Clear();
            }
        }

        /// <inheritdoc />
        public override void Clear()
        {
            if (count == 0)
                return;

            Clear(0, count);
        }

        /// <inheritdoc />
        public override void Clear(long offset, long count)
        {
            if (offset < 0 || offset >= this.count)
                throw new ArgumentOutOfRangeException(nameof(offset));
            // checked makes offset plus count throw on overflow instead of wrapping round and
            // passing the bounds test.
            if (count < 0 || checked(offset + count) > this.count)
                throw new ArgumentOutOfRangeException(nameof(count));

            if (count == 0)
                return;

            using (GetPointer(out T* ptr))
            {
                ptr += offset;

                byte* pos = (byte*)ptr;
                long len = count * sizeof(T);
                // InitBlock takes a uint length, so large ranges are cleared in chunks of at most
                // uint.MaxValue bytes.
                const uint largestUnitOfMeasurementUInt32 = uint.MaxValue;
                while (len > largestUnitOfMeasurementUInt32)
                {
                    Unsafe.InitBlock(pos, 0, largestUnitOfMeasurementUInt32);
                    len -= largestUnitOfMeasurementUInt32;
                    pos += largestUnitOfMeasurementUInt32;
                }

                Unsafe.InitBlock(pos, 0, (uint)len);
            }
        }

        /// <summary>
        ///     Copies entire memory to another memory.
        /// </summary>
        public void CopyTo(Memory<T> dest)
        {
            CopyTo(dest, 0, count);
        }

        /// <summary>
        ///     Copies memory to another memory.
        /// </summary>
        public void CopyTo(Memory<T> dest, long offset, long count)
        {
            if (offset < 0 || offset >= this.count)
                throw new ArgumentOutOfRangeException(nameof(offset));
            if (count < 0 || checked(offset + count) > this.count)
                throw new ArgumentOutOfRangeException(nameof(count));

            if (count == 0)
                return;

            using (GetPointer(out T* source))
            using (dest.GetPointer(out T* destination))
            {
                source += offset;
                destination += offset;

                // Copies to the same offset in dest. The destination size passed is what remains
                // in dest, so a dest that is too short throws rather than overflowing.
                Buffer.MemoryCopy(source, destination,
                    (dest.Count - offset) * sizeof(T), count * sizeof(T));
            }
        }

        /// <summary>
        ///     Resizes the memory represented by this instance. The memory must not be currently acquired.
        /// </summary>
        /// <param name="count">The number of elements.</param>
        /// <param name="zeroNewMemory">Whether to clear the new memory.</param>
        /// <returns>
        ///     The pointer to the memory allocation. This pointer will already be acquired so caller must call
        ///     <see cref="ReleasePointer" />.
        /// </returns>
        public T* ResizeOpen(long count, bool zeroNewMemory = false)
        {
            if (count < 0)
                throw new ArgumentOutOfRangeException(nameof(count));
            // The caller must hold exactly one acquisition. It is released, the memory is resized,
            // and it is acquired again, so the returned pointer stays acquired once.
            if (refCounter != 1)
                throw new InvalidOperationException();

            ReleasePointer();
            DoResize(count, zeroNewMemory);
            return AcquirePointer();
        }

        /// <inheritdoc />
        public override void Resize(long count, bool zeroNewMemory = false)
        {
            ArgumentOutOfRangeException.ThrowIfNegative(count);
            if (refCounter != 0)
                throw new InvalidOperationException();

            DoResize(count, zeroNewMemory);
        }

        private void DoResize(long count, bool zeroNewMemory)
        {
            long prevCount = this.count;
            this.count = count;

            // A null native pointer marks the file-backed mode.
            if ((nuint)memory == 0) // memory mapped file
            {
                if (accessor is not null)
                {
                    // The view and the mapping must be closed before the file length can be
                    // changed or mapped again.
                    accessor.Dispose();
                    accessor = null;
                }

                file!.Dispose();

                // Resize file
                long sizeInBytes = Math.Max(checked(count * sizeof(T)), 1);
                // Only shrinking needs SetLength; creating the mapping with a larger capacity
                // grows the file itself.
                if (count < prevCount)
                {
                    using FileStream fs = new FileStream(path!, FileMode.Open);
                    fs.SetLength(sizeInBytes);
                }

                file = MemoryMappedFile.CreateFromFile(path!, FileMode.Open, null, sizeInBytes,
                    MemoryMappedFileAccess.ReadWrite);

                if (zeroNewMemory && count > prevCount && RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    Clear(prevCount, count - prevCount);
                }
            }
            else
            {
                nuint length;
                try
                {
                    length = checked((nuint)(count * sizeof(T)));
                }
                catch (OverflowException)
                {
                    // A byte size that does not fit in nuint is reported as running out of memory,
                    // the same as in GetNativeLength.
                    throw new OutOfMemoryException();
                }

                // Realloc keeps the old contents up to the smaller of the two sizes; bytes after
                // prevCount are undefined unless they are cleared.
                memory = (T*)NativeMemory.Realloc(memory, length);

                if (zeroNewMemory && count > prevCount)
                {
                    Clear(prevCount, count - prevCount);
                }
            }
        }

        /// <summary>
        ///     Gets the pointer to the memory on a memory-mapped file. When acquired once the memory is locked and
        ///     will not be deallocated even if the object is disposed. The instance must not be disposed until the
        ///     disposer.
        /// </summary>
        public Disposer GetPointer(out T* ptr)
        {
            ptr = AcquirePointer();
            return new Disposer(ReleasePointer);
        }

        /// <summary>
        ///     Gets the pointer to the memory on a memory-mapped file. When acquired once the memory is locked and
        ///     will not be deallocated even if the object is disposed. The instance must not be disposed until
        ///     <see cref="ReleasePointer" /> has been called.
        /// </summary>
        public T* AcquirePointer()
        {
            if ((nuint)memory == 0)
            {
                if (accessor is null)
                {
                    // The view is created lazily and kept until a resize or Dispose, so later
                    // acquisitions reuse it.
                    accessor = file!.CreateViewAccessor(0, count * sizeof(T), MemoryMappedFileAccess.ReadWrite);
                }

                byte* ptr = null;
                accessor.SafeMemoryMappedViewHandle.AcquirePointer(ref ptr);
                // Every acquisition increments refCounter, and Resize, Reinterpret and Dispose
                // refuse to run while it is not zero.
                refCounter++;
                return (T*)ptr;
            }

            refCounter++;
            return memory;
        }

        public T Peek(long index)
        {
            using (GetPointer(out T* p))
            {
                return p[index];
            }
        }

        /// <summary>
        ///     Releases the pointer.
        /// </summary>
        public override void ReleasePointer()
        {
            if ((nuint)memory == 0)
                ReleaseAccessorPointer();
            else
                ReleaseMemoryPointer();
        }

        private void ReleaseMemoryPointer()
        {
            refCounter--;
        }

        private void ReleaseAccessorPointer()
        {
            accessor!.SafeMemoryMappedViewHandle.ReleasePointer();
            refCounter--;
        }

        /// <inheritdoc />
        public override Memory<TTo> Reinterpret<TTo>()
        {
            if (sizeof(T) != sizeof(TTo))
                throw new InvalidOperationException();

            if (refCounter != 0)
                throw new InvalidOperationException();

            // Ownership of the buffer, file and view moves to the result; nulling them here stops
            // this instance from freeing or deleting them on Dispose.
            Memory<TTo> result = new Memory<TTo>(count, memory, path, file, deleteOnDispose, accessor);
            memory = null;
            path = null;
            file = null;
            accessor = null;

            return result;
        }

        /// <summary>
        ///     Releases all resources used by this <see cref="Memory{T}" />.
        /// </summary>
        public override void Dispose()
        {
            if (refCounter != 0)
                throw new InvalidOperationException();

            if ((nuint)memory != 0)
            {
                NativeMemory.Free(memory);
                memory = null;
            }

            if (accessor is not null)
            {
                accessor.Dispose();
                accessor = null;
            }

            file?.Dispose();

            // A failed delete, for example when the file is still open elsewhere, is ignored so
            // that Dispose does not throw.
            if (path is not null && deleteOnDispose)
            {
                try
                {
                    File.Delete(path);
                }
                catch
                {
                    // Ignore
                }

                path = null;
            }
        }

        private nuint GetNativeLength(long count = -1)
        {
            try
            {
                // -1 means use the current count. For example, 2^62 elements of an 8-byte T
                // overflow and throw OutOfMemoryException.
                return checked((nuint)((count == -1 ? this.count : count) * sizeof(T)));
            }
            catch (OverflowException)
            {
                throw new OutOfMemoryException();
            }
        }
    }
}
