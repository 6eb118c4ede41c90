/*
 * Integer parameter kind, one shared instance serialized as "int", with a long zero as its
 * default.
 */
using Pelrifen.Serialization;

namespace Pelrifen.Server
{
    internal sealed class IntegerParameterType : ParameterType
    {
        public static readonly ParameterType Instance = new IntegerParameterType();

        private IntegerParameterType()
        { }

        public override object GetObjectData(ContextHandler handler)
        {
            return "int";
        }

        public override bool IsValidValue(object value)
        {
            // Any long, int or short passes. A double passes only if it holds a whole number, so
            // 3.0 passes and 3.5 fails. A decimal must also fit in int, so decimal 3000000000
            // fails the range test.
            return
                value is long || value is int || value is short ||
                (value is double && (int)(double)value == (double)value) ||
                (value is decimal && (decimal)value >= int.MinValue && (decimal)value <= int.MaxValue && (int)(decimal)value == (decimal)value);
        }

        public override object DefaultValue
        {
            get { return 0L; }
        }
    }
}
