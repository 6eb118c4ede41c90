using System;
using System.Globalization;
using System.Linq;
using Pelrifen.Serialization;



namespace Pelrifen.Modularity
{
	/// <summary>
	///   Describes a single result of an analysis.
	/// </summary>
	/// <remarks>
	///   <para>
	///     Analysis results may be textual, numerical, or otherwise, but must be monotype. A particular analysis may have one or more analysis results to itself.
	///   </para>
	///   <para>
	///     This class cannot be inherited.
	///   </para>
	///   <para>
	///     <see cref="AnalysisResult" /> objects are immutable.
	///   </para>
	/// </remarks>
	public sealed class AnalysisResult
		: ISerializable
	{
		private readonly string label;
		private readonly string type;
		private readonly object value;
		private readonly string unit;
		private readonly string formattedValue;


		/// <summary>
		///   Initialises a new <see cref="AnalysisResult" />.
		/// </summary>
		/// <param name="name">
		///   The result's label.
		/// </param>
		/// <param name="value">
		///   The value of the result; must be convertible to one of the allowed (scalar) types.
		/// </param>
		/// <param name="unit">
		///   An optional indication of the value's unit.
		/// </param>
		/// <param name="formattedValue">
		///   An optional pre-formatted version of the scalar <paramref name="value" /> for presentation purposes only.
		/// </param>
		/// <exception cref="ArgumentNullException">
		///   <paramref name="name" /> is <see langword="null" />.
		/// </exception>
		/// <exception cref="ArgumentException">
		///   <paramref name="value" /> is not convertible to one of the allowed (scalar) types.
		/// </exception>
		public AnalysisResult(string name, object value, string unit = null, string formattedValue = null)
		{
			this.label = name ?? throw new ArgumentNullException(nameof(name));
			this.value = value;
			this.unit = unit;
			this.formattedValue = formattedValue;

			// Order matters here. A boxed bool? that holds a value boxes as a plain bool and is
			// caught by this branch, so the next branch in practice receives only null, which is
			// typed as an unknown Boolean.
			if (value is bool)
			{
				type = "bool";
			}
			else if ((value == null) || (value is bool?))
			{
				type = "bool?";
			}
			else if (value is int || value is long || value is short)
			{
				type = "int";
			}
			else if (value is Rational)
			{
				type = "rational";
			}
			else if (value is double)
			{
				// Doubles are labelled "decimal". A System.Decimal argument matches no branch and
				// reaches the exception below.
				type = "decimal";
			}
			else if (value is string)
			{
				type = "string";
			}
			else
			{
				throw new ArgumentException(null, nameof(value));
			}
		}


		/// <summary>
		///   Initialises a new <see cref="AnalysisResult" />.
		/// </summary>
		/// <param name="deserializer">
		///   The serialised representation of the analysis results to de-serialise.
		/// </param>
		/// <param name="location">
		///   The location within the original document of the serialised representation of the analysis results to de-serialise.
		/// </param>
		public AnalysisResult(IDeserializer deserializer, Location location)
		{
			// The type is taken from the serialised data as written and is not re-derived from the
			// value. Unit and formatted value stay null when their keys are absent.
			label = deserializer.GetString("label");
			type = deserializer.GetString("type");
			value = deserializer.GetValue("value");

			if (deserializer.HasValue("unit"))
			{
				unit = deserializer.GetString("unit");
			}

			if (deserializer.HasValue("formatted-value"))
			{
				formattedValue = deserializer.GetString("formatted-value");
			}
		}


		Type? ISerializable.SerializationType => null;


		public void GetObjectData(ISerializer serializer)
		{
			// Unit and formatted value are written even when null, so a round trip keeps their
			// absence.
			serializer.AddValue("label", label);

			serializer.AddValue("type", type);
			serializer.AddValue("value", value);
			serializer.AddValue("unit", unit);
			serializer.AddValue("formatted-value", formattedValue);
		}


		/// <summary>
		/// Only the ISerializer overload produces data; this overload always throws.
		/// </summary>
		object ISerializable.GetObjectData(ContextHandler handler)
			=> throw new InvalidOperationException();


		/// <summary>
		///   Gets this <see cref="AnalysisResult" />'s label.
		/// </summary>
		/// <value>
		///   This <see cref="AnalysisResult" />'s label.
		/// </value>
		public string Label => label;

		/// <summary>
		///   Gets the type of <see cref="Value" />.
		/// </summary>
		/// <value>
		///   The type of <see cref="Value" />; either <c>bool</c>, <c>bool?</c>, <c>int</c>, <c>rational</c>, <c>decimal</c>, or <c>string</c>.
		/// </value>
		public string Type => type;

		/// <summary>
		///   Gets the value of this <see cref="AnalysisResult" />
		/// </summary>
		/// <value>
		///   The value of this <see cref="AnalysisResult" />.
		/// </value>
		public object Value => value;

		/// <summary>
		///   Gets the unit of <see cref="Value" />.
		/// </summary>
		/// <value>
		///   The unit of <see cref="Value" />; may be <see langword="null" />.
		/// </value>
		public string Unit => unit;

		/// <summary>
		///   Gets an optional pre-formatted version of <see cref="Value" /> for presentation purposes only.
		/// </summary>
		/// <value>
		///   An optional pre-formatted version of <see cref="Value" /> for presentation purposes only; may be <see langword="null" />.
		/// </value>
		public string FormattedValue => formattedValue;


		/// <summary>
		///   Returns an invariant string representation of this <see cref="AnalysisResult" />.
		/// </summary>
		/// <returns>
		///   An invariant string representation of this <see cref="AnalysisResult" />.
		/// </returns>
		public override string ToString()
			=> ToString(0, CultureInfo.InvariantCulture);


		/// <summary>
		///   Returns a string representation of this <see cref="AnalysisResult" />, with a certain minimal indentation level and on the basis of the culture information associated with a given object.
		/// </summary>
		/// <param name="indent">
		///   The minimal indentation level, in characters.
		/// </param>
		/// <param name="provider">
		///   An <see cref="IFormatProvider" /> object that controls format behaviour, or <see langword="null" />.
		/// </param>
		/// <returns>
		///   A string representation of this <see cref="AnalysisResult" />.
		/// </returns>
		public string ToString(int indent, IFormatProvider provider)
		{
			// Pads after the colon so the value starts at column indent, with at least one space.
			// For example, "Time" with indent 10 gives "Time:" plus 5 spaces, which is 10
			// characters; a label longer than indent gets a single space.
			string label = this.label + ":" + new string(' ', Math.Max(1, indent - this.label.Length - 1));
			// The unit is joined with a narrow no-break space (U+202F). A null or empty unit adds
			// nothing.
			string unit = string.IsNullOrEmpty(this.unit) ? string.Empty : "\u202F" + this.unit;

			// A pre-formatted value takes precedence over everything else, and the unit is not
			// appended to it.
			if (formattedValue != null)
			{
				return label + formattedValue;
			}

			// NOTE: pattern matching fails to bind the int and short to a newly declared local variable.
			// NOTE: need to re-order these statements because pattern matching checks all type tests against the actual type, not the original compile time type.
			// NOTE: may be an optimisation bug.
			object value = this.value;

			if (value is string)
			{
				var v = (string) value;
				return label + v + unit;
			}
			else if (value is bool)
			{
				var v = (bool) value;
				return label + v.ToString(provider) + unit;
			}
			else if (value == null || value is bool?)
			{
				bool? v = (bool?) value;
				// An unknown Boolean (null) is rendered as "unknown".
				return label + ((v.HasValue ? v.GetValueOrDefault().ToString(provider) : null) ?? "unknown") + unit;
			}
			else
			{
				// int and short are widened to long so that they share the long branch.
				if (value is int)
				{
					int v = (int) value;
					value = (long) v;
				}

				if (value is short)
				{
					short v = (short) value;
					value = (long) v;
				}

				if (value is Rational)
				{
					var v = (Rational) value;
					return label + v.ToString(provider, true, true) + unit;
				}
				else if (value is long)
				{
					var v = (long) value;

					if (this.unit == "s")
					{
						return label + v.ToString(provider) + unit;
					}
					else if (this.unit == "ms")
					{
						return label + v.ToString(provider) + unit;
					}
					else if (this.unit == "B" || this.unit == "bytes")
					{
						// Byte counts are shown in mebibytes with two decimals, and the unit is
						// replaced by "MB". For example, 3145728 B with the invariant culture
						// gives "3.00 MB".
						return label + (v / (1024.0 * 1024.0)).ToString("F2", provider) + "\u202FMB";
					}
					else
					{
						return label + v.ToString(provider) + unit;
					}
				}
				else if (value is double)
				{
					var v = (double) value;

					if (this.unit == "s")
					{
						// Times in seconds or milliseconds get one decimal place; other units use
						// the general format.
						return label + v.ToString("F1", provider) + unit;
					}
					else if (this.unit == "ms")
					{
						return label + v.ToString("F1", provider) + unit;
					}
					else
					{
						return label + v.ToString(provider) + unit;
					}
				}
				else if (value is decimal)
				{
					var v = (decimal) value;

					if (this.unit == "s")
					{
						return label + v.ToString("F1", provider) + unit;
					}
					else if (this.unit == "ms")
					{
						return label + v.ToString("F1", provider) + unit;
					}
					else
					{
						return label + v.ToString(provider) + unit;
					}
				}
				else
				{
					// A value whose runtime type matches none of the branches above ends here.
					throw new NotSupportedException();
				}
			}
		}
	}
}
