/*
 * Requests the list of analysis engines. JaniMessage.Deserialize maps the tag "analysis-engines"
 * to this type, and the message carries only an id.
 */
namespace Pelrifen.Server
{
    using Pelrifen.Serialization;

    internal sealed class QueryAnalysisEnginesMessage : JaniMessage
    {
        public QueryAnalysisEnginesMessage(IDeserializer deserializer)
            : base(deserializer.GetInt64("id"))
        {
        }

        public override void GetObjectData(ISerializer serializer)
        {
            base.GetObjectData(serializer);
            serializer.AddValue("type", "analysis-engines");
        }
    }
}
