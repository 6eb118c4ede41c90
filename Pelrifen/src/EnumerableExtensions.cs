using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.CompilerServices;

namespace Pelrifen
{
	/// <summary>
	/// Extra extension methods for IEnumerable.
	/// Not dependent on LINQ extensions.
	/// </summary>
	public static class EnumerableExtensions
	{
		/// <summary>
		/// Performs a linear search for the given <paramref name="predicate"/>
		/// of one item and determines its index within the enumerable.
		/// Usage:
		/// 	<code>
		/// 	var index = myList.IndexOf(item =&gt; item.someProperty == 10);
		/// 	</code>
		///
		/// Equivalent to the C++ code
		/// 	<code>
		/// 	int index = std::distance(S.begin(), std::find_if(S.begin(), S.end(), some_predicate));
		/// 	</code>
		/// </summary>
		/// <returns>
		/// The index of the first item matching the given <paramref name="predicate"/>,
		/// or -1, if no item matches it.
		/// </returns>
		public static int IndexOf<T>(this IEnumerable<T> source, Func<T, bool> predicate)
		{
			if (source == null)
			{
				throw new ArgumentNullException(nameof(source));
			}
			if (predicate == null)
			{
				throw new ArgumentNullException(nameof(predicate));
			}

			var index = 0;
			foreach (var item in source)
			{
				if (predicate(item))
				{
					return index;
				}
				++index;
			}
			return -1;
		}

		/// <summary>
		/// Performs a linear search of the given <paramref name="element"/> within
		/// the <paramref name="source"/> using the given <paramref name="comparer"/>.
		/// </summary>
		/// <returns>
		/// The index of the first item equal to the given <paramref name="element"/>,
		/// or -1, if no item matches it.
		/// </returns>
		public static int IndexOf<T>(this IEnumerable<T> source, T element, IEqualityComparer<T> comparer)
		{
			if (source == null)
			{
				throw new ArgumentNullException(nameof(source));
			}
			if (comparer == null)
			{
				throw new ArgumentNullException(nameof(comparer));
			}

			var index = 0;
			foreach (var item in source)
			{
				if (comparer.Equals(item, element))
				{
					return index;
				}
				++index;
			}
			return -1;
		}

		/// <inheritdoc cref="IndexOf{T}(IEnumerable{T},T,IEqualityComparer{T})"/>
		public static int IndexOf<T>(this IEnumerable<T> source, T element)
		{
			// EqualityComparer<T>.Default uses IEquatable<T> when T implements it, and
			// Object.Equals otherwise.
			return IndexOf(source, element, EqualityComparer<T>.Default);
		}

		/// <summary>
		/// Performs <c>yield return</c> on the given <paramref name="firstNode"/>,
		/// and traverses the list using the <paramref name="getNext"/> function, which
		/// returns the node following the given one. The enumeration ends when
		/// <paramref name="getNext"/> returns null.
		/// </summary>
		public static IEnumerable<T> LinkedListAsEnumerable<T>(this T firstNode, Func<T, T> getNext)
		{
			// Stops at the first null returned by getNext. A chain that loops back on itself never
			// ends.
			while (firstNode != null)
			{
				yield return firstNode;
				firstNode = getNext(firstNode);
			}
		}

		/// <remarks>
		/// This traverses the tree in level order (breadth first), using a queue.
		/// </remarks>
		/// <seealso cref="LinkedListAsEnumerable{T}(T,Func{T,T})"/>
		public static IEnumerable<T> TreeAsEnumerable<T>(this T firstNode, Func<T, IEnumerable<T>> getChildren)
		{
			// No visited set is kept, so a node reachable by two paths is yielded twice, and a
			// cycle never ends. A node's children are fetched only after that node has been
			// yielded and enumeration resumes.
			var queue = new Queue<T>();
			queue.Enqueue(firstNode);

			while (queue.Count != 0)
			{
				var item = queue.Dequeue();

				yield return item;

				foreach (var child in getChildren(item))
				{
					queue.Enqueue(child);
				}
			}
		}

		/// <summary>
		/// Equivalent to <c>enumerable.Where(e => e != null).</c>
		/// Usage
		///		<code>
		///		var e = from v in elements(a, b, c)
		///				where v != null
		///				select f(v);
		///		// equivalent to
		///		var e2 = from v in elements(a, b, c).WhereNotNull()
		///				 select f(v);
		///		</code>
		/// </summary>
		public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T> enumerable)
		{
			foreach (var v in enumerable)
			{
				if (v != null) yield return v;
			}
		}

		/// <summary>
		/// Equivalent to <c>source.Select(selector).ToArray()</c>, but allocates
		/// the resulting array with the collection's count up front.
		/// </summary>
		public static TResult[] SelectArray<TSource, TResult>(this ICollection<TSource> source,
			Func<TSource, TResult> selector)
		{
			if (source == null)
			{
				throw new ArgumentNullException(nameof(source));
			}
			if (selector == null)
			{
				throw new ArgumentNullException(nameof(selector));
			}
			// The array is sized from Count, so the enumeration must yield exactly Count items.
			// More throws IndexOutOfRangeException; fewer leaves default values at the end.
			var result = new TResult[source.Count];
			// Starts at -1 because it is incremented before each write.
			var index = -1;
			foreach (var s in source)
			{
				result[++index] = selector(s);
			}
			return result;
		}

		/// <summary>
		/// Equivalent to <c>source.Select((v, i) => selector(v, i)).ToArray()</c>.
		/// </summary>
		/// <seealso cref="SelectArray{TSource,TResult}(ICollection{TSource},Func{TSource,TResult})"/>
		public static TResult[] SelectArray<TSource, TResult>(this ICollection<TSource> source,
			Func<TSource, int, TResult> selector)
		{
			if (source == null)
			{
				throw new ArgumentNullException(nameof(source));
			}
			if (selector == null)
			{
				throw new ArgumentNullException(nameof(selector));
			}
			var result = new TResult[source.Count];
			var index = 0;
			foreach (var s in source)
			{
				result[index] = selector(s, index);
				++index;
			}
			return result;
		}

		public static T[] ToArray<T>(this ICollection<T> source)
		{
			if (source == null)
			{
				// A null collection yields an empty array instead of throwing.
				return new T[] { };
			}
			var result = new T[source.Count];
			var index = -1;
			foreach (var s in source)
			{
				result[++index] = s;
			}
			return result;
		}

		public static T[] Concat<T>(this T[] first, T[] second)
		{
			if (first == null || first.Length == 0)
			{
				// When first is empty, the second array itself is returned, not a copy. A null
				// second becomes a new empty array.
				return second ?? new T[] { }; // normalize input
			}
			if (second == null || second.Length == 0)
			{
				// Here first itself is returned, so changes to the result reach the caller's
				// array.
				return first;
			}
			var merged = new T[first.Length + second.Length];
			Array.Copy(first, merged, first.Length);
			Array.Copy(second, 0, merged, first.Length, second.Length);
			return merged;
		}

		public static T[] Concat<T>(this T[] first, ICollection<T> second)
		{
			if (first == null || first.Length == 0)
			{
				// This resolves to the ICollection ToArray in this class, so a null second gives
				// an empty array.
				return second.ToArray();
			}
			if (second == null || second.Count == 0)
			{
				return first;
			}
			var merged = new T[first.Length + second.Count];
			Array.Copy(first, merged, first.Length);
			// CopyTo writes second's items directly after those of first.
			second.CopyTo(merged, first.Length);
			return merged;
		}

		public static T[] Append<T>(this T[] array, T element)
		{
			if (array == null || array.Length == 0)
			{
				// A new array is always returned, and the input is never modified.
				return new[] { element };
			}
			var copy = new T[array.Length + 1];
			Array.Copy(array, copy, array.Length);
			copy[array.Length] = element;
			return copy;
		}

		public static T[] Prepend<T>(this T[] array, T element)
		{
			if (array == null || array.Length == 0)
			{
				return new[] { element };
			}
			var copy = new T[array.Length + 1];
			copy[0] = element;
			Array.Copy(array, 0, copy, 1, array.Length);
			return copy;
		}

		/// <summary>
		/// Cycles the given <paramref name="enumerable"/>, i.e. returns all of its items
		/// again and again, the given number of times or infinitely.
		/// </summary>
		/// <param name="enumerable">A collection</param>
		/// <param name="repetitions">
		/// Number of times to return items of the collection. -1 for infinity.
		/// </param>
		/// <exception cref="InvalidOperationException">
		/// If the collection is empty, it will not have a first element to return!
		/// </exception>
		/// <exception cref="ArgumentNullException">If the collection is null.</exception>
		/// <exception cref="ArgumentOutOfRangeException">If <paramref name="repetitions"/> is less than -1.</exception>
		public static IEnumerable<T> Cycle<T>(this IEnumerable<T> enumerable, int repetitions = -1)
		{
			// Because this is an iterator, these checks run on the first MoveNext, not at the
			// call.
			if (enumerable == null)
			{
				throw new ArgumentNullException(nameof(enumerable));
			}
			if (repetitions < -1)
			{
				throw new ArgumentOutOfRangeException(nameof(repetitions));
			}
			// A negative value repeats forever. Otherwise the counter drops once per pass, so 2
			// gives two passes and 0 gives none without touching the source.
			while (repetitions < 0 || repetitions-- > 0)
			{
				// Each pass takes a fresh enumerator, so the source is enumerated again every time
				// and must allow that.
				using (var iterator = enumerable.GetEnumerator())
				{
					if (!iterator.MoveNext())
					{
						// Only an empty source throws here, and only when a pass is actually
						// started.
						throw new InvalidOperationException();
					}
					do
					{
						yield return iterator.Current;
					}
					while (iterator.MoveNext());
				}
			}
		}

		/// <summary>
		/// Enumerates over a <paramref name="source"/> collection and returns the first element
		/// that matches the largest <paramref name="selector"/> result.
		///
		/// If several elements share the largest result, the first of them is returned.
		///
		/// Usage:
		/// 	<code>
		/// 	var personWithFastestCar = people.ArgMax(p =&gt; p.car.maxVelocity);
		/// 	</code>
		/// </summary>
		public static TSource ArgMax<TSource, TProperty>(this IEnumerable<TSource> source, Func<TSource, TProperty> selector)
		{
			if (source == null)
			{
				throw new ArgumentNullException(nameof(source));
			}
			if (selector == null)
			{
				throw new ArgumentNullException(nameof(selector));
			}
			using (var iterator = source.GetEnumerator())
			{
				if (!iterator.MoveNext())
				{
					// NOTE: an empty collection has no maximum, so we throw
					//       instead of returning default(T)
					throw new InvalidOperationException();
				}
				var result = iterator.Current;
				var max = selector(result);
				var comparer = Comparer<TProperty>.Default;
				while (iterator.MoveNext())
				{
					var i = iterator.Current;
					var value = selector(i);
					// Strictly greater keeps the earliest of equal maxima.
					if (comparer.Compare(value, max) > 0)
					{
						result = i;
						max = value;
					}
				}
				return result;
			}
		}

		/// <summary>
		/// Enumerates over a <paramref name="source"/> collection and returns the first element
		/// that matches the smallest <paramref name="selector"/> result.
		/// <seealso cref="ArgMax{TSource,TProperty}(IEnumerable{TSource},Func{TSource,TProperty})"/>
		/// </summary>
		public static TSource ArgMin<TSource, TProperty>(this IEnumerable<TSource> source, Func<TSource, TProperty> selector)
		{
			if (source == null)
			{
				throw new ArgumentNullException(nameof(source));
			}
			if (selector == null)
			{
				throw new ArgumentNullException(nameof(selector));
			}
			using (var iterator = source.GetEnumerator())
			{
				if (!iterator.MoveNext())
				{
					// As in ArgMax, an empty sequence has no minimum, so this throws instead of
					// returning a default.
					throw new InvalidOperationException();
				}
				var result = iterator.Current;
				var min = selector(result);
				var comparer = Comparer<TProperty>.Default;
				while (iterator.MoveNext())
				{
					var i = iterator.Current;
					var value = selector(i);
					// Strictly less keeps the earliest of equal minima.
					if (comparer.Compare(value, min) < 0)
					{
						result = i;
						min = value;
					}
				}
				return result;
			}
		}

		/// <summary>
		/// Combines sequential text chunks into a string using a string builder.
		/// The <paramref name="separator"/> is placed between items, each item is wrapped
		/// in <paramref name="itemPrefix"/> and <paramref name="itemSuffix"/>, and the whole
		/// result in <paramref name="prefix"/> and <paramref name="suffix"/>.
		/// Null chunks are treated as empty strings.
		/// </summary>
		public static string Implode(this IEnumerable<string> chunks, string separator, string prefix, string itemPrefix,
		    string itemSuffix, string suffix)
		{
			var builder = new StringBuilder();

			var first = true;
			// An empty chunks sequence still gives the prefix followed by the suffix.
			builder.Append(prefix);
			foreach (var c in chunks)
			{
				// The separator goes before every item but the first. Chunks "a" and null, with
				// separator ", ", prefix "[", item prefix "<", item suffix ">" and suffix "]",
				// give "[<a>, <>]".
				if (first)
				{
					first = false;
				}
				else
				{
					builder.Append(separator);
				}
				builder.Append(itemPrefix);
				builder.Append(c ?? string.Empty);
				builder.Append(itemSuffix);
			}
			builder.Append(suffix);

			return builder.ToString();
		}

		/// <summary>
		/// Combines sequential text chunks into a string without per-item prefix/suffix strings;
		/// frontend for <c>Implode(IEnumerable&lt;string&gt;, string, string, string, string, string)</c>.
		/// </summary>
		public static string Implode(this IEnumerable<string> chunks, string separator, string prefix,
		    string suffix)
		{
			return chunks.Implode(separator, prefix, string.Empty, string.Empty, suffix);
		}

		/// <summary>
		/// Combines sequential text chunks into a string without prefix or suffix;
		/// frontend for <c>Implode(IEnumerable&lt;string&gt;, string, string, string, string, string)</c>.
		/// </summary>
		public static string Implode(this IEnumerable<string> chunks, string separator)
		{
			return chunks.Implode(separator, string.Empty, string.Empty, string.Empty, string.Empty);
		}

		/// <summary>
		/// Combines sequential text chunks into a string without separator, prefix or suffix,
		/// i.e. literally concatenates strings;
		/// frontend for <c>Implode(IEnumerable&lt;string&gt;, string, string, string, string, string)</c>.
		/// </summary>
		public static string Implode(this IEnumerable<string> chunks)
		{
			return chunks.Implode(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
		}
	}
}
