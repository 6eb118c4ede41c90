/*
 * A parameter kind whose legal values are a fixed list of strings. The list itself is the
 * serialized form (SerializationType is String[]), and ParameterType.Deserialize rebuilds the type
 * from such an array.
 */
using Pelrifen.Serialization;
using System;

namespace Pelrifen.Server
{
    internal sealed class EnumerationParameterType : ParameterType
    {
        private readonly String[] values;

        public EnumerationParameterType(params String[] values)
        {
            if (values == null)
            {
                throw new ArgumentNullException("values");
            }
            // An empty list is rejected because DefaultValue returns values[0].
            if (values.Length == 0)
            {
                throw new ArgumentException();
            }
            this.values = values;
        }

        public override Type SerializationType
        {
            get { return typeof(String[]); }
        }
        
        public override object GetObjectData(ContextHandler handler)
        {
            return this.values;
        }

        public override bool IsValidValue(object value)
        {
            String str = value as String;
            // Only strings are accepted, and only when equal to one of the listed names, so a
            // non-string value such as an enum member fails.
            return str != null && values.IndexOf(str) != -1;
        }

        public override object DefaultValue
        {
            get { return values[0]; }
        }
    }
}
