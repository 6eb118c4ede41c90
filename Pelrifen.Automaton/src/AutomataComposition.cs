/*
 * Holds automaton references and synchronisation vectors with a source location and optional
 * comment, rejecting null for each on construction, and writes and reads them through the
 * serialization framework. The nested AutomatonReference stores each automaton with its
 * input-enabled edge labels and refers to automata and labels by name, so both directions depend
 * on context values: "automaton-names" and "action-names" when writing, and "document-part",
 * "automaton-lookup" and "action-lookup" when reading. Transform builds a new composition from
 * per-automaton rewrites, keeping everything else.
 */
using Pelrifen.Modularity;
using Pelrifen.Serialization;
using System;
using System.Linq;

namespace Pelrifen.Automaton
{
    public sealed class AutomataComposition : ISerializable
    {
        /// <summary>
        /// These checks only reject null arrays; null elements inside them are not checked here,
        /// unlike in the deserializing constructor.
        /// </summary>
        public AutomataComposition(AutomatonReference[] automata, SyncVector[] synchronisations, ILocation location, string? comment = null)
        {
            if (automata == null)
                throw new ArgumentNullException("automata");
            if (synchronisations == null)
                throw new ArgumentNullException("synchronisations");
            if (location == null)
                throw new ArgumentNullException("location");

            this.automata = automata;
            this.synchronisations = synchronisations;
            this.location = location;
            this.comment = comment;
        }

        public void GetObjectData(ISerializer serializer)
        {
            // Empty syncs and a null comment are left out, and the deserializing constructor
            // restores them as an empty array and null, so a round trip keeps both.
            serializer.AddValue("elements", automata);

            if (synchronisations.Length > 0)
                serializer.AddValue("syncs", synchronisations);

            if (comment != null)
                serializer.AddValue("comment", comment);
        }

        public AutomataComposition(IDeserializer deserializer, Serialization.Location location)
        {
            // The document part from the context is paired with each path so that error locations
            // point into the source document.
            var xmlDataSource = (IDocumentPart)deserializer.GetContextValue("document-part");
            this.location = new SerializationLocation(xmlDataSource, location);

            // Elements are required; a missing attribute, a read failure, a null array and a null
            // element each raise a separate error, the last three located at the elements path.
            if (!deserializer.HasValue("elements"))
                throw new ErrorException(string.Empty, "An automata composition must have an \"elements\" attribute.", this.location);

            if (!deserializer.TryGetValue("elements", out automata))
                throw new ErrorException(string.Empty, "Error reading the \"elements\" attribute of an automata composition.", new SerializationLocation(xmlDataSource, location.PushOnPath("elements")));

            if (automata == null)
                throw new ErrorException(string.Empty, "The \"elements\" attribute of an automata composition must not be null.", new SerializationLocation(xmlDataSource, location.PushOnPath("elements")));
            if (automata.Any(ae => ae == null))
                throw new ErrorException(string.Empty, "The \"elements\" attribute of an automata composition must not contain null.", new SerializationLocation(xmlDataSource, location.PushOnPath("elements")));

            // Unlike elements, syncs is optional and defaults to an empty array when absent.
            if (deserializer.HasValue("syncs"))
            {
                if (!deserializer.TryGetValue("syncs", out synchronisations))
                    throw new ErrorException(string.Empty, "Error reading the \"syncs\" attribute of an automata composition.", new SerializationLocation(xmlDataSource, location.PushOnPath("syncs")));

                if (synchronisations == null)
                    throw new ErrorException(string.Empty, "The \"syncs\" attribute of an automata composition must not be null.", new SerializationLocation(xmlDataSource, location.PushOnPath("syncs")));
                if (synchronisations.Any(ae => ae == null))
                    throw new ErrorException(string.Empty, "The \"syncs\" attribute of an automata composition must not contain null.", new SerializationLocation(xmlDataSource, location.PushOnPath("syncs")));
            }
            else
            {
                synchronisations = new SyncVector[0];
            }

            // When no comment attribute is present the field stays null.
            if (deserializer.HasValue("comment"))
            {
                if (!deserializer.TryGetString("comment", out comment))
                    throw new ErrorException(string.Empty, "Error reading the \"comment\" attribute of an assignment.", new SerializationLocation(xmlDataSource, location.PushOnPath("comment")));

                if (comment == null)
                    throw new ErrorException(string.Empty, "The \"comment\" attribute of an assignment must not be null.", new SerializationLocation(xmlDataSource, location.PushOnPath("comment")));
            }
        }

        /// <summary>
        /// This type is written only through the ISerializer overload above; this overload throws
        /// InvalidOperationException if called.
        /// </summary>
        public Type? SerializationType => null;
        public object GetObjectData(ContextHandler handler) => throw new InvalidOperationException();

        /// <summary>
        /// Creates a transformed version of this automata composition.
        /// </summary>
        /// <returns>The transformed automata composition, or null if the operation was cancelled.</returns>
        public AutomataComposition? Transform(Func<Automaton, Automaton?> transformer, OperationState? operationState = null)
        {
            // When progress is tracked, Bind yields one child state per automaton, each marked
            // complete with progress 1 once its automaton is transformed.
            OperationState[]? states = operationState?.Bind(automata.Length);
            var newAutomata = new AutomatonReference[automata.Length];
            for (int i = 0; i < automata.Length; ++i)
            {
                // Cancellation is checked before each automaton, so a request made during a
                // transformer call takes effect at the next one.
                if (operationState != null)
                {
                    if (operationState.CancellationToken.IsCancellationRequested)
                        return null;
                }

                // A null from the transformer aborts the whole transformation, and the automata
                // already built are discarded.
                var newAutomatonRef = transformer(automata[i].Automaton);
                if (newAutomatonRef == null)
                    return null;

                // Each new reference keeps the original's input-enabled labels array, location and
                // comment; only the automaton changes.
                newAutomata[i] = new AutomatonReference(newAutomatonRef, automata[i].InputEnabledLabels, automata[i].Location, automata[i].Comment);
                
                if (operationState != null)
                {
                    // states is non-null here because it was produced from the same non-null
                    // operationState.
                    states![i].Progress = 1.0f;
                    states[i].MarkCompleted();
                }
            }

            // The synchronisation array, location and comment are passed on as the same instances.
            return new AutomataComposition(newAutomata, synchronisations, location, comment);
        }

        /// <summary>
        /// These return the backing arrays themselves, not copies, so changes to their elements are
        /// visible through this instance.
        /// </summary>
        public AutomatonReference[] Automata { get { return automata; } }
        public SyncVector[] Synchronisations { get { return synchronisations; } }
        public ILocation Location { get { return location; } }
        public string? Comment { get { return comment; } }

        private readonly AutomatonReference[] automata;
        private readonly SyncVector[] synchronisations;
        private readonly ILocation location;
        private readonly string? comment;

        /// <summary>
        /// Constructor arguments other than the comment must be non-null; the deserializing
        /// constructor enforces the same through ErrorException.
        /// </summary>
        public sealed class AutomatonReference : ISerializable
        {
            public AutomatonReference(Automaton automaton, EdgeLabel[] inputEnabledLabels, ILocation location, string? comment = null)
            {
                if (automaton == null)
                    throw new ArgumentNullException("automaton");
                if (inputEnabledLabels == null)
                    throw new ArgumentNullException("inputEnabledLabels");
                if (location == null)
                    throw new ArgumentNullException("location");

                this.automaton = automaton;
                this.inputEnabledLabels = inputEnabledLabels;
                this.location = location;
                this.comment = comment;
            }

            public void GetObjectData(ISerializer serializer)
            {
                // The automaton is written as the name returned by the "automaton-names" context
                // function, not inline, so reading needs an "automaton-lookup" that resolves the
                // same names.
                serializer.AddValue("automaton", ((Func<Automaton, string>)serializer.GetContextValue("automaton-names")!)(Automaton));

                var actionNames = (Func<EdgeLabel, string>)serializer.GetContextValue("action-names")!;
                // An empty label array is omitted and read back as an empty array.
                if (InputEnabledLabels.Length > 0)
                    serializer.AddValue("input-enable", InputEnabledLabels.SelectArray(actionNames));

                if (comment != null)
                    serializer.AddValue("comment", Comment);
            }

            public AutomatonReference(IDeserializer deserializer, Serialization.Location location)
            {
                var xmlDataSource = (IDocumentPart)deserializer.GetContextValue("document-part");
                this.location = new SerializationLocation(xmlDataSource, location);

                // Both lookups are fetched before any attribute is read; a missing context value
                // yields null and fails only when that lookup is invoked.
                var automatonLookup = (Func<string, Serialization.Location, Automaton>)deserializer.GetContextValue("automaton-lookup")!;
                var actionLookup = (Func<string, Serialization.Location, EdgeLabel>)deserializer.GetContextValue("action-lookup")!;

                if (!deserializer.HasValue("automaton"))
                    throw new ErrorException(string.Empty, "An element of an automata composition must have an \"automaton\" attribute.", this.location);

                if (!deserializer.TryGetString("automaton", out string automName))
                    throw new ErrorException(string.Empty, "Error reading the \"automaton\" attribute of an element of an automata composition.", new SerializationLocation(xmlDataSource, location.PushOnPath("automaton")));

                // The name must pass the identifier check before lookup; resolving it to an
                // automaton is left entirely to the lookup function.
                if (!SerializationHelpers.IsIdentifier(automName))
                    throw new ErrorException(string.Empty, "Invalid identifier.", new SerializationLocation(xmlDataSource, location.PushOnPath("automaton")));

                automaton = automatonLookup(automName, location.PushOnPath("automaton"));

                if (deserializer.HasValue("input-enable"))
                {
                    if (!deserializer.TryGetValue("input-enable", out string[] labelNames))
                        throw new ErrorException(string.Empty, "Error reading the \"input-enable\" attribute of an element of an automata composition.", new SerializationLocation(xmlDataSource, location.PushOnPath("input-enable")));

                    if (labelNames == null)
                        throw new ErrorException(string.Empty, "The \"input-enable\" attribute of an element of an automata composition must not be null.", new SerializationLocation(xmlDataSource, location.PushOnPath("input-enable")));
                    if (labelNames.Any(ae => ae == null))
                        throw new ErrorException(string.Empty, "The \"input-enable\" attribute of an element of an automata composition must not contain null.", new SerializationLocation(xmlDataSource, location.PushOnPath("input-enable")));

                    inputEnabledLabels = new EdgeLabel[labelNames.Length];
                    for (int i = 0; i < labelNames.Length; ++i)
                    {
                        // Each label gets its own location, for example the third name is located
                        // at input-enable followed by index 2, so lookup errors point at that
                        // entry.
                        var nameLocation = new SerializationLocation(xmlDataSource, location.PushOnPath("input-enable").PushOnPath(i));
                        inputEnabledLabels[i] = actionLookup(labelNames[i], nameLocation);
                    }
                }
                else
                {
                    inputEnabledLabels = new EdgeLabel[0];
                }

                if (deserializer.HasValue("comment"))
                {
                    if (!deserializer.TryGetString("comment", out comment))
                        throw new ErrorException(string.Empty, "Error reading the \"comment\" attribute of an element of an automata composition.", new SerializationLocation(xmlDataSource, location.PushOnPath("comment")));

                    if (comment == null)
                        throw new ErrorException(string.Empty, "The \"comment\" attribute of an element of an automata composition must not be null.", new SerializationLocation(xmlDataSource, location.PushOnPath("comment")));
                }
            }

            public Type? SerializationType => null;
            public object GetObjectData(ContextHandler handler) => throw new InvalidOperationException();

            public Automaton Automaton { get { return automaton; } }
            public EdgeLabel[] InputEnabledLabels { get { return inputEnabledLabels; } }
            public ILocation Location { get { return location; } }
            public string? Comment { get { return comment; } }

            private readonly Automaton automaton;
            private readonly EdgeLabel[] inputEnabledLabels;
            private readonly ILocation location;
            private readonly string? comment;

            public override string ToString()
            {
                // The result is the automaton name, followed only when there are input-enabled
                // labels by their strings joined through Implode with ", " between them and "?{ "
                // and " }" around them.
                string? str = automaton.Name;
                if (inputEnabledLabels.Length > 0)
                    str += inputEnabledLabels.Select(el => el.ToString()).Implode(", ", "?{ ", " }");

                return str;
            }
        }
    }
}
