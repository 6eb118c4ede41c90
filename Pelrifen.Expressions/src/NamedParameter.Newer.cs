/*
 * Represents a named, typed function parameter together with the VariableSymbol that stands for
 * it. An instance can be built from a name and a type, which creates the symbol. It can also be
 * built from a name and an existing symbol, which supplies the type, or read back from serialized
 * data. Reading raises an ErrorException when an attribute is missing, unreadable, not an
 * identifier or null, and the error points at the failing attribute. Writing goes through
 * GetObjectData(ISerializer), which emits the name as resolved through the serializer context,
 * followed by the type.
 */
using Pelrifen.Modularity;
using Pelrifen.Serialization;
using System;
using Type = System.Type;

namespace Pelrifen.Expressions
{
    public class NamedParameter
        : ISerializable
    {
        private readonly string name;
        private readonly ValueSymbolType type;
        /// <summary>
        /// Set by every constructor and never null afterwards. With the symbol constructor it is
        /// the caller's own object, and its name is not checked against the name field.
        /// </summary>
        private readonly VariableSymbol variable;

        #region Constructors

        public NamedParameter(string name, ValueSymbolType type, ILocation location)
        {
            ArgumentNullException.ThrowIfNull(name);
            ArgumentNullException.ThrowIfNull(type);

            this.name = name;
            this.type = type;
            this.variable = new VariableSymbol(name, type, false, false, location);
        }

        public NamedParameter(string name, VariableSymbol variable)
        {
            ArgumentNullException.ThrowIfNull(name);
            ArgumentNullException.ThrowIfNull(variable);

            // Rejects a symbol without a type, so the type field and the Type property are never
            // null.
            if (variable.Type == null)
            {
                throw new ArgumentException();
            }

            this.name = name;
            this.type = variable.Type;
            this.variable = variable;
        }

        #endregion

        #region Serialization

        public void GetObjectData(ISerializer serializer)
        {
            // The written name is not the name field but whatever the Func<VariableSymbol, string>
            // stored in the serializer context under "variable-names" returns for this symbol.
            // That entry must therefore be registered before serializing.
            serializer.AddValue("name", ((Func<VariableSymbol, string>)serializer.GetContextValue("variable-names"))(this.variable));
            serializer.AddValue("type", this.Type);
        }

        public NamedParameter(IDeserializer deserializer, Serialization.Location location)
        {
            // The deserializer context must hold an IDocumentPart under "document-part", because
            // every error location and the symbol's location are built from it.
            IDocumentPart part = (IDocumentPart)deserializer.GetContextValue("document-part");
            // Errors about a missing attribute, and the created symbol itself, use this element
            // location. Errors about a bad value point one step deeper via PushOnPath.
            SerializationLocation ilLocation = new SerializationLocation(part, location);
                
            if (!deserializer.HasValue("name"))
            {
                throw new ErrorException(string.Empty, "A function parameter must have a \"name\" attribute.", ilLocation);
            }

            // The null-forgiving operator only silences nullability analysis. If the read fails
            // the constructor throws, so the field is never left unset.
            if (!deserializer.TryGetString("name", out this.name!))
            {
                throw new ErrorException(string.Empty, "Error reading the \"name\" attribute of a function parameter.", new SerializationLocation(part, location.PushOnPath("name")));
            }
            
            // The name must also pass the identifier check, so a readable but malformed string is
            // still rejected before any symbol is made.
            if (!SerializationHelpers.IsIdentifier(this.name))
            {
                throw new ErrorException(string.Empty, "Invalid identifier.", new SerializationLocation(part, location.PushOnPath("name")));
            }

            if (!deserializer.HasValue("type"))
            {
                throw new ErrorException(string.Empty, "A function parameter must have a \"type\" attribute.", ilLocation);
            }

            if (!deserializer.TryGetValue("type", out this.type!))
            {
                throw new ErrorException(string.Empty, "Error reading the \"type\" attribute of a function parameter.", new SerializationLocation(part, location.PushOnPath("type")));
            }

            // A read can succeed and still yield null. That case is rejected separately so the
            // symbol is never created with a null type.
            if (this.type == null)
            {
                throw new ErrorException(string.Empty, "The \"type\" attribute of a function parameter must not be null.", new SerializationLocation(part, location.PushOnPath("type")));
            }

            this.variable = new VariableSymbol(this.name, this.type, false, false, ilLocation);
        }

        public Type? SerializationType
        {
            get
            {
                return null;
            }
        }

        public object GetObjectData(ContextHandler handler)
        {
            throw new InvalidOperationException();
        }

        #endregion

        #region Properties

        public string Name
        {
            get
            {
                return name;
            }
        }

        public ValueSymbolType Type
        {
            get
            {
                return this.type;
            }
        }

        public VariableSymbol Variable
        {
            get
            {
                return this.variable;
            }
        }

        /// <summary>
        /// Read from the symbol, so with the symbol constructor this is that symbol's location
        /// rather than one given to this class.
        /// </summary>
        public ILocation Location
        {
            get
            {
                return this.variable.Location;
            }
        }

        #endregion

        #region Methods

        public override string ToString()
        {
            return name;
        }

        #endregion
    }
}
