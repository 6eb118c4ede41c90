/*
 * Is the abstract base of all protocol messages. It holds an optional non-negative id and chooses
 * the concrete message type when reading. Subclasses call base.GetObjectData first, so "id"
 * precedes their own fields. An id of 0 means no id and is never written.
 */
namespace Pelrifen.Server
{
    using System;
    using Pelrifen.Serialization;

    internal abstract class JaniMessage : ISerializable
    {
        private readonly long id;

        protected JaniMessage(long id)
        {
            if (id < 0)
                throw new ArgumentOutOfRangeException("id");

            this.id = id;
        }

        /// <summary>
        /// The "type" string picks the subclass. A message without "type" is read as
        /// authentication, and an unknown type raises SerializationException.
        /// </summary>
        public static JaniMessage Deserialize(IDeserializer deserializer, Location location)
        {
            if (!deserializer.HasValue("type"))
            {
                return new AuthenticateMessage(deserializer);
            }

            switch (deserializer.GetString("type"))
            {
                case "close":
                    return new CloseMessage(deserializer);

                case "server-parameters":
                    return new RequestUpdateServerParametersMessage(deserializer);

                case "analysis-engines":
                    return new QueryAnalysisEnginesMessage(deserializer);

                case "analysis-start":
                    return new StartAnalysisMessage(deserializer);

                case "analysis-stop":
                    return new StopAnalysisMessage(deserializer);

                default:
                    throw new SerializationException();
            }
        }

        /// <summary>
        /// These explicit interface members are not used for output. Writing goes through the
        /// virtual GetObjectData(ISerializer) below.
        /// </summary>
        Type ISerializable.SerializationType
        {
            get { return null; }
        }

        object ISerializable.GetObjectData(ContextHandler handler)
        {
            throw new InvalidOperationException();
        }

        public virtual void GetObjectData(ISerializer serializer)
        {
            if (this.id != 0)
                serializer.AddValue("id", this.id);
        }

        public long Id
        {
            get { return this.id; }
        }
    }
}
