/*
 * Represents a model given as text. A TextModel has a name and an array of TextModelPart entries,
 * and each part has a name, a role and its text. Both types keep the location passed in by the
 * deserializer and write only their string and array fields. Every field they read is required,
 * and a missing or null field raises SerializationException.
 */
namespace Pelrifen.Server
{
    using System;
    using Pelrifen.Serialization;

    /// <summary>
    /// Holds one named piece of a text model with its role. The text is stored on the wire under
    /// the key "part".
    /// </summary>
    internal sealed class TextModelPart : ISerializable
    {
        private readonly Location location;
        private readonly string name;
        private readonly string role;
        private readonly string text;

        public TextModelPart(IDeserializer deserializer, Location location)
        {
            // The location is kept but not serialized, so it exists only on instances that were
            // read.
            this.location = location;

            this.name = deserializer.GetString("name");
            if (this.name == null)
                throw new SerializationException();

            this.role = deserializer.GetString("role");
            if (this.role == null)
                throw new SerializationException();

            this.text = deserializer.GetString("part");
            if (this.text == null)
                throw new SerializationException();
        }

        Type ISerializable.SerializationType
        {
            get { return null; }
        }

        object ISerializable.GetObjectData(ContextHandler handler)
        {
            throw new InvalidOperationException();
        }

        public void GetObjectData(ISerializer serializer)
        {
            serializer.AddValue("name", this.name);
            serializer.AddValue("role", this.role);
            serializer.AddValue("part", this.text);
        }

        public Location Location
        {
            get { return this.location; }
        }

        public string Name
        {
            get { return this.name; }
        }

        public string Role
        {
            get { return this.role; }
        }

        public string Text
        {
            get { return this.text; }
        }
    }

    /// <summary>
    /// Groups the named parts of one text model. The parts array must be present, although it may
    /// be empty.
    /// </summary>
    internal sealed class TextModel : ISerializable
    {
        private readonly Location location;
        private readonly string name;
        private readonly TextModelPart[] parts;

        public TextModel(IDeserializer deserializer, Location location)
        {
            this.location = location;

            this.name = deserializer.GetString("name");
            if (this.name == null)
                throw new SerializationException();

            this.parts = deserializer.GetValue<TextModelPart[]>("parts");
            if (this.parts == null)
                throw new SerializationException();
        }

        Type ISerializable.SerializationType
        {
            get { return null; }
        }

        object ISerializable.GetObjectData(ContextHandler handler)
        {
            throw new InvalidOperationException();
        }

        public void GetObjectData(ISerializer serializer)
        {
            serializer.AddValue("name", this.name);
            serializer.AddValue("parts", this.parts);
        }

        public Location Location
        {
            get { return this.location; }
        }

        public string Name
        {
            get { return this.name; }
        }

        public TextModelPart[] Parts
        {
            get { return this.parts; }
        }
    }
}
