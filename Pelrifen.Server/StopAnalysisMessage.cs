/*
 * Asks the server to stop the analysis with the given id. It carries only that id and its
 * "analysis-stop" tag.
 */
namespace Pelrifen.Server
{
    using Pelrifen.Serialization;

    internal sealed class StopAnalysisMessage : JaniMessage
    {
        public StopAnalysisMessage(IDeserializer deserializer)
            : base(deserializer.GetInt64("id"))
        {
        }

        public override void GetObjectData(ISerializer serializer)
        {
            base.GetObjectData(serializer);
            serializer.AddValue("type", "analysis-stop");
        }
    }
}
