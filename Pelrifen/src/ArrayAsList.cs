using System;
using System.Runtime.CompilerServices;

namespace Pelrifen
{
	/// <summary>
	/// Functions for managing dynamic lists that are stored as arrays.
	/// In such arrays, existing slots can be empty, so null must not
	/// be used as an item.
	///
	/// The array is passed by reference, so that <c>Array.Resize</c>
	/// can be run on it.
	///
	/// This API is considered WIP.
	/// </summary>
	public static class ArrayAsList
	{
		/// <summary>
		/// Initializes a variable that will be managed as an "array as list" to an
		/// empty array with room for a few items.
		///
		/// Usage (C#, roughly; <c>ArrayAsList.Initialize(out array)</c> serves the
		/// same purpose as <c>array = new string[0]</c> would in most cases):
		/// 	<code>
		/// 	var array = new string[0];
		/// 	ArrayAsList.Add(ref array, "baz");
		/// 	foreach (var s in array)
		/// 	{
		/// 		Console.WriteLine(s);
		/// 	}
		/// 	</code>
		///
		/// Arrays are initialized to a fixed minimum capacity.
		/// </summary>
		public static void Initialize<T>(out T[] array) where T: class
		{
			array = new T[4]; // NOTE: not 0 to avoid frequent memory movements
		}

		/// <summary>
		/// Adds the given <paramref name="element"/> to the given array.
		/// When the array is full, its size is doubled, which adds slack
		/// space for future calls. Call <c>ArrayAsList.Trim(ref array)</c>
		/// to remove the unused slack space at the end of the array.
		/// </summary>
		/// <returns>The zero-based index of the added item.</returns>
		public static int Add<T>(ref T[] array, T element) where T: class
		{
			// Null marks an empty slot, so storing one would end the count early and hide any
			// later items from the binary search.
			if (element == null)
			{
				throw new ArgumentNullException(nameof(element));
			}

			int res;
			// A null or zero-length array is replaced by a fresh array of MinSize slots, and the
			// item goes into slot 0.
			if (array == null || array.Length == 0)
			{
				array = new T[MinSize];
				res = 0;
			}
			else if (array[array.Length - 1] != null)
			{
				// A filled last slot means there is no free space. The item takes the old length
				// as its index: an array of length 4 doubles to 8 and the item lands at 4.
				res = array.Length;
				Array.Resize(ref array, array.Length * 2);
			}
			else
			{
				// Otherwise the items are packed at the front, so the first null is the next free
				// slot.
				res = BinaryIndexOfFirstNull(array);
			}
			array[res] = element;

			return res;
		}

		/// <summary>
		/// A faster version of <c>Add</c> that skips some optimizations.
		/// </summary>
		/// <param name="array">Array to add item to.</param>
		/// <param name="element">New item.</param>
		/// <param name="count">
		/// Count of items inside <paramref name="array"/>. This must
		/// be passed from outside to avoid recalculation.
		/// </param>
		public static void Add<T>(ref T[] array, T element, int count)
		{
			// NOTE: this function is useful if you have lots of preallocated
			//       values inside your array that you're going to keep and reuse. 
			if (array.Length <= count)
			{
				// Math.Max covers a zero-length array, where doubling gives 0, and a count past
				// the end. For example, length 0 with count 0 resizes to 1.
				Array.Resize(ref array, Math.Max(array.Length * 2, count + 1));
			}
			array[count] = element;
		}

		/// <summary>
		/// Removes the item at the given <paramref name="index"/> from the
		/// given array.
		/// </summary>
		/// <returns>
		/// The count of items inside the given <paramref name="array"/>
		/// before the removal.
		/// </returns>
		public static int Remove<T>(ref T[] array, int index) where T: class
		{
			if (array == null)
			{
				throw new ArgumentNullException(nameof(array));
			}
			if (index < 0 || index >= array.Length)
			{
				throw new ArgumentException();
			}
			// The count comes from the search, so this only holds while the items stay packed
			// without gaps.
			var count = BinaryIndexOfFirstNull(array);
			if (index >= count)
			{
				throw new ArgumentException();
			}

			if (count - 1 > index)
			{
				// NOTE: the last item is moved into the gap, which keeps
				//       all items contiguous but does not keep their order
				array[index] = array[count - 1];
				// Clearing the old last slot keeps null marking the end of the items.
				array[count - 1] = default(T);
			}
			else
			{
				array[index] = default(T);
			}

			// After the removal the array holds one item less than this returned value.
			return count;
		}

		/// <summary>
		/// A faster version of <c>Remove</c> that skips some optimizations.
		/// Same usage as <see cref="Add{T}"/>.
		/// </summary>
		/// <param name="array">Array in which to remove an item.</param>
		/// <param name="index">Index of item to remove.</param>
		/// <param name="count">Number of items in <paramref name="array"/>.</param>
		public static void Remove<T>(ref T[] array, int index, int count)
		{
			// NOTE: see Add
			if (array == null)
			{
				throw new ArgumentNullException(nameof(array));
			}
			if (index < 0 || index >= array.Length || index >= count)
			{
				throw new ArgumentException();
			}
			if (count - 1 > index)
			{
				// NOTE: the last item is moved into the gap, which keeps
				//       all items contiguous but does not keep their order
				array[index] = array[count - 1];
				array[count - 1] = default(T);
			}
			else
			{
				array[index] = default(T);
			}
		}

		/// <summary>
		/// Trims, i.e. resizes, the given array to fit the count of items
		/// inside it, i.e. to a size such that no empty space remains at
		/// the end of the array.
		///
		/// If <paramref name="array"/> is a null reference, it is set to
		/// an empty array.
		/// </summary>
		/// <returns>The count of items in the given <paramref name="array"/>.</returns>
		public static int Trim<T>(ref T[] array) where T: class
		{
			var count = 0;
			if (array != null && array.Length != 0)
			{
				// A full array needs no search.
				if (array[array.Length - 1] != null)
				{
					count = array.Length;
				}
				else
				{
					count = BinaryIndexOfFirstNull(array);
				}
			}
			// Array.Resize on a null reference creates a new array, so a null input ends as an
			// empty array.
			Array.Resize(ref array, count);
			return count;
		}

		/// <summary>
		/// Counts the number of items inside the given <paramref name="array"/>,
		/// i.e. returns the first empty slot value. If <paramref name="array"/>
		/// is a null reference, returns 0.
		/// </summary>
		public static int Count<T>(T[] array) where T: class
		{
			if (array == null || array.Length == 0)
			{
				return 0;
			}
			if (array[array.Length - 1] != null)
			{
				return array.Length;
			}
			return BinaryIndexOfFirstNull(array);
		}

		/// <summary>
		/// This function is key to the implementation of functions in
		/// <c>ArrayAsList</c>: it uses a variation of binary search to
		/// find the first empty slot, i.e. the "count" of items in
		/// <paramref name="array"/>.
		///
		/// If no empty slot is found, <c>array.Length</c> is returned.
		/// </summary>
		static int BinaryIndexOfFirstNull<T>(T[] array) where T: class
		{
			// h starts "outside" the array because either the last element
			// of the array is empty, or the array has no empty element in it
			var l = 0;
			// Requires the items to form a prefix with only nulls after them. For [a, b, null,
			// null], the first probe m = 2 is null and array[1] is not, so 2 is returned.
			var res = array.Length;
			var h = array.Length;

			// If there is no null, l climbs to Length and the initial res, array.Length, is
			// returned.
			while (l < array.Length)
			{
				var m = l + ((h - l) / 2); // NOTE: !! avoid overflow !!
	
				if (array[m] == null)
				{
					// A null whose left neighbour is also null is not the first one, so the search
					// keeps going left.
					if (m == 0 || array[m - 1] != null)
					{
						// NOTE: search found somewhere to add a new element to
						//       the array, or our "count" value
						res = m;
						break;
					}

					h = m; // NOTE: move left
				}
				else
				{
					l = m + 1; // NOTE: move right
				}
			}

			return res;
		}

		/// <summary>
		/// Minimum size of newly created arrays.
		/// </summary>
		const int MinSize = 4;
	}
}
