using System;
using Pelrifen.Modularity;

namespace Pelrifen.Exploration.Compiled
{
	/// <summary>
	/// Provides type information for nullable values.
	/// </summary>
	/// <typeparam name="T">The nullable type.</typeparam>
	public sealed class MutableNullableTypeInfo<T> : TypeInfo<MutableNullable<T>>
		where T : struct
	{
		private readonly ITypeInfo baseTypeInfo;

		/// <summary>
		/// Initialises the type information.
		/// </summary>
		/// <param name="baseTypeInfo">The type information for the underlying nullable value.</param>
		public MutableNullableTypeInfo(ITypeInfo baseTypeInfo)
		{
			if (baseTypeInfo == null) throw new ArgumentNullException("baseTypeInfo");
			this.baseTypeInfo = baseTypeInfo;
		}

		/// <summary>
		/// Parses the string representation of the value.
		/// </summary>
		/// <param name="value">The string to parse.</param>
		/// <param name="provider">An object that supplies culture-specific parsing information.</param>
		/// <param name="result">Returns the parsed value.</param>
		/// <returns>true if the operation succeeded; otherwise false</returns>
		protected override bool TryParseValueImplementation(string value, IFormatProvider provider, out MutableNullable<T> result)
		{
			// Failed parses also leave result as the empty value.
			result = default(MutableNullable<T>);

			// The literal "none" is tested before the base parser, so it always means empty and
			// never reaches baseTypeInfo.
			if (value == "none")
				return true;
			else if (baseTypeInfo.TryParseValue(value, provider, out object innerResult))
			{
				result = new MutableNullable<T>((T)innerResult);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Formats the value as a string.
		/// </summary>
		/// <param name="value">The value to format.</param>
		/// <param name="provider">An object that supplies culture-specific parsing information.</param>
		protected override string FormatValueImplementation(MutableNullable<T> value, IFormatProvider provider)
		{
			// "none" mirrors the keyword accepted by TryParseValueImplementation, so formatting
			// and parsing round-trip.
			return value.HasValue ? baseTypeInfo.FormatValue(value.Value, provider) : "none";
		}
	}
}
