/*
 * Obtains pointers for several memory blocks at once and returns a single disposer that releases
 * them together.
 */
using System;
using System.IO.MemoryMappedFiles;

namespace Pelrifen.StateSpace
{
    public static class MemoryExtensions
    {
        /// <summary>
        /// ptrs[i] corresponds to memories[i]. Disposing the combined disposer disposes each
        /// individual disposer in array order.
        /// </summary>
        public static unsafe Disposer Get(this Memory[] memories, out byte*[] ptrs)
        {
            var disposers = new Disposer[memories.Length];
            ptrs = new byte*[memories.Length];
            for (var i = 0; i < memories.Length; i++)
                disposers[i] = memories[i].Get(out ptrs[i]);
            return new Disposer(() =>
            {
                for (var i = 0; i < disposers.Length; i++)
                    disposers[i].Dispose();
            });
        }
    }
}
