using System.Runtime.CompilerServices;

namespace Pelrifen.StateSpace
{
    /// <summary>
    /// Fills arrays byte by byte, like the IL instruction initblk.
    /// </summary>
    internal static class Initblk
    {
        /// <summary>
        /// Sets every byte of the array to value; for example, 0xFF makes every int -1.
        /// </summary>
        public static unsafe void Initialize<T>(T[] array, byte value) where T : unmanaged
        {
            if (array.Length == 0)
                return;

            fixed (T* ptr = array)
            {
                var p = (byte*)ptr;
                var n = (long)array.Length * sizeof(T);
                // InitBlock takes a uint length, so large arrays are filled in parts.
                while (n > uint.MaxValue)
                {
                    Unsafe.InitBlockUnaligned(p, value, uint.MaxValue);
                    n -= uint.MaxValue;
                    p += uint.MaxValue;
                }
                Unsafe.InitBlockUnaligned(p, value, (uint)n);
            }
        }
    }
}
