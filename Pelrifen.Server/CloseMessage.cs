/*
 * Carries a "close" notification with an optional human-readable reason. Its id is always 0, so
 * only the type and the reason are written.
 */
namespace Pelrifen.Server
{
    using Pelrifen.Serialization;

    internal sealed class CloseMessage : JaniMessage
    {
        private readonly string reason;

        public CloseMessage(string reason)
            : base(0)
        {
            this.reason = reason;
        }

        public CloseMessage(IDeserializer deserializer)
            : base(0)
        {
            // An absent "reason" leaves the field null. A present but null reason is rejected.
            if (deserializer.HasValue("reason"))
            {
                this.reason = deserializer.GetString("reason");
                if (this.reason == null)
                    throw new SerializationException();
            }
        }

        public override void GetObjectData(ISerializer serializer)
        {
            base.GetObjectData(serializer);
            serializer.AddValue("type", "close");
            // Both null and "" are omitted, so a message closed with "" reads back with Reason
            // null.
            if (!string.IsNullOrEmpty(this.reason))
                serializer.AddValue("reason", this.reason);
        }

        public string Reason
        {
            get { return this.reason; }
        }
    }
}
