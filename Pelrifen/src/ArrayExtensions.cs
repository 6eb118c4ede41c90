using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Pelrifen
{
	/// <summary>
	/// Extension methods for arrays.
	/// </summary>
	public static class ArrayExtensions
	{
		public static bool ContainsNull<T>(this T[] array) where T: class
		{
			return Array.Exists(array, element => element == null);
		}

		/// <summary>
		/// <para>
		/// In Python, this would be the equivalent of <c>zip</c>:
		/// <c>for item1, item2 in zip(array1, array2)</c>.
		/// In C#, say:
		/// 	<code>
		/// 	foreach (var pair in array1.PairWith(array2))
		/// 	{
		/// 		var item1 = pair.Item1;
		/// 		var item2 = pair.Item2;
		/// 		// ...
		/// 	}
		/// 	</code>
		/// </para>
		/// 
		/// <para>
		/// This will throw an <see cref="ArgumentException"/> if the arrays are
		/// not the same size.
		/// </para>
		/// </summary>
		public static IEnumerable<Pair<TInput1, TInput2>> PairWith<TInput1, TInput2>(this TInput1[] array1, TInput2[] array2)
		{
			// Because this is an iterator, the length check runs on the first MoveNext, not at the
			// call.
			if (array1.Length != array2.Length)
			{
				throw new ArgumentException();
			}
			for (var i = 0; i < array1.Length; ++i)
			{
				yield return Pair.Create(array1[i], array2[i]);
			}
		}

		/// <summary>
		/// A fast comparison of two byte arrays that reads them in blocks of
		/// 64-bit values and compares the remaining bytes one by one.
		/// Uses pointers.
		///
		/// Returns true if both arrays are the same reference (including both
		/// being null), false if only one of them is null or their lengths
		/// differ, and otherwise whether all bytes are equal.
		/// </summary>
		public static unsafe bool FastEquals(this byte[] array1, byte[] array2)
		{
			// fixed pins both arrays so the garbage collector cannot move them while they are read
			// through raw pointers.
			fixed (byte* bytes1 = array1, bytes2 = array2)
			{
				if (bytes1 == bytes2)
				{
					return true;
				}

				if (bytes1 == null || bytes2 == null)
				{
					return false;
				}
				// Equal lengths keep both the block loop and the tail loop inside both arrays.
				if (array1.Length != array2.Length)
				{
					return false;
				}

				var count = array1.Length;

				// NOTE: compares 128 bytes per iteration in an unrolled loop
				var c = count % 128;
				var u = (ulong*)bytes1;
				var v = (ulong*)bytes2;
				// w marks the end of the whole 128-byte blocks. With 300 bytes, c is 44: the block
				// loop covers 256 bytes in two rounds, and the tail loop checks the last 44 bytes
				// from the end.
				var w = (ulong*)(bytes1 + (count - c));
				while (u < w)
				{
					if (*u != *v ||
					    *(u + 1) != *(v + 1) ||
					    *(u + 2) != *(v + 2) ||
					    *(u + 3) != *(v + 3) ||
					    *(u + 4) != *(v + 4) ||
					    *(u + 5) != *(v + 5) ||
					    *(u + 6) != *(v + 6) ||
					    *(u + 7) != *(v + 7) ||
					    *(u + 8) != *(v + 8) ||
					    *(u + 9) != *(v + 9) ||
					    *(u + 10) != *(v + 10) ||
					    *(u + 11) != *(v + 11) ||
					    *(u + 12) != *(v + 12) ||
					    *(u + 13) != *(v + 13) ||
					    *(u + 14) != *(v + 14) ||
					    *(u + 15) != *(v + 15))
					{
						return false;
					}

					// 16 ulongs make 128 bytes.
					u += 16;
					v += 16;
				}

				for (var i = 0; i < c; ++i)
				{
					// NOTE: last bytes that do not fill a whole block
					if (array1[count - 1 - i] != array2[count - 1 - i])
					{
						return false;
					}
				}

				return true;
			}
		}
	}
}
