/*
 * Carries a free-text status line for the analysis with the given id. A null status is rejected on
 * both the constructing side and the reading side.
 */
namespace Pelrifen.Server
{
    using System;
    using Pelrifen.Serialization;

    internal sealed class ProvideAnalysisStatusMessage : JaniMessage
    {
        private readonly string status;

        public ProvideAnalysisStatusMessage(long id, string status)
            : base(id)
        {
            if (status == null)
                throw new ArgumentNullException("status");

            this.status = status;
        }

        public ProvideAnalysisStatusMessage(IDeserializer deserializer)
            : base(deserializer.GetInt64("id"))
        {
            this.status = deserializer.GetString("status");
            if (this.status == null)
                throw new SerializationException();
        }

        public override void GetObjectData(ISerializer serializer)
        {
            base.GetObjectData(serializer);
            serializer.AddValue("type", "analysis-status");
            serializer.AddValue("status", this.status);
        }

        public string Status
        {
            get { return this.status; }
        }
    }
}
