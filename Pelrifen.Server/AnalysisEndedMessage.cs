/*
 * Carries the "analysis-end" notification for the analysis with the given id. It can be built from
 * an id or read back from a deserializer, and it writes only the id and the type tag.
 */
namespace Pelrifen.Server
{
    using Pelrifen.Serialization;

    internal sealed class AnalysisEndedMessage : JaniMessage
    {
        public AnalysisEndedMessage(long id)
            : base(id)
        {
        }

        public AnalysisEndedMessage(IDeserializer deserializer)
            : base(deserializer.GetInt64("id"))
        {
        }

        public override void GetObjectData(ISerializer serializer)
        {
            base.GetObjectData(serializer);
            serializer.AddValue("type", "analysis-end");
        }
    }
}
