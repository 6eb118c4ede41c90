/*
 * Real-number parameter kind, one shared instance serialized as "real". It accepts short, int,
 * long, double and decimal values but not float, and its default is the double 0.0.
 */
using Pelrifen.Serialization;

namespace Pelrifen.Server
{
    internal sealed class RealParameterType : ParameterType
    {
        public static readonly ParameterType Instance = new RealParameterType();

        private RealParameterType()
        { }

        public override object GetObjectData(ContextHandler handler)
        {
            return "real";
        }

        public override bool IsValidValue(object value)
        {
            return value is int || value is long || value is short || value is double || value is decimal;
        }

        public override object DefaultValue
        {
            get { return 0.0; }
        }
    }
}
