/*
 * Holds a complete JANI-style model and converts it to and from serialized form; the model
 * consists of version, name, metadata, model type, features, declarations, an initial-state
 * restriction, properties and an automata composition. Reading goes through the deserializing
 * constructor. It checks each attribute and pushes lookup delegates into the deserializer context.
 * Declarations are registered in dictionaries as they are read, so anything that refers to a name
 * must be read after the declaration of that name. Writing goes through GetObjectData, which uses
 * DissectInitialStatesRestriction to turn simple equations into per-variable initial values and
 * pushes naming delegates for nested objects. RefineModelTypeAndFeatures scans edges, types and
 * expressions and returns a copy whose model type and features are recomputed.
 */
using Pelrifen.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton {

	/// <summary>
	/// An automata network in a form directly closed to the JANI specification.
	/// </summary>
	public sealed class AutomataNetwork : ISerializable {

		/// <summary>
		/// Written as "jani-version"; the deserializing constructor accepts only 1, while the
		/// public constructor stores whatever it is given.
		/// </summary>
		private readonly int janiVersion;
		private readonly string name;
		private readonly Metadata metadata;
		private readonly ModelType modelType;
		private readonly ModelFeatures modelFeatures;
		private readonly EdgeLabel[] edgeLabels;
		private readonly ConstantSymbol[] constants;
		private readonly Datatype[] datatypes;
		private readonly VariableSymbol[] globalVariables;
		private readonly UserDefinedFunctionSymbol[] globalFunctions;
		/// <summary>
		/// Never null after construction; in a deserialized model it also contains the conjunction
		/// of the declared variable initial values.
		/// </summary>
		private readonly CommentedExpression initialStatesRestriction;
		private readonly Property[] properties;

		/// <summary>
		/// The public constructor rejects compositions in which one automaton is referenced more
		/// than once; the deserializing constructor does not perform that check.
		/// </summary>
		private readonly AutomataComposition automataComposition;

		/// <summary>
		/// Used as the error location for the ErrorException thrown by RefineModelTypeAndFeatures.
		/// </summary>
		private readonly ILocation location;

		/// <summary>
		/// Initializes a new instance of the <see cref="AutomataNetwork"/> class.
		/// </summary>
		/// <param name="janiVersion">The JANI version.</param>
		/// <param name="name">The name of the model.</param>
		/// <param name="metadata">Metadata associated with the model.</param>
		/// <param name="modelType">The model type.</param>
		/// <param name="modelFeatures">Extended model features used in the model.</param>
		/// <param name="edgeLabels">Custom synchronization labels used in the model.</param>
		/// <param name="constants">Constants.</param>
		/// <param name="globalVariables">Global variables.</param>
		/// <param name="initialStatesRestriction">An expression restricting the initial states of the model.</param>
		/// <param name="datatypes">Custom datatypes.</param>
		/// <param name="globalFunctions">User-defined functions.</param>
		/// <param name="properties">Properties to evaluate on the model.</param>
		/// <param name="automataComposition">Automata in the model and their composition.</param>
		/// <param name="location">The location in the source from which the model was loaded.</param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="name"/> or <paramref name="metadata"/> or <paramref name="edgeLabels"/> or
		/// <paramref name="constants"/> or <paramref name="datatypes"/> or <paramref name="globalVariables"/> or <paramref name="globalFunctions"/> or
		/// <paramref name="initialStatesRestriction"/> or <paramref name="properties"/> or <paramref name="automataComposition"/> or <paramref name="location"/> is <c>null</c>.
		/// </exception>
		public AutomataNetwork(int janiVersion, string name, Metadata metadata, ModelType modelType, ModelFeatures modelFeatures, EdgeLabel[] edgeLabels, ConstantSymbol[] constants,
			VariableSymbol[] globalVariables, CommentedExpression initialStatesRestriction, Datatype[] datatypes, UserDefinedFunctionSymbol[] globalFunctions, Property[] properties, AutomataComposition automataComposition,
			ILocation location) {
			// Only reference-typed arguments are checked; janiVersion, modelType and modelFeatures
			// are stored as given, and the arrays are stored without copying or checking their
			// elements.
			if (name == null)
				throw new ArgumentNullException("name");
			if (metadata == null)
				throw new ArgumentNullException("metadata");
			if (edgeLabels == null)
				throw new ArgumentNullException("edgeLabels");
			if (constants == null)
				throw new ArgumentNullException("constants");
			if (datatypes == null)
				throw new ArgumentNullException("datatypes");
			if (globalVariables == null)
				throw new ArgumentNullException("globalVariables");
			if (globalFunctions == null)
				throw new ArgumentNullException("globalFunctions");
			if (initialStatesRestriction == null)
				throw new ArgumentNullException("initialStatesRestriction");
			if (properties == null)
				throw new ArgumentNullException("properties");
			if (automataComposition == null)
				throw new ArgumentNullException("automataComposition");
			if (location == null)
				throw new ArgumentNullException("location");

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

			// Distinct uses the automata's equality, so a composition referencing A, B, A yields 2
			// distinct against a length of 3 and is rejected; this runs after the fields are
			// assigned, but a throwing constructor yields no instance.
			if (automataComposition.Automata.Select(ar => ar.Automaton).Distinct().Count() != automataComposition.Automata.Length)
				throw new ArgumentException("Multiple references to the same automaton in the automata composition are not yet supported.");
		}

		/// <summary>
		/// Writes the model attributes in a fixed order, leaving out optional ones that are empty:
		/// metadata when IsEmpty, features when None, and each declaration array when it has no
		/// elements.
		/// </summary>
		public void GetObjectData(ISerializer serializer) {
			serializer.AddValue("jani-version", janiVersion);
			serializer.AddValue("name", name);
			if (!metadata.IsEmpty)
				serializer.AddValue("metadata", metadata);
			serializer.AddValue("type", ModelTypeHelper.ToString(modelType));
			if (modelFeatures != ModelFeatures.None)
				serializer.AddValue("features", ModelFeaturesHelper.ToArray(modelFeatures));

			// Clauses of the form variable = value are written as variable initial values through
			// the "initial-values" delegate, and only the rest goes to "restrict-initial"; only
			// global variables are considered here.
			Dictionary<VariableSymbol, Expression> initialStatesLookup;
			CommentedExpression remainingInitialStatesRestriction;
			DissectInitialStatesRestriction(initialStatesRestriction, globalVariables, out initialStatesLookup, out remainingInitialStatesRestriction);

			// Each set hands out the serialized name for one kind of object. Constants and
			// variables share variableNamesSet, so both are named out of a single namespace.
			UniqueNames<ValueSymbol> variableNamesSet = new UniqueNames<ValueSymbol>();
			UniqueNames<Automaton> automataNamesSet = new UniqueNames<Automaton>();
			UniqueNames<EdgeLabel> actionNamesSet = new UniqueNames<EdgeLabel>();
			UniqueNames<Datatype> datatypeNamesSet = new UniqueNames<Datatype>();
			UniqueNames<UserDefinedFunctionSymbol> functionNamesSet = new UniqueNames<UserDefinedFunctionSymbol>();
			UniqueNames<Property> propertyNamesSet = new UniqueNames<Property>();
			// The pushed context values stay visible to the nested serialization of everything
			// added inside the block and are popped in reverse order when it ends. The
			// "initial-values" delegate returns null for a variable that has no simple initial
			// value.
			using (serializer.PushContextValue("model-type", modelType))
			using (serializer.PushContextValue("variable-names-set", variableNamesSet)) //Need to push this here to prevent conflicts with the "constant-names" and "variable-names" values below; affects users of datatypes.
			using (serializer.PushContextValue("function-names-set", functionNamesSet)) //Need to push this here to prevent conflicts with the "function-names" value below; affects users of user-defined functions.
			using (serializer.PushContextValue("constant-names", new Func<ConstantSymbol, string>(sym => variableNamesSet.GetName(sym, sym.Name))))
			using (serializer.PushContextValue("variable-names", new Func<VariableSymbol, string>(sym => variableNamesSet.GetName(sym, sym.Name))))
			using (serializer.PushContextValue("initial-values", new Func<VariableSymbol, Expression>(sym => initialStatesLookup.ContainsKey(sym) ? initialStatesLookup[sym] : null)))
			using (serializer.PushContextValue("automaton-names", new Func<Automaton, string>(a => automataNamesSet.GetName(a, a.Name))))
			using (serializer.PushContextValue("action-names", new Func<EdgeLabel, string>(el => actionNamesSet.GetName(el, el.Name))))
			using (serializer.PushContextValue("datatype-names", new Func<Datatype, string>(el => datatypeNamesSet.GetName(el, el.Name))))
			using (serializer.PushContextValue("function-names", new Func<UserDefinedFunctionSymbol, string>(el => functionNamesSet.GetName(el, el.Name))))
			using (serializer.PushContextValue("property-names", new Func<Property, string>(p => propertyNamesSet.GetName(p, p.Name))))
			using (serializer.PushContextValue("datatypes-refmode", true)) {
				// Every optional collection is emitted only when it has at least one element, so
				// an empty array and an absent attribute serialize the same way.
				if (edgeLabels.Length > 0)
					serializer.AddValue("actions", edgeLabels);
				if (constants.Length > 0)
					serializer.AddValue("constants", constants);
				if (datatypes.Length > 0) {
					// The datatype declarations themselves are written with "datatypes-refmode"
					// switched to false; every other datatype occurrence inside the outer block
					// sees true.
					using (serializer.PushContextValue("datatypes-refmode", false)) {
						serializer.AddValue("datatypes", datatypes);
					}
				}
				if (globalVariables.Length > 0)
					serializer.AddValue("variables", globalVariables);
				if (globalFunctions.Length > 0)
					serializer.AddValue("functions", globalFunctions);
				// A remainder that is null or the literal true is omitted. On reading, a missing
				// "restrict-initial" becomes the conjunction of the variable initial values, or
				// true if there are none.
				if (remainingInitialStatesRestriction != null && !BooleanValue.True.Equals(remainingInitialStatesRestriction.Expression))
					serializer.AddValue("restrict-initial", remainingInitialStatesRestriction);
				if (properties.Length > 0)
					serializer.AddValue("properties", properties);
				// Distinct yields each automaton once in first-reference order; the composition
				// itself then follows under "system", after the automata it names.
				serializer.AddValue("automata", automataComposition.Automata.Select(ar => ar.Automaton).Distinct());
				serializer.AddValue("system", automataComposition);
			}
		}

		/// <summary>
		/// Returns the initial states of the global variables of this automata network.
		/// In case the global variables are restricted by more complex expressions than can be expressed as the initial value of variables, the remaining restriction is returned
		/// in <paramref name="remainingInitialValuesRestriction"/>.
		/// </summary>
		/// <param name="remainingInitialValuesRestriction">The remaining initial values restriction of the global variables.</param>
		/// <returns>
		/// A dictionary mapping each global variable to its initial values expression, i.e. an expression restricting it to a single
		/// value or <c>null</c> if the variables are partially unbound.
		/// </returns>
		public Dictionary<VariableSymbol, Expression> GetGlobalInitialValues(out CommentedExpression remainingInitialValuesRestriction) {
			// Example with globals x, y, z and the restriction x = 1 && y = 2 && x + z > 3: the
			// dissection gives {x: 1, y: 2} with remainder x + z > 3. Because x also occurs in the
			// remainder, x = 1 is moved back into it, and the result is {x: null, y: 2, z: null}
			// with remainder (x + z > 3) && (x = 1).
			Dictionary<VariableSymbol, Expression> initialValues;
			DissectInitialStatesRestriction(initialStatesRestriction, globalVariables, out initialValues, out remainingInitialValuesRestriction);

			// Keep links for variables occurring in other relevant places unbound.
			HashSet<VariableSymbol> unbind = new HashSet<VariableSymbol>();

			// The remainder is null when every global variable got a value and nothing else was
			// left. It can also be the literal true, which references no variable.
			Expression remainingExpression = remainingInitialValuesRestriction?.Expression;
			if (remainingExpression != null)
				unbind.UnionWith(remainingExpression.Descendants.OfType<VariableReference>().Select(vr => vr.Variable));

			// Every global variable ends up as a key; null marks a variable that is not fixed to a
			// single value, either because no equation was found or because it is constrained
			// elsewhere.
			foreach (VariableSymbol variable in globalVariables)
				if (!initialValues.ContainsKey(variable))
					initialValues.Add(variable, null);
				else if (unbind.Contains(variable)) {
					// Re-adding the equation keeps the original constraint intact while the
					// variable is reported as unbound; the new nodes get no source location.
					Expression relation = new Equal(new VariableReference(variable, variable.Location), initialValues[variable], null);
					remainingExpression = remainingExpression == null ? relation : new BooleanAnd(remainingExpression, relation, null);
					initialValues[variable] = null;
				}

			// The rebuilt restriction keeps the source location and comment of the dissected
			// remainder; it is null only if no remainder exists at all.
			remainingInitialValuesRestriction = remainingExpression == null ? null : new CommentedExpression(remainingExpression, remainingInitialValuesRestriction?.SourceLocation, remainingInitialValuesRestriction?.Comment);
			return initialValues;
		}

		/// <summary>
		/// Splits a restriction into a variable-to-value lookup and a remaining conjunction. Each
		/// clause is handled independently: literal true is skipped; v = e or e = v becomes v: e; a
		/// bare boolean variable b becomes b: true and !b becomes b: false; anything else is ANDed
		/// into the remainder. Only variables in the given array are bound, and only their first
		/// match, so x = 1 &amp;&amp; x = 2 gives {x: 1} with remainder x = 2.
		/// </summary>
		internal static void DissectInitialStatesRestriction(CommentedExpression initialStatesRestriction, VariableSymbol[] variables, out Dictionary<VariableSymbol, Expression> initialStatesLookup, out CommentedExpression remainingInitialStatesRestriction) {
			Dictionary<VariableSymbol, Expression> lookup = new Dictionary<VariableSymbol, Expression>();
			Expression remainingInitialStates = null;
			// The clauses come from NormalForms.ToCNFClauses applied to the expression; clauses
			// that are not recognized are recombined in their original order.
			foreach (Expression expression in NormalForms.ToCNFClauses(initialStatesRestriction.Expression)) {
				if (BooleanValue.True.Equals(expression))
					continue;
				Comparison equal = expression as Equal;
				VariableReference varRef;
				if (equal != null) {
					// Flipping lets an equation written with the variable on the right be tested
					// in the same left-hand form.
					if (!(equal.Left is VariableReference))
						equal = equal.Flip();
					varRef = equal.Left as VariableReference;
					// Equations on constants, on variables outside the array, or on an already
					// bound variable fall through to the boolean-literal test and then to the
					// remainder.
					if (varRef != null && !lookup.ContainsKey(varRef.Variable) && variables.Contains(varRef.Variable)) {
						lookup.Add(varRef.Variable, equal.Right);
						continue;
					}
				}
				BooleanNot not = expression as BooleanNot;
				// With no negation the clause itself is tested as a variable reference, otherwise
				// its operand; the bound value is true for b and false for !b, at the clause's
				// location.
				varRef = (not == null ? expression : not.Expression) as VariableReference;
				if (varRef != null && !lookup.ContainsKey(varRef.Variable) && variables.Contains(varRef.Variable)) {
					lookup.Add(varRef.Variable, new BooleanValue(not == null, expression.Location));
				}
				else {
					remainingInitialStates = remainingInitialStates == null ? expression : new BooleanAnd(remainingInitialStates, expression, null);
				}
			}
			// If every variable is bound, a remainder of null or true collapses to null. For
			// variables {x, y} and the restriction x = 1, y stays unbound, so the remainder
			// becomes the literal true at the restriction's source location.
			if (variables.All(v => lookup.ContainsKey(v))) {
				if (remainingInitialStates == null || BooleanValue.True.Equals(remainingInitialStates))
					remainingInitialStates = null;
			}
			else if (remainingInitialStates == null) {
				//NOTE The remaining initial states restriction must not be null because otherwise the absence of a restriction and an empty restriction cannot be distinguished during re-parsing.
				remainingInitialStates = new BooleanValue(true, initialStatesRestriction.SourceLocation);
			}
			// The remainder inherits the source location and comment of the whole input
			// restriction, not those of the individual clauses.
			initialStatesLookup = lookup;
			remainingInitialStatesRestriction = remainingInitialStates == null ? null : new CommentedExpression(remainingInitialStates, initialStatesRestriction.SourceLocation, initialStatesRestriction.Comment);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="AutomataNetwork"/> class deserializing it from the specified data.
		/// </summary>
		/// <param name="deserializer">The data to deserialize from.</param>
		/// <param name="location">The location from which the data was read.</param>
		/// <exception cref="Modularity.ErrorException">An error occurred while deserializing to data.</exception>
		public AutomataNetwork(IDeserializer deserializer, Pelrifen.Serialization.Location location) {
			// The document part from the context is combined with paths under "model" to locate
			// every error. Attributes are read in dependency order: actions, constants, datatypes,
			// variables, functions, restrict-initial, properties, automata, system. The lookup
			// delegates only see names registered earlier.
			IDocumentPart documentPart = (IDocumentPart)deserializer.GetContextValue("document-part");
			// From here on, the parameter holds the "model" path, and each error location pushes
			// the attribute name onto it.
			location = location.PushOnPath("model");
			this.location = new SerializationLocation(documentPart, location);

			// Required attributes are jani-version, name, type, automata and system. A missing
			// attribute is reported at the model location, and a malformed one at the attribute's
			// own path.
			if (!deserializer.HasValue("jani-version"))
				throw new ErrorException(string.Empty, "The model must have a \"jani-version\" attribute.", this.location);
			if (!deserializer.TryGetInt32("jani-version", out janiVersion))
				throw new ErrorException(string.Empty, "Error reading the \"jani-version\" attribute of the model.", new SerializationLocation(documentPart, location.PushOnPath("jani-version")));
			// Only version 1 is accepted; any other integer is rejected here.
			if (janiVersion != 1)
				throw new ErrorException(string.Empty, "Unsupported jani-model version.", new SerializationLocation(documentPart, location.PushOnPath("jani-version")));
			if (!deserializer.HasValue("name"))
				throw new ErrorException(string.Empty, "The model must have a \"name\" attribute.", this.location);
			if (!deserializer.TryGetString("name", out name))
				throw new ErrorException(string.Empty, "Error reading the \"name\" attribute of the model.", new SerializationLocation(documentPart, location.PushOnPath("name")));
			if (name == null)
				throw new ErrorException(string.Empty, "The \"name\" attribute of the model must not be null.", new SerializationLocation(documentPart, location.PushOnPath("name")));
			// Metadata is optional and defaults to Metadata.Empty, so the field is never null.
			if (!deserializer.HasValue("metadata"))
				metadata = Metadata.Empty;
			else {
				if (!deserializer.TryGetValue("metadata", out metadata))
					throw new ErrorException(string.Empty, "Error reading the \"metadata\" attribute of the model.", new SerializationLocation(documentPart, location.PushOnPath("metadata")));
				if (metadata == null)
					throw new ErrorException(string.Empty, "The \"metadata\" attribute of the model must not be null.", new SerializationLocation(documentPart, location.PushOnPath("metadata")));
			}
			if (!deserializer.HasValue("type"))
				throw new ErrorException(string.Empty, "The model must have a \"type\" attribute.", this.location);
			string modelTypeStr;
			if (!deserializer.TryGetString("type", out modelTypeStr))
				throw new ErrorException(string.Empty, "Error reading the \"type\" attribute of the model.", new SerializationLocation(documentPart, location.PushOnPath("type")));
			if (!ModelTypeHelper.TryParse(modelTypeStr, out modelType))
				throw new ErrorException(string.Empty, "Invalid value for the \"type\" attribute of the model.", new SerializationLocation(documentPart, location.PushOnPath("type")));
			// When "features" is absent, modelFeatures keeps the default value of its type.
			if (deserializer.HasValue("features")) {
				string[] modelFeatureNames;
				if (!deserializer.TryGetValue("features", out modelFeatureNames))
					throw new ErrorException(string.Empty, "Error reading the \"features\" attribute of the model.", new SerializationLocation(documentPart, location.PushOnPath("features")));
				if (!ModelFeaturesHelper.TryParse(modelFeatureNames, out modelFeatures))
					throw new ErrorException(string.Empty, "Invalid value for the \"features\" attribute of the model.", new SerializationLocation(documentPart, location.PushOnPath("features")));
			}

			// These dictionaries are captured by the lookup delegates below and filled by the
			// add-* callbacks or loops, so they reflect only the declarations read so far.
			Dictionary<string, EdgeLabel> actionLookup = new Dictionary<string, EdgeLabel>();
			Dictionary<string, VariableSymbol> variableLookup = new Dictionary<string, VariableSymbol>();
			Dictionary<string, ConstantSymbol> constantLookup = new Dictionary<string, ConstantSymbol>();
			Dictionary<string, Automaton> automatonLookup = new Dictionary<string, Automaton>();
			Dictionary<string, Datatype> datatypeLookup = new Dictionary<string, Datatype>();
			Dictionary<string, UserDefinedFunctionSymbol> functionLookup = new Dictionary<string, UserDefinedFunctionSymbol>();
			// The variable and constant lookups return null for unknown names, leaving the
			// handling to the caller. The action, automaton, datatype and function lookups throw
			// an ErrorException at the location passed in.
			using (deserializer.PushContextValue("model-type", modelType))
			using (deserializer.PushContextValue("variable-lookup", new Func<string, VariableSymbol>(s => variableLookup.ContainsKey(s) ? variableLookup[s] : null)))
			using (deserializer.PushContextValue("constant-lookup", new Func<string, ConstantSymbol>(s => constantLookup.ContainsKey(s) ? constantLookup[s] : null)))
			using (deserializer.PushContextValue("action-lookup", new Func<string, Pelrifen.Serialization.Location, EdgeLabel>((s, l) => { if (actionLookup.ContainsKey(s)) return actionLookup[s]; else throw new ErrorException(string.Empty, "Reference to undeclared action \"" + s + "\".", new SerializationLocation(documentPart, l)); })))
			using (deserializer.PushContextValue("automaton-lookup", new Func<string, Pelrifen.Serialization.Location, Automaton>((s, l) => { if (automatonLookup.ContainsKey(s)) return automatonLookup[s]; else throw new ErrorException(string.Empty, "Reference to undeclared automaton \"" + s + "\".", new SerializationLocation(documentPart, l)); })))
			using (deserializer.PushContextValue("datatype-lookup", new Func<string, Pelrifen.Serialization.Location, Datatype>((s, l) => { if (datatypeLookup.ContainsKey(s)) return datatypeLookup[s]; else throw new ErrorException(string.Empty, "Reference to undeclared datatype \"" + s + "\".", new SerializationLocation(documentPart, l)); })))
			using (deserializer.PushContextValue("function-lookup", new Func<string, Pelrifen.Serialization.Location, UserDefinedFunctionSymbol>((s, l) => { if (functionLookup.ContainsKey(s)) return functionLookup[s]; else throw new ErrorException(string.Empty, "Reference to undeclared function \"" + s + "\".", new SerializationLocation(documentPart, l)); }))) {
				// Action names are checked for duplicates after the whole array is read; a
				// repeated name is reported at the second declaration's location.
				if (!deserializer.HasValue("actions"))
					edgeLabels = new EdgeLabel[0];
				else {
					if (!deserializer.TryGetValue("actions", out edgeLabels))
						throw new ErrorException(string.Empty, "Error reading the \"actions\" attribute of the model.", new SerializationLocation(documentPart, location.PushOnPath("actions")));
					if (edgeLabels == null)
						throw new ErrorException(string.Empty, "The \"actions\" attribute of the model must not be null.", new SerializationLocation(documentPart, location.PushOnPath("actions")));
					if (edgeLabels.ContainsNull())
						throw new ErrorException(string.Empty, "The \"actions\" attribute of the model must not contain null.", new SerializationLocation(documentPart, location.PushOnPath("actions")));
					foreach (EdgeLabel edgeLabel in edgeLabels) {
						if (actionLookup.ContainsKey(edgeLabel.Name))
							throw new ErrorException(string.Empty, "Redeclaration of action \"" + edgeLabel.Name + "\".", edgeLabel.Location);
						actionLookup.Add(edgeLabel.Name, edgeLabel);
					}
				}
				if (!deserializer.HasValue("constants"))
					constants = new ConstantSymbol[0];
				else {
					// The add-constant callback rejects a second constant with the same name and
					// records each constant for constant-lookup.
					using (deserializer.PushContextValue("add-constant", new Action<ConstantSymbol>(sym => {
						if (constantLookup.ContainsKey(sym.Name))
							throw new ErrorException(string.Empty, "Redeclaration of constant \"" + sym.Name + "\".", sym.Location);
						constantLookup.Add(sym.Name, sym);
					}))) {
						if (!deserializer.TryGetValue("constants", out constants))
							throw new ErrorException(string.Empty, "Error reading the \"constants\" attribute of the model.", new SerializationLocation(documentPart, location.PushOnPath("constants")));
						if (constants == null)
							throw new ErrorException(string.Empty, "The \"constants\" attribute of the model must not be null.", new SerializationLocation(documentPart, location.PushOnPath("constants")));
						if (constants.ContainsNull())
							throw new ErrorException(string.Empty, "The \"constants\" attribute of the model must not contain null.", new SerializationLocation(documentPart, location.PushOnPath("constants")));
					}
				}
				if (!deserializer.HasValue("datatypes"))
					datatypes = new Datatype[0];
				else {
					// The datatypes are read with "datatypes-prototypes" set, and each one is
					// registered through add-datatype so that datatype-lookup can resolve it.
					using (deserializer.PushContextValue("datatypes-prototypes", true))
					using (deserializer.PushContextValue("add-datatype", new Action<Datatype>(datatype => {
						if (datatypeLookup.ContainsKey(datatype.Name))
							throw new ErrorException(string.Empty, "Redeclaration of datatype \"" + datatype.Name + "\".", datatype.Location);
						datatypeLookup.Add(datatype.Name, datatype);
					}))) {
						if (!deserializer.TryGetValue("datatypes", out datatypes))
							throw new ErrorException(string.Empty, "Error reading the \"datatypes\" attribute of the model.", new SerializationLocation(documentPart, location.PushOnPath("datatypes")));
						if (datatypes == null)
							throw new ErrorException(string.Empty, "The \"datatypes\" attribute of the model must not be null.", new SerializationLocation(documentPart, location.PushOnPath("datatypes")));
						if (datatypes.ContainsNull())
							throw new ErrorException(string.Empty, "The \"datatypes\" attribute of the model must not contain null.", new SerializationLocation(documentPart, location.PushOnPath("datatypes")));
					}
					deserializer.GetValue<Datatype[]>("datatypes"); //Just for triggering initialization.
				}
				// Collects one v = init equation per variable declared with an initial value,
				// ANDed in declaration order. For x with initial value 0 and y with initial value
				// 1 this gives (x = 0) && (y = 1).
				Expression variableInitialValues = null;
				if (!deserializer.HasValue("variables"))
					globalVariables = new VariableSymbol[0];
				else {
					// Besides the duplicate check and the registration for variable-lookup, the
					// callback turns the declared initial value into an equation located at that
					// value.
					using (deserializer.PushContextValue("add-variable", new Action<VariableSymbol, Expression>((sym, initialValue) => {
						if (variableLookup.ContainsKey(sym.Name))
							throw new ErrorException(string.Empty, "Redeclaration of variable \"" + sym.Name + "\".", sym.Location);
						variableLookup.Add(sym.Name, sym);
						if (initialValue != null) {
							Equal initialValueEquiv = new Equal(new VariableReference(sym, sym.Location), initialValue, initialValue.Location);
							variableInitialValues = variableInitialValues == null ? initialValueEquiv : new BooleanAnd(variableInitialValues, initialValueEquiv, null);
						}
					}))) {
						if (!deserializer.TryGetValue("variables", out globalVariables))
							throw new ErrorException(string.Empty, "Error reading the \"variables\" attribute of the model.", new SerializationLocation(documentPart, location.PushOnPath("variables")));
						if (globalVariables == null)
							throw new ErrorException(string.Empty, "The \"variables\" attribute of the model must not be null.", new SerializationLocation(documentPart, location.PushOnPath("variables")));
						if (globalVariables.ContainsNull())
							throw new ErrorException(string.Empty, "The \"variables\" attribute of the model must not contain null.", new SerializationLocation(documentPart, location.PushOnPath("variables")));
					}
				}
				if (!deserializer.HasValue("functions"))
					globalFunctions = new UserDefinedFunctionSymbol[0];
				else {
					// Functions are read with "functions-prototypes" set, and add-function
					// registers each one for function-lookup.
					using (deserializer.PushContextValue("functions-prototypes", true))
					using (deserializer.PushContextValue("add-function", new Action<UserDefinedFunctionSymbol>(function => {
						if (functionLookup.ContainsKey(function.Name))
							throw new ErrorException(string.Empty, "Redeclaration of function \"" + function.Name + "\".", function.Location);
						functionLookup.Add(function.Name, function);
					}))) {
						if (!deserializer.TryGetValue("functions", out globalFunctions))
							throw new ErrorException(string.Empty, "Error reading the \"functions\" attribute of the model.", new SerializationLocation(documentPart, location.PushOnPath("functions")));
						if (globalFunctions == null)
							throw new ErrorException(string.Empty, "The \"functions\" attribute of the model must not be null.", new SerializationLocation(documentPart, location.PushOnPath("functions")));
						if (globalFunctions.ContainsNull())
							throw new ErrorException(string.Empty, "The \"functions\" attribute of the model must not contain null.", new SerializationLocation(documentPart, location.PushOnPath("functions")));
					}
					deserializer.GetValue<UserDefinedFunctionSymbol[]>("functions"); //Just for triggering initialization.
				}
				// Without "restrict-initial", the restriction is the collected equations, or
				// literal true at the model location when there are none. With it, the equations
				// are ANDed in front of the read expression, and the result takes the
				// conjunction's location while keeping the read comment.
				if (!deserializer.HasValue("restrict-initial"))
					initialStatesRestriction = new CommentedExpression(variableInitialValues ?? new BooleanValue(true, this.location), null, null);
				else {
					if (!deserializer.TryGetValue("restrict-initial", out initialStatesRestriction))
						throw new ErrorException(string.Empty, "Error reading the \"restrict-initial\" attribute of the model.", new SerializationLocation(documentPart, location.PushOnPath("restrict-initial")));
					if (initialStatesRestriction == null)
						throw new ErrorException(string.Empty, "The \"restrict-initial\" attribute of the model must not be null.", new SerializationLocation(documentPart, location.PushOnPath("restrict-initial")));
					if (variableInitialValues != null) {
						BooleanAnd combinedExpression = new BooleanAnd(variableInitialValues, initialStatesRestriction.Expression, null);
						initialStatesRestriction = new CommentedExpression(combinedExpression, combinedExpression.Location, initialStatesRestriction.Comment);
					}
				}
				// Properties are read after all declarations, so their expressions can resolve
				// every global name.
				if (!deserializer.HasValue("properties"))
					properties = new Property[0];
				else {
					if (!deserializer.TryGetValue("properties", out properties))
						throw new ErrorException(string.Empty, "Error reading the \"properties\" attribute of the model.", new SerializationLocation(documentPart, location.PushOnPath("properties")));
					if (properties == null)
						throw new ErrorException(string.Empty, "The \"properties\" attribute of the model must not be null.", new SerializationLocation(documentPart, location.PushOnPath("properties")));
					if (properties.ContainsNull())
						throw new ErrorException(string.Empty, "The \"properties\" attribute of the model must not contain null.", new SerializationLocation(documentPart, location.PushOnPath("properties")));
				}
				// The automata array is read only so that add-automaton registers each automaton;
				// it is not stored, because the automata are reached through the composition.
				if (!deserializer.HasValue("automata"))
					throw new ErrorException(string.Empty, "The model must have an \"automata\" attribute.", this.location);
				using (deserializer.PushContextValue("add-automaton", new Action<Automaton>(automaton => {
					if (automatonLookup.ContainsKey(automaton.Name))
						throw new ErrorException(string.Empty, "Redeclaration of automaton \"" + automaton.Name + "\".", automaton.SourceLocation);
					automatonLookup.Add(automaton.Name, automaton);
				}))) {
					Automaton[] tmp;
					if (!deserializer.TryGetValue("automata", out tmp))
						throw new ErrorException(string.Empty, "Error reading the \"automata\" attribute of the model.", new SerializationLocation(documentPart, location.PushOnPath("automata")));
					if (tmp == null)
						throw new ErrorException(string.Empty, "The \"automata\" attribute of the model must not be null.", new SerializationLocation(documentPart, location.PushOnPath("automata")));
					if (tmp.ContainsNull())
						throw new ErrorException(string.Empty, "The \"automata\" attribute of the model must not contain null.", new SerializationLocation(documentPart, location.PushOnPath("automata")));
				}
				// "system" is read last, so automaton-lookup and action-lookup can resolve every
				// name it mentions.
				if (!deserializer.HasValue("system"))
					throw new ErrorException(string.Empty, "The model must have a \"system\" attribute.", this.location);
				if (!deserializer.TryGetValue("system", out automataComposition))
					throw new ErrorException(string.Empty, "Error reading the \"system\" attribute of the model.", new SerializationLocation(documentPart, location.PushOnPath("system")));
				if (automataComposition == null)
					throw new ErrorException(string.Empty, "The \"system\" attribute of the model must not be null.", new SerializationLocation(documentPart, location.PushOnPath("system")));
			}
		}

		/// <summary>
		/// This overload reports no serialization type and its GetObjectData always throws; writing
		/// this class goes through the ISerializer overload above.
		/// </summary>
		Type ISerializable.SerializationType => null;

		object ISerializable.GetObjectData(ContextHandler handler) {
			throw new InvalidOperationException();
		}

		/// <summary>
		/// Refines the current model type and features based on their actual usage in the model (and a minor sanity check).
		/// </summary>
		/// <returns>An automata network containing refined model type and features.</returns>
		public AutomataNetwork RefineModelTypeAndFeatures() {
			// Returns a new network and leaves this one unchanged; everything except model type
			// and features is passed through by reference.
			bool usesReals = false;
			bool usesClocks = false;
			bool usesSampling = false;
			// An edge counts as probabilistic when its destination count is not 1, including 0.
			bool usesProbabilityDistributions = automataComposition.Automata.Any(ar => ar.Automaton.Locations.Any(loc => loc.Edges.Any(e => e.Destinations.Length != 1)));
			bool usesRates = false;
			// Starts true and becomes false at the first edge without a rate, so a model with no
			// edges counts as rates-only.
			bool usesOnlyRates = true;
			bool usesRatesOnLabelledEdges = false;
			bool usesNondeterministicSelection = false;
			bool usesArrays = false;
			bool usesDerivedOperators = false;
			// Exit rewards are detected in any property subexpression: reward bounds of path
			// operators, the accumulation or reward instants of expected values, or the
			// accumulation of steady-state values carrying the Exit flag.
			bool usesExitRewards = properties.Any(p => p.Expression.Descendants.Any(exp => {
				PathOperator pathOperator = exp as PathOperator;
				if (pathOperator != null && pathOperator.RewardBounds.Any(rb => (rb.Accumulation & RewardAccumulation.Exit) == RewardAccumulation.Exit))
					return true;
				ExpectedValue expectedValue = exp as ExpectedValue;
				if (expectedValue != null && ((expectedValue.Accumulation & RewardAccumulation.Exit) == RewardAccumulation.Exit || expectedValue.RewardInstants.Any(ri => (ri.Accumulation & RewardAccumulation.Exit) == RewardAccumulation.Exit)))
					return true;
				SteadyStateValue steadyStateValue = exp as SteadyStateValue;
				return steadyStateValue != null && (steadyStateValue.Accumulation & RewardAccumulation.Exit) == RewardAccumulation.Exit;
			}));
			// Any global or automaton-local function sets the Functions feature, whether or not it
			// is called.
			bool usesFunctions = globalFunctions.Length > 0 || automataComposition.Automata.Any(ar => ar.Automaton.Functions.Length > 0);
			bool usesHyperbolicFunctions = false;
			bool usesNamedExpressions = false;
			bool usesTrigonometricFunctions = false;
			foreach (AutomataComposition.AutomatonReference automaton in automataComposition.Automata)
				foreach (Location location in automaton.Automaton.Locations)
					foreach (Edge edge in location.Edges) {
						if (edge.Rate == null)
							usesOnlyRates = false;
						else {
							usesRates = true;
							if (edge.Label != null)
								usesRatesOnLabelledEdges = true;
						}
					}
			// Covers both global and automaton variables, and stops once arrays, reals and clocks
			// have all been seen.
			foreach (VariableSymbol variableSymbol in globalVariables.Concat(automataComposition.Automata.SelectMany(ar => ar.Automaton.Variables))) {
				usesArrays |= IsArrayUnbounded(variableSymbol.Type);
				usesReals |= ContinuousType.Instance.Equals(variableSymbol.Type);
				usesClocks |= ClockType.Instance.Equals(variableSymbol.Type);
				if (usesArrays && usesReals && usesClocks)
					break;
			}
			// Arrays can also occur in function return and parameter types and in datatype
			// members.
			usesArrays |= globalFunctions.Concat(automataComposition.Automata.SelectMany(ar => ar.Automaton.Functions)).Any(f => IsArrayUnbounded(f.Type) || f.Parameters.Select(p => p.Type).Any(IsArrayUnbounded));
			usesArrays |= datatypes.Any(dt => dt.Members.Select(m => m.Type).Any(IsArrayUnbounded));
			// Scans every subexpression of AllExpressions. The function-call checks are skipped
			// once all three function-related flags are set.
			foreach (Expression expression in AllExpressions.SelectMany(e => e.Descendants)) {
				usesSampling |= expression is SamplingExpression;
				usesNamedExpressions |= expression is NamedExpression;
				usesNondeterministicSelection |= expression is Nondeterministic;
				if (!usesDerivedOperators || !usesHyperbolicFunctions || !usesTrigonometricFunctions) {
					if (expression is FunctionCall inv) {
						usesDerivedOperators |= inv.Function == FunctionSymbol.Min || inv.Function == FunctionSymbol.Max || inv.Function == FunctionSymbol.Abs || inv.Function == FunctionSymbol.Sign;
						usesHyperbolicFunctions |= inv.Function == FunctionSymbol.Sinh || inv.Function == FunctionSymbol.Cosh || inv.Function == FunctionSymbol.Tanh;
						usesTrigonometricFunctions |= inv.Function == FunctionSymbol.Sin || inv.Function == FunctionSymbol.Cos || inv.Function == FunctionSymbol.Tan
							|| inv.Function == FunctionSymbol.Asin || inv.Function == FunctionSymbol.Acos || inv.Function == FunctionSymbol.Atan;
					}
				}
				// Comparisons with greater-than, integer casts and the temporal operators Always,
				// Eventually and Release also count as derived operators.
				usesDerivedOperators |= expression is GreaterThan || expression is GreaterThanOrEqual || expression is IntegerCast || expression is Always || expression is Eventually || expression is Release;
				if (usesDerivedOperators && usesSampling && usesHyperbolicFunctions && usesTrigonometricFunctions && usesNamedExpressions && usesNondeterministicSelection)
					break; //Early termination, so we do not need every expression.
			}


			ModelType newModelType;
			// DTMC, CTMC and CTMDP are kept or turned into Invalid; any other input type is
			// recomputed from usage. The order is reals, then sampling, then clocks, then rates,
			// then discrete. For example, clocks plus one edge with two destinations, with no
			// reals or sampling, gives PTA.
			switch (modelType) {
				case ModelType.DTMC:
					if (!usesReals && !usesSampling && !usesClocks && !usesRates)
						newModelType = ModelType.DTMC;
					else
						newModelType = ModelType.Invalid;
					break;
				case ModelType.CTMC:
				case ModelType.CTMDP:
					// Stays CTMC or CTMDP only if every edge carries a rate and no reals, sampling
					// or clocks occur.
					if (usesOnlyRates && !usesReals && !usesSampling && !usesClocks)
						newModelType = modelType;
					else
						newModelType = ModelType.Invalid;
					break;
				default:
					if (usesReals) {
						if (usesSampling)
							newModelType = ModelType.SHA;
						else if (usesProbabilityDistributions)
							newModelType = ModelType.PHA;
						else
							newModelType = ModelType.HA;
						// The type is chosen before the check; combining rates with reals,
						// sampling or clocks throws an ErrorException at the model location
						// instead of returning.
						if (usesRates)
							throw new ErrorException(string.Empty, "Hybrid models with rates are not supported.", location);
					}
					else if (usesSampling) {
						newModelType = ModelType.STA;
						if (usesRates)
							throw new ErrorException(string.Empty, "Models with both sampling expressions and rates are not supported.", location);
					}
					else if (usesClocks) {
						if (usesProbabilityDistributions)
							newModelType = ModelType.PTA;
						else
							newModelType = ModelType.TA;
						if (usesRates)
							throw new ErrorException(string.Empty, "Models with both clocks and rates are not supported.", location);
					}
					else if (usesRates) {
						// Rates only on unlabelled edges give MA; a rate on any labelled edge
						// makes the type Invalid.
						if (!usesRatesOnLabelledEdges)
							newModelType = ModelType.MA;
						else
							newModelType = ModelType.Invalid;
					}
					else {
						if (usesProbabilityDistributions)
							newModelType = ModelType.MDP;
						else
							newModelType = ModelType.LTS;
					}
					break;
			}

			// Features are rebuilt from None, so a feature declared in the input that is not found
			// in use is dropped; Datatypes is set from the number of declared datatypes alone.
			ModelFeatures newModelFeatures = ModelFeatures.None;
			if (usesArrays)
				newModelFeatures |= ModelFeatures.Arrays;
			if (datatypes.Length > 0)
				newModelFeatures |= ModelFeatures.Datatypes;
			if (usesDerivedOperators)
				newModelFeatures |= ModelFeatures.DerivedOperators;
			if (usesExitRewards)
				newModelFeatures |= ModelFeatures.ExitRewards;
			if (usesFunctions)
				newModelFeatures |= ModelFeatures.Functions;
			if (usesHyperbolicFunctions)
				newModelFeatures |= ModelFeatures.HyperbolicFunctions;
			if (usesNamedExpressions)
				newModelFeatures |= ModelFeatures.NamedExpressions;
			if (usesNondeterministicSelection)
				newModelFeatures |= ModelFeatures.NondeterministicSelection;
			if (usesTrigonometricFunctions)
				newModelFeatures |= ModelFeatures.TrigonometricFunctions;

			// Going through the public constructor repeats its null checks and the
			// duplicate-automaton check on the copy.
			return new AutomataNetwork(janiVersion, name, metadata, newModelType, newModelFeatures, edgeLabels, constants, globalVariables, initialStatesRestriction, datatypes, globalFunctions, properties, automataComposition, location);
		}

		/// <summary>
		/// Built lazily, so each enumeration reflects the current contents of the arrays. It
		/// includes non-null constant values, expressions inside declared types, datatype
		/// expressions, function bodies, the initial-states restriction and property expressions.
		/// </summary>
		public IEnumerable<Expression> GlobalExpressions => constants.Select(c => c.Value).WhereNotNull()
			.Concat(constants.SelectMany(c => c.Type.Expressions))
			.Concat(datatypes.SelectMany(ct => ct.Expressions))
			.Concat(globalVariables.SelectMany(v => v.Type.Expressions))
			.Concat(globalFunctions.Select(f => f.Body))
			.Concat(globalFunctions.SelectMany(f => f.Type.Expressions))
			.Concat(globalFunctions.SelectMany(f => f.Parameters.SelectMany(p => p.Type.Expressions)))
			.Concat(new Expression[] { initialStatesRestriction.Expression }).Concat(properties.Select(p => p.Expression));

		/// <summary>
		/// Adds each automaton's own expressions to the global ones; RefineModelTypeAndFeatures
		/// scans this sequence.
		/// </summary>
		public IEnumerable<Expression> AllExpressions => GlobalExpressions.Concat(automataComposition.Automata.SelectMany(ar => ar.Automaton.AllExpressions));

		/// <summary>
		/// The datatypes themselves come first, followed by the declared types of constants,
		/// variables, functions and function parameters.
		/// </summary>
		public IEnumerable<ValueSymbolType> GlobalTypes => datatypes
			.Concat(constants.Select(c => c.Type))
			.Concat(globalVariables.Select(v => v.Type))
			.Concat(globalFunctions.Select(f => f.Type))
			.Concat(globalFunctions.SelectMany(f => f.Parameters.Select(p => p.Type)));

		public IEnumerable<ValueSymbolType> AllTypes => GlobalTypes.Concat(automataComposition.Automata.SelectMany(ar => ar.Automaton.AllTypes));

		/// <summary>
		/// Enumerable.Max and Min throw InvalidOperationException when the composition has no
		/// automata.
		/// </summary>
		public int GetMaximumAssignmentIndex() => automataComposition.Automata.Max(ar => ar.Automaton.GetMaximumAssignmentIndex());
		public int GetMinimumAssignmentIndex() => automataComposition.Automata.Min(ar => ar.Automaton.GetMinimumAssignmentIndex());

		/// <summary>
		/// JANI version number.
		/// </summary>
		public int JaniVersion => janiVersion;

		/// <summary>
		/// Name of the model.
		/// </summary>
		public string Name => name;

		/// <summary>
		/// Metadata associated with the model.
		/// </summary>
		public Metadata Metadata => metadata;

		/// <summary>
		/// Model type of the model.
		/// </summary>
		public ModelType ModelType => modelType;

		/// <summary>
		/// Features required for modeling.
		/// </summary>
		public ModelFeatures Features => modelFeatures;

		/// <summary>
		/// Edge labels, e.g. action labels.
		/// </summary>
		public EdgeLabel[] EdgeLabels => edgeLabels;

		/// <summary>
		/// Constants.
		/// </summary>
		public ConstantSymbol[] Constants => constants;

		/// <summary>
		/// Datatypes.
		/// </summary>
		public Datatype[] Datatypes => datatypes;

		/// <summary>
		/// Global variables.
		/// </summary>
		public VariableSymbol[] GlobalVariables => globalVariables;

		/// <summary>
		/// User-defined functions.
		/// </summary>
		public UserDefinedFunctionSymbol[] GlobalFunctions => globalFunctions;

		/// <summary>
		/// Expression restricting its initial states globally.
		/// </summary>
		public CommentedExpression InitialStatesRestriction => initialStatesRestriction;

		/// <summary>
		/// Properties to verify on the model.
		/// </summary>
		public Property[] Properties => properties;


		/// <summary>
		/// The network definition in terms of automata.
		/// </summary>
		public AutomataComposition AutomataComposition => automataComposition;


		/// <summary>
		/// Returns the location in the source from which the model was loaded.
		/// </summary>
		public ILocation Location => location;

		/// <summary>
		/// An ArrayType anywhere in a composite type counts, found by recursing into NestedTypes. A
		/// Datatype is not searched here, since datatype members are checked separately in
		/// RefineModelTypeAndFeatures, and all other types give false.
		/// </summary>
		internal static bool IsArrayUnbounded(ValueSymbolType type) {
			if (type is ArrayType)
				return true;
			if (type is Datatype)
				return false;
			if (type is CompositeType composite)
				return composite.NestedTypes.Any(IsArrayUnbounded);
			return false;
		}
	}
}
