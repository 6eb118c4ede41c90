using System;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Server
{
    /// <summary>
    /// Describes one analysis toolchain to clients: its id, name, version, description and
    /// parameter definitions.
    /// </summary>
    internal sealed class AnalysisEngine : ISerializable
    {
        private readonly IAnalysisEngine toolchain;
        private readonly string id;
        private readonly string name;
        private readonly ToolVersion version;
        private readonly string description;
        private readonly ParameterDefinition[] parameters;

        /// <summary>Initializes a new instance of the <see cref="AnalysisEngine" /> class.</summary>
        /// <param name="toolchain">The <see cref="IAnalysisEngine" /> this <see cref="AnalysisEngine" /> represents.</param>
        /// <param name="id">The identifier of the <see cref="AnalysisEngine" />.</param>
        /// <param name="name">The name of the <see cref="AnalysisEngine" />.</param>
        /// <param name="version">The version of the <see cref="AnalysisEngine" />.</param>
        /// <param name="description">The description of the <see cref="AnalysisEngine" />.</param>
        /// <param name="parameters">The parameters required to execute the analysis.</param>
        /// <exception cref="ArgumentNullException">
        /// <para><paramref name="toolchain" /> is <c>null</c>.</para>
        /// <para>- or -</para>
        /// <para><paramref name="id" /> is <c>null</c>.</para>
        /// <para>- or -</para>
        /// <para><paramref name="name" /> is <c>null</c>.</para>
        /// </exception>
        /// <exception cref="ArgumentException"><paramref name="id" /> is an empty string.</exception>
        public AnalysisEngine(IAnalysisEngine toolchain, string id, string name, ToolVersion version, string description, ParameterDefinition[] parameters)
        {
            if (toolchain == null)
                throw new ArgumentNullException("toolchain");
            if (id == null)
                throw new ArgumentNullException("id");
            // An empty id is rejected because clients select engines by this id.
            if (id.Length == 0)
                throw new ArgumentException();
            if (name == null)
                throw new ArgumentNullException("name");
            // Version is checked for null too, although the documented exceptions do not list it.
            if (version == null)
                throw new ArgumentNullException("version");
            this.toolchain = toolchain;
            this.id = id;
            this.name = name;
            this.version = version;
            // Null description and parameters are replaced with empty values, so later code never
            // has to check them for null.
            this.description = description ?? string.Empty;
            this.parameters = parameters ?? new ParameterDefinition[0];
        }

        /// <summary>Initializes a new instance of the <see cref="AnalysisEngine" /> class.</summary>
        /// <param name="deserializer">The <see cref="IDeserializer" /> to deserialize from.</param>
        /// <param name="location">The <see cref="Location" /> with the indents of the current scope.</param>
        /// <exception cref="SerializationException">
        /// <para>The value for the key <c>id</c> does not exist or is empty.</para>
        /// <para>- or -</para>
        /// <para>The value for the key <c>name</c> does not exist.</para>
        /// <para>- or -</para>
        /// <para>The value for the key <c>version</c> can not be deserialized as a <c>ToolVersion</c>.</para>
        /// </exception>
        public AnalysisEngine(IDeserializer deserializer, Location location)
        {
            this.id = deserializer.GetString("id");
            if (string.IsNullOrEmpty(this.id))
                throw new SerializationException();

            this.name = deserializer.GetString("name");
            if (this.name == null)
                throw new SerializationException();

            this.version = deserializer.GetValue<ToolVersion>("version");
            if (this.version == null)
                throw new SerializationException();

            // An explicit null description or parameters value is also replaced with the empty
            // default.
            if (deserializer.HasValue("description"))
                this.description = deserializer.GetString("description");
            if (this.description == null)
                this.description = string.Empty;

            if (deserializer.HasValue("parameters"))
                this.parameters = deserializer.GetValue<ParameterDefinition[]>("parameters");
            if (this.parameters == null)
                this.parameters = new ParameterDefinition[0];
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
            serializer.AddValue("id", this.id);
            serializer.AddValue("name", this.name);
            serializer.AddValue("version", this.version);
            // Empty optional members are left out of the output, and the deserializing constructor
            // turns their absence back into the same empty defaults.
            if (!string.IsNullOrEmpty(this.description))
                serializer.AddValue("description", this.description);
            if (this.parameters.Length > 0)
                serializer.AddValue("parameters", this.parameters);
        }

        /// <summary>Raises an exception. This method is not implemented.</summary>
        /// <exception cref="InvalidOperationException">Always thrown.</exception>
        object ISerializable.GetObjectData(ContextHandler handler)
        {
            throw new InvalidOperationException();
        }

        /// <summary>Gets the <see cref="IAnalysisEngine" /> instance the <see cref="AnalysisEngine" /> instance represents.</summary>
        /// <value>The <see cref="IAnalysisEngine" /> instance.</value>
        public IAnalysisEngine Toolchain
        {
            get { return this.toolchain; }
        }

        /// <summary>Gets the identifier of the <see cref="AnalysisEngine" />.</summary>
        /// <value>The identifier.</value>
        public string Id
        {
            get { return this.id; }
        }

        /// <summary>Gets the name of the <see cref="AnalysisEngine" />.</summary>
        /// <value>The name.</value>
        public string Name
        {
            get { return this.name; }
        }

        /// <summary>Gets the description of the <see cref="AnalysisEngine" />.</summary>
        /// <value>The description.</value>
        public string Description
        {
            get { return this.description; }
        }

        /// <summary>Gets the parameters required to execute the analysis.</summary>
        /// <value>The parameters.</value>
        public ParameterDefinition[] Parameters
        {
            get { return this.parameters; }
        }
    }
}
