/*
 * Wraps an array of unmanaged elements kept either in native memory or in a memory-mapped file,
 * chosen by the constructor; a null native pointer marks the file-backed case throughout. Raw
 * pointers come from AcquirePointer or GetPointer and are counted in refCounter, and each
 * acquisition must be paired with ReleasePointer. Resize, Reinterpret and Dispose require no
 * outstanding pointers, while ResizeOpen requires exactly the caller's one and hands back a fresh
 * pointer. Reinterpret moves the storage to a new instance of a same-sized element type.
 */
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Pelrifen.StateSpace;

/// <summary>
/// Non-generic base so storage of any element type can be cleared, resized, released or disposed
/// through one type.
/// </summary>
public abstract class Memory : IDisposable
{
    protected long count;

    public long Count
    {
        get { return count; }
    }

    public abstract void Clear();
    public abstract void Clear(long offset, long count);

    public abstract void Resize(long count, bool zeroNewMemory = false);

    public abstract Memory<TTo> Reinterpret<TTo>()
        where TTo : unmanaged;

    public abstract void ReleasePointer();

    public abstract void Dispose();
}

public sealed class Memory<T> : Memory
    where T : unmanaged
{
    private const nuint Alignment = 16;

    private unsafe T* memory;
    private string? path;
    private readonly bool deleteOnDispose;
    private MemoryMappedFile? file;
    private MemoryMappedViewAccessor? accessor;
    /// <summary>
    /// Number of pointers currently acquired and not yet released.
    /// </summary>
    private int refCounter;

    /// <summary>
    /// Adopts storage already set up elsewhere; Reinterpret uses it to move ownership.
    /// </summary>
    private unsafe Memory(long count, void* memory, string? path, MemoryMappedFile? file, bool deleteOnDispose, MemoryMappedViewAccessor? accessor)
    {
        this.count = count;
        this.memory = (T*)memory;
        this.path = path;
        this.file = file;
        this.deleteOnDispose = deleteOnDispose;
        this.accessor = accessor;
    }

    public unsafe Memory(long count, bool zeroMemory = false)
    {
        if (count < 0)
            throw new ArgumentOutOfRangeException(nameof(count));

        this.count = count;

        var byteCount = GetNativeLength();

        if (zeroMemory)
            memory = (T*)NativeMemory.AllocZeroed(byteCount);
        else
            memory = (T*)NativeMemory.Alloc(byteCount);
    }

    public unsafe Memory(long count, string path, FileMode fileMode = FileMode.OpenOrCreate, bool zeroMemory = false, bool deleteOnDispose = true)
    {
        if (count < 0)
            throw new ArgumentOutOfRangeException(nameof(count));

        if (path == null)
            throw new ArgumentNullException(nameof(path));

        this.count = count;

        this.path = path;
        this.deleteOnDispose = deleteOnDispose;

        // Deleting first makes CreateFromFile start from an empty file instead of reusing old
        // contents.
        if (zeroMemory)
            File.Delete(path);

        // Capacity is in bytes and kept at least 1 so an empty buffer still gets a mapping; the
        // view accessor is only created on the first AcquirePointer.
        file = MemoryMappedFile.CreateFromFile(path, fileMode, null, Math.Max(checked(count * sizeof(T)), 1), MemoryMappedFileAccess.ReadWrite);

        if (zeroMemory && RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            Clear();
    }

    public override void Clear()
    {
        // Clear(offset, count) rejects offset 0 when Count is 0, so an empty buffer returns here
        // instead.
        if (count == 0)
            return;
        Clear(0, count);
    }

    public override unsafe void Clear(long offset, long count)
    {
        if (offset < 0 || offset >= this.count)
            throw new ArgumentOutOfRangeException(nameof(offset));

        if (count < 0 || checked(offset + count) > this.count)
            throw new ArgumentOutOfRangeException(nameof(count));

        if (count == 0)
            return;

        T* ptr;
        using (GetPointer(out ptr))
        {
            ptr += offset;
            var p = (byte*)ptr;
            var n = count * sizeof(T);
            // InitBlock takes a uint length, so larger ranges are zeroed in chunks; e.g. n =
            // uint.MaxValue + 10 clears one full chunk and then 10 bytes.
            while (n > uint.MaxValue)
            {
                Unsafe.InitBlock(p, 0, uint.MaxValue);
                n -= uint.MaxValue;
                p += uint.MaxValue;
            }
            Unsafe.InitBlock(p, 0, (uint)n);
        }
    }

    public void CopyTo(Memory<T> dest)
    {
        CopyTo(dest, 0, count);
    }

    public unsafe void CopyTo(Memory<T> dest, long offset, long count)
    {
        if (offset < 0 || offset >= this.count)
            throw new ArgumentOutOfRangeException(nameof(offset));

        if (count < 0 || checked(offset + count) > this.count)
            throw new ArgumentOutOfRangeException(nameof(count));

        if (count == 0)
            return;

        T* src;
        using (GetPointer(out src))
        {
            T* dst;
            using (dest.GetPointer(out dst))
            {
                src += offset;
                dst += offset;
                // The destination size passed is the bytes from offset to dest's end, so
                // Buffer.MemoryCopy throws if dest is shorter than offset + count.
                Buffer.MemoryCopy(src, dst, (dest.Count - offset) * sizeof(T), count * sizeof(T));
            }
        }
    }

    /// <summary>
    /// For a caller holding exactly one pointer: the old pointer is invalid after the realloc or
    /// remap, so the returned pointer replaces it and still counts as acquired.
    /// </summary>
    public unsafe T* ResizeOpen(long count, bool zeroNewMemory = false)
    {
        if (count < 0)
            throw new ArgumentOutOfRangeException(nameof(count));

        if (refCounter != 1)
            throw new InvalidOperationException();

        ReleasePointer();
        DoResize(count, zeroNewMemory);

        return AcquirePointer();
    }

    public override void Resize(long count, bool zeroNewMemory = false)
    {
        if (count < 0)
            throw new ArgumentOutOfRangeException(nameof(count));

        if (refCounter != 0)
            throw new InvalidOperationException();

        DoResize(count, zeroNewMemory);
    }

    private unsafe void DoResize(long count, bool zeroNewMemory)
    {
        var oldCount = this.count;
        this.count = count;

        // File-backed: the view and mapping are torn down and rebuilt over the resized file.
        if (memory == null)
        {
            if (accessor != null)
            {
                accessor.Dispose();
                accessor = null;
            }
            file!.Dispose();

            var byteCount = checked(count * sizeof(T));

            // CreateFromFile rejects a capacity smaller than the existing file, so the file is
            // truncated first when shrinking.
            if (count < oldCount)
            {
                using (var stream = new FileStream(path!, FileMode.Open))
                {
                    stream.SetLength(byteCount);
                }
            }

            file = MemoryMappedFile.CreateFromFile(path!, FileMode.Open, null, Math.Max(byteCount, 1), MemoryMappedFileAccess.ReadWrite);

            // Clear goes through GetPointer, which re-creates the view accessor on the new
            // mapping.
            if (zeroNewMemory && count > oldCount)
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    Clear(oldCount, count - oldCount);
            }
        }
        else
        {
            nuint byteCount;
            try
            {
                byteCount = checked((nuint)(count * sizeof(T)));
            }
            catch (OverflowException)
            {
                throw new OutOfMemoryException();
            }
            // Realloc may move the block; any pointer taken before is invalid afterwards.
            memory = (T*)NativeMemory.Realloc(memory, byteCount);
            if (zeroNewMemory && count > oldCount)
                Clear(oldCount, count - oldCount);
        }
    }

    public unsafe Disposer GetPointer(out T* ptr)
    {
        ptr = AcquirePointer();

        return new Disposer(ReleasePointer);
    }

    public unsafe T* AcquirePointer()
    {
        if (memory == null)
        {
            // The view is created lazily over count * sizeof(T) bytes and reused until a resize or
            // dispose drops it.
            accessor ??= file!.CreateViewAccessor(0, count * sizeof(T), MemoryMappedFileAccess.ReadWrite);

            byte* ptr = null;
            // The safe handle keeps its own reference count; each acquire here is balanced by
            // ReleaseAccessorPointer.
            accessor.SafeMemoryMappedViewHandle.AcquirePointer(ref ptr);

            refCounter++;

            return (T*)ptr;
        }
        refCounter++;
        return memory;
    }

    public unsafe T Peek(long index)
    {
        T* ptr;
        using (GetPointer(out ptr))
        {
            // No bounds check: index must be in 0..Count-1.
            return *(ptr + index);
        }
    }

    public override unsafe void ReleasePointer()
    {
        if (memory == null)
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

    public override unsafe Memory<TTo> Reinterpret<TTo>()
    {
        if (sizeof(T) != sizeof(TTo))
            throw new InvalidOperationException();

        if (refCounter != 0)
            throw new InvalidOperationException();

        // The new instance takes the pointer, file, view and path; clearing them here leaves this
        // instance owning nothing, so its Dispose frees or deletes nothing.
        var result = new Memory<TTo>(count, memory, path, file, deleteOnDispose, accessor);
        memory = null;
        path = null;
        file = null;
        accessor = null;
        return result;
    }

    public override unsafe void Dispose()
    {
        if (refCounter != 0)
            throw new InvalidOperationException();

        if (memory != null)
        {
            NativeMemory.Free(memory);
            memory = null;
        }

        accessor?.Dispose();
        accessor = null;

        file?.Dispose();

        // Deletion failures are swallowed so Dispose completes once the native memory and mapping
        // are released.
        if (path != null && deleteOnDispose)
        {
            try
            {
                File.Delete(path);
            }
            catch
            {
                // ignored
            }
            path = null;
        }
    }

    private unsafe nuint GetNativeLength(long count = -1)
    {
        try
        {
            // A count of -1 means use this.count.
            return checked((nuint)((count == -1 ? this.count : count) * sizeof(T)));
        }
        catch (OverflowException)
        {
            throw new OutOfMemoryException();
        }
    }
}
