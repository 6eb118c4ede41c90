using System;
using System.Globalization;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Server
{
    /// <summary>
    /// One typed result value. The type string is derived from the CLR type of the value: "bool",
    /// "int", "rational", "decimal" or "string".
    /// </summary>
    internal sealed class AnalysisResult : ISerializable
    {
        /// <summary>The description of the result.</summary>
        private readonly string label;

        /// <summary>The type of the result.</summary>
        private readonly string type;

        /// <summary>The value of the result.</summary>
        private readonly object value;

        /// <summary>The value formatted into a string. Must not be <c>null</c> in case <paramref name="value" /> is a <c>string</c>.</summary>
        private readonly string formattedValue;

        /// <summary>Initializes a new instance of the <see cref="AnalysisResult" /> structure.</summary>
        /// <param name="label">The description of the result.</param>
        /// <param name="value">The value of the result.</param>
        /// <param name="formattedValue">The value formatted into a string. Must not be <c>null</c> in case <paramref name="value" /> is a <c>string</c>.</param>
        /// <exception cref="ArgumentNullException">
        /// <para><paramref name="label" /> is <c>null</c>.</para>
        /// <para>- or -</para>
        /// <para><paramref name="value" /> is <c>null</c>.</para>
        /// </exception>
        /// <exception cref="ArgumentException"><paramref name="value" /> can not be mapped to a compatible type.</exception>
        public AnalysisResult(string label, object value, string formattedValue = null)
        {
            if (label == null)
                throw new ArgumentNullException("label");
            if (value == null)
                throw new ArgumentNullException("value");
            this.label = label;
            this.value = value;
            this.formattedValue = formattedValue;
            // Only these CLR types are accepted; for example, a float value throws
            // ArgumentException.
            if (value is bool)
                this.type = "bool";
            else if (value is int || value is long || value is short)
                this.type = "int";
            else if (value is Rational)
                this.type = "rational";
            else if (value is double)
                this.type = "decimal";
            else if (value is string)
                this.type = "string";
            else
                throw new ArgumentException();
        }

        /// <summary>Initializes a new instance of the <see cref="AnalysisResult" /> structure.</summary>
        /// <param name="label">The description of the result.</param>
        /// <param name="value">The value of the result.</param>
        public AnalysisResult(string label, TypedValue value)
        {
            this.label = label;
            this.value = value.Value;
            // The formatted value uses the invariant culture, so decimals always use a point
            // whatever the server locale.
            this.formattedValue = value.Type.FormatValue(this.value, CultureInfo.InvariantCulture);

            Type t = value.Type.Type;
            if (typeof(bool).Equals(t))
                this.type = "bool";
            else if (typeof(int).Equals(t) || typeof(long).Equals(t) || typeof(short).Equals(t))
                this.type = "int";
            else if (typeof(Rational).Equals(t))
                this.type = "rational";
            else if (typeof(double).Equals(t))
                this.type = "decimal";
            else
            {
                // A type with no protocol mapping is sent as a string, and its formatted text
                // replaces the raw value.
                this.type = "string";
                this.value = this.formattedValue;
            }
        }

        /// <summary>Initializes a new instance of the <see cref="AnalysisResult" /> class with an already mapped type.</summary>
        public AnalysisResult(string label, string type, object value, string formattedValue)
        {
            this.label = label;
            this.type = type;
            this.value = value;
            this.formattedValue = formattedValue;
        }

        /// <summary>Initializes a new instance of the <see cref="AnalysisResult" /> class.</summary>
        /// <param name="deserializer">The <see cref="IDeserializer" /> to deserialize from.</param>
        /// <param name="location">The <see cref="Location" /> with the indents of the current scope.</param>
        public AnalysisResult(IDeserializer deserializer, Location location)
        {
            this.label = deserializer.GetString("label");
            this.type = deserializer.GetString("type");
            // A null type lets the deserializer choose the CLR type from the JSON value itself.
            this.value = deserializer.GetValue("value", (Type) null);
            if (deserializer.HasValue("formatted-value"))
                this.formattedValue = deserializer.GetString("formatted-value");
        }

        /// <summary>Gets the type of this object when serialized.</summary>
        /// <value>The type.</value>
        Type ISerializable.SerializationType
        {
            get { return null; }
        }

        /// <summary>Populates the specified <see cref="ISerializer" /> with the data needed to serialize the current object.</summary>
        /// <param name="serializer">The target <see cref="ISerializer" />.</param>
        public void GetObjectData(ISerializer serializer)
        {
            serializer.AddValue("label", this.label);
            serializer.AddValue("type", this.type);
            serializer.AddValue("value", this.value);
            serializer.AddValue("formatted-value", this.formattedValue);
        }

        /// <summary>Raises an exception. This method is not implemented.</summary>
        /// <exception cref="InvalidOperationException">Always thrown.</exception>
        object ISerializable.GetObjectData(ContextHandler handler)
        {
            throw new InvalidOperationException();
        }
    }
}
