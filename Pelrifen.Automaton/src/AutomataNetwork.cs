/*
 * Holds a JANI automata network, meaning its model-level declarations plus an automata
 * composition, and converts it to and from the serializer's key/value form. The deserializing
 * constructor reads attributes in a fixed order: actions, constants, datatypes, variables,
 * functions, initial restriction, properties, automata, system. As it reads, it fills name tables
 * that it exposes as context callbacks, so later parts can resolve names declared by earlier ones.
 * Variable initial values read from the input are folded into the initial-states restriction.
 * DissectInitialStatesRestriction later splits that conjunction back into per-variable values,
 * both for writing and for GetGlobalInitialValues. RefineModelTypeAndFeatures scans automata,
 * variables and expressions to infer the model type and feature flags, and returns a new network
 * carrying them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Automaton
{
    /// <summary>
    /// Class representing an automata network, that is, a JANI model consisting of automata.
    /// </summary>
    public sealed class AutomataNetwork : ISerializable
    {
        /// <summary>
        /// JANI version of the model.
        /// </summary>
        private readonly int janiVersion;

        /// <summary>
        /// Name of the model.
        /// </summary>
        private readonly string name;

        /// <summary>
        /// Model metadata.
        /// </summary>
        private readonly Metadata metadata;

        /// <summary>
        /// Model type.
        /// </summary>
        private readonly ModelType modelType;

        /// <summary>
        /// Model features.
        /// </summary>
        private readonly ModelFeatures modelFeatures;

        /// <summary>
        /// Array of edge labels.
        /// </summary>
        private readonly EdgeLabel[] edgeLabels;

        /// <summary>
        /// Array of constants.
        /// </summary>
        private readonly ConstantSymbol[] constants;
        
        /// <summary>
        /// Array of type declarations.
        /// </summary>
        private readonly Datatype[] datatypes;

        /// <summary>
        /// Array of global variables.
        /// </summary>
        private readonly VariableSymbol[] globalVariables;

        /// <summary>
        /// Array of global functions.
        /// </summary>
        private readonly UserDefinedFunctionSymbol[] globalFunctions;
        
        /// <summary>
        /// Expression encoding the initial model states.
        /// </summary>
        private readonly CommentedExpression initialStatesRestriction;

        /// <summary>
        /// Array of properties.
        /// </summary>
        private readonly Property[] properties;

        /// <summary>
        /// Automata composition.
        /// </summary>
        private readonly AutomataComposition automataComposition;
        
        /// <summary>
        /// Model location (or null).
        /// </summary>
        private readonly ILocation location;

        /// <summary>
        /// Lazy initializer for the IsPartiallyObservable property.
        /// </summary>
        private bool? isPartiallyObservable;

        /// <summary>
        /// Creates a new automata network.
        /// </summary>
        /// <param name="janiVersion">JANI version.</param>
        /// <param name="name">Name of the model.</param>
        /// <param name="metadata">Model metadata.</param>
        /// <param name="modelType">Model type.</param>
        /// <param name="modelFeatures">Model features.</param>
        /// <param name="edgeLabels">Array of edge labels.</param>
        /// <param name="constants">Array of constants.</param>
        /// <param name="globalVariables">Array of global variables.</param>
        /// <param name="initialStatesRestriction">Expression encoding the initial model states.</param>
        /// <param name="datatypes">Array of type declarations.</param>
        /// <param name="globalFunctions">Array of global functions.</param>
        /// <param name="properties">Array of properties.</param>
        /// <param name="automataComposition">Automata composition.</param>
        /// <param name="location">Location of the model (or null).</param>
        public AutomataNetwork(int janiVersion, string name, Metadata metadata, ModelType modelType, ModelFeatures modelFeatures,
            EdgeLabel[] edgeLabels, ConstantSymbol[] constants, VariableSymbol[] globalVariables,
            CommentedExpression initialStatesRestriction, Datatype[] datatypes, UserDefinedFunctionSymbol[] globalFunctions,
            Property[] properties, AutomataComposition automataComposition, ILocation location)
        {
            // Every reference argument is rejected when null, including location. As a result, a
            // network built through this constructor holds no null reference field; only the
            // isPartiallyObservable cache starts out without a value.
            ArgumentNullException.ThrowIfNull(name);
            ArgumentNullException.ThrowIfNull(metadata);
            ArgumentNullException.ThrowIfNull(edgeLabels);
            ArgumentNullException.ThrowIfNull(constants);
            ArgumentNullException.ThrowIfNull(datatypes);
            ArgumentNullException.ThrowIfNull(globalVariables);
            ArgumentNullException.ThrowIfNull(globalFunctions);
            ArgumentNullException.ThrowIfNull(initialStatesRestriction);
            ArgumentNullException.ThrowIfNull(properties);
            ArgumentNullException.ThrowIfNull(automataComposition);
            ArgumentNullException.ThrowIfNull(location);

            // The arrays are stored as given, not copied. Later changes the caller makes to their
            // elements show through the properties and affect every derived result, such as
            // AllExpressions or RefineModelTypeAndFeatures.
            this.janiVersion = janiVersion;
            this.name = name;
            this.metadata = metadata;
            this.modelType = modelType;
            this.modelFeatures = modelFeatures;
            this.edgeLabels = edgeLabels;
            this.constants = constants;
            this.globalVariables = globalVariables;
            this.initialStatesRestriction = initialStatesRestriction;
            this.datatypes = datatypes; 
            this.globalFunctions = globalFunctions;
            this.properties = properties;
            this.automataComposition = automataComposition;
            this.location = location;

            // Distinct compares the automaton objects referenced by the composition entries, using
            // the default equality comparer of Automaton. Example: a composition of three entries
            // naming only two distinct automata gives a distinct count of 2 against a length of 3,
            // and the constructor throws.
            if (automataComposition.Automata.Select(ar => ar.Automaton).Distinct().Count() != automataComposition.Automata.Length)
            {
                throw new ArgumentException("Multiple references to the same automaton in the automata composition are not yet supported.");
            }
        }

        /// <summary>
        /// Gets the serialization data for this object.
        /// </summary>
        /// <param name="serializer">Serializer.</param>
        public void GetObjectData(ISerializer serializer)
        {
            // jani-version, name and type are written unconditionally. Metadata and features are
            // written only when they carry something, which matches the deserializing constructor,
            // where both attributes are optional.
            serializer.AddValue("jani-version", janiVersion);
            serializer.AddValue("name", name);

            if (!metadata.IsEmpty)
            {
                serializer.AddValue("metadata", metadata);
            }

            // The enum is turned into its JANI string by ModelTypeHelper, the counterpart of the
            // ModelTypeHelper.TryParse call used when the type attribute is read.
            serializer.AddValue("type", ModelTypeHelper.ToString(modelType));

            if (modelFeatures != ModelFeatures.None)
            {
                serializer.AddValue("features", ModelFeaturesHelper.ToArray(modelFeatures));
            }

            // Splits the stored restriction into per-variable values for the global variables and
            // a remaining conjunction. The values reach variable serialization through the
            // initial-values callback below, and only the remainder may be written as
            // restrict-initial. Example: x = 0 ∧ y > 2 with globals x and y gives {x: 0} and the
            // remainder y > 2.
            DissectInitialStatesRestriction(initialStatesRestriction, globalVariables, out var initialStatesLookup, out var remainingInitialStatesRestriction);

            // One name set per kind of declaration, created anew on every call, so names handed
            // out in one serialization do not carry over to the next. Constants and variables both
            // ask variableNamesSet, so they share a single name space.
            var variableNamesSet = new UniqueNames<ValueSymbol>();
            var automataNamesSet = new UniqueNames<Automaton>();
            var actionNamesSet = new UniqueNames<EdgeLabel>();
            var datatypeNamesSet = new UniqueNames<Datatype>();
            var functionNamesSet = new UniqueNames<UserDefinedFunctionSymbol>();
            var propertyNamesSet = new UniqueNames<Property>();

            // The pushes are scoped by using statements and disposed in reverse order when the
            // block ends. The callbacks capture the name sets and initialStatesLookup created
            // above. For a variable without an extracted value, the initial-values callback
            // returns null.
            using (serializer.PushContextValue("model-type", modelType))
            using (serializer.PushContextValue("variable-names-set", variableNamesSet))
            using (serializer.PushContextValue("function-names-set", functionNamesSet))
            using (serializer.PushContextValue("constant-names", new Func<ConstantSymbol, string>(sym => variableNamesSet.GetName(sym, sym.Name))))
            using (serializer.PushContextValue("variable-names", new Func<VariableSymbol, string>(sym => variableNamesSet.GetName(sym, sym.Name))))
            using (serializer.PushContextValue("initial-values", new Func<VariableSymbol, Expression?>(sym =>
                initialStatesLookup.TryGetValue(sym, out var initialValue) ? initialValue : null)))
            using (serializer.PushContextValue("automaton-names", new Func<Automaton, string>(a => automataNamesSet.GetName(a, a.Name))))
            using (serializer.PushContextValue("action-names", new Func<EdgeLabel, string>(el => actionNamesSet.GetName(el, el.Name))))
            using (serializer.PushContextValue("datatype-names", new Func<Datatype, string>(el => datatypeNamesSet.GetName(el, el.Name))))
            using (serializer.PushContextValue("function-names", new Func<UserDefinedFunctionSymbol, string>(el => functionNamesSet.GetName(el, el.Name))))
            using (serializer.PushContextValue("property-names", new Func<Property, string>(p => propertyNamesSet.GetName(p, p.Name))))
            {
                // The refmode flag stays true for every entry written below except the datatypes
                // array, which is written inside its own nested push that sets the flag to false.
                using (serializer.PushContextValue("datatypes-refmode", true))
                // first to prevent value symbols (e.g., constants) referencing not yet serialized datatypes
                {
                    // Each optional array is written only when it is non-empty. This matches the
                    // reader, which substitutes an empty array when the attribute is absent.
                    if (edgeLabels.Length > 0)
                    {
                        serializer.AddValue("actions", edgeLabels);
                    }

                    if (constants.Length > 0)
                    {    
                        serializer.AddValue("constants", constants);
                    }

                    if (datatypes.Length > 0)
                    {
                        // The nested push overrides the outer true value only while the datatypes
                        // array itself is written; constants before it and variables after it see
                        // true again.
                        using (serializer.PushContextValue("datatypes-refmode", false))
                        {
                            serializer.AddValue("datatypes", datatypes);
                        }
                    }

                    if (globalVariables.Length > 0)
                    {
                        serializer.AddValue("variables", globalVariables);
                    }

                    if (globalFunctions.Length > 0)
                    {
                        serializer.AddValue("functions", globalFunctions);
                    }

                    // The remainder is null when every global variable received a value and
                    // nothing else was left. It is the literal true when some variable has no
                    // value but no other clause remained. In both cases nothing is written, and on
                    // reading the restriction is rebuilt from the variables' initial values alone.
                    if (remainingInitialStatesRestriction is not null && !BooleanValue.True.Equals(remainingInitialStatesRestriction.Expression))
                    {
                        serializer.AddValue("restrict-initial", remainingInitialStatesRestriction);
                    }

                    if (properties.Length > 0)
                    {
                        serializer.AddValue("properties", properties);
                    }

                    // Only distinct automaton objects are listed, so each automaton appears once
                    // in the output regardless of how many composition entries use it.
                    serializer.AddValue("automata", automataComposition.Automata.Select(ar => ar.Automaton).Distinct());
                    // The system is written last, after the automata and every declaration it
                    // might name.
                    serializer.AddValue("system", automataComposition);
                }
            }
        }
        
        /// <summary>
        /// Returns an entry for every global variable, with null where no single value can be given
        /// on its own, and passes back the restriction that must still hold on the initial state.
        /// An extracted value is kept only if its variable does not occur in the remainder.
        /// Otherwise its equality is moved back into the remainder and the entry becomes null.
        /// </summary>
        public Dictionary<VariableSymbol, Expression?> GetGlobalInitialValues(out CommentedExpression? remainingInitialValuesRestriction)
        {
            DissectInitialStatesRestriction(initialStatesRestriction, globalVariables, out var initialStatesLookup, out remainingInitialValuesRestriction);

            // expression accumulates the result. It starts as the dissected remainder, which can
            // be null, the literal true, or a conjunction of leftover clauses.
            var expression = remainingInitialValuesRestriction?.Expression;
            
            // Every variable referenced anywhere in the remainder. The set is empty when there is
            // no remainder, in which case every extracted value is kept.
            var freeVariables = expression is not null
                ? expression.Descendants.OfType<VariableReference>().Select(vr => vr.Variable).ToHashSet()
                : [];

            foreach (var gv in globalVariables)
            {
                // Variables without an extracted value get an explicit null entry. Since the
                // dissection only records listed variables, the keys end up being exactly the
                // global variables.
                if (!initialStatesLookup.TryGetValue(gv, out var initializer))
                {
                    initialStatesLookup.Add(gv, null);
                }
                else if (freeVariables.Contains(gv))
                {
                    // Example: the restriction x = 1 ∧ y = 2 ∧ x < y with globals x and y dissects
                    // into {x: 1, y: 2} and the remainder x < y. Both variables occur there, so
                    // the result is {x: null, y: null} with the remainder (x < y ∧ x = 1) ∧ y = 2,
                    // assuming x precedes y in globalVariables.
                    var newAssignment = new Equal(new VariableReference(gv, gv.Location), initializer);
                    expression = expression is null ? newAssignment : BooleanAnd.Combine(expression, newAssignment);
                    // The entry is set to null rather than removed, which keeps a key for every
                    // global variable. The loop iterates the array, not the dictionary, so
                    // changing an entry here is allowed.
                    initialStatesLookup[gv] = null;
                }
            }

            // A new CommentedExpression is built because expression may have grown. The source
            // location and comment come from the dissected remainder and are null when there was
            // none.
            remainingInitialValuesRestriction = expression is null ? null : new CommentedExpression(expression, remainingInitialValuesRestriction?.SourceLocation, remainingInitialValuesRestriction?.Comment);
            return initialStatesLookup;
        }
        
        /// <summary>
        /// Converts the restriction into CNF clauses. Each clause that fixes one of the given
        /// variables becomes a lookup entry, and all other clauses are conjoined into the
        /// remainder. Recognised forms are v = e, e = v (after flipping), v, and ¬v, for a variable
        /// v in variables. Only the first such clause per variable is used; later ones stay in the
        /// remainder.
        /// </summary>
        internal static void DissectInitialStatesRestriction(CommentedExpression initialStatesRestriction, VariableSymbol[] variables, out Dictionary<VariableSymbol, Expression?> initialStatesLookup, out CommentedExpression? remainingInitialStatesRestriction)
        { 
            // Keys are limited to variables contained in the variables argument, so callers can
            // pass only global variables and leave automaton variables in the remainder.
            Dictionary<VariableSymbol, Expression?> lookup = new Dictionary<VariableSymbol, Expression?>();
            
            // Dissect initial states restriction
            Expression? remainingInitialStates = null;
            // Clauses are handled in the order returned by NormalForms.ToCNFClauses. That order
            // decides which of two clauses for the same variable becomes its value.
            var initialStatesExpressions = NormalForms.ToCNFClauses(initialStatesRestriction.Expression);
            foreach (var exp in initialStatesExpressions)
            {
                // A literal true clause adds no constraint and is dropped, so it never reaches the
                // remainder.
                if (BooleanValue.True.Equals(exp))
                {
                    continue;
                }
                if (exp is Equal eq)
                {
                    // For e = v the sides are swapped so the variable is on the left. The swap
                    // also happens when neither side is a variable; in that case the test below
                    // fails, and the unchanged original clause continues to the later checks.
                    if (eq.Left is not VariableReference)
                    {
                        eq = (Equal) eq.Flip();
                    }

                    // An equality on a variable outside the array, or on one already recorded,
                    // falls through. Example: x = 1 followed by x = 2 records 1, and x = 2 ends up
                    // in the remainder.
                    if (eq.Left is VariableReference vr && !lookup.ContainsKey(vr.Variable) && variables.Contains(vr.Variable))
                    {
                        lookup.Add(vr.Variable, eq.Right);
                        continue;
                    }
                }

                // A bare boolean variable v is recorded as the value true and ¬v as false. The new
                // BooleanValue takes the clause's own location.
                var not = exp as BooleanNot;
                if ((not is null ? exp : not.Expression) is VariableReference vr2 && !lookup.ContainsKey(vr2.Variable) && variables.Contains(vr2.Variable))
                {
                    lookup.Add(vr2.Variable, new BooleanValue(not is null, exp.Location));
                    continue;
                }
                
                // Anything else is conjoined into the remainder in clause order, including
                // constraints between variables such as x < y and repeated or unlisted
                // assignments.
                remainingInitialStates = remainingInitialStates is null ? exp : BooleanAnd.Combine(remainingInitialStates, exp);
            }
            
            // All is true for an empty variables array. With no variables, therefore, a remainder
            // that is just true or absent becomes null.
            if (variables.All(v => lookup.ContainsKey(v)))
            {
                if (remainingInitialStates is null || BooleanValue.True.Equals(remainingInitialStates))
                {
                    // Every variable is fixed and nothing but true remains, so no restriction is
                    // needed; null marks this fully determined case.
                    remainingInitialStates = null;
                }
            }
            else if (remainingInitialStates is null)
            {
                // Some variable has no value and no clause remained, so the remainder becomes the
                // literal true, located at the restriction's source. This keeps it distinct from
                // null, which marks the fully determined case.
                remainingInitialStates = new BooleanValue(true, initialStatesRestriction.SourceLocation);
            }

            initialStatesLookup = lookup;
            // The remainder reuses the original restriction's source location and comment,
            // whichever clauses it ended up with.
            remainingInitialStatesRestriction = remainingInitialStates is null ? null : new CommentedExpression(remainingInitialStates, initialStatesRestriction.SourceLocation, initialStatesRestriction.Comment);
        }


        /// <summary>
        /// Creates a new automata network for deserialization purposes.
        /// </summary>
        /// <param name="deserializer">Deserializer.</param>
        /// <param name="location">Deserialization location.</param>
        public AutomataNetwork(IDeserializer deserializer, Serialization.Location location)
        {
            // The document part from the context, combined with the path extended by model, forms
            // this.location. Errors about missing attributes are reported there. Errors about a
            // present but unreadable or invalid attribute extend the path further with that
            // attribute's name.
            var documentPart = (IDocumentPart)deserializer.GetContextValue("document-part");
            location = location.PushOnPath("model");
            this.location = new SerializationLocation(documentPart, location);

            if (!deserializer.HasValue("jani-version"))
            {
                throw new ErrorException(string.Empty, "The model must have a \"jani-version\" attribute.", this.location);
            }
            if (!deserializer.TryGetInt32("jani-version", out this.janiVersion))
            {
                throw new ErrorException(string.Empty, "Error reading the \"jani-version\" attribute of the model.", new SerializationLocation(documentPart, location.PushOnPath("jani-version")));
            }
            // Only version 1 is accepted. Any other integer is reported at the jani-version
            // attribute.
            if (janiVersion != 1)
            {
                throw new ErrorException(string.Empty, "Unsupported jani-model version.", new SerializationLocation(documentPart, location.PushOnPath("jani-version")));
            }

            if (!deserializer.HasValue("name"))
            {
                throw new ErrorException(string.Empty, "The model must have a \"name\" attribute.", this.location);
            }
            if (!deserializer.TryGetString("name", out this.name))
            {
                throw new ErrorException(string.Empty, "Error reading the \"name\" attribute of the model.", new SerializationLocation(documentPart, location.PushOnPath("name")));
            }
            // A null name is rejected even when the read reports success. The same sequence of
            // presence, read and null checks recurs for the other mandatory and optional
            // attributes below.
            if (name is null)
            {
                throw new ErrorException(string.Empty, "The \"name\" attribute of the model must not be null.", new SerializationLocation(documentPart, location.PushOnPath("name")));
            }
            // metadata is optional and falls back to Metadata.Empty when the attribute is absent.
            if (!deserializer.HasValue("metadata"))
            {
                this.metadata = Metadata.Empty;
            }
            else
            {
                if (!deserializer.TryGetValue<Metadata>("metadata", out this.metadata))
                {
                    throw new ErrorException(string.Empty, "Error reading the \"metadata\" attribute of the model.", new SerializationLocation(documentPart, location.PushOnPath("metadata")));
                }
                if (metadata is null)
                {
                    throw new ErrorException(string.Empty, "The \"metadata\" attribute of the model must not be null.", new SerializationLocation(documentPart, location.PushOnPath("metadata")));
                }
            }

            if (!deserializer.HasValue("type"))
            {
                throw new ErrorException(string.Empty, "The model must have a \"type\" attribute.", this.location);
            }
            if (!deserializer.TryGetString("type", out string? type))
            {
                throw new ErrorException(string.Empty, "Error reading the \"type\" attribute of the model.", new SerializationLocation(documentPart, location.PushOnPath("type")));
            }
            // The string must parse to a ModelType; anything the helper rejects is reported at the
            // type attribute.
            if (!ModelTypeHelper.TryParse(type, out this.modelType))
            {
                throw new ErrorException(string.Empty, "Invalid value for the \"type\" attribute of the model.", new SerializationLocation(documentPart, location.PushOnPath("type")));
            }

            // Without a features attribute, modelFeatures keeps the default value of its enum
            // type.
            if (deserializer.HasValue("features"))
            {
                if (!deserializer.TryGetValue("features", out string[]? features))
                {
                    throw new ErrorException(string.Empty, "Error reading the \"features\" attribute of the model.", new SerializationLocation(documentPart, location.PushOnPath("features")));
                }
                if (!ModelFeaturesHelper.TryParse(features, out this.modelFeatures))
                {
                    throw new ErrorException(string.Empty, "Invalid value for the \"features\" attribute of the model.", new SerializationLocation(documentPart, location.PushOnPath("features")));
                }
            }

            // Name tables filled while declarations are read. The context callbacks below read
            // from them, so a name can be resolved only after the declaration that adds it has
            // been read.
            var actionLookup = new Dictionary<string, EdgeLabel>();
            var variableLookup = new Dictionary<string, VariableSymbol>();
            var constantLookup = new Dictionary<string, ConstantSymbol>();
            var automatonLookup = new Dictionary<string, Automaton>();
            var datatypeLookup = new Dictionary<string, Datatype>();
            var functionLookup = new Dictionary<string, UserDefinedFunctionSymbol>();

            // Variable and constant lookups return null for an unknown name and leave the reaction
            // to their caller. Action, automaton, datatype and function lookups throw an
            // ErrorException at the location they are given. The callbacks capture the
            // dictionaries themselves, so entries added later in this block are visible to them.
            using (deserializer.PushContextValue("model-type", modelType))
            using (deserializer.PushContextValue("variable-lookup", new Func<string, VariableSymbol?>(s => variableLookup.TryGetValue(s, out var symbol) ? symbol : null)))
            using (deserializer.PushContextValue("constant-lookup", new Func<string, ConstantSymbol?>(s => constantLookup.TryGetValue(s, out var symbol) ? symbol : null)))
            using (deserializer.PushContextValue("action-lookup", new Func<string, Serialization.Location, EdgeLabel>((s, l) => actionLookup.TryGetValue(s, out var symbol) ? symbol : throw new ErrorException(string.Empty, "Reference to undeclared action \"" + s + "\".", new SerializationLocation(documentPart, l)))))
            using (deserializer.PushContextValue("automaton-lookup", new Func<string, Serialization.Location, Automaton>((s, l) => automatonLookup.TryGetValue(s, out var automaton) ? automaton : throw new ErrorException(string.Empty, "Reference to undeclared automaton \"" + s + "\".", new SerializationLocation(documentPart, l)))))
            using (deserializer.PushContextValue("datatype-lookup", new Func<string, Serialization.Location, Datatype>((s, l) => datatypeLookup.TryGetValue(s, out var datatype) ? datatype : throw new ErrorException(string.Empty, "Reference to undeclared datatype \"" + s + "\".", new SerializationLocation(documentPart, l)))))
            using (deserializer.PushContextValue("function-lookup", new Func<string, Serialization.Location, UserDefinedFunctionSymbol>((s, l) => functionLookup.TryGetValue(s, out var function) ? function : throw new ErrorException(string.Empty, "Reference to undeclared function \"" + s + "\".", new SerializationLocation(documentPart, l)))))
            {
                // Actions are read first and registered right after reading, before any later
                // attribute that may look them up.
                if (!deserializer.HasValue("actions"))
                {
                    this.edgeLabels = Array.Empty<EdgeLabel>();
                }
                else
                {
                    if (!deserializer.TryGetValue("actions", out this.edgeLabels))
                    {
                        throw new ErrorException(string.Empty, "Error reading the \"actions\" attribute of the model.", new SerializationLocation(documentPart, location.PushOnPath("actions")));
                    }
                    if (edgeLabels is null)
                    {
                        throw new ErrorException(string.Empty, "The \"actions\" attribute of the model must not be null.", new SerializationLocation(documentPart, location.PushOnPath("actions")));
                    }
                    // ContainsNull rejects arrays with null entries before the loop below reads
                    // label.Name.
                    if (edgeLabels.ContainsNull())
                    {
                        throw new ErrorException(string.Empty, "The \"actions\" attribute of the model must not contain null.", new SerializationLocation(documentPart, location.PushOnPath("actions")));
                    }
                    foreach (var label in edgeLabels)
                    {
                        // A repeated action name is reported at the location of the repeated
                        // label.
                        if (actionLookup.ContainsKey(label.Name))
                        {
                            throw new ErrorException(string.Empty, "Redeclaration of action \"" + label.Name + "\".", label.Location);
                        }
                        actionLookup.Add(label.Name, label);
                    }
                }

                if (!deserializer.HasValue("constants"))
                {
                    this.constants = Array.Empty<ConstantSymbol>();
                }
                else
                {
                    // Constants are registered not after reading but through the add-constant
                    // callback, which the deserializer can invoke for each constant while the
                    // array is read. A repeated name throws at that constant's location.
                    using (deserializer.PushContextValue("add-constant", new Action<ConstantSymbol>(sym => { 
                        if (constantLookup.ContainsKey(sym.Name))
                        {
                            throw new ErrorException(string.Empty, "Redeclaration of constant \"" + sym.Name + "\".", sym.Location);
                        }
                        constantLookup.Add(sym.Name, sym);
                    })))
                    {
                        if (!deserializer.TryGetValue("constants", out this.constants))
                        {
                            throw new ErrorException(string.Empty, "Error reading the \"constants\" attribute of the model.", new SerializationLocation(documentPart, location.PushOnPath("constants")));
                        }
                        if (constants is null)
                        {
                            throw new ErrorException(string.Empty, "The \"constants\" attribute of the model must not be null.", new SerializationLocation(documentPart, location.PushOnPath("constants")));
                        }
                        if (constants.ContainsNull())
                        {
                            throw new ErrorException(string.Empty, "The \"constants\" attribute of the model must not contain null.", new SerializationLocation(documentPart, location.PushOnPath("constants")));
                        }
                    }
                }

                if (!deserializer.HasValue("datatypes"))
                {
                    this.datatypes = Array.Empty<Datatype>();
                }
                else
                {
                    // Datatypes are read in two passes. The first runs with datatypes-prototypes
                    // pushed as true and registers each name through add-datatype, so every
                    // datatype name is in the table before the second read.
                    using (deserializer.PushContextValue("datatypes-prototypes", true))
                    using (deserializer.PushContextValue("add-datatype", new Action<Datatype>(datatype =>
                    {
                        if (datatypeLookup.ContainsKey(datatype.Name))
                        {
                            throw new ErrorException(string.Empty, "Redeclaration of datatype \"" + datatype.Name + "\".", datatype.Location);
                        }
                        datatypeLookup.Add(datatype.Name, datatype);
                    })))
                    {
                        if (!deserializer.TryGetValue("datatypes", out this.datatypes))
                        {
                            throw new ErrorException(string.Empty, "Error reading the \"datatypes\" attribute of the model.", new SerializationLocation(documentPart, location.PushOnPath("datatypes")));
                        }
                        if (datatypes is null)
                        {
                            throw new ErrorException(string.Empty, "The \"datatypes\" attribute of the model must not be null.", new SerializationLocation(documentPart, location.PushOnPath("datatypes")));
                        }
                        if (datatypes.ContainsNull())
                        {
                            throw new ErrorException(string.Empty, "The \"datatypes\" attribute of the model must not contain null.", new SerializationLocation(documentPart, location.PushOnPath("datatypes")));
                        }
                    }
                    // The result of this second read is discarded; this.datatypes keeps the array
                    // from the first read. This read runs outside the prototypes and add-datatype
                    // scopes.
                    deserializer.GetValue<Datatype[]>("datatypes"); // Read datatypes a second time to complete recursive datatypes
                }

                // Collects a conjunction of v = initial for every global variable declared with an
                // initial value, in declaration order. It stays null when none has one.
                Expression? variableInitialValues = null;

                if (!deserializer.HasValue("variables"))
                {
                    this.globalVariables = Array.Empty<VariableSymbol>();
                }
                else
                {
                    // Besides registering the name, the callback turns an initial value into an
                    // equality located at that value. Example: x with initial 0 and y with initial
                    // 1 give x = 0 ∧ y = 1.
                    using (deserializer.PushContextValue("add-variable", new Action<VariableSymbol, Expression?>((sym, initialValue) => { 
                        if (variableLookup.ContainsKey(sym.Name))
                        {
                            throw new ErrorException(string.Empty, "Redeclaration of variable \"" + sym.Name + "\".", sym.Location);
                        }
                        variableLookup.Add(sym.Name, sym);
                        if (initialValue is not null)
                        {
                            var equal = new Equal(new VariableReference(sym, sym.Location), initialValue, initialValue.Location);
                            variableInitialValues = variableInitialValues is not null ? BooleanAnd.Combine(variableInitialValues, equal) : equal;
                        }
                    })))
                    {
                        if (!deserializer.TryGetValue("variables", out this.globalVariables))
                        {
                            throw new ErrorException(string.Empty, "Error reading the \"variables\" attribute of the model.", new SerializationLocation(documentPart, location.PushOnPath("variables")));
                        }
                        if (globalVariables is null)
                        {
                            throw new ErrorException(string.Empty, "The \"variables\" attribute of the model must not be null.", new SerializationLocation(documentPart, location.PushOnPath("variables")));
                        }
                        if (globalVariables.ContainsNull())
                        {
                            throw new ErrorException(string.Empty, "The \"variables\" attribute of the model must not contain null.", new SerializationLocation(documentPart, location.PushOnPath("variables")));
                        }
                    }
                }

                if (!deserializer.HasValue("functions"))
                {
                    this.globalFunctions = Array.Empty<UserDefinedFunctionSymbol>();
                }
                else
                {
                    // Functions follow the same two-pass scheme as datatypes. The first read runs
                    // with functions-prototypes set and registers each name through add-function,
                    // so every function name is in the table before the second read below.
                    using (deserializer.PushContextValue("functions-prototypes", true))
                    using (deserializer.PushContextValue("add-function", new Action<UserDefinedFunctionSymbol>(function =>
                    {
                        if (functionLookup.ContainsKey(function.Name))
                        {
                            throw new ErrorException(string.Empty, "Redeclaration of function \"" + function.Name + "\".", function.Location);
                        }
                        functionLookup.Add(function.Name, function);
                    })))
                    {
                        if (!deserializer.TryGetValue("functions", out this.globalFunctions))
                        {
                            throw new ErrorException(string.Empty, "Error reading the \"functions\" attribute of the model.", new SerializationLocation(documentPart, location.PushOnPath("functions")));
                        }
                        if (globalFunctions is null)
                        {
                            throw new ErrorException(string.Empty, "The \"functions\" attribute of the model must not be null.", new SerializationLocation(documentPart, location.PushOnPath("functions")));
                        }
                        if (globalFunctions.ContainsNull())
                        {
                            throw new ErrorException(string.Empty, "The \"functions\" attribute of the model must not contain null.", new SerializationLocation(documentPart, location.PushOnPath("functions")));
                        }
                    }
                    // As with datatypes, the result is discarded, and this.globalFunctions keeps
                    // the array from the first read.
                    deserializer.GetValue<UserDefinedFunctionSymbol[]>("functions"); // Read functions a second time to complete recursive function bodies
                }

                // Without restrict-initial, the restriction is just the variables' initial values.
                // When no variable has one, it is the literal true located at the model, using the
                // Location property already assigned above.
                if (!deserializer.HasValue("restrict-initial"))
                {
                    this.initialStatesRestriction = new CommentedExpression(variableInitialValues ?? new BooleanValue(true, Location), null, null);
                }
                else
                {
                    if (!deserializer.TryGetValue("restrict-initial", out this.initialStatesRestriction))
                    {
                        throw new ErrorException(string.Empty, "Error reading the \"restrict-initial\" attribute of the model.", new SerializationLocation(documentPart, location.PushOnPath("restrict-initial")));
                    }
                    if (this.initialStatesRestriction is null)
                    {
                        throw new ErrorException(string.Empty, "The \"restrict-initial\" attribute of the model must not be null.", new SerializationLocation(documentPart, location.PushOnPath("restrict-initial")));
                    }
                    // Initial values are placed in front of the read restriction. Example: x = 0
                    // with restrict-initial z > 0 yields x = 0 ∧ z > 0, which
                    // DissectInitialStatesRestriction can split back into the value 0 for x and
                    // the remainder z > 0.
                    if (variableInitialValues is not null)
                    {
                        var conjunction = BooleanAnd.Combine(variableInitialValues, this.initialStatesRestriction.Expression);
                        // The combined expression takes the conjunction's own location as its
                        // source location, while the comment is kept from the read restriction.
                        this.initialStatesRestriction = new CommentedExpression(conjunction, conjunction.Location, this.initialStatesRestriction.Comment);
                    }
                }
                
                // Properties are optional, and a missing attribute gives an empty array.
                if (!deserializer.HasValue("properties"))
                {
                    this.properties = Array.Empty<Property>();
                }
                else
                {
                    if (!deserializer.TryGetValue("properties", out this.properties))
                    {
                        throw new ErrorException(string.Empty, "Error reading the \"properties\" attribute of the model.", new SerializationLocation(documentPart, location.PushOnPath("properties")));
                    }
                    if (properties is null)
                    {
                        throw new ErrorException(string.Empty, "The \"properties\" attribute of the model must not be null.", new SerializationLocation(documentPart, location.PushOnPath("properties")));
                    }
                    if (properties.ContainsNull())
                    {
                        throw new ErrorException(string.Empty, "The \"properties\" attribute of the model must not contain null.", new SerializationLocation(documentPart, location.PushOnPath("properties")));
                    }
                }

                // Automata are mandatory and read after all model-level declarations, so every
                // global name is already in the lookup tables while they are read.
                if (!deserializer.HasValue("automata"))
                {
                    throw new ErrorException(string.Empty, "The model must have an \"automata\" attribute.", this.location);
                }
                // Each automaton is registered by name through add-automaton; a repeated name
                // throws at that automaton's source location.
                using (deserializer.PushContextValue("add-automaton", new Action<Automaton>(automaton =>
                {
                    if (automatonLookup.ContainsKey(automaton.Name))
                    {
                        throw new ErrorException(string.Empty, "Redeclaration of automaton \"" + automaton.Name + "\".", automaton.SourceLocation);
                    }
                    automatonLookup.Add(automaton.Name, automaton);
                })))
                {
                    // The array read here is not stored. The automata reach the network only
                    // through the composition read next, which has automaton-lookup available to
                    // resolve them by name.
                    if (!deserializer.TryGetValue("automata", out Automaton[]? automata))
                    {
                        throw new ErrorException(string.Empty, "Error reading the \"automata\" attribute of the model.", new SerializationLocation(documentPart, location.PushOnPath("automata")));
                    }
                    if (automata is null)
                    {
                        throw new ErrorException(string.Empty, "The \"automata\" attribute of the model must not be null.", new SerializationLocation(documentPart, location.PushOnPath("automata")));
                    }
                    if (automata.ContainsNull())
                    {
                        throw new ErrorException(string.Empty, "The \"automata\" attribute of the model must not contain null.", new SerializationLocation(documentPart, location.PushOnPath("automata")));
                    }
                }

                // The system attribute is mandatory and is read last, once automatonLookup holds
                // every declared automaton.
                if (!deserializer.HasValue("system"))
                {
                    throw new ErrorException(string.Empty, "The model must have a \"system\" attribute.", this.location);
                }
                if (!deserializer.TryGetValue("system", out this.automataComposition))
                {
                    throw new ErrorException(string.Empty, "Error reading the \"system\" attribute of the model.", new SerializationLocation(documentPart, location.PushOnPath("system")));
                }
                if (automataComposition is null)
                {
                    throw new ErrorException(string.Empty, "The \"system\" attribute of the model must not be null.", new SerializationLocation(documentPart, location.PushOnPath("system")));
                }
            }
        }

        /// <summary>
        /// Gets the type against which the data must be deserialized.
        /// </summary>
        Type? ISerializable.SerializationType => null; // knows how to deserialize itself, do not deserialize it with a constructor

        /// <summary>
        /// Gets the serialization data for this object, to be called by derived classes.
        /// </summary>
        /// <param name="handler">Handler to invoke after all serialization data have been written.</param>
        /// <returns>Serialization data of this instance.</returns>
        object? ISerializable.GetObjectData(ContextHandler handler) => throw new InvalidOperationException();


        /// <summary>
        /// Returns a new automata network where the model type and features have been refined according to the composing automata.
        /// </summary>
        /// <returns>A new automata network where the model type and features have been refined according to the composing automata.</returns>
        public AutomataNetwork RefineModelTypeAndFeatures()
        {
            // Flags gathered from the whole network. Most start false and are raised by the scans
            // below, while wellFormedRates starts true and is lowered by any edge without a rate.
            bool hasClocks = false;
            bool hasContinuous = false;
            bool hasSampling = false;
            // Set when some edge has a number of destinations other than one, for example a
            // probabilistic branch to two destinations. It selects PHA, PTA or MDP below.
            bool hasHybrid = automataComposition.Automata.Any(ar => ar.Automaton.Locations.Any(loc => loc.Edges.Any(e => e.Destinations.Length != 1)));
            bool hasRates = false;
            bool wellFormedRates = true;
            bool hasLabeledRates = false;
            bool hasArrays = false;
            bool hasDerivedOperators = false;
            // Any user-defined function, whether global or in an automaton of the composition,
            // sets the Functions feature.
            bool hasFunctions = globalFunctions.Length > 0 || automataComposition.Automata.Any(ar => ar.Automaton.Functions.Length > 0);
            
            bool hasHyperbolicFunctions = false;
            bool hasNamedExpressions = false;
            bool hasNondeterministicSelection = false;
            bool hasTrigonometricFunctions = false;
            // Exit rewards are detected by testing the Exit bit of the accumulation flags in any
            // property: on path-operator reward bounds, on expected values and their reward
            // instants, and on steady-state values.
            bool hasExitRewards = Properties.Any(p => p.Expression.Descendants.Any(exp =>
                exp is PathOperator pathOp && pathOp.RewardBounds.Any(rb => (rb.Accumulation & RewardAccumulations.Exit) == RewardAccumulations.Exit)
                || exp is ExpectedValue expectedValue
                   && ((expectedValue.Accumulation & RewardAccumulations.Exit) == RewardAccumulations.Exit || expectedValue.RewardInstants.Any(ri => (ri.Accumulation & RewardAccumulations.Exit) == RewardAccumulations.Exit))
                || exp is SteadyStateValue steadyStateValue && (steadyStateValue.Accumulation & RewardAccumulations.Exit) == RewardAccumulations.Exit));

            // Example: with one rate edge and one edge without a rate, hasRates is true and
            // wellFormedRates false. A declared CTMC then becomes Invalid, while a type inferred
            // from the flags, with no clocks, continuous variables or sampling, becomes MA, or
            // Invalid if the rate edge is labeled.
            foreach (var ar in automataComposition.Automata)
            {
                foreach (var loc in ar.Automaton.Locations)
                {
                    foreach (var edge in loc.Edges)
                    {
                        if (edge.Rate is null)
                        {
                            wellFormedRates = false;
                        }
                        else
                        {
                            hasRates = true;
                            if (edge.Label is not null)
                            {
                                hasLabeledRates = true;
                            }
                        }
                    }
                }
            }
            
            // Global and automaton variables are scanned for array, continuous and clock types.
            // The loop stops early once all three have been seen, since none of the flags can rise
            // further.
            foreach (var symbol in globalVariables.Concat(automataComposition.Automata.SelectMany(ar => ar.Automaton.Variables)))
            { 
                hasArrays |= IsArray(symbol.Type);
                hasContinuous |= ContinuousType.Instance.Equals(symbol.Type);
                hasClocks |= ClockType.Instance.Equals(symbol.Type);
                if (hasArrays && hasContinuous && hasClocks)
                {
                    break;
                }
            }
            // A function counts as using arrays if its return type or any of its parameter types
            // contains an array at any nesting depth.
            hasArrays |= globalFunctions.Concat(automataComposition.Automata.SelectMany(ar => ar.Automaton.Functions)).Any(f => 
                f switch
                {
                    _ when IsArray(f.Type) || f.Parameters.Select(p => p.Type).Any(IsArray) => true,
                    _ => false
                });
            
            // Datatype members are scanned separately here, because IsArray does not descend into
            // datatype references.
            hasArrays |= datatypes.Any(dt => dt.Members.Select(m => m.Type).Any(IsArray));
            // Every subexpression of AllExpressions is visited, including constant values, type
            // expressions, the initial restriction, properties and automaton expressions. The loop
            // stops once all six expression-based flags are set.
            foreach (var exp in AllExpressions.SelectMany(e => e.Descendants))
            {
                hasSampling |= exp is SamplingExpression;
                hasNamedExpressions |= exp is NamedExpression;
                hasNondeterministicSelection |= exp is Nondeterministic;
                // The function-call test is skipped once all three function-based flags are true,
                // since it could raise nothing further.
                if (!hasDerivedOperators
                    || !hasHyperbolicFunctions
                    || !hasTrigonometricFunctions)
                {
                    if (exp is FunctionCall fc)
                    {
                        // min, max, abs and sign count as derived operators, as do >, >=, integer
                        // casts, and the Always, Eventually and Release operators tested below for
                        // every expression.
                        hasDerivedOperators |= fc.Function == FunctionSymbol.Min || fc.Function == FunctionSymbol.Max || fc.Function == FunctionSymbol.Abs || fc.Function == FunctionSymbol.Sign;
                        hasHyperbolicFunctions |= fc.Function == FunctionSymbol.Sinh || fc.Function == FunctionSymbol.Cosh || fc.Function == FunctionSymbol.Tanh;
                        hasTrigonometricFunctions |= fc.Function == FunctionSymbol.Sin || fc.Function == FunctionSymbol.Cos || fc.Function == FunctionSymbol.Tan || fc.Function == FunctionSymbol.Asin || fc.Function == FunctionSymbol.Acos || fc.Function == FunctionSymbol.Atan;
                    }
                }
                hasDerivedOperators |=
                    exp is GreaterThan or GreaterThanOrEqual ||
                    exp is IntegerCast ||
                    exp is Always || exp is Eventually || exp is Release;
                if (hasDerivedOperators && hasHyperbolicFunctions && hasSampling && hasTrigonometricFunctions && hasNamedExpressions && hasNondeterministicSelection)
                {
                    break;
                }
            }

            // A declared DTMC, CTMC or CTMDP is only validated and either kept or replaced by
            // Invalid. Any other declared type is replaced by one inferred from the flags, with
            // the precedence continuous, then sampling, clocks, rates, branching, and finally LTS.
            ModelType type;
            switch (modelType)
            {
                case ModelType.DTMC:
                    // A DTMC keeps its type with branching but without continuous variables,
                    // sampling, clocks or rates.
                    if (!hasContinuous && !hasSampling && !hasClocks && !hasRates)
                    {
                        type = ModelType.DTMC;
                    }
                    else
                    {
                        type = ModelType.Invalid;
                    }
                    break;
                case ModelType.CTMC:
                case ModelType.CTMDP:
                    // Every edge must carry a rate. A network without edges passes, because
                    // wellFormedRates is then never lowered.
                    if (wellFormedRates && !hasContinuous && !hasSampling && !hasClocks)
                    {
                        type = modelType;
                    }
                    else
                    {
                        type = ModelType.Invalid;
                    }
                    break;
                default:
                    // Example: clocks plus an edge with two destinations, without continuous
                    // variables, sampling or rates, give PTA for any declared type other than
                    // DTMC, CTMC and CTMDP.
                    if (hasContinuous)
                    {
                        if (hasSampling)
                        {
                            type = ModelType.SHA;
                        }
                        else if (hasHybrid)
                        {
                            type = ModelType.PHA;
                        }
                        else
                        {
                            type = ModelType.HA;
                        }
                        // Rates are checked after the type is chosen. In this branch, and in the
                        // sampling and clock branches, they raise an ErrorException at the model
                        // location instead of producing Invalid.
                        if (hasRates)
                        {
                            throw new ErrorException(string.Empty, "Hybrid models with rates are not supported.", location);
                        }
                    }
                    else if (hasSampling)
                    {
                        type = ModelType.STA;
                        if (hasRates)
                        {
                            throw new ErrorException(string.Empty, "Models with both sampling expressions and rates are not supported.", location);
                        }
                    }
                    else if (hasClocks)
                    {
                        if (hasHybrid)
                        {
                            type = ModelType.PTA;
                        }
                        else
                        {
                            type = ModelType.TA;
                        }
                        if (hasRates)
                        {
                            throw new ErrorException(string.Empty, "Models with both clocks and rates are not supported.", location);
                        }
                    }
                    else if (hasRates)
                    {
                        // Rates alone give MA only if no rate edge carries a label; a labeled rate
                        // edge makes the type Invalid.
                        if (!hasLabeledRates)
                        {
                            type = ModelType.MA;
                        }
                        else
                        {
                            type = ModelType.Invalid;
                        }
                    }
                    else if (hasHybrid)
                    {
                        // Branching without clocks, continuous variables, sampling or rates gives
                        // MDP. With none of these flags the result is LTS.
                        type = ModelType.MDP;
                    }
                    else
                    {
                        type = ModelType.LTS;
                    }
                    break;
            }

            // Features are rebuilt from None, so flags in the current features that no scan
            // detects are not carried over. Datatypes is set simply because at least one datatype
            // is declared.
            ModelFeatures features = ModelFeatures.None;
            if (hasArrays)
            {
                features |= ModelFeatures.Arrays;
            }
            if (datatypes.Length > 0)
            {
                features |= ModelFeatures.Datatypes;
            }
            if (hasDerivedOperators)
            {
                features |= ModelFeatures.DerivedOperators;
            }
            if (hasExitRewards)
            {
                features |= ModelFeatures.ExitRewards;
            }
            if (hasFunctions)
            {
                features |= ModelFeatures.Functions;
            }
            if (hasHyperbolicFunctions)
            {
                features |= ModelFeatures.HyperbolicFunctions;
            }
            if (hasNamedExpressions)
            {
                features |= ModelFeatures.NamedExpressions;
            }
            if (hasNondeterministicSelection)
            {
                features |= ModelFeatures.NondeterministicSelection;
            }
            if (hasTrigonometricFunctions)
            {
                features |= ModelFeatures.TrigonometricFunctions;
            }

            // The result goes through the public constructor, which repeats its null and
            // duplicate-automaton checks and throws on the same input. All arrays and the
            // composition are shared with this instance, not copied.
            return new AutomataNetwork(janiVersion, name, metadata, type, features, edgeLabels, constants, globalVariables, initialStatesRestriction, datatypes, globalFunctions, properties, automataComposition, location!);
        }
        
        /// <summary>
        /// Returns true for an array type, or for a composite type that nests one at any depth. The
        /// Datatype arm comes before the CompositeType arm and returns false, so datatype
        /// references are not followed here.
        /// </summary>
        private static bool IsArray(ValueSymbolType type)
        {
            return type switch
            {
                ArrayType => true,
                Datatype => false,
                CompositeType ct => ct.NestedTypes.Any(IsArray),
                _ => false
            };
        }

        /// <summary>
        /// Expressions occurring at model level.
        /// </summary>
        public IEnumerable<Expression> GlobalExpressions => constants.Select(c => c.Value).WhereNotNull()
            .Concat(constants.SelectMany(c => c.Type.Expressions))
            .Concat(datatypes.SelectMany(ct => ct.Expressions))
            .Concat(globalVariables.SelectMany(v => v.Type.Expressions))
            .Concat(globalFunctions.Select(f => f.Body))
            .Concat(globalFunctions.SelectMany(f => f.Type.Expressions))
            .Concat(globalFunctions.SelectMany(f => f.Parameters.SelectMany(p => p.Type.Expressions)))
            .Concat(new[] { initialStatesRestriction.Expression })
            .Concat(properties.Select(p => p.Expression));

        /// <summary>
        /// All expressions occurring in this model.
        /// </summary>
        public IEnumerable<Expression> AllExpressions => GlobalExpressions
            .Concat(automataComposition.Automata.SelectMany(ar => ar.Automaton.AllExpressions));

        /// <summary>
        /// Types occurring at model level.
        /// </summary>
        public IEnumerable<ValueSymbolType> GlobalTypes => datatypes
            .Concat(constants.Select(c => c.Type))
            .Concat(globalVariables.Select(v => v.Type))
            .Concat(globalFunctions.Select(f => f.Type))
            .Concat(globalFunctions.SelectMany(f => f.Parameters.Select(p => p.Type)));

        /// <summary>
        /// All types occurring in this model.
        /// </summary>
        public IEnumerable<ValueSymbolType> AllTypes => GlobalTypes
            .Concat(automataComposition.Automata.SelectMany(ar => ar.Automaton.AllTypes));

        /// <summary>
        /// Returns the maximum assignment index of this model.
        /// </summary>
        /// <returns>The maximum assignment index of this model, or zero if no assignments occur.</returns>
        public int GetMaximumAssignmentIndex() => automataComposition.Automata.Max(ar => ar.Automaton.GetMaximumAssignmentIndex());

        /// <summary>
        /// Returns the minimum assignment index of this model.
        /// </summary>
        /// <returns>The minimum assignment index of this model, or zero if no assignments occur.</returns>
        public int GetMinimumAssignmentIndex() => automataComposition.Automata.Min(ar => ar.Automaton.GetMinimumAssignmentIndex());


        /// <summary>
        /// Gets the JANI version.
        /// </summary>
        public int JaniVersion => janiVersion;

        /// <summary>
        /// Gets the name of the model.
        /// </summary>
        public string Name => name;

        /// <summary>
        /// Gets the model metadata, if any.
        /// </summary>
        public Metadata Metadata => metadata;

        /// <summary>
        /// Gets the model type.
        /// </summary>
        public ModelType ModelType => modelType;

        /// <summary>
        /// Gets whether this model is partially observable, that is, it contains at least one observable variable.
        /// </summary>
        public bool IsPartiallyObservable
        {
            get
            {
                // Computed on first read and cached in the nullable field; later reads reuse the
                // cached value without rescanning the variables.
                if (!isPartiallyObservable.HasValue)
                {
                    // The model counts as partially observable when any global variable, or any
                    // variable of an automaton in the composition, has IsObservable set.
                    isPartiallyObservable = globalVariables.Any(v => v.IsObservable) || automataComposition.Automata.Any(a => a.Automaton.Variables.Any(v => v.IsObservable));
                }
                return isPartiallyObservable.Value;
            }
        }

        /// <summary>
        /// Gets the model features.
        /// </summary>
        public ModelFeatures Features => modelFeatures;

        /// <summary>
        /// Gets the edge labels.
        /// </summary>
        public EdgeLabel[] EdgeLabels => edgeLabels;

        /// <summary>
        /// Gets the constants.
        /// </summary>
        public ConstantSymbol[] Constants => constants;
        
        /// <summary>
        /// Gets the type declarations.
        /// </summary>
        public Datatype[] Datatypes => datatypes;

        /// <summary>
        /// Gets the global variables.
        /// </summary>
        public VariableSymbol[] GlobalVariables => globalVariables;

        /// <summary>
        /// Gets the global functions.
        /// </summary>
        public UserDefinedFunctionSymbol[] GlobalFunctions => globalFunctions;

        /// <summary>
        /// Gets the expression encoding the initial model states.
        /// </summary>
        public CommentedExpression InitialStatesRestriction => initialStatesRestriction;

        /// <summary>
        /// Gets the properties.
        /// </summary>
        public Property[] Properties => properties;

        /// <summary>
        /// Gets the automata composition.
        /// </summary>
        public AutomataComposition AutomataComposition => automataComposition;

        /// <summary>
        /// Gets the location of this model (or null).
        /// </summary>
        public ILocation Location => location;
    }
}
