/*
 * Describes the boolean parameter kind as one shared instance: it accepts only bool values,
 * defaults to false and serializes as the name "bool", which ParameterType.Deserialize maps back
 * to Instance.
 */
using Pelrifen.Serialization;

namespace Pelrifen.Server
{
    internal sealed class BooleanParameterType : ParameterType
    {
        public static readonly ParameterType Instance = new BooleanParameterType();

        private BooleanParameterType()
        { }

        public override object GetObjectData(ContextHandler handler)
        {
            return "bool";
        }

        public override bool IsValidValue(object value)
        {
            return value is bool;
        }

        public override object DefaultValue
        {
            get { return false; }
        }
    }
}
