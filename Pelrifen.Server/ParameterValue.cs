/*
 * Pairs a parameter identifier with a value and serializes them as a structured object with fields
 * "id" and "value"; the deserializing constructor reads the same fields back. Only the ISerializer
 * path is supported, so SerializationType is null and the ContextHandler overload throws.
 */
using Pelrifen.Serialization;
using System;

namespace Pelrifen.Server
{
    internal sealed class ParameterValue : ISerializable
    {
        private readonly string identifier;
        private readonly object value;

        public ParameterValue(string identifier, object value)
        {
            // The identifier is required, but the value may be null.
            if (identifier == null)
            {
                throw new ArgumentNullException("identifier");
            }
            this.identifier = identifier;
            this.value = value;
        }

        public ParameterValue(IDeserializer deserializer, Location location)
        {
            identifier = deserializer.GetString("id");
            value = deserializer.GetValue("value", null);
        }

        Type ISerializable.SerializationType
        {
            get { return null; }
        }

        object ISerializable.GetObjectData(ContextHandler handler)
        {
            throw new InvalidOperationException();
        }

        public void GetObjectData(ISerializer serializer)
        {
            serializer.AddValue("id", identifier);
            serializer.AddValue("value", value);
        }

        public string Identifier
        {
            get { return identifier; }
        }

        public object Value
        {
            get { return value; }
        }
    }
}
