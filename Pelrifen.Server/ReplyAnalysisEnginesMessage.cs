/*
 * Answers an engine query with the available engines, reusing the query's tag and carrying its id.
 * The engine array is required.
 */
namespace Pelrifen.Server
{
    using System;
    using Pelrifen.Serialization;

    internal sealed class ReplyAnalysisEnginesMessage : JaniMessage
    {
        private readonly AnalysisEngine[] engines;

        public ReplyAnalysisEnginesMessage(long id, AnalysisEngine[] engines)
            : base(id)
        {
            if (engines == null)
                throw new ArgumentNullException("engines");

            this.engines = engines;
        }

        public ReplyAnalysisEnginesMessage(IDeserializer deserializer)
            : base(deserializer.GetInt64("id"))
        {
            this.engines = deserializer.GetValue<AnalysisEngine[]>("engines");
            if (this.engines == null)
                throw new SerializationException();
        }

        public override void GetObjectData(ISerializer serializer)
        {
            base.GetObjectData(serializer);
            // Shares "analysis-engines" with the query. JaniMessage.Deserialize always builds the
            // query type for this tag, so this type is read only through its own constructor.
            serializer.AddValue("type", "analysis-engines");
            serializer.AddValue("engines", this.engines);
        }

        public AnalysisEngine[] Engines
        {
            get { return this.engines; }
        }
    }
}
