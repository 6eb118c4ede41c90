/*
 * Carries a log message for a running analysis, identified by id, together with a severity.
 * Severity is limited to "info", "warning" or "error" both when the message is built from values
 * and when it is read.
 */
namespace Pelrifen.Server
{
    using System;
    using Pelrifen.Serialization;

    internal sealed class ProvideAnalysisMessageMessage : JaniMessage
    {
        private readonly string severity;
        private readonly string message;

        public ProvideAnalysisMessageMessage(long id, string severity, string message)
            : base(id)
        {
            if (severity == null)
                throw new ArgumentNullException("severity");
            // Any other severity string, for example "debug", raises ArgumentException.
            if (severity != "info" && severity != "warning" && severity != "error")
                throw new ArgumentException();
            if (message == null)
                throw new ArgumentNullException("message");

            this.severity = severity;
            this.message = message;
        }

        public ProvideAnalysisMessageMessage(IDeserializer deserializer)
            : base(deserializer.GetInt64("id"))
        {
            this.severity = deserializer.GetString("severity");
            // The reading side applies the same three-value rule and raises SerializationException
            // instead.
            if (this.severity == null || (this.severity != "info" && this.severity != "warning" && this.severity != "error"))
                throw new SerializationException();

            this.message = deserializer.GetString("message");
            if (this.message == null)
                throw new SerializationException();
        }

        public override void GetObjectData(ISerializer serializer)
        {
            base.GetObjectData(serializer);
            // The tag is "analysis-message", although JaniMessage.Deserialize has no case for it.
            serializer.AddValue("type", "analysis-message");
            serializer.AddValue("severity", this.severity);
            serializer.AddValue("message", this.message);
        }

        public string Severity
        {
            get { return this.severity; }
        }

        public string Message
        {
            get { return this.message; }
        }
    }
}
