using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Automaton
{
    /// <summary>
    /// A location of an automaton.
    /// </summary>
    public class Location
        : ISerializable
    {
        /// <summary>
        /// Gets an equality comparer that determines syntactical equality of two locations.
        /// </summary>
        public static readonly IEqualityComparer<Location> SyntacticalEquality = new SyntacticalLocationEquality();

        /// <summary>
        /// Compares content, not names: two locations are equal when their time-progress conditions
        /// are equal and their transient values and edges are equal in any order.
        /// </summary>
        private sealed class SyntacticalLocationEquality
            : IEqualityComparer<Location>
        {
            public bool Equals(Location x, Location y)
            {
                if (ReferenceEquals(x, y))
                    return true;
                if (x == null || y == null)
                    return false;

                // The lists are compared unordered, so the hash below must not depend on order
                // either.
                return x.timeProgressCondition.Equals(y.timeProgressCondition) && Equality.UnsequencedEquals(x.transientValues, y.transientValues) && Equality.UnsequencedEquals(x.edges, y.edges, Edge.SyntacticalEquality);
            }

            public int GetHashCode(Location obj)
            {
                if (obj == null)
                    return 0;

                // The hashes are summed, which makes the result independent of order, in line with
                // the unordered equality above.
                int hash = -897054002;
                hash += obj.timeProgressCondition.GetHashCode();
                foreach (var v in obj.TransientValues)
                    hash += v.GetHashCode();
                foreach (var e in obj.Edges)
                    hash += Edge.SyntacticalEquality.GetHashCode(e);
                return hash;
            }
        }

        private readonly string name;
        private readonly object label;
        /// <summary>
        /// Not readonly, because SourceLocation has a setter.
        /// </summary>
        private ILocation location;
        private readonly string comment;

        private CommentedExpression timeProgressCondition;
        private Assignment[] transientValues;
        private Edge[] edges;

        /// <summary>
        /// Initialises a new instance of the <see cref="Location"/> class.
        /// </summary>
        public Location(string name, object label, ILocation location, string comment = null)
        {
            if (name == null)
                throw new ArgumentNullException("name");
            if (location == null)
                throw new ArgumentNullException("location");

            this.name = name;
            this.label = label;
            this.location = location;
            this.comment = comment;
        }

        /// <inheritdoc />
        public void GetObjectData(ISerializer serializer)
        {
            // Names come from a context function, so the written name may differ from the name
            // field, for example to keep names unique.
            serializer.AddValue("name", ((Func<Location, string>)serializer.GetContextValue("location-names"))(this));

            // The default, true with no comment, is left out so that reading falls back to the
            // same value.
            if (!BooleanValue.True.Equals(timeProgressCondition.Expression) || timeProgressCondition.Comment != null)
                serializer.AddValue("time-progress", timeProgressCondition);

            if (transientValues.Length != 0)
                serializer.AddValue("transient-values", transientValues);

            if (comment != null)
                serializer.AddValue("comment", comment);
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="Location"/> class.
        /// </summary>
        public Location(IDeserializer deserializer, Pelrifen.Serialization.Location location)
        {
            // The document part is needed only to build error and source locations.
            IDocumentPart document = (IDocumentPart)deserializer.GetContextValue("document-part");
            this.location = new SerializationLocation(document, location);

            if (!deserializer.HasValue("name"))
                throw new ErrorException(string.Empty, "A location must have a \"name\" attribute.", this.location);
            if (!deserializer.TryGetString("name", out name))
                throw new ErrorException(string.Empty, "Error reading the \"name\" attribute of a location.", new SerializationLocation(document, location.PushOnPath("name")));
            // The name must be an identifier as well as a string.
            if (!SerializationHelpers.IsIdentifier(name))
                throw new ErrorException(string.Empty, "Invalid identifier.", new SerializationLocation(document, location.PushOnPath("name")));

            CommentedExpression timeProgressCondition;
            // A missing time-progress means time may always pass.
            if (!deserializer.HasValue("time-progress"))
                timeProgressCondition = new CommentedExpression(new BooleanValue(true, this.location), this.location);
            else if (!deserializer.TryGetValue("time-progress", out timeProgressCondition))
                throw new ErrorException(string.Empty, "Error reading the \"time-progress\" attribute of a location.", new SerializationLocation(document, location.PushOnPath("time-progress")));
            else if (timeProgressCondition == null)
                throw new ErrorException(string.Empty, "The \"time-progress\" attribute of a location must not be null.", new SerializationLocation(document, location.PushOnPath("time-progress")));

            Assignment[] transientValues;
            if (!deserializer.HasValue("transient-values"))
                transientValues = new Assignment[] { };
            else if (!deserializer.TryGetValue("transient-values", out transientValues))
                throw new ErrorException(string.Empty, "Error reading the \"transient-values\" attribute of a location.", new SerializationLocation(document, location.PushOnPath("transient-values")));
            else if (transientValues == null)
                throw new ErrorException(string.Empty, "The \"transient-values\" attribute of a location must not be null.", new SerializationLocation(document, location.PushOnPath("transient-values")));
            else if (transientValues.Any(ae => ae == null))
                throw new ErrorException(string.Empty, "The \"transient-values\" attribute of a location must not contain null.", new SerializationLocation(document, location.PushOnPath("transient-values")));

            if (deserializer.HasValue("comment"))
            {
                if (!deserializer.TryGetString("comment", out comment))
                    throw new ErrorException(string.Empty, "Error reading the \"comment\" attribute of a location.", new SerializationLocation(document, location.PushOnPath("comment")));
                if (comment == null)
                    throw new ErrorException(string.Empty, "The \"comment\" attribute of a location must not be null.", new SerializationLocation(document, location.PushOnPath("comment")));
            }

            ((Action<Location, CommentedExpression, Assignment[]>)deserializer.GetContextValue("add-location"))(this, timeProgressCondition, transientValues);
        }

        /// <summary>
        /// Serialisation goes through GetObjectData(ISerializer); the context-handler path is never
        /// used.
        /// </summary>
        Type ISerializable.SerializationType { get { return null; } }

        object ISerializable.GetObjectData(ContextHandler handler)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Gets all expressions of the location.
        /// </summary>
        /// <value>All expressions.</value>
        public IEnumerable<Expression> AllExpressions
        {
            get
            {
                yield return timeProgressCondition.Expression;

                foreach (var tv in transientValues)
                {
                    yield return tv.Left;
                    yield return tv.Right;
                }

                foreach (var e in edges)
                    foreach (var exp in e.AllExpressions)
                        yield return exp;
            }
        }

        /// <summary>
        /// Gets all variables that are read by the location.
        /// </summary>
        /// <value>A collection of variables.</value>
        public IEnumerable<VariableSymbol> ReadVariables
        {
            get
            {
                // On a transient assignment's left side only the subexpressions that are read
                // count, such as array indices, not the target itself.
                return timeProgressCondition.Expression.Variables.Concat(transientValues.SelectMany(tv => tv.Left.RValueChildren.SelectMany(exp => exp.Variables))).Concat(transientValues.SelectMany(tv => tv.Right.Variables)).Concat(edges.SelectMany(e => e.ReadVariables));
            }
        }

        /// <summary>
        /// Gets all variables that are written by the location.
        /// </summary>
        /// <value>A collection of variables.</value>
        public IEnumerable<VariableSymbol> WrittenVariables
        {
            get
            {
                // Each transient assignment writes only the root variable of its target.
                return transientValues.Select(tv => tv.Left.RootVariable).Concat(edges.SelectMany(e => e.WrittenVariables));
            }
        }

        /// <summary>
        /// Must be called before any member that reads these three fields; until then they are
        /// null.
        /// </summary>
        public void Finalize(CommentedExpression timeProgressCondition, Assignment[] transientValues, Edge[] edges)
        {
            this.timeProgressCondition = timeProgressCondition;
            this.transientValues = transientValues;
            this.edges = edges;
        }

        /// <summary>
        /// Gets the name of the location.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get { return name; } }

        /// <summary>
        /// Gets a user defined object that is associated with the location.
        /// </summary>
        /// <value>A label object.</value>
        public object Label { get { return label; } }

        /// <summary>
        /// Gets an expression that determines the time progress of the location. This expression can be a variable symbol that points to a constant expression.
        /// </summary>
        /// <value>A commented expression.</value>
        public CommentedExpression TimeProgress { get { return timeProgressCondition; } }

        /// <summary>
        /// Gets the value assignments provided for transient variables in this location.
        /// </summary>
        /// <value>An array of assignments.</value>
        public Assignment[] TransientValues { get { return transientValues; } }

        /// <summary>
        /// Gets the edges of this location.
        /// </summary>
        /// <value>An array of edges.</value>
        public Edge[] Edges { get { return edges; } }

        /// <summary>
        /// Gets the source code location where this location is introduced.
        /// </summary>
        /// <value>A locatable entity.</value>
        public ILocation SourceLocation { get { return location; } set { location = value; } }

        /// <summary>
        /// Gets the comment that describes this location.
        /// </summary>
        public string Comment { get { return comment; } }

        public override string ToString()
        {
            // The label, if there is one, is shown in place of the name.
            return label?.ToString() ?? name;
        }
    }
}
