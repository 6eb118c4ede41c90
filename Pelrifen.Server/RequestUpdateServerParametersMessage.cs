/*
 * Asks the server to change parameter values. The "parameters" array is required, and its entries
 * are the values that ParameterDefinition.Apply consumes.
 */
namespace Pelrifen.Server
{
    using Pelrifen.Serialization;

    internal sealed class RequestUpdateServerParametersMessage : JaniMessage
    {
        private readonly ParameterValue[] parameterValues;

        public RequestUpdateServerParametersMessage(IDeserializer deserializer)
            : base(deserializer.GetInt64("id"))
        {
            this.parameterValues = deserializer.GetValue<ParameterValue[]>("parameters");
            if (this.parameterValues == null)
                throw new SerializationException();
        }

        public override void GetObjectData(ISerializer serializer)
        {
            base.GetObjectData(serializer);
            serializer.AddValue("type", "server-parameters");
            serializer.AddValue("parameters", this.parameterValues);
        }

        public ParameterValue[] ParameterValues
        {
            get { return this.parameterValues; }
        }
    }
}
