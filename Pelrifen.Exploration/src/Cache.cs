/*
 * A least-recently-used cache that builds values on demand with a factory. A dictionary maps each
 * stored key to its value and its node in a linked list ordered from newest to oldest. On a miss,
 * GetValue evicts the oldest entry once the count reaches cacheSize, then creates and stores the
 * new value. On a hit, it moves the key's node to the front. Before storing or creating,
 * getPersistentKey maps the lookup key to the key actually kept; by default this returns the key
 * unchanged.
 */
using System;
using System.Collections.Generic;

namespace Pelrifen.Exploration
{
	public sealed class Cache<TKey, TValue>
	{
		private readonly int cacheSize;
		private readonly Func<TKey, TValue> createValue;
		private readonly Func<TKey, TKey> getPersistentKey;
		/// <summary>
		/// Each entry pairs the value with its node in ages, so a hit can reposition the node
		/// without searching the list.
		/// </summary>
		private readonly Dictionary<TKey, Pair<TValue, LinkedListNode<TKey>>> cache;
		/// <summary>
		/// Front holds the most recently used key, back the least; its count matches the
		/// dictionary's.
		/// </summary>
		private readonly LinkedList<TKey> ages;

		public Cache(int cacheSize, Func<TKey, TValue> createValue)
			: this(cacheSize, createValue, key => key, EqualityComparer<TKey>.Default)
		{ }

		public Cache(int cacheSize, Func<TKey, TValue> createValue, IEqualityComparer<TKey> keyEquality)
			: this(cacheSize, createValue, key => key, keyEquality)
		{ }

		public Cache(int cacheSize, Func<TKey, TValue> createValue, Func<TKey, TKey> getPersistentKey)
			: this(cacheSize, createValue, getPersistentKey, EqualityComparer<TKey>.Default)
		{ }

		public Cache(int cacheSize, Func<TKey, TValue> createValue, Func<TKey, TKey> getPersistentKey, IEqualityComparer<TKey> keyEquality)
		{
			this.cacheSize = cacheSize;
			this.createValue = createValue;
			this.getPersistentKey = getPersistentKey;
			this.cache = new Dictionary<TKey, Pair<TValue, LinkedListNode<TKey>>>(keyEquality);
			this.ages = new LinkedList<TKey>();
		}

		public TValue GetValue (TKey key)
		{
			// Lookups use the caller's key, but entries are stored under the persistent key, so
			// keyEquality must treat the two as equal for later hits.
			if (!cache.ContainsKey (key)) {
				var persistentKey = getPersistentKey (key);
				// Evicting before inserting keeps the count at cacheSize or below.
				if (ages.Count >= cacheSize) {
					var oldestKey = ages.Last.Value;
					ages.RemoveLast ();
					cache.Remove (oldestKey);
				}

				var value = createValue (persistentKey);
				ages.AddFirst (persistentKey);
				var cacheEntry = Pair.Create (value, ages.First);
				cache.Add (persistentKey, cacheEntry);
				return cacheEntry.Item1;
			} else {
				var cacheEntry = cache [key];
				var previousNode = cacheEntry.Item2;
				ages.Remove (previousNode);
				ages.AddFirst (previousNode.Value);
				// Re-adding creates a new list node, so the entry is replaced to point at it.
				cache [previousNode.Value] = Pair.Create (cacheEntry.Item1, ages.First);
				return cacheEntry.Item1;
			}
		}
	}
}
