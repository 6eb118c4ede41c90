/*
 * Represents a function declared in a model, built either complete or in two steps. In a
 * prototypes pass, Deserialize reads only the name and return type, creates a bodiless symbol with
 * the three-argument constructor and registers it through the "add-function" context delegate. In
 * a later pass it reads parameters and body, fetches the symbol through "function-lookup" and
 * fills it in with SetParameters and the Body setter, each of which accepts a value only once.
 * Serialization writes name, type, parameters and body, naming variables through a per-function
 * copy of the shared name set.
 */
namespace Pelrifen.Expressions {
    using Pelrifen.Modularity;
    using Pelrifen.Serialization;
    using System;
    using System.Linq;

    /// <summary>
    /// Represents a user-defined function.
    /// </summary>
    public sealed class UserDefinedFunctionSymbol : FunctionSymbol, ISerializable, ISourceElement {
        /// <summary>
        /// Null until set, either by the five-argument constructor or once through Body.
        /// </summary>
        private Expression body;

        /// <summary>
        /// Creates a new instance of the UserDefinedFunctionSymbol class.
        /// </summary>
        /// <param name="name">The name of the function.</param>
        /// <param name="type">The type that the function returns.</param>
        /// <param name="location">The exact location in the source code of the function's declaration.</param>
        public UserDefinedFunctionSymbol(string name, ValueSymbolType type, ILocation location)
            : base(name, type, location) {
            // The body stays null here and can be supplied later through Body.
            if (type == null) {
                throw new ArgumentNullException("type");
            }
            if (location == null) {
                throw new ArgumentNullException("location");
            }
        }

        /// <summary>
        /// Creates a new instance of the UserDefinedFunctionSymbol class.
        /// </summary>
        /// <param name="name">The name of the function.</param>
        /// <param name="type">The type that the function returns.</param>
        /// <param name="parameters">The parameters of the function.</param>
        /// <param name="body">The body of the function.</param>
        /// <param name="location">The exact location in the source code of the function's declaration.</param>
        public UserDefinedFunctionSymbol(string name, ValueSymbolType type, NamedParameter[] parameters, Expression body, ILocation location)
            : base(name, type, parameters, location) {
            if (type == null) {
                throw new ArgumentNullException("type");
            }
            if (parameters == null) {
                throw new ArgumentNullException("parameters");
            }
            if (body == null) {
                throw new ArgumentNullException("body");
            }
            if (location == null) {
                throw new ArgumentNullException("location");
            }
            this.body = body;
        }

        public void GetObjectData(ISerializer serializer) {
            // The written name comes from the "function-names" context delegate, not from Name, so
            // the serializer context decides it.
            var getFunctionName = (Func<UserDefinedFunctionSymbol, string>)serializer.GetContextValue("function-names");
            serializer.AddValue("name", getFunctionName(this));
            serializer.AddValue("type", Type);
            // A clone of the shared "variable-names-set" is used, so names for this function's
            // variables are chosen from a copy. The pushed "variable-names" delegate, which
            // VariableSymbol.GetObjectData reads, applies only inside the using block that writes
            // parameters and body.
            var variableNamesSet = ((UniqueNames<ValueSymbol>)serializer.GetContextValue("variable-names-set")).Clone();
            using (serializer.PushContextValue("variable-names", new Func<VariableSymbol, string>(sym => variableNamesSet.GetName(sym, sym.Name)))) {
                serializer.AddValue("parameters", parameters);
                serializer.AddValue("body", body);
            }
        }

        public static UserDefinedFunctionSymbol Deserialize(IDeserializer deserializer, Location location) {
            var documentPart = (IDocumentPart)deserializer.GetContextValue("document-part");
            var currentLocation = new SerializationLocation(documentPart, location);

            if (!deserializer.HasValue("name")) {
                throw new ErrorException("", "A function must have a \"name\" attribute.", currentLocation);
            }
            string name;
            if (!deserializer.TryGetString("name", out name)) {
                throw new ErrorException("", "Error reading the \"name\" attribute of a function.", new SerializationLocation(documentPart, location.PushOnPath("name")));
            }
            // Names must pass SerializationHelpers.IsIdentifier before either pass continues.
            if (!SerializationHelpers.IsIdentifier(name)) {
                throw new ErrorException("", "Invalid identifier.", new SerializationLocation(documentPart, location.PushOnPath("name")));
            }

            // A missing "functions-prototypes" context value counts as false, so the full pass is
            // the default.
            if (deserializer.HasContextValue("functions-prototypes") && (bool)deserializer.GetContextValue("functions-prototypes")) {
                if (!deserializer.HasValue("type")) {
                    throw new ErrorException("", "A function must have a \"type\" attribute.", currentLocation);
                }
                ValueSymbolType type;
                if (!deserializer.TryGetValue<ValueSymbolType>("type", out type)) {
                    throw new ErrorException("", "Error reading the \"type\" attribute of a function.", new SerializationLocation(documentPart, location.PushOnPath("type")));
                }
                if (type == null) {
                    throw new ErrorException("", "The \"type\" attribute of a function must not be null.", new SerializationLocation(documentPart, location.PushOnPath("type")));
                }
                var symbol = new UserDefinedFunctionSymbol(name, type, currentLocation);
                var addFunction = (Action<UserDefinedFunctionSymbol>)deserializer.GetContextValue("add-function");
                // In this pass any "parameters" or "body" attribute is left unread; the prototype
                // is handed to the "add-function" delegate before being returned.
                addFunction(symbol);
                return symbol;
            }

            // The full pass does not read "type"; the return type is whatever the symbol found
            // through "function-lookup" already has.
            if (!deserializer.HasValue("parameters")) {
                throw new ErrorException("", "A function must have a \"parameters\" attribute.", currentLocation);
            }
            NamedParameter[] parameters;
            if (!deserializer.TryGetValue<NamedParameter[]>("parameters", out parameters)) {
                throw new ErrorException("", "Error reading the \"parameters\" attribute of a function.", new SerializationLocation(documentPart, location.PushOnPath("parameters")));
            }
            if (parameters == null) {
                throw new ErrorException("", "The \"parameters\" attribute of a function must not be null.", new SerializationLocation(documentPart, location.PushOnPath("parameters")));
            }
            if (parameters.Any(ae => ae == null)) {
                throw new ErrorException("", "The \"parameters\" attribute of a function must not contain null.", new SerializationLocation(documentPart, location.PushOnPath("parameters")));
            }
            // ToDictionary throws ArgumentException if two parameters share a name, so duplicate
            // parameter names fail here rather than with an ErrorException.
            var parameterLookup = parameters.ToDictionary(np => np.Name, np => np.Variable);

            if (!deserializer.HasValue("body")) {
                throw new ErrorException("", "A function must have a \"body\" attribute.", currentLocation);
            }
            Expression body;
            // The outer lookup is captured before the push, so the new delegate falls back to it
            // instead of to itself. Inside the body a parameter name shadows any outer variable
            // with the same name; for example, a parameter x hides a model variable x.
            var outerVariableLookup = (Func<string, VariableSymbol>)deserializer.GetContextValue("variable-lookup");
            using (deserializer.PushContextValue("variable-lookup", new Func<string, VariableSymbol>(s => parameterLookup.ContainsKey(s) ? parameterLookup[s] : outerVariableLookup(s)))) {
                if (!deserializer.TryGetValue("body", out body)) {
                    throw new ErrorException("", "Error reading the \"body\" attribute of a function.", new SerializationLocation(documentPart, location.PushOnPath("body")));
                }
                if (body == null) {
                    throw new ErrorException("", "The \"body\" attribute of a function must not be null.", new SerializationLocation(documentPart, location.PushOnPath("body")));
                }
            }

            // The looked-up symbol must not have parameters or a body yet, or SetParameters or
            // Body throws InvalidOperationException.
            var result = ((Func<string, Location, UserDefinedFunctionSymbol>)deserializer.GetContextValue("function-lookup"))(name, currentLocation);
            result.SetParameters(parameters);
            result.Body = body;
            return result;
        }

        /// <summary>
        /// This type is written only through GetObjectData(ISerializer); the handler-based overload
        /// below throws.
        /// </summary>
        public Type SerializationType {
            get { return null; }
        }

        public object GetObjectData(ContextHandler handler) {
            throw new InvalidOperationException();
        }

        public void SetParameters(NamedParameter[] values) {
            if (values == null) {
                throw new ArgumentNullException("values");
            }
            // Parameters can be set only while the inherited parameters field is null; any later
            // call throws.
            if (this.parameters != null) {
                throw new InvalidOperationException();
            }
            this.parameters = values;
        }

        public Expression Body {
            get { return body; }
            set {
                if (value == null) {
                    throw new ArgumentNullException("value");
                }
                // Write-once like SetParameters: null throws ArgumentNullException and a second
                // assignment throws InvalidOperationException.
                if (body != null) {
                    throw new InvalidOperationException();
                }
                body = value;
            }
        }
    }
}
