/*
 * Answers a parameter update with success, or with failure and an error text. It reuses the
 * request's "server-parameters" tag.
 */
namespace Pelrifen.Server
{
    using System;
    using Pelrifen.Serialization;

    internal sealed class ReplyUpdateServerParametersMessage : JaniMessage
    {
        private readonly bool success;
        private readonly string error;

        public ReplyUpdateServerParametersMessage(long id, bool success, string error)
            : base(id)
        {
            // Success and the presence of an error must agree. For example, (true, null) and
            // (false, "bad value") pass, while (true, "x") and (false, null) throw.
            if (success != (error == null))
                throw new ArgumentException();

            this.success = success;
            this.error = error;
        }

        public ReplyUpdateServerParametersMessage(IDeserializer deserializer)
            : base(deserializer.GetInt64("id"))
        {
            this.success = deserializer.GetBoolean("success");
            // "error" is read only on failure. On success the field stays null, matching the
            // constructor's rule.
            if (!this.success)
            {
                this.error = deserializer.GetString("error");
            }
        }

        public override void GetObjectData(ISerializer serializer)
        {
            base.GetObjectData(serializer);
            serializer.AddValue("type", "server-parameters");
            serializer.AddValue("success", this.success);
            // On success no "error" key is written.
            if (!this.success)
                serializer.AddValue("error", this.error);
        }

        public bool Success
        {
            get { return this.success; }
        }

        public string Error
        {
            get { return this.error; }
        }
    }
}
