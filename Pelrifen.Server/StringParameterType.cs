/*
 * String parameter kind, one shared instance serialized as "string". It accepts only string values
 * and defaults to the empty string, and FromType also uses it for file and directory paths.
 */
using Pelrifen.Serialization;
using System;

namespace Pelrifen.Server
{
    internal sealed class StringParameterType : ParameterType
    {
        public static readonly ParameterType Instance = new StringParameterType();

        private StringParameterType()
        { }

        public override object GetObjectData(ContextHandler handler)
        {
            return "string";
        }

        public override bool IsValidValue(object value)
        {
            return value is string;
        }

        public override object DefaultValue
        {
            get { return String.Empty; }
        }
    }
}
