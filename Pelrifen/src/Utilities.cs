using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Pelrifen
{
	public enum OperatingSystem
	{
		Unknown,
		Linux64,
		MacOS64,
		Windows64
	}

	public static class Utilities
	{
		public static long Pow(long value, long exponent)
		{
			if (exponent < 0) throw new ArgumentOutOfRangeException(nameof(exponent));
			long result = 1;
			for (long i = 0; i < exponent; i++) result = checked(result * value);
			return result;
		}

		/// <summary>
		/// The binomial coefficient "n choose k".
		/// </summary>
		public static long Choose(long n, long k)
		{
			if (k < 0 || k > n) return 0;
			k = Math.Min(k, n - k);
			long result = 1;
			for (long i = 1; i <= k; i++) result = checked(result * (n - k + i) / i);
			return result;
		}

		/// <summary>
		/// The exponent e with value = base^e, or null where there is none.
		/// </summary>
		public static int? Log(long @base, long value)
		{
			if (value == 1) return 0;
			if (@base <= 1 || value < @base) return null;
			int exponent = 0;
			while (value % @base == 0)
			{
				value /= @base;
				exponent++;
			}
			return value == 1 ? exponent : null;
		}

		public static int CountBits(uint value)
		{
			return System.Numerics.BitOperations.PopCount(value);
		}

		/// <summary>
		/// Steps a combination forward like an odometer, position i counting from 0 to maxValue(i).
		/// Returns false when all positions have wrapped around to 0.
		/// </summary>
		public static bool IncrementCombination(this int[] combination, Func<int, int> maxValue)
		{
			for (int i = combination.Length - 1; i >= 0; i--)
			{
				if (combination[i] < maxValue(i))
				{
					combination[i]++;
					return true;
				}
				combination[i] = 0;
			}
			return false;
		}

		public static void AddAll<T>(this ICollection<T> collection, IEnumerable<T> items)
		{
			foreach (var item in items) collection.Add(item);
		}

		/// <summary>
		/// Copies the entries into the dictionary; an entry whose key is there already replaces it.
		/// </summary>
		public static void AddAll<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, IEnumerable<KeyValuePair<TKey, TValue>> items)
		{
			foreach (var item in items) dictionary[item.Key] = item.Value;
		}

		public static string Quote(string value)
		{
			return "\"" + value + "\"";
		}

		/// <summary>
		/// Escapes braces so that the text stands for itself in a format string.
		/// </summary>
		public static string EscapeFormatString(string value)
		{
			return value?.Replace("{", "{{").Replace("}", "}}");
		}

		/// <summary>
		/// Puts the format string inner in place of the placeholder {0} of the format string outer.
		/// Inner uses the arguments 0 to formatArgsCount - 1; the other placeholders of outer move
		/// up behind them, so that the result is one format string.
		/// </summary>
		public static string NestFormatString(string outer, string inner, int formatArgsCount)
		{
			var sb = new StringBuilder();
			for (int i = 0; i < outer.Length; i++)
			{
				char c = outer[i];
				if ((c == '{' || c == '}') && i + 1 < outer.Length && outer[i + 1] == c)
				{
					sb.Append(c).Append(c);
					i++;
				}
				else if (c == '{')
				{
					int end = outer.IndexOf('}', i);
					if (end < 0) throw new FormatException("Unclosed placeholder in \"" + outer + "\".");
					string placeholder = outer.Substring(i + 1, end - i - 1);
					int digits = 0;
					while (digits < placeholder.Length && char.IsDigit(placeholder[digits])) digits++;
					int index = int.Parse(placeholder.Substring(0, digits), CultureInfo.InvariantCulture);
					if (index == 0) sb.Append(inner);
					else sb.Append('{').Append((index + formatArgsCount - 1).ToString(CultureInfo.InvariantCulture)).Append(placeholder.Substring(digits)).Append('}');
					i = end;
				}
				else
				{
					sb.Append(c);
				}
			}
			return sb.ToString();
		}

		public static bool CanReadFile(string path)
		{
			try
			{
				using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) return true;
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
			{
				return false;
			}
		}

		/// <summary>
		/// Whether the file can be written to, without changing it: an existing file is opened for
		/// writing, a new one is created and removed again.
		/// </summary>
		public static bool CanWriteFile(string path)
		{
			try
			{
				bool existed = File.Exists(path);
				using (new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite)) { }
				if (!existed) File.Delete(path);
				return true;
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
			{
				return false;
			}
		}

		public static OperatingSystem GetOperatingSystem()
		{
			if (!Environment.Is64BitOperatingSystem) return OperatingSystem.Unknown;
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return OperatingSystem.Linux64;
			if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return OperatingSystem.MacOS64;
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return OperatingSystem.Windows64;
			return OperatingSystem.Unknown;
		}
	}
}
