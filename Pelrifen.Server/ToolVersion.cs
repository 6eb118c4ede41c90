using System;
using Pelrifen.Serialization;

namespace Pelrifen.Server
{
    /// <summary>
    /// Major, minor and revision numbers, each non-negative.
    /// </summary>
    internal sealed class ToolVersion : ISerializable
    {
        /// <summary>The major version number.</summary>
        private readonly int major;

        /// <summary>The minor version number.</summary>
        private readonly int minor;

        /// <summary>The revision number.</summary>
        private readonly int revision;

        /// <summary>Initializes a new instance of the <see cref="ToolVersion" /> class.</summary>
        /// <param name="major">The major version number.</param>
        /// <param name="minor">The minor version number.</param>
        /// <param name="revision">The revision number.</param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// <para><paramref name="major" /> is negative.</para>
        /// <para>- or -</para>
        /// <para><paramref name="minor" /> is negative.</para>
        /// <para>- or -</para>
        /// <para><paramref name="revision" /> is negative.</para>
        /// </exception>
        public ToolVersion(int major, int minor, int revision)
        {
            if (major < 0)
                throw new ArgumentOutOfRangeException("major");
            if (minor < 0)
                throw new ArgumentOutOfRangeException("minor");
            if (revision < 0)
                throw new ArgumentOutOfRangeException("revision");
            this.major = major;
            this.minor = minor;
            this.revision = revision;
        }

        /// <summary>Initializes a new instance of the <see cref="ToolVersion" /> class.</summary>
        /// <param name="deserializer">The <see cref="IDeserializer" /> to deserialize from.</param>
        /// <param name="location">The <see cref="Location" /> with the indents of the current scope.</param>
        /// <exception cref="SerializationException">
        /// <para>The value for the key <c>major</c> is missing, not an integer or negative.</para>
        /// <para>- or -</para>
        /// <para>The value for the key <c>minor</c> is missing, not an integer or negative.</para>
        /// <para>- or -</para>
        /// <para>The value for the key <c>revision</c> is missing, not an integer or negative.</para>
        /// </exception>
        public ToolVersion(IDeserializer deserializer, Location location)
        {
            this.major = deserializer.GetInt32("major");
            this.minor = deserializer.GetInt32("minor");
            this.revision = deserializer.GetInt32("revision");
            // All three numbers are read before the check, so a negative value in any of them
            // fails the whole version.
            if (major < 0 || minor < 0 || revision < 0)
                throw new SerializationException();
        }

        /// <summary>Gets the type of this object when serialized.</summary>
        /// <value>The type.</value>
        Type ISerializable.SerializationType
        {
            get { return null; }
        }

        /// <summary>Populates the specified <see cref="ISerializer" /> with the data needed to serialize the current object.</summary>
        /// <param name="serializer">The target <see cref="ISerializer" />.</param>
        public void GetObjectData(ISerializer serializer)
        {
            serializer.AddValue("major", this.major);
            serializer.AddValue("minor", this.minor);
            serializer.AddValue("revision", this.revision);
        }

        /// <summary>Raises an exception. This method is not implemented.</summary>
        /// <exception cref="InvalidOperationException">Always thrown.</exception>
        object ISerializable.GetObjectData(ContextHandler handler)
        {
            throw new InvalidOperationException();
        }

        /// <summary>Gets the major version number.</summary>
        /// <value>The major version number.</value>
        public int Major
        {
            get { return this.major; }
        }

        /// <summary>Gets the minor version number.</summary>
        /// <value>The minor version number.</value>
        public int Minor
        {
            get { return this.minor; }
        }

        /// <summary>Gets the revision number.</summary>
        /// <value>The revision number.</value>
        public int Revision
        {
            get { return this.revision; }
        }
    }
}
