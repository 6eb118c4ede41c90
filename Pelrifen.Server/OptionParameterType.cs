/*
 * Wraps another parameter type to make the value optional: null is accepted and is the default,
 * and any other value is checked by the wrapped type. It serializes as a structured object
 * (SerializationType is null) carrying kind "option" and the nested type, which the deserializing
 * constructor reads back from "type".
 */
using Pelrifen.Serialization;
using System;

namespace Pelrifen.Server
{
    internal sealed class OptionParameterType : ParameterType
    {
        private readonly ParameterType type;

        public OptionParameterType(ParameterType type)
        {
            if (type == null)
            {
                throw new ArgumentNullException("type");
            }
            this.type = type;
        }

        public OptionParameterType(IDeserializer deserializer, Location location)
        {
            this.type = deserializer.GetValue<ParameterType>("type");
        }

        public override Type SerializationType
        {
            get { return null; }
        }

        public override void GetObjectData(ISerializer serializer)
        {
            serializer.AddValue("kind", "option");
            serializer.AddValue("type", this.type);
        }

        public override bool IsValidValue(object value)
        {
            return value == null || this.type.IsValidValue(value);
        }

        public override object DefaultValue
        {
            get { return null; }
        }
    }
}
