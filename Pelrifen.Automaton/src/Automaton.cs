/*
 * Holds one automaton of a network: its name, local variables and functions, a boolean restriction
 * on initial states, its locations and initial locations, and writes and reads all of this through
 * the project's serializer interfaces. Writing first maps every edge to the location that owns it
 * and splits the initial-states restriction into per-variable initial values. It then pushes name
 * and lookup functions into the serializer context so that nested symbols, locations and edges can
 * be written by reference. Reading works the other way round: it pushes lookups and add-callbacks,
 * reads variables, functions, restriction, locations, initial locations and edges in that order,
 * then finalizes every location with the data collected for it. The other members derive views
 * such as the edge-label alphabet, contained expressions and types, read and written variables,
 * and initial values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Automaton
{
    /// <summary>
    /// Every field is readonly, so an instance does not change after construction; the derived
    /// views below are recomputed on each call.
    /// </summary>
    public sealed class Automaton : ISerializable
    {
#region Instance Variables

        private readonly string                      name;
        private readonly VariableSymbol[]            variables;
        private readonly UserDefinedFunctionSymbol[] functions;
        /// <summary>
        /// Boolean expression over the variables that every initial state must satisfy; the
        /// deserializing constructor folds declared per-variable initial values into it as
        /// equalities.
        /// </summary>
        private readonly CommentedExpression         initialStatesRestriction;
        private readonly Location[]                  locations;
        /// <summary>
        /// Drawn from locations; when read from a document, each entry must name a declared
        /// location and may appear only once.
        /// </summary>
        private readonly Location[]                  initialLocations;
        /// <summary>
        /// Source position used in error messages and exposed as SourceLocation; when read from a
        /// document it is built from the document part and path.
        /// </summary>
        private readonly ILocation                   location;
        /// <summary>
        /// Optional and may be null; only a non-null comment is written out.
        /// </summary>
        private readonly string                      comment;

#endregion

#region Constructors

        /// <summary>
        /// Every argument except comment must be non-null; the arrays are stored by reference as
        /// given, and nothing checks that initialLocations is a subset of locations.
        /// </summary>
        public Automaton(string name, VariableSymbol[] variables, CommentedExpression initialStatesRestriction, Location[] locations, Location[] initialLocations, UserDefinedFunctionSymbol[] functions, ILocation location, string comment = null)
        {
            if (name == null)
                throw new ArgumentNullException("name");
            if (variables == null)
                throw new ArgumentNullException("variables");
            if (initialStatesRestriction == null)
                throw new ArgumentNullException("initialStatesRestriction");
            if (locations == null)
                throw new ArgumentNullException("locations");
            if (initialLocations == null)
                throw new ArgumentNullException("initialLocations");
            if (functions == null)
                throw new ArgumentNullException("functions");
            if (location == null)
                throw new ArgumentNullException("location");

            this.name                     = name;
            this.variables                = variables;
            this.initialStatesRestriction = initialStatesRestriction;
            this.locations                = locations;
            this.initialLocations         = initialLocations;
            this.functions                = functions;
            this.location                 = location;
            this.comment                  = comment;
        }

        public void GetObjectData(ISerializer serializer)
        {
            // The name written out comes from the function in the enclosing context, not from the
            // name field, so the written name and Name can differ.
            Func<Automaton, string> automatonNames = (Func<Automaton, string>)serializer.GetContextValue("automaton-names");

            // A fresh set per automaton; the same set names the locations themselves and the
            // entries of initial-locations, so both go through one naming table.
            var locationNamesSet = new UniqueNames<Location>();

            serializer.AddValue("name", automatonNames(this));
            // Maps each edge to its source location; the edges are written later as one flat list,
            // and nested writers recover an edge's location through "edge-location-lookup".
            var edgeDict = new Dictionary<Edge, Location>();
            foreach (var loc in Locations)
            {
                edgeDict.AddAll(loc.Edges.Select(e => new KeyValuePair<Edge, Location>(e, loc)));
            }

            // Splits the restriction into a per-variable initial-value lookup and a remaining
            // restriction; the lookup backs "initial-values" and only the remainder is written as
            // "restrict-initial".
            AutomataNetwork.DissectInitialStatesRestriction(initialStatesRestriction, variables, out var initialStatesLookup, out var newInitialStatesRestriction);

            // The outer name sets are cloned, so names taken by this automaton's local variables
            // and functions go into the copies and the outer sets stay as they were.
            var variableNamesSet = ((UniqueNames<ValueSymbol>)serializer.GetContextValue("variable-names-set")).Clone();
            var functionNamesSet = ((UniqueNames<UserDefinedFunctionSymbol>)serializer.GetContextValue("function-names-set")).Clone();

            // Each pushed value is in effect only inside this block; disposing the using
            // statements restores the outer context before the comment is written. Symbols ask for
            // their own name first, and "initial-values" yields null for a variable without a
            // dissected initial value.
            using (serializer.PushContextValue("variable-names-set", variableNamesSet))
            using (serializer.PushContextValue("function-names-set", functionNamesSet))
            using (serializer.PushContextValue("variable-names", (Func<VariableSymbol, string>)(sym => variableNamesSet.GetName(sym, sym.Name))))
            using (serializer.PushContextValue("initial-values", (Func<VariableSymbol, Expression>)(sym => initialStatesLookup.ContainsKey(sym) ? initialStatesLookup[sym] : null)))
            using (serializer.PushContextValue("function-names", (Func<UserDefinedFunctionSymbol, string>)(sym => functionNamesSet.GetName(sym, sym.Name))))
            using (serializer.PushContextValue("edge-location-lookup", (Func<Edge, Location>)(e => edgeDict[e])))
            using (serializer.PushContextValue("location-names", (Func<Location, string>)(l => locationNamesSet.GetName(l, l.Name))))
            {
                serializer.AddValue("locations", locations);
                // Initial locations are written as names, not objects; the reading constructor
                // resolves them against the locations it has already read.
                serializer.AddValue("initial-locations", initialLocations.SelectArray(il => locationNamesSet.GetName(il, il.Name)));

                // Empty variable and function arrays are left out; the reading constructor turns a
                // missing attribute back into an empty array.
                if (variables.Length != 0)
                {
                    serializer.AddValue("variables", variables);
                }

                if (functions.Length != 0)
                {
                    serializer.AddValue("functions", functions);
                }

                // A remainder that is the literal true is omitted, because reading rebuilds true
                // (or just the initial-value equalities) when "restrict-initial" is absent.
                if (newInitialStatesRestriction != null && !BooleanValue.True.Equals(newInitialStatesRestriction.Expression))
                {
                    serializer.AddValue("restrict-initial", newInitialStatesRestriction);
                }

                // Edges are written as one list in the dictionary's enumeration order rather than
                // grouped under their locations.
                serializer.AddValue("edges", edgeDict.Keys);
            }

            if (comment != null)
            {
                serializer.AddValue("comment", comment);
            }
        }

        /// <summary>
        /// Reads the attributes in a fixed order: locations must exist before initial-locations and
        /// edges can refer to them by name, and functions and variables must be registered before
        /// later expressions look them up.
        /// </summary>
        public Automaton(IDeserializer deserializer, Serialization.Location location)
        {
            // The document part is combined with attribute paths to point error messages at the
            // offending attribute.
            var documentPart = (IDocumentPart)deserializer.GetContextValue("document-part");

            this.location = new SerializationLocation(documentPart, location);

            if (!deserializer.HasValue("name"))
            {
                throw new ErrorException(String.Empty, "An automaton must have a \"name\" attribute.", this.location);
            }

            if (!deserializer.TryGetString("name", out name))
            {
                throw new ErrorException(String.Empty, "Error reading the \"name\" attribute of an automaton.", new SerializationLocation(documentPart, location.PushOnPath("name")));
            }

            // A name that is present and a string must also pass the identifier check, otherwise
            // reading stops.
            if (!SerializationHelpers.IsIdentifier(name))
            {
                throw new ErrorException(String.Empty, "Invalid identifier.", new SerializationLocation(documentPart, location.PushOnPath("name")));
            }

            // Local name tables filled by the add-callbacks below; they are consulted before the
            // outer lookups captured next.
            Dictionary<string, VariableSymbol> variableLookup = new Dictionary<String, VariableSymbol>();
            Dictionary<string, UserDefinedFunctionSymbol> functionLookup = new Dictionary<string, UserDefinedFunctionSymbol>();

            Dictionary<string, Location> locationLookup = new Dictionary<String, Location>();

            // Holds each location's expression and assignments, as reported through
            // "add-location", until the locations are finalized after all attributes are read.
            Dictionary<Location, Pair<CommentedExpression, Assignment[]>>  locationData    = new Dictionary<Location, Pair<CommentedExpression, Assignment[]>>();
            // Collects edges per source location as they are read, since edges arrive in one flat
            // list.
            Dictionary<Location, List<Edge>> locationEdges = new Dictionary<Location, List<Edge>>();

            // The outer lookups are captured before the pushes below replace them, so the
            // replacement lambdas can fall back to them.
            Func<string, VariableSymbol> globalVariableLookup = (Func<string, VariableSymbol>)deserializer.GetContextValue("variable-lookup");
            Func<string, Serialization.Location, UserDefinedFunctionSymbol> globalFunctionLookup = (Func<string, Serialization.Location, UserDefinedFunctionSymbol>)deserializer.GetContextValue("function-lookup");

            // Local names win over outer ones; for variables no clash can occur, because
            // "add-variable" rejects any name the outer lookup already resolves.
            using (deserializer.PushContextValue("variable-lookup", (Func<string, VariableSymbol>)(s => variableLookup.ContainsKey(s) ? variableLookup[s] : globalVariableLookup(s))))
            using (deserializer.PushContextValue("function-lookup", (Func<string, Serialization.Location, UserDefinedFunctionSymbol>)((s, l) => functionLookup.ContainsKey(s) ? functionLookup[s] : globalFunctionLookup(s, l))))
            using (deserializer.PushContextValue("location-lookup", (Func<string, Serialization.Location, Location>)((s, l) =>
            {
                // Unlike the variable lookup, an unknown location name is not passed on to an
                // outer lookup and does not return null; it raises an error at the referring
                // position.
                if (locationLookup.ContainsKey(s))
                {
                    return locationLookup[s];
                }

                throw new ErrorException(string.Empty, "Reference to undeclared location \"" + s + "\".", new SerializationLocation(documentPart, l));
            })))
            {
                // Accumulates one equality per variable that declares an initial value, joined
                // left to right: variables x with 1 and y with 2 give (x = 1) && (y = 2); it stays
                // null if none declares one.
                Expression variableInitialValues = null;

                if (!deserializer.HasValue("variables"))
                {
                    variables = new VariableSymbol[0];
                }
                else
                {
                    // Registers each variable in the local table and appends its initial value to
                    // the conjunction; a name already local or known to the outer lookup is a
                    // redeclaration error.
                    using (deserializer.PushContextValue("add-variable", (Action<VariableSymbol, Expression>)((sym, initialValue) =>
                    {
                        if (variableLookup.ContainsKey(sym.Name) || globalVariableLookup(sym.Name) != null)
                        {
                            throw new ErrorException(String.Empty, "Redeclaration of variable \"" + sym.Name + "\".", sym.Location);
                        }
                        variableLookup.Add(sym.Name, sym);

                        if (initialValue != null)
                        {
                            Expression initialValueExpression = new Equal(new VariableReference(sym, sym.Location), initialValue, initialValue.Location);
                            variableInitialValues = variableInitialValues == null ? initialValueExpression : new BooleanAnd(variableInitialValues, initialValueExpression);
                        }
                    })))
                    {
                        if (!deserializer.TryGetValue("variables", out variables))
                        {
                            throw new ErrorException(String.Empty, "Error reading the \"variables\" attribute of an automaton.", new SerializationLocation(documentPart, location.PushOnPath("variables")));
                        }

                        if (variables == null)
                        {
                            throw new ErrorException(String.Empty, "The \"variables\" attribute of an automaton must not be null.", new SerializationLocation(documentPart, location.PushOnPath("variables")));
                        }

                        // Reading can succeed and still yield null or null elements, so both are
                        // checked separately.
                        if (ArrayExtensions.ContainsNull(variables))
                        {
                            throw new ErrorException(String.Empty, "The \"variables\" attribute of an automaton must not contain null.", new SerializationLocation(documentPart, location.PushOnPath("variables")));
                        }
                    }
                }


                if (!deserializer.HasValue("functions"))
                {
                    functions = new UserDefinedFunctionSymbol[0];
                }
                else
                {
                    // The first read happens with "functions-prototypes" set and registers every
                    // function name; a name already in the local table is a redeclaration error.
                    using (deserializer.PushContextValue("functions-prototypes", true))
                    using (deserializer.PushContextValue("add-function", (Action<UserDefinedFunctionSymbol>)(function =>
                    {
                        if (functionLookup.ContainsKey(function.Name))
                        {
                            throw new ErrorException(String.Empty, "Redeclaration of function \"" + function.Name + "\".", function.Location);
                        }

                        functionLookup.Add(function.Name, function);
                    })))
                    {
                        if (!deserializer.TryGetValue("functions", out functions))
                        {
                            throw new ErrorException(String.Empty, "Error reading the \"functions\" attribute of an automaton.", new SerializationLocation(documentPart, location.PushOnPath("functions")));
                        }

                        if (functions == null)
                        {
                            throw new ErrorException(String.Empty, "The \"functions\" attribute of an automaton must not be null.", new SerializationLocation(documentPart, location.PushOnPath("functions")));
                        }

                        if (ArrayExtensions.ContainsNull(functions))
                        {
                            throw new ErrorException(String.Empty, "The \"functions\" attribute of an automaton must not contain null.", new SerializationLocation(documentPart, location.PushOnPath("functions")));
                        }
                    }

                    // Functions are read a second time, outside the prototype scope and with all
                    // local functions already in the local table; the result is discarded and the
                    // array from the first read is kept.
                    deserializer.GetValue<UserDefinedFunctionSymbol[]>("functions");
                }

                if (!deserializer.HasValue("restrict-initial"))
                {
                    // Without an explicit restriction, the initial values alone form it, or the
                    // literal true located at the automaton when no variable has one.
                    initialStatesRestriction = new CommentedExpression(variableInitialValues ?? new BooleanValue(true, this.location));
                }
                else
                {
                    if (!deserializer.TryGetValue("restrict-initial", out initialStatesRestriction))
                    {
                        throw new ErrorException(String.Empty, "Error reading the \"restrict-initial\" attribute of the model.", new SerializationLocation(documentPart, location.PushOnPath("restrict-initial")));
                    }

                    if (initialStatesRestriction == null)
                    {
                        throw new ErrorException(String.Empty, "The \"restrict-initial\" attribute of the model must not be null.", new SerializationLocation(documentPart, location.PushOnPath("restrict-initial")));
                    }

                    // Both sources are combined as initial values && restriction, keeping the
                    // comment of the restriction that was read.
                    if (variableInitialValues != null)
                    {
                        var initialStatesRestrictionExpression = new BooleanAnd(variableInitialValues, initialStatesRestriction.Expression);
                        initialStatesRestriction = new CommentedExpression(initialStatesRestrictionExpression, initialStatesRestrictionExpression.Location, initialStatesRestriction.Comment);
                    }
                }

                if (!deserializer.HasValue("locations"))
                {
                    throw new ErrorException(String.Empty, "An automaton must have a \"locations\" attribute.", this.location);
                }

                // Registers each location by name, rejecting duplicates, and keeps its expression
                // and assignments for Finalize.
                using (deserializer.PushContextValue("add-location", (Action<Location, CommentedExpression, Assignment[]>)((l, tpc, tvs) =>
                {
                    if (locationLookup.ContainsKey(l.Name))
                    {
                        throw new ErrorException(String.Empty, "Redeclaration of location \"" + l.Name + "\".", l.SourceLocation);
                    }
                    locationLookup.Add(l.Name, l);

                    locationData.Add(l, Pair.Create(tpc, tvs));
                })))
                {
                    if (!deserializer.TryGetValue("locations", out locations))
                    {
                        throw new ErrorException(String.Empty, "Error reading the \"locations\" attribute of an automaton.", new SerializationLocation(documentPart, location.PushOnPath("locations")));
                    }

                    if (locations == null)
                    {
                        throw new ErrorException(String.Empty, "The \"locations\" attribute of an automaton must not be null.", new SerializationLocation(documentPart, location.PushOnPath("locations")));
                    }

                    if (ArrayExtensions.ContainsNull(locations))
                    {
                        throw new ErrorException(String.Empty, "The \"locations\" attribute of an automaton must not contain null.", new SerializationLocation(documentPart, location.PushOnPath("locations")));
                    }
                }

                // Every location starts with an empty edge list so that locations without outgoing
                // edges are finalized with an empty array.
                foreach (var loc in locations)
                {
                    locationEdges.Add(loc, new List<Edge>());
                }

                if (!deserializer.HasValue("initial-locations"))
                {
                    throw new ErrorException(String.Empty, "An automaton must have an \"initial-locations\" attribute.", this.location);
                }

                // Read as names and resolved against the locations registered above.
                if (!deserializer.TryGetValue("initial-locations", out string[] ls))
                {
                    throw new ErrorException(String.Empty, "Error reading the \"initial-locations\" attribute of an automaton.", new SerializationLocation(documentPart, location.PushOnPath("initial-locations")));
                }

                if (ls == null)
                {
                    throw new ErrorException(String.Empty, "The \"initial-locations\" attribute of an automaton must not be null.", new SerializationLocation(documentPart, location.PushOnPath("initial-locations")));
                }

                if (ls.Any(l => l == null))
                {
                    throw new ErrorException(String.Empty, "The \"initial-locations\" attribute of an automaton must not contain null.", new SerializationLocation(documentPart, location.PushOnPath("initial-locations")));
                }

                // Each name is resolved, then compared by reference with all earlier entries; for
                // ["a", "b", "a"] the error is reported at index 2.
                initialLocations = new Location[ls.Length];
                for (int i = 0; i < ls.Length; ++i)
                {
                    if (!locationLookup.ContainsKey(ls[i]))
                    {
                        throw new ErrorException(String.Empty, "Reference to undeclared location \"" + ls[i] +"\".", new SerializationLocation(documentPart, location.PushOnPath("initial-locations").PushOnPath(i)));
                    }

                    initialLocations[i] = locationLookup[ls[i]];

                    for (int j = 0; j < i; ++j)
                    {
                        if (ReferenceEquals(initialLocations[j], initialLocations[i]))
                        {
                            throw new ErrorException(String.Empty, "Duplicate entry in the \"initial-locations\" attribute of an automaton.", new SerializationLocation(documentPart, location.PushOnPath("initial-locations").PushOnPath(i)));
                        }
                    }
                }

                // Each edge read from the flat list is appended to the list of the location it
                // reports.
                using (deserializer.PushContextValue("add-edge", (Action<Location, Edge>)((l, edge) =>
                {
                    locationEdges[l].Add(edge);
                })))
                {
                    if (!deserializer.TryGetValue("edges", out Edge[] edges))
                    {
                        throw new ErrorException(string.Empty, "Error reading the \"edges\" attribute of an automaton.", new SerializationLocation(documentPart, location.PushOnPath("edges")));
                    }

                    if (edges == null)
                    {
                        throw new ErrorException(String.Empty, "The \"edges\" attribute of an automaton must not be null.", new SerializationLocation(documentPart, location.PushOnPath("edges")));
                    }

                    if (ArrayExtensions.ContainsNull(edges))
                    {
                        throw new ErrorException(String.Empty, "The \"edges\" attribute of an automaton must not contain null.", new SerializationLocation(documentPart, location.PushOnPath("edges")));
                    }
                }
            }

            // Runs after every attribute has been read and the context pushes are undone, giving
            // each location its stored data and its edges as an array.
            foreach (var l in locations)
            {
                l.Finalize(locationData[l].Item1, locationData[l].Item2, locationEdges[l].ToArray());
            }

            if (deserializer.HasValue("comment"))
            {
                if (!deserializer.TryGetString("comment", out comment))
                {
                    throw new ErrorException(string.Empty, "Error reading the \"comment\" attribute of an automaton.", new SerializationLocation(documentPart, location.PushOnPath("comment")));
                }

                if (comment == null)
                {
                    throw new ErrorException(String.Empty, "The \"comment\" attribute of an automaton must not be null.", new SerializationLocation(documentPart, location.PushOnPath("comment")));
                }
            }

            ((Action<Automaton>)deserializer.GetContextValue("add-automaton"))(this);
        }

        /// <summary>
        /// This automaton is written only through GetObjectData(ISerializer); this overload reports
        /// no type and the ContextHandler overload throws.
        /// </summary>
        Type ISerializable.SerializationType => null;

        object ISerializable.GetObjectData(ContextHandler handler) => throw new InvalidOperationException();

#endregion

#region Methods

        /// <summary>
        /// Collects the labels of every edge, drops null labels and merges duplicates through the
        /// set.
        /// </summary>
        public HashSet<EdgeLabel> GetAlphabet()
        {
            return new HashSet<EdgeLabel>((from loc in locations
                                           from edge in loc.Edges
                                           select edge.Label).WhereNotNull());
        }

        /// <summary>
        /// Only the expressions owned by the automaton itself: the initial restriction, variable
        /// types, function bodies, function result types and parameter types; location expressions
        /// are added by AllExpressions.
        /// </summary>
        public IEnumerable<Expression> LocalExpressions => new[] { initialStatesRestriction.Expression }
                                                              .Concat(variables.SelectMany(v => v.Type.Expressions))
                                                              .Concat(functions.Select(f => f.Body))
                                                              .Concat(functions.SelectMany(f => f.Type.Expressions))
                                                              .Concat(functions.SelectMany(f => f.Parameters.SelectMany(p => p.Type.Expressions)));

        public IEnumerable<Expression> AllExpressions => LocalExpressions.Concat(locations.SelectMany(loc => loc.AllExpressions));

        /// <summary>
        /// Not deduplicated: a type shared by several symbols appears once per use.
        /// </summary>
        public IEnumerable<ValueSymbolType> AllTypes => variables.Select(v => v.Type)
                                                        .Concat(functions.Select(f => f.Type))
                                                        .Concat(functions.SelectMany(f => f.Parameters.Select(p => p.Type)));

        /// <summary>
        /// Variables read by the initial restriction, the function bodies and the locations; the
        /// sequence can repeat a variable.
        /// </summary>
        public IEnumerable<VariableSymbol> ReadVariables => initialStatesRestriction.Expression.Variables
                                                            .Concat(functions.SelectMany(f => f.Body.Variables))
                                                            .Concat(locations.SelectMany(loc => loc.ReadVariables));

        public IEnumerable<VariableSymbol> WrittenVariables => locations.SelectMany(loc => loc.WrittenVariables);

        /// <summary>
        /// Returns an entry for every local variable: its dissected initial value, or null when the
        /// value is arbitrary or the variable also occurs in the remaining restriction. In the
        /// latter case the equality is moved back into the restriction: a value 1 for x with a
        /// remainder mentioning x yields null for x and remainder &amp;&amp; (x = 1).
        /// </summary>
        public Dictionary<VariableSymbol, Expression> GetInitialValues(out CommentedExpression remainingInitialValuesRestriction)
        {
            AutomataNetwork.DissectInitialStatesRestriction(initialStatesRestriction, variables, out var result, out remainingInitialValuesRestriction);

            Expression irc = remainingInitialValuesRestriction?.Expression;
            // Variables that occur in the remaining restriction; an initial value is kept in the
            // dictionary only for variables outside this set.
            var gs = new HashSet<VariableSymbol>();

            if (irc != null)
            {
                gs.UnionWith(irc.Variables);
            }

            foreach (var v in variables)
            {
                if (!result.ContainsKey(v))
                {
                    // If the variable doesn't occur in the restriction, its initial value is arbitrary; mark it by setting the ValueExpression to null.
                    result.Add(v, null);
                }
                else if (gs.Contains(v))
                {
                    // If the variable occurs in the restriction, add its "initial value" to the restriction and set the ValueExpression to null.
                    Expression initialValueExpression = new Equal(new VariableReference(v, v.Location), result[v], null);
                    irc = irc == null ? initialValueExpression : new BooleanAnd(irc, initialValueExpression);
                    result[v] = null;
                }
            }

            // Rewrapped with the original source location and comment; null when nothing remains
            // to restrict.
            remainingInitialValuesRestriction = irc == null ? null : new CommentedExpression(irc, remainingInitialValuesRestriction?.SourceLocation, remainingInitialValuesRestriction?.Comment);

            return result;
        }

        /// <summary>
        /// The nullable cast lets empty edge, destination and assignment sets yield null, and a
        /// location with no assignments counts as 0; indices 2 and 5 in one location and none in
        /// another give max(5, 0) = 5. The outer Max needs at least one location.
        /// </summary>
        public int GetMaximumAssignmentIndex() => locations.Max(l => l.Edges.Max(e => e.Destinations.Max(d => d.Assignments.Max(a => (int?)a.Index))) ?? 0);

        /// <summary>
        /// Same scheme as the maximum, so a location with no assignments pulls the result to 0:
        /// indices 2 and 5 in one location and none in another give min(2, 0) = 0.
        /// </summary>
        public int GetMinimumAssignmentIndex() => locations.Min(l => l.Edges.Min(e => e.Destinations.Min(d => d.Assignments.Min(a => (int?)a.Index))) ?? 0);

#endregion

#region Properties

        public string Name                                                  { get { return name; } }
        public VariableSymbol[] Variables                                   { get { return variables; } }
        public UserDefinedFunctionSymbol[] Functions                        { get { return functions; } }
        public CommentedExpression InitialStatesRestriction                 { get { return initialStatesRestriction; } }
        public Location[] Locations                                         { get { return locations; } }
        public Location[] InitialLocations                                  { get { return initialLocations; } }
        public ILocation SourceLocation                                     { get { return location; } }
        public string Comment                                               { get { return comment; } }

#endregion

#region Methods

        /// <summary>
        /// Returns the name field, not the possibly different name chosen during writing.
        /// </summary>
        public override string ToString()
        {
            return name;
        }

#endregion
    }
}
