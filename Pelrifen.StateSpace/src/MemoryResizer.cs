using System.Runtime.InteropServices;

namespace Pelrifen.StateSpace;

/// <summary>
/// Represents a method to resize a chunk of memory.
/// </summary>
/// <typeparam name="T">The type of the elements in the unmanaged memory block that is to be resized.</typeparam>
/// <param name="length">The number of <typeparamref name="T"/>-typed elements what the unmanaged memory block comprises.</param>
/// <param name="zeroNewMemory">If more elements are allocated than there were before, indicates whether the newly allocated elements are to be zeroed, or whether their contents are undefined.</param>
/// <returns>A pointer to the first of the <c>length</c> elements in the resulting unmanaged memory block.</returns>
/// <exception cref="ArgumentOutOfRangeException"><paramref name="length"/> is negative.</exception>
/// <exception cref="OutOfMemoryException">The memory resize attempt fails due to insufficient memory.</exception>
/// <seealso cref="Marshal.ReAllocHGlobal" />
public unsafe delegate T* MemoryResizer<T>(long length, bool zeroNewMemory = false) where T : unmanaged;
