/*
 * Reads and writes the authentication handshake. The client lists the JANI versions it supports
 * and, optionally, extensions and credentials. Deserialization checks each field as it reads it,
 * so a constructed instance always has a non-empty sorted version list, a non-null extension
 * array, and either both credentials or neither. No "type" field is read or written, which matches
 * JaniMessage.Deserialize routing any message without "type" here.
 */
namespace Pelrifen.Server
{
    using Pelrifen.Serialization;
    using System;

    internal sealed class AuthenticateMessage : JaniMessage
    {
        private readonly int[] janiVersions;
        private readonly string[] extensions;
        private readonly string login;
        private readonly string password;

        /// <summary>
        /// The base id is 0, so no "id" field is ever written for this message.
        /// </summary>
        public AuthenticateMessage(IDeserializer deserializer)
            : base(0)
        {
            this.janiVersions = deserializer.GetValue<int[]>("jani-versions");
            if (this.janiVersions == null || this.janiVersions.Length == 0)
                throw new SerializationException("Invalid \"jani-versions\" field in \"Authenticate\" message.");

            // Sorting ascending puts the lowest offered version first and the highest last, so [3,
            // 1] becomes [1, 3].
            Array.Sort(this.janiVersions);

            if (deserializer.HasValue("extensions"))
            {
                this.extensions = deserializer.GetValue<string[]>("extensions");
                if (this.extensions == null)
                    throw new SerializationException("Invalid \"extensions\" field in \"Authenticate\" message.");
            }
            else
                this.extensions = new string[0];

            if (deserializer.HasValue("login"))
                this.login = deserializer.GetString("login");

            if (deserializer.HasValue("password"))
                this.password = deserializer.GetString("password");

            // The check runs after both optional reads, so a login without a password, or the
            // reverse, is rejected.
            if ((this.login == null) != (this.password == null))
                throw new SerializationException("The \"login\" and \"password\" fields must either both be present or "
                    + "both be absent in an \"Authenticate\" message.");
        }

        public override void GetObjectData(ISerializer serializer)
        {
            base.GetObjectData(serializer);
            serializer.AddValue("jani-versions", this.janiVersions);
            if (this.extensions.Length != 0)
                serializer.AddValue("extensions", this.extensions);
            if (this.login != null)
                serializer.AddValue("login", this.login);
            if (this.password != null)
                serializer.AddValue("password", this.password);
        }

        public int[] JaniVersions
        {
            get { return this.janiVersions; }
        }

        public string[] Extensions
        {
            get { return this.extensions; }
        }

        public string Login
        {
            get { return this.login; }
        }

        public string Password
        {
            get { return this.password; }
        }
    }
}
