/*
 * Models a function parameter as a name and value type paired with a VariableSymbol that carries
 * its location. It is built from a name and type, wraps an existing variable, or is read back from
 * serialized data. When read back, the name and type are validated in turn, and each failure
 * raises an ErrorException located at the parameter or at the bad attribute. When written, the
 * name comes from a "variable-names" function in the serializer context, so the written name can
 * differ from Name.
 */
using Pelrifen.Modularity;
using Pelrifen.Serialization;
using System;

namespace Pelrifen.Expressions {
    public class NamedParameter : ISerializable {

        /// <summary>
        /// Builds a new VariableSymbol from the same name and type; location is not checked for
        /// null.
        /// </summary>
        public NamedParameter(string name, ValueSymbolType type, ILocation location) {
            if(name == null) throw new ArgumentNullException("name");
            if(type == null) throw new ArgumentNullException("type");
            this.name = name;
            this.type = type;
            variable = new VariableSymbol(name, type, false, location);
        }
        /// <summary>
        /// The type is taken from the variable, and name is stored as given without being compared
        /// to the variable.
        /// </summary>
        public NamedParameter(string name, VariableSymbol variable) {
            if(name == null) throw new ArgumentNullException("name");
            if(variable == null) throw new ArgumentNullException("variable");
            if(variable.Type == null) throw new ArgumentException();
            this.name = name;
            this.type = variable.Type;
            this.variable = variable;
        }

        #region ISerializable Members

        public void GetObjectData(ISerializer serializer) {
            // The context must supply a Func<VariableSymbol, string> under "variable-names", or
            // the cast or the call throws.
            serializer.AddValue("name", ((Func<VariableSymbol, string>) serializer.GetContextValue("variable-names"))(variable));
            serializer.AddValue("type", Type);
        }

        /// <summary>
        /// Requires a "document-part" context value; a missing attribute is reported at the
        /// parameter itself.
        /// </summary>
        public NamedParameter(IDeserializer deserializer, Serialization.Location location) {
            IDocumentPart part = (IDocumentPart) deserializer.GetContextValue("document-part");
            SerializationLocation infoLocation = new SerializationLocation(part, location);
            if(!deserializer.HasValue("name")) throw new ErrorException(string.Empty, "A function parameter must have a \"name\" attribute.", infoLocation);
            // Errors about an attribute's content point at the path extended with that attribute's
            // name.
            if(!deserializer.TryGetString("name", out name)) throw new ErrorException(string.Empty, "Error reading the \"name\" attribute of a function parameter.", new SerializationLocation(part, location.PushOnPath("name")));
            if(!SerializationHelpers.IsIdentifier(name)) throw new ErrorException(string.Empty, "Invalid identifier.", new SerializationLocation(part, location.PushOnPath("name")));
            if(!deserializer.HasValue("type")) throw new ErrorException(string.Empty, "A function parameter must have a \"type\" attribute.", infoLocation);
            if(!deserializer.TryGetValue("type", out type)) throw new ErrorException(string.Empty, "Error reading the \"type\" attribute of a function parameter.", new SerializationLocation(part, location.PushOnPath("type")));
            if(type == null) throw new ErrorException(string.Empty, "The \"type\" attribute of a function parameter must not be null.", new SerializationLocation(part, location.PushOnPath("type")));
            // The rebuilt variable takes the location of the whole parameter.
            variable = new VariableSymbol(name, type, false, infoLocation);
        }

        #endregion
        #region ISerializationSurrogate Members

        public Type SerializationType {
            get { return null; }
        }

        /// <summary>
        /// Always throws InvalidOperationException.
        /// </summary>
        public object GetObjectData(Serialization.ContextHandler handler) {
            throw new InvalidOperationException();
        }

        #endregion

        private readonly string name;
        private readonly ValueSymbolType type;
        private readonly VariableSymbol variable;

        public string Name {
            get { return name; }
        }
        public ValueSymbolType Type {
            get { return type; }
        }
        public VariableSymbol Variable {
            get { return variable; }
        }
        /// <summary>
        /// With the second constructor, this is the location of the variable that was passed in.
        /// </summary>
        public ILocation Location {
            get { return variable.Location; }
        }
        public override string ToString() {
            return name;
        }
    }


}
