/*
 * Acquires a pointer from each buffer in array order into ptrs and returns one Disposer whose
 * action disposes every per-buffer Disposer, releasing all the pointers together.
 */
namespace Pelrifen.StateSpace;

public static class MemoryExtensions
{
    public static unsafe Disposer GetPointer<T>(this Memory<T>[] memories, out T*[] ptrs) where T : unmanaged
    {
        var disposers = new Disposer[memories.Length];
        ptrs = new T*[memories.Length];
        for (var i = 0; i < memories.Length; i++)
        {
            disposers[i] = memories[i].GetPointer(out ptrs[i]);
        }
        return new Disposer(
            () =>
            {
                for (var i = 0; i < disposers.Length; i++)
                {
                    disposers[i].Dispose();
                }
            });
    }
}
