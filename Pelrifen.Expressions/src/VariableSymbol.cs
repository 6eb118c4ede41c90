/*
 * Describes a named variable with a type, a transient flag, an observable flag and an optional
 * comment. Serialization writes name, type and the optional transient flag, initial value and
 * comment, taking the name and initial value from delegates in the serializer context rather than
 * from the symbol. Deserialize reads the same attributes and requires any initial value to be
 * constant. It then registers the new variable together with that initial value through the
 * "add-variable" context delegate.
 */
namespace Pelrifen.Expressions {
    using Pelrifen.Modularity;
    using Pelrifen.Serialization;
    using System;

    /// <summary>
    /// Represents a model variable or the index variable of an array comprehension.
    /// </summary>
    public sealed class VariableSymbol : ValueSymbol, ISerializable {
        private readonly bool isTransient;
        private readonly bool isObservable;

        /// <summary>
        /// Shortcut that sets isObservable to false.
        /// </summary>
        public VariableSymbol(string name, ValueSymbolType type, bool isTransient, ILocation location, string comment = null)
            : this(name, type, isTransient, false, location, comment) {
        }

        public VariableSymbol(string name, ValueSymbolType type, bool isTransient, bool isObservable, ILocation location, string comment = null)
            : base(name, type, location, comment) {
            this.isTransient = isTransient;
            this.isObservable = isObservable;
        }

        public Type SerializationType {
            get { return null; }
        }

        public object GetObjectData(ContextHandler handler) {
            throw new InvalidOperationException();
        }

        public void GetObjectData(ISerializer serializer) {
            // The symbol holds no initial value, so the "initial-values" delegate supplies it, and
            // "variable-names" gives the written name. Inside a user-defined function, that
            // delegate is the one UserDefinedFunctionSymbol pushes.
            var initialValues = (Func<VariableSymbol, Expression>)serializer.GetContextValue("initial-values");
            var getVariableName = (Func<VariableSymbol, string>)serializer.GetContextValue("variable-names");
            var initialValue = initialValues(this);
            serializer.AddValue("name", getVariableName(this));
            serializer.AddValue("type", Type);
            // Optional attributes are written only when they differ from what Deserialize assumes
            // when they are absent: transient false, no initial value, no comment. IsObservable is
            // never written.
            if (isTransient) {
                serializer.AddValue("transient", true);
            }
            if (initialValue != null) {
                serializer.AddValue("initial-value", initialValue);
            }
            if (Comment != null) {
                serializer.AddValue("comment", Comment);
            }
        }

        public static VariableSymbol Deserialize(IDeserializer deserializer, Location location) {
            var documentPart = (IDocumentPart)deserializer.GetContextValue("document-part");
            var currentLocation = new SerializationLocation(documentPart, location);

            if (!deserializer.HasValue("name")) {
                throw new ErrorException("", "A variable must have a \"name\" attribute.", new SerializationLocation(documentPart, location));
            }
            string name;
            if (!deserializer.TryGetString("name", out name)) {
                throw new ErrorException("", "Error reading the \"name\" attribute of a variable.", new SerializationLocation(documentPart, location.PushOnPath("name")));
            }
            if (!SerializationHelpers.IsIdentifier(name)) {
                throw new ErrorException("", "Invalid identifier.", new SerializationLocation(documentPart, location.PushOnPath("name")));
            }
            // Name and type are required. An absence is reported at the variable's own location,
            // and a bad value at the attribute's path.
            if (!deserializer.HasValue("type")) {
                throw new ErrorException("", "A variable must have a \"type\" attribute.", new SerializationLocation(documentPart, location));
            }
            ValueSymbolType type;
            if (!deserializer.TryGetValue<ValueSymbolType>("type", out type)) {
                throw new ErrorException("", "Error reading \"type\" attribute of a variable.", new SerializationLocation(documentPart, location.PushOnPath("type")));
            }
            if (type == null) {
                throw new ErrorException("", "The \"type\" attribute of a variable must not be null.", new SerializationLocation(documentPart, location.PushOnPath("type")));
            }
            bool isTransient = false;
            // An absent "transient" leaves the flag false, matching the serializer, which omits it
            // when false.
            if (deserializer.HasValue("transient")) {
                if (!deserializer.TryGetBoolean("transient", out isTransient)) {
                    throw new ErrorException("", "Error reading \"transient\" attribute of a variable.", new SerializationLocation(documentPart, location.PushOnPath("transient")));
                }
            }
            Expression initialValue = null;
            if (deserializer.HasValue("initial-value")) {
                if (!deserializer.TryGetValue<Expression>("initial-value", out initialValue)) {
                    throw new ErrorException("", "Error reading the \"initial-value\" attribute of a variable.", new SerializationLocation(documentPart, location.PushOnPath("initial-value")));
                }
                if (initialValue == null) {
                    throw new ErrorException("", "The \"initial-value\" attribute of a variable must not be null.", new SerializationLocation(documentPart, location.PushOnPath("initial-value")));
                }
                // Reading succeeds before this check, so an expression can be well formed and
                // still be rejected here.
                if (!initialValue.IsConstant) {
                    throw new ErrorException("", "The initial value of a variable must be a constant expression.", new SerializationLocation(documentPart, location.PushOnPath("initial-value")));
                }
            }
            string comment = null;
            if (deserializer.HasValue("comment")) {
                if (!deserializer.TryGetString("comment", out comment)) {
                    throw new ErrorException("", "Error reading the \"comment\" attribute of an assignment.", new SerializationLocation(documentPart, location.PushOnPath("comment")));
                }
                if (comment == null) {
                    throw new ErrorException("", "The \"comment\" attribute of an assignment must not be null.", new SerializationLocation(documentPart, location.PushOnPath("comment")));
                }
            }
            // Uses the constructor without isObservable, so every deserialized variable has
            // IsObservable false. The initial value, possibly null, is passed to "add-variable"
            // rather than stored on the symbol.
            var result = new VariableSymbol(name, type, isTransient, currentLocation, comment);
            var addVariable = (Action<VariableSymbol, Expression>)deserializer.GetContextValue("add-variable");
            addVariable(result, initialValue);
            return result;
        }

        /// <summary>
        /// Gets the a value indicating whether the variable needs to be restored after a simulation.
        /// </summary>
        public bool IsTransient {
            // Set only at construction; Deserialize takes it from the optional "transient"
            // attribute.
            get { return isTransient; }
        }

        /// <summary>
        /// Gets a value indicating whether the variable can be observed in a partially observable model.
        /// </summary>
        public bool IsObservable {
            get { return isObservable; }
        }
    }
}
