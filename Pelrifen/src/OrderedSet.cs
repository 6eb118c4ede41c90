using System.Collections;
using System.Collections.Generic;

namespace Pelrifen
{
	/// <summary>
	/// The dictionary maps each item to its own linked-list node, so lookup and removal by item
	/// never walk the list. Both always hold the same items.
	/// </summary>
	public class OrderedSet<T>: ICollection<T>
	{
		public OrderedSet()
		{
			dict = new Dictionary<T, LinkedListNode<T>>();
			list = new LinkedList<T>();
		}

		/// <summary>
		/// The first element in the set.
		/// </summary>
		public T First => list.First.Value;

		/// <summary>
		/// The last element in the set.
		/// </summary>
		public T Last => list.Last.Value;

		/// <summary>
		/// Adds the given item to the set.
		///
		/// Note that for an ordered set, the return type of this function
		/// does not carry the information of whether an existing item has
		/// been moved (by <c>AddFirst</c> or <c>AddLast</c>).
		/// </summary>
		/// <returns>
		/// False if an item already exists in the set (although it can
		/// have been moved, consider <c>AddFirst</c> and <c>AddLast</c>);
		/// true if the item has been added.
		/// </returns>
		public bool Add(T item)
		{
			if (dict.ContainsKey(item))
			{
				return false;
			}
			dict.Add(item, list.AddLast(item));
			return true;
		}

		void ICollection<T>.Add(T item)
		{
			Add(item);
		}

		/// <inheritdoc cref="Add(T)"/>
		public bool AddFirst(T item)
		{
			if (dict.TryGetValue(item, out var node))
			{
				if (list.First != node)
				{
					// The new node is added before the old one is removed, and the linked list
					// briefly holds the value twice. An item that is already first is left alone,
					// and false is still returned.
					dict[item] = list.AddFirst(item);
					list.Remove(node);
				}
				return false;
			}
			dict.Add(item, list.AddFirst(item));
			return true;
		}

		/// <inheritdoc cref="Add(T)"/>
		public bool AddLast(T item)
		{
			if (dict.TryGetValue(item, out var node))
			{
				if (list.Last != node)
				{
					dict[item] = list.AddLast(item);
					list.Remove(node);
				}
				return false;
			}
			dict.Add(item, list.AddLast(item));
			return true;
		}

		/// <summary>
		/// Removes all items in the set.
		/// </summary>
		public void Clear()
		{
			dict.Clear();
			list.Clear();
		}

		/// <summary>
		/// Determines whether the set contains the given item.
		/// </summary>
		public bool Contains(T item)
		{
			return dict.ContainsKey(item);
		}

		public void CopyTo(T[] array, int arrayIndex)
		{
			list.CopyTo(array, arrayIndex);
		}

		/// <summary>
		/// Counts the number of items inside the set.
		/// </summary>
		public int Count => dict.Count;

		public bool IsReadOnly => false;

		public bool Remove(T item)
		{
			if (!dict.TryGetValue(item, out var node))
			{
				return false;
			}
			// The stored node is unlinked directly, with no search through the list by value.
			list.Remove(node);
			dict.Remove(item);
			return true;
		}

		/// <summary>
		/// Remove the first element in the set.
		/// </summary>
		public void RemoveFirst()
		{
			// The value is read before the node is unlinked. On an empty set list.First is null
			// and this throws.
			dict.Remove(list.First.Value);
			list.RemoveFirst();
		}

		/// <summary>
		/// Remove the last element in the set.
		/// </summary>
		public void RemoveLast()
		{
			dict.Remove(list.Last.Value);
			list.RemoveLast();
		}

		public IEnumerator<T> GetEnumerator()
		{
			return list.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		readonly Dictionary<T, LinkedListNode<T>> dict;
		readonly LinkedList<T> list;
	}
}
