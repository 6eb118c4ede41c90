/*
 * Describes the server's own capabilities: its protocol version, name, tool version, parameters,
 * roles, and the formalisms and model extensions it accepts. One constructor builds it from
 * values, and the other rebuilds it from a deserializer. Both normalise the optional arrays to
 * empty instead of null. GetObjectData omits the empty arrays, so writing and then reading a
 * message restores the same empty arrays. The id is fixed at 0, so no "id" field is written.
 */
namespace Pelrifen.Server
{
    using Pelrifen.Serialization;
    using System;

    internal sealed class CapabilitiesMessage : JaniMessage
    {
        private readonly int janiVersion;
        private readonly string[] extensions;
        private readonly string name;
        private readonly ToolVersion version;
        private readonly ParameterDefinition[] parameters;
        private readonly string[] roles;
        private readonly string[] modellingFormalisms;
        private readonly string[] modelExtensions;

        /// <summary>
        /// The extension, parameter, formalism and model-extension arrays may be null. Name,
        /// version and a non-empty roles array are required.
        /// </summary>
        public CapabilitiesMessage(int janiVersion, string[] extensions, string name, ToolVersion version,
            ParameterDefinition[] parameters, string[] roles, string[] modellingFormalisms,
            string[] modelExtensions)
            : base(0)
        {
            if (janiVersion < 0)
                throw new ArgumentOutOfRangeException("janiVersion");
            if (name == null)
                throw new ArgumentNullException("name");
            if (version == null)
                throw new ArgumentNullException("version");
            if (roles == null)
                throw new ArgumentNullException("roles");
            // At least one role is required, and the deserializing constructor enforces the same
            // rule on "roles".
            if (roles.Length == 0)
                throw new ArgumentException();

            this.janiVersion = janiVersion;
            // Null optional arrays become empty, so GetObjectData can test Length without null
            // checks.
            this.extensions = extensions ?? new string[0];
            this.name = name;
            this.version = version;
            this.parameters = parameters ?? new ParameterDefinition[0];
            this.roles = roles;
            this.modellingFormalisms = modellingFormalisms ?? new string[0];
            this.modelExtensions = modelExtensions ?? new string[0];
        }

        public CapabilitiesMessage(IDeserializer deserializer)
            : base(0)
        {
            this.janiVersion = deserializer.GetInt32("jani-version");

            // Each optional array follows the same rule. An absent field gives an empty array, but
            // a field that is present and decodes to null is rejected as malformed.
            if (deserializer.HasValue("extensions"))
            {
                this.extensions = deserializer.GetValue<string[]>("extensions");
                if (this.extensions == null)
                    throw new SerializationException("Invalid \"extensions\" field in \"Capabilities\" message.");
            }
            else
                this.extensions = new string[0];

            this.name = deserializer.GetString("name");

            this.version = deserializer.GetValue<ToolVersion>("version");
            if (this.version == null)
                throw new SerializationException("Invalid \"version\" field in \"Capabilities\" message.");

            if (deserializer.HasValue("parameters"))
            {
                this.parameters = deserializer.GetValue<ParameterDefinition[]>("parameters");
                if (this.parameters == null)
                    throw new SerializationException("Invalid \"parameters\" field in \"Capabilities\" message.");
            }
            else
                this.parameters = new ParameterDefinition[0];

            // Roles are mandatory on the wire. A missing or empty list raises
            // SerializationException, which mirrors the ArgumentException in the other
            // constructor.
            this.roles = deserializer.GetValue<string[]>("roles");
            if (this.roles == null || this.roles.Length == 0)
                throw new SerializationException("Invalid \"roles\" field in \"Capabilities\" message.");

            if (deserializer.HasValue("modelling-formalisms"))
            {
                this.modellingFormalisms = deserializer.GetValue<string[]>("modelling-formalisms");
                if (this.modellingFormalisms == null)
                    throw new SerializationException("Invalid \"modelling-formalisms\" field in \"Capabilities\" message.");
            }
            else
                this.modellingFormalisms = new string[0];

            if (deserializer.HasValue("model-extensions"))
            {
                this.modelExtensions = deserializer.GetValue<string[]>("model-extensions");
                if (this.modelExtensions == null)
                    throw new SerializationException("Invalid \"model-extensions\" field in \"Capabilities\" message.");
            }
            else
                this.modelExtensions = new string[0];
        }

        /// <summary>
        /// The fields are written in a fixed order. Required fields are always written, and each
        /// optional array is written only when it has elements. For example, parameters = []
        /// produces no "parameters" key, and reading that back yields an empty array again.
        /// </summary>
        public override void GetObjectData(ISerializer serializer)
        {
            base.GetObjectData(serializer);

            serializer.AddValue("jani-version", this.janiVersion);
            if (this.extensions.Length != 0)
                serializer.AddValue("extensions", this.extensions);
            serializer.AddValue("name", this.name);
            serializer.AddValue("version", this.version);
            if (this.parameters.Length != 0)
                serializer.AddValue("parameters", this.parameters);
            serializer.AddValue("roles", this.roles);
            if (this.modellingFormalisms.Length != 0)
                serializer.AddValue("modelling-formalisms", this.modellingFormalisms);
            if (this.modelExtensions.Length != 0)
                serializer.AddValue("model-extensions", this.modelExtensions);
        }

        public int JaniVersion
        {
            get { return this.janiVersion; }
        }

        public string[] Extensions
        {
            get { return this.extensions; }
        }

        public string Name
        {
            get { return this.name; }
        }

        public ToolVersion Version
        {
            get { return this.version; }
        }

        public ParameterDefinition[] Parameters
        {
            get { return this.parameters; }
        }

        public string[] Roles
        {
            get { return this.roles; }
        }

        public string[] ModellingFormalisms
        {
            get { return this.modellingFormalisms; }
        }

        public string[] ModelExtensions
        {
            get { return this.modelExtensions; }
        }
    }
}
