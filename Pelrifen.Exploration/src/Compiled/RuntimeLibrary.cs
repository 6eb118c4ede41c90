/*
 * Helpers called by compiled models at run time: range checks that raise ExplorationException
 * naming the offending value, text rendering of a state's variables, a lazily filled cache mapping
 * CLR types to ITypeInfo descriptors, and initial time constraints covering all non-negative
 * values. Every formatting overload funnels into one FormatStateFiltered, which reads names, type
 * descriptors and values through IState and can append continuous values. StateObjectWrapper pairs
 * a state object with a sharing flag, and WrappedTypeInfo formats such a wrapper through its inner
 * type's descriptor; GetTypeInfo builds one for wrapper types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Pelrifen.Serialization;
using System.Reflection;
using Pelrifen.Modularity;

namespace Pelrifen.Exploration.Compiled
{
	/// <summary>
	/// Provides static methods that are used at model runtime.
	/// </summary>
	public static class RuntimeLibrary
	{
		/// <summary>
		/// Names containing any of these characters are escaped by QuoteName, since a space, '=', a
		/// quote or ':' would otherwise run into the "name = value" syntax of formatted states.
		/// </summary>
		private static readonly char[] ReservedCharacters = new char[] { ' ', '=', '"', '\'', ':' };

		/// <summary>
		/// Shared cache keyed by CLR type; it is only read and written while GetTypeInfo holds the
		/// lock on it.
		/// </summary>
		private static readonly Dictionary<Type, ITypeInfo> typeInfos = new Dictionary<Type, ITypeInfo>();

		public static T CreateDefault<T>()
		{
			// Null for reference types and an all-zero value for structs.
			return default(T);
		}

		/// <summary>
		/// Checks that a value is within the appropriate bounds. The compiled model is guaranteed to never do an out-of-bounds array access.
		/// </summary>
		/// <param name="value">The value that should be checked.</param>
		/// <param name="lowerBound">The lower bound for the value (inclusive).</param>
		/// <param name="upperBound">The upper bound for the value (inclusive).</param>
		/// <param name="errorObjectRef">A description of which object is being bounds checked.</param>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static void CheckBounds(int value, int lowerBound, int upperBound, string errorObjectRef, ILocation location = null)
		{
			// Both bounds are inclusive, and each side gets its own message. For example, value 5
			// with bounds 0..4 fails the upper test and reports "greater than the upper bound of
			// 4".
			if (value < lowerBound)
			{
				throw new ExplorationException($"Value {value} is less than the lower bound of {lowerBound} for {errorObjectRef}.", location);
			}
			if (value > upperBound)
			{
				throw new ExplorationException($"Value {value} is greater than the upper bound of {upperBound} for {errorObjectRef}.", location);
			}
		}

		/// <summary>
		/// Checks that a value is within the appropriate bounds. The compiled model is guaranteed to never do an out-of-bounds array access.
		/// </summary>
		/// <param name="value">The value that should be checked.</param>
		/// <param name="lowerBound">The lower bound for the value (inclusive).</param>
		/// <param name="upperBound">The upper bound for the value (inclusive).</param>
		/// <param name="errorObjectRef">A description of which object is being bounds checked.</param>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		public static void CheckBounds(long value, long lowerBound, long upperBound, string errorObjectRef, ILocation location = null)
		{
			// Unlike the int overload, a single combined test reports either side with the same
			// out-of-bounds message.
			if ((value < lowerBound) || (value > upperBound))
			{
				throw new ExplorationException($"Value {value} is out of bounds for {errorObjectRef}.", location);
			}
		}

		public static string StateToString<T>(ref T state, string format, IFormatProvider provider) where T : IState
		{
			// A null filter means every variable is included; see the main overload.
			return StateToStringFiltered(ref state, null, format, provider);
		}
		public static void FormatState<T>(ref T state, string format, IFormatProvider provider, StringBuilder sb) where T : IState
		{
			FormatStateFiltered(ref state, null, format, provider, sb);
		}

		public static string StateToStringFiltered<T>(ref T state, Func<string, bool> variableFilter, string format, IFormatProvider provider) where T : IState
		{
			var sb = new StringBuilder();
			// The string-returning variants only wrap the StringBuilder overloads with a fresh
			// builder.
			FormatStateFiltered(ref state, variableFilter, format, provider, sb);
			return sb.ToString();
		}
		public static void FormatStateFiltered<T>(ref T state, Func<string, bool> variableFilter, string format, IFormatProvider provider, StringBuilder sb) where T : IState
		{
			FormatStateFiltered<T>(ref state, null, null, null, variableFilter, format, provider, sb);
		}
		public static string StateToStringFiltered<T>(ref T state, double[] continuousState, string[] continuousVariableNames, Func<string, bool> variableFilter, string format, IFormatProvider provider) where T : IState
		{
			var sb = new StringBuilder();
			FormatStateFiltered<T>(ref state, null, continuousState, continuousVariableNames, variableFilter, format, provider, sb);
			return sb.ToString();
		}
		public static void FormatStateFiltered<T>(ref T state, double[] continuousState, string[] continuousVariableNames, Func<string, bool> variableFilter, string format, IFormatProvider provider, StringBuilder sb) where T : IState
		{
			FormatStateFiltered<T>(ref state, null, continuousState, continuousVariableNames, variableFilter, format, provider, sb);
		}
		public static string StateToStringFiltered<T>(ref T state, StateVariableInfo[] variableInfo, double[] continuousState, string[] continuousVariableNames, Func<string, bool> variableFilter, string format, IFormatProvider provider) where T : IState
		{
			var sb = new StringBuilder();
			FormatStateFiltered(ref state, variableInfo, continuousState, continuousVariableNames, variableFilter, format, provider, sb);
			return sb.ToString();
		}
		/// <summary>
		/// Writes the state in parentheses. The "short" format lists values only, separated by ",
		/// ". Any other format writes "name = value" pairs separated by the culture's list
		/// separator plus a space; for example, x = 1 and y = 2 under a list separator of ","
		/// become "(x = 1, y = 2)", and in short form "(1, 2)". Continuous values are appended
		/// after the discrete variables, and their names are read from continuousVariableNames at
		/// the same index.
		/// </summary>
		public static void FormatStateFiltered<T>(ref T state, StateVariableInfo[] variableInfo, double[] continuousState, string[] continuousVariableNames, Func<string, bool> variableFilter, string format, IFormatProvider provider, StringBuilder sb) where T : IState
		{
			if (variableFilter == null)
			{
				variableFilter = (str) => true;
			}

			if (provider == null)
			{
				provider = System.Globalization.CultureInfo.CurrentCulture;
			}

			sb.Append('(');
			var variableNames = state.VariableNames;
			var variableTypes = state.VariableTypes;
			// An "observable" format hides non-observable variables, but only when variableInfo is
			// supplied. variableInfo is indexed in parallel with the state's variables, and
			// continuous values are never restricted by it.
			var bool_observableRestriction = variableInfo != null && format != null && format.Contains("observable", StringComparison.OrdinalIgnoreCase);
			if (format != null && format.Contains("short", StringComparison.OrdinalIgnoreCase))
			{
				bool pastFirst = false;
				for (int i = 0; i < variableNames.Length; i++)
				{
					if (variableFilter(variableNames[i]))
					{
						if (bool_observableRestriction && !variableInfo[i].IsObservable) continue;

						pastFirst = true;
						sb.Append(variableTypes[i].FormatValue(state.GetVariableValue(i), provider)).Append(", ");
					}
				}
				if (continuousState != null)
				{
					for (int j = 0; j < continuousState.Length; j++)
					{
						if (variableFilter(continuousVariableNames[j]))
						{
							pastFirst = true;
							sb.Append(continuousState[j].ToString(provider)).Append(", ");
						}
					}
				}
				// Each entry is followed by ", ", so the last two characters are dropped. An empty
				// result stays "()".
				if (pastFirst)
				{
					sb.Remove(sb.Length - 2, 2);
				}
				// The short form skips the named form and only adds the closing parenthesis.
				goto finished;
			}
			var bool_pastFirst = false;
			// The separator comes from the provider if it is a CultureInfo, otherwise from the
			// CultureInfo it supplies, otherwise from the current culture.
			var listSeparator = ((provider as System.Globalization.CultureInfo) ?? (System.Globalization.CultureInfo)provider.GetFormat(typeof(System.Globalization.CultureInfo)) ?? System.Globalization.CultureInfo.CurrentCulture).TextInfo.ListSeparator + " ";
			for (int i = 0; i < variableNames.Length; i++)
			{
				if (variableFilter(variableNames[i]))
				{
					if (bool_observableRestriction && !variableInfo[i].IsObservable) continue;

					bool_pastFirst = true;
					// Discrete variable names are quoted against the active separator, so a name
					// containing it still reads as a single entry; continuous names below are
					// written as they are.
					var quotedName = QuoteName(variableNames[i], listSeparator);
					sb.Append(quotedName).Append(" = ").Append(variableTypes[i].FormatValue(state.GetVariableValue(i), provider)).Append(listSeparator);
				}
			}
			if (continuousState != null)
			{
				for (int j = 0; j < continuousState.Length; j++)
				{
					if (variableFilter(continuousVariableNames[j]))
					{
						bool_pastFirst = true;
						sb.Append(continuousVariableNames[j]).Append(" = ").Append(continuousState[j].ToString(provider)).Append(listSeparator);
					}
				}
			}
			if (bool_pastFirst)
			{
				// Removes the trailing separator, whose length depends on the culture.
				sb.Remove(sb.Length - listSeparator.Length, listSeparator.Length);
			}

		finished:
			sb.Append(')');
		}
		/// <summary>
		/// Returns the name unchanged unless it contains a reserved character, the given list
		/// separator or a control character, in which case it is passed through Json.EscapeString.
		/// </summary>
		public static string QuoteName(string str, string listSeparator = ",")
		{
			if ((str.IndexOfAny(ReservedCharacters) == -1) && 
				(!str.Contains(listSeparator, StringComparison.Ordinal)) && 
				(!str.Any(char.IsControl)))
			{
				return str;
			}
			return Json.EscapeString(str, true);
		}

		public static Modularity.ITypeInfo GetTypeInfo(Type type)
		{
			// CreateTypeInfo calls back into GetTypeInfo for element and field types on the same
			// thread; the lock is re-entrant, so these nested calls do not block.
			lock (typeInfos)
			{
				if (!typeInfos.ContainsKey(type))
				{
					CreateTypeInfo(type);
				}
				return typeInfos[type];
			}
		}
		/// <summary>
		/// The primitive types are tested before the IFormattable fallback, because int, long and
		/// double also implement IFormattable and would otherwise get a FormattableTypeInfo.
		/// </summary>
		private static void CreateTypeInfo(Type type)
		{
			if (type == typeof(bool))
			{
				typeInfos.Add(type, Modularity.TypeInfo.Boolean);
			}
			else if (type == typeof(byte))
			{
				typeInfos.Add(type, Modularity.TypeInfo.Byte);
			}
			else if (type == typeof(short))
			{
				typeInfos.Add(type, Modularity.TypeInfo.Short);
			}
			else if (type == typeof(int))
			{
				typeInfos.Add(type, Modularity.TypeInfo.Integer);
			}
			else if (type == typeof(long))
			{
				typeInfos.Add(type, Modularity.TypeInfo.LongInteger);
			}
			else if (type == typeof(double))
			{
				typeInfos.Add(type, Modularity.TypeInfo.Double);
			}
			else if (type == typeof(Rational))
			{
				typeInfos.Add(type, Modularity.TypeInfo.Rational);
			}
			else if (type.IsArray && type.GetArrayRank() == 1)
			{
				// Only one-dimensional arrays are handled, by wrapping the element type's
				// descriptor; other ranks fall through to the later checks.
				var ti = Modularity.TypeInfo.Array(GetTypeInfo(type.GetElementType()));
				// The indexer is used only when the type is still absent, so an entry that is
				// already present is kept.
				if (!typeInfos.ContainsKey(type))
				{
					typeInfos[type] = ti;
				}
			}
			else if (type.BaseType.Equals(typeof(DatatypeBase)))
			{
				// A type deriving directly from DatatypeBase is described by its non-public
				// instance fields, in the order reflection returns them.
				var fields = type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic);

				var fieldNames = fields.SelectArray(f => f.Name);
				var fieldTypes = new ITypeInfo[fields.Length];

				var ti = new ReflectiveTypeInfo(type, fieldNames, fieldTypes);
				// The entry is registered before its field types are resolved, so a field whose
				// type leads back to this type finds the cache entry instead of recursing without
				// end.
				typeInfos.Add(type, ti);

				for (int i = 0; i < fields.Length; i++)
				{
					fieldTypes[i] = GetTypeInfo(fields[i].FieldType);
				}
			}
			else if (type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(MutableNullable<>)))
			{
				var arrayElementType = type.GetGenericArguments()[0];
				// MutableNullableTypeInfo is closed over the value type through reflection and
				// built around that type's own descriptor.
				var ti = (Modularity.ITypeInfo)(typeof(MutableNullableTypeInfo<>).MakeGenericType(arrayElementType).GetConstructor([ typeof(ITypeInfo) ]).Invoke([ GetTypeInfo(arrayElementType) ]));
				if (!typeInfos.ContainsKey(type))
				{
					typeInfos[type] = ti;
				}
			}
			else if (type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(StateObjectWrapper<>)))
			{
				var arrayElementType = type.GetGenericArguments()[0];
				var ti = (Modularity.ITypeInfo)(typeof(WrappedTypeInfo<>).MakeGenericType(arrayElementType).GetConstructor([typeof(ITypeInfo)]).Invoke([GetTypeInfo(arrayElementType)]));
				if (!typeInfos.ContainsKey(type))
				{
					typeInfos[type] = ti;
				}
			}
			else if (typeof(IFormattable).IsAssignableFrom(type))
			{
				// A formattable type gets a FormattableTypeInfo closed over itself, constructed
				// with a null format string.
				var ti = (Modularity.ITypeInfo)(typeof(FormattableTypeInfo<>).MakeGenericType(type).GetConstructor([ typeof(string) ]).Invoke(new object[]{ null }));
				if (!typeInfos.ContainsKey(type))
				{
					typeInfos[type] = ti;
				}
			}
			else
			{
				// Any type not matched above cannot be described and throws
				// NotImplementedException.
				throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Allows any time from 0 inclusive up to positive infinity.
		/// </summary>
		public static void InitializeToPositiveUniversal(out DoubleIntervalSet timeConstraint)
		{
			timeConstraint = new DoubleIntervalSet(new DoubleInterval(new DoubleLowerBound(0, true), new DoubleUpperBound(double.PositiveInfinity, false)));
		}
		public static void InitializeToPositiveUniversal(out Int32IntervalSet timeConstraint)
		{
			// The integer form allows any time from 0 inclusive up to int.MaxValue exclusive.
			timeConstraint = new Int32IntervalSet(new Int32Interval(new Int32LowerBound(0, true), new Int32UpperBound(int.MaxValue, false)));
		}
	}

	/// <summary>
	/// Holds a state object together with a flag marking it as shared.
	/// </summary>
	public struct StateObjectWrapper<T> : IBinarySerializable
	{
		public T Object;
		public bool IsShared;
		public StateObjectWrapper(T obj, bool isShared)
		{
			Object = obj;
			IsShared = isShared;
		}

		public void Serialize(System.IO.BinaryWriter writer)
		{
			// Only the object is written; IsShared is not serialized.
			BinarySerializable.Serialize(writer, Object);
		}
		public void Deserialize(System.IO.BinaryReader reader)
		{
			// Since the flag is not stored, every deserialized wrapper comes back marked as not
			// shared.
			IsShared = false;
			Object = (T)BinarySerializable.Deserialize(reader, typeof(T));
		}
	}
	/// <summary>
	/// Type descriptor for StateObjectWrapper&lt;T&gt; that formats a wrapper through the
	/// descriptor of T; the constructor rejects a null descriptor.
	/// </summary>
	public sealed class WrappedTypeInfo<T> : TypeInfo<StateObjectWrapper<T>>
	{
		private readonly ITypeInfo elementTypeInfo;

		public WrappedTypeInfo(ITypeInfo elementTypeInfo)
		{
			if (elementTypeInfo == null)
			{
				throw new ArgumentNullException(nameof(elementTypeInfo));
			}
			this.elementTypeInfo = elementTypeInfo;
		}

		protected override bool TryParseValueImplementation(string value, IFormatProvider provider, out StateObjectWrapper<T> result)
		{
			throw new NotImplementedException();
		}

		protected override string FormatValueImplementation(StateObjectWrapper<T> value, IFormatProvider provider)
		{
			// The wrapped object alone is formatted, so the IsShared flag never appears in the
			// text.
			return elementTypeInfo.FormatValue(value.Object, provider);
		}
	}
}
