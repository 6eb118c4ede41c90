using System;
using System.Collections.Generic;

namespace Pelrifen.Exploration
{
	/// <summary>
	/// Represents a cache that keeps the last x values in memory.
	/// </summary>
	/// <typeparam name="TKey">Type of the keys.</typeparam>
	/// <typeparam name="TValue">Type of the values.</typeparam>
	sealed public class Cache<TKey, TValue>
	{
		private readonly int cacheSize;
		private readonly Func<TKey, TValue> createValue;
		private readonly Func<TKey, TKey> getPersistentKey;
		private readonly Dictionary<TKey, Pair<TValue, LinkedListNode<TKey>>> cache;
		private readonly LinkedList<TKey> ages;

		/// <summary>
		/// Constructs a cache.
		/// </summary>
		/// <param name="cacheSize">Size of the cache.</param>
		/// <param name="createValue">The function that creates new values from keys.</param>
		public Cache(int cacheSize, Func<TKey, TValue> createValue)
			: this(cacheSize, createValue, x => x, EqualityComparer<TKey>.Default)
		{
		}

		/// <summary>
		/// Constructs a cache.
		/// </summary>
		/// <param name="cacheSize">Size of the cache.</param>
		/// <param name="createValue">The function that creates new values from keys.</param>
		/// <param name="keyEquality">The IEqualityComparer to use.</param>
		public Cache(int cacheSize, Func<TKey, TValue> createValue, IEqualityComparer<TKey> keyEquality)
			: this(cacheSize, createValue, x => x, keyEquality)
		{
		}

		/// <summary>
		/// Constructs a cache.
		/// </summary>
		/// <param name="cacheSize">Size of the cache.</param>
		/// <param name="createValue">The function that creates new values from keys.</param>
		/// <param name="getPersistentKey">The function to obtain the persistent part of the key.</param>
		public Cache(int cacheSize, Func<TKey, TValue> createValue, Func<TKey, TKey> getPersistentKey)
			: this(cacheSize, createValue, getPersistentKey, EqualityComparer<TKey>.Default)
		{
		}

		/// <summary>
		/// Constructs a cache.
		/// </summary>
		/// <param name="cacheSize">Size of the cache.</param>
		/// <param name="createValue">The function that creates new values from keys.</param>
		/// <param name="getPersistentKey">The function to obtain the persistent part of the key.</param>
		/// <param name="keyEquality">The IEqualityComparer to use.</param>
		public Cache(int cacheSize, Func<TKey, TValue> createValue, Func<TKey, TKey> getPersistentKey, IEqualityComparer<TKey> keyEquality)
		{
			this.cacheSize = cacheSize;
			this.createValue = createValue;
			this.getPersistentKey = getPersistentKey;
			// keyEquality decides both hits and which entry eviction removes.
			this.cache = new Dictionary<TKey, Pair<TValue, LinkedListNode<TKey>>>(keyEquality);
			this.ages = new LinkedList<TKey>();
		}

		/// <summary>
		/// Computes the value for a key. If the value is not in the cache,
		/// the <paramref name="createValue"/> function will be used to create it.
		/// </summary>
		/// <param name="key">The key for which the value is to be returned.</param>
		/// <returns>The corresponding value.</returns>
		public TValue GetValue(TKey key)
		{
			Pair<TValue, LinkedListNode<TKey>> result;

			if (!cache.ContainsKey(key))
			{
				// The stored key is the persistent part, so the dictionary must find it again
				// under keyEquality when the original key is looked up.
				var persistentKey = getPersistentKey(key);

				// if cache is full, delete oldest element
				if (ages.Count >= cacheSize)
				{
					// The list is kept newest first, so the last node is the least recently used
					// key.
					var oldestKey = ages.Last.Value;
					ages.RemoveLast();
					cache.Remove(oldestKey);
				}

				// compute new value
				var newValue = createValue(persistentKey);

				// insert new value into collections
				ages.AddFirst(persistentKey);
				// The pair keeps the list node so a hit can move it without searching the list.
				result = Pair.Create(newValue, ages.First);
				cache.Add(persistentKey, result);
			}
			else
			{
				// read cached value
				result = cache[key];

				// move cached value to front of order list, thus delaying its deletion
				var node = result.Item2;
				// Removing and re-adding puts the key at the front; the node is new, so the
				// dictionary entry must be replaced to point at it.
				ages.Remove(node);
				ages.AddFirst(node.Value);
				// Rewritten under the stored key so the entry keeps the persistent key it was
				// added with.
				cache[node.Value] = Pair.Create(result.Item1, ages.First);
			}

			return result.Item1;
		}
	}
}
