using System;

namespace Pelrifen.Simulation
{
	/// <summary>
	/// A growable list of structs whose elements are reached by reference, so that they can be
	/// changed in place.
	/// </summary>
	internal sealed class RefList<T>
	{
		/// <summary>Whether x is to be placed before y.</summary>
		public delegate bool LessThan(ref T x, ref T y);

		private T[] items;
		private int count;

		public RefList(int capacity = 4)
		{
			items = new T[Math.Max(1, capacity)];
		}

		public int Count => count;

		public ref T this[int index]
		{
			get
			{
				if ((uint)index >= (uint)count)
					throw new ArgumentOutOfRangeException(nameof(index));
				return ref items[index];
			}
		}

		public void Add(T item)
		{
			if (count == items.Length)
				Array.Resize(ref items, items.Length * 2);
			items[count++] = item;
		}

		public void Clear()
		{
			// References held by the elements are dropped, so they can be collected.
			Array.Clear(items, 0, count);
			count = 0;
		}

		public Span<T> AsSpan() => new Span<T>(items, 0, count);

		/// <summary>Stable insertion sort: elements that are not less keep their order.</summary>
		public void Sort(LessThan less)
		{
			for (int i = 1; i < count; i++)
			{
				T item = items[i];
				int j = i - 1;
				while (j >= 0 && less(ref item, ref items[j]))
				{
					items[j + 1] = items[j];
					j--;
				}
				items[j + 1] = item;
			}
		}
	}
}
