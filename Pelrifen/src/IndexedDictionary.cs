using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen
{
	/// <summary>
	/// A dictionary that tracks ordering of items, and can be accessed
	/// both via its keys by position (<c>Keys[int]</c>&#160;&#8212; retrieves
	/// the key at the given position) as well as an associative interface
	/// (<c>this[TKey]</c>).
	/// </summary>
	public sealed class IndexedDictionary<TKey, TValue>: IDictionary<TKey, TValue>
	{
		public IndexedDictionary()
		{
			dict = new Dictionary<TKey, Pair<int, TValue>>();
			list = new List<TKey>();
		}

		public IndexedDictionary(IEqualityComparer<TKey> comparer)
		{
			dict = new Dictionary<TKey, Pair<int, TValue>>(comparer);
			list = new List<TKey>();
		}

		/// <summary>
		/// Adds the given key and value at the end of the dictionary.
		/// </summary>
		public void Add(TKey key, TValue value)
		{
			// dict.Add runs first, so a duplicate key throws before list is changed.
			dict.Add(key, Pair.Create(list.Count, value));
			list.Add(key);
		}

		public bool ContainsKey(TKey key)
		{
			return dict.ContainsKey(key);
		}

		/// <summary>
		/// The keys in their current order.
		/// </summary>
		public IList<TKey> Keys => list.AsReadOnly();

		ICollection<TKey> IDictionary<TKey, TValue>.Keys => list.AsReadOnly();

		public bool Remove(TKey key)
		{
			if (!dict.ContainsKey(key))
			{
				return false;
			}
			var index = dict[key].Item1;
			dict.Remove(key);
			list.RemoveAt(index);
			// Every key after the removed one moves down a slot, so its stored position is
			// rewritten. Removal costs time linear in the number of keys that follow.
			for (var i = index; i < list.Count; ++i)
			{
				dict[list[i]] = Pair.Create(i, dict[list[i]].Item2);
			}
			return true;
		}

		public bool TryGetValue(TKey key, out TValue value)
		{
			if (dict.TryGetValue(key, out var entry))
			{
				value = entry.Item2;
				return true;
			}
			value = default(TValue);
			return false;
		}

		/// <summary>
		/// The values in the order of their keys.
		/// </summary>
		public TValue[] Values => list.Select(key => dict[key].Item2).ToArray();

		/// <summary>
		/// Values builds a new array on each access.
		/// </summary>
		ICollection<TValue> IDictionary<TKey, TValue>.Values => Values;

		public TValue this[TKey key]
		{
			get => dict[key].Item2;
			set
			{
				if (dict.ContainsKey(key))
				{
					var index = dict[key].Item1;
					dict[key] = Pair.Create(index, value);
					list[index] = key;
				}
				else
				{
					Add(key, value);
				}
			}
		}

		public void Clear()
		{
			dict.Clear();
			list.Clear();
		}

		public int Count => list.Count;

		public bool IsReadOnly => false;

		/// <summary>
		/// Determines the position of the given key, or -1 if it is not
		/// contained in the dictionary.
		/// </summary>
		public int IndexOf(TKey key)
		{
			if (!dict.ContainsKey(key))
			{
				return -1;
			}
			return dict[key].Item1;
		}

		/// <summary>
		/// Moves the given key to the given position, shifting the keys
		/// in between by one.
		/// </summary>
		public void Move(TKey key, int newIndex)
		{
			if (newIndex < 0 || newIndex >= list.Count)
			{
				throw new ArgumentOutOfRangeException(nameof(newIndex));
			}
			// Throws KeyNotFoundException when the key is absent.
			var oldIndex = dict[key].Item1;
			if (oldIndex == newIndex)
			{
				return;
			}

			int start, end, shift;
			if (oldIndex < newIndex)
			{
				start = oldIndex + 1;
				end = newIndex + 1;
				shift = -1;
			}
			else
			{
				start = oldIndex - 1;
				end = newIndex - 1;
				shift = 1;
			}

			// Copying starts next to the old position and moves towards the new one, so each slot
			// is read before it is overwritten. Moving from 1 to 3 copies slot 2 to 1, then 3 to
			// 2, then writes the key at 3.
			for (var i = start; i != end; i -= shift)
			{
				list[i + shift] = list[i];
				dict[list[i]] = Pair.Create(i + shift, dict[list[i]].Item2);
			}
			list[newIndex] = key;
			dict[key] = Pair.Create(newIndex, dict[key].Item2);
		}

		void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item)
		{
			Add(item.Key, item.Value);
		}

		bool ICollection<KeyValuePair<TKey, TValue>>.Contains(KeyValuePair<TKey, TValue> item)
		{
			// A pair matches only when the key is present and its stored value equals the given
			// one under the default comparer.
			return TryGetValue(item.Key, out var value) &&
				EqualityComparer<TValue>.Default.Equals(value, item.Value);
		}

		void ICollection<KeyValuePair<TKey, TValue>>.CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
		{
			for (var i = 0; i < list.Count; ++i)
			{
				array[arrayIndex + i] = new KeyValuePair<TKey, TValue>(list[i], dict[list[i]].Item2);
			}
		}

		bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item)
		{
			return ((ICollection<KeyValuePair<TKey, TValue>>)this).Contains(item) && Remove(item.Key);
		}

		IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator()
		{
			foreach (var key in list)
			{
				yield return new KeyValuePair<TKey, TValue>(key, dict[key].Item2);
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			foreach (var key in list)
			{
				yield return new KeyValuePair<TKey, TValue>(key, dict[key].Item2);
			}
		}

		/// <summary>
		/// For every key, dict[key].Item1 is that key's index in list, and both hold the same keys.
		/// Add, Remove and Move keep this true.
		/// </summary>
		readonly Dictionary<TKey, Pair<int, TValue>> dict;
		readonly List<TKey> list;
	}
}
