/*
 * Represents one weighted branch of an automaton edge: a target location, a probability
 * expression, assignments, the source location used for error reporting, and an optional comment.
 * Instances come either from the checking constructor or from the deserializing constructor. The
 * deserializing constructor needs the context values "document-part" and "location-lookup", while
 * GetObjectData needs "location-names". GetObjectData leaves out a probability equal to one and an
 * empty assignment list, and deserialization restores exactly these as defaults. A nested comparer
 * gives syntactic equality and hashing for use in collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Automaton {
    ///<summary>Represents a destination of an edge in an automaton.</summary>
    public class Destination : ISerializable {
        private readonly Location targetLocation;
        private readonly CommentedExpression probability;
        private readonly Assignment[] assignments;
        /// <summary>
        /// Points into the source text or serialized document, so that errors about this
        /// destination can name where it came from.
        /// </summary>
        private readonly ILocation location;
        private readonly string comment;

        ///<summary>Initializes a new instance of the Destination class.</summary>
        ///<param name="targetLocation">The target location of the destination.</param>
        ///<param name="probability">The probability to obtain this destination.</param>
        ///<param name="assignments">The assignments to perform in this destination.</param>
        ///<param name="location">The source location of the instance to create.</param>
        ///<param name="comment">The associated comment of the destination or null if no comment is associated.</param>
        public Destination(Location targetLocation, CommentedExpression probability, Assignment[] assignments, ILocation location, string comment = null) {
            if(probability == null) {
                throw new ArgumentNullException("probability");
            }

            if(assignments == null) {
                throw new ArgumentNullException("assignments");
            }

            if(targetLocation == null) {
                throw new ArgumentNullException("targetLocation");
            }

            if(location == null) {
                throw new ArgumentNullException("location");
            }

            // The assignments array is stored as given, so it is the same array the caller passed
            // and the same one the Assignments property returns.
            this.targetLocation = targetLocation;
            this.probability = probability;
            this.assignments = assignments;
            this.location = location;
            this.comment = comment;
        }

        ///<summary>Gets the expressiones used in this instance.</summary>
        public IEnumerable<Expression> AllExpressions {
            get {
                // The probability expression comes first, then the left and right side of each
                // assignment in order; two assignments give five expressions.
                yield return this.probability.Expression;
                foreach(Assignment assgn in this.assignments) {
                    yield return assgn.Left;
                    yield return assgn.Right;
                }
            }
        }

        ///<summary>Gets the variables that are read by this instance.</summary>
        public IEnumerable<VariableSymbol> ReadVariables {
            get {
                // Collects the variables of the probability, of the parts of each left side
                // reported by RValueChildren, and of every right side. Concat keeps duplicates, so
                // a variable read twice appears twice.
                return this.probability.Expression.Variables.Concat(this.assignments.SelectMany(assgn => assgn.Left.RValueChildren.SelectMany(exp => exp.Variables))).Concat(this.assignments.SelectMany(assgn => assgn.Right.Variables))
                ;
            }
        }

        ///<summary>Gets the variables that are written by this instance.</summary>
        public IEnumerable<VariableSymbol> WrittenVariables {
            get {
                // Returns one entry per assignment, the root variable of its left side; assigning
                // twice to the same variable yields it twice.
                return this.assignments.Select(assgn => assgn.Left.RootVariable);
            }
        }

        ///<summary>Gets the target node of the destination.</summary>
        public Location TargetNode {
            get {
                return this.targetLocation;
            }
        }

        ///<summary>Gets the assignments that are applied in the target state.</summary>
        public Assignment[] Assignments {
            get {
                return this.assignments;
            }
        }

        ///<summary>Gets the probability for the destination.</summary>
        public CommentedExpression Probability {
            get {
                return this.probability;
            }
        }

        ///<summary>Gets the source location of this instance.</summary>
        public ILocation SourceLocation {
            get {
                return this.location;
            }
        }

        ///<summary>Gets the associated comment of the instance.</summary>
        public string Comment {
            get {
                return this.comment;
            }
        }

        ///<summary>Returns a System.String that represents the current System.Object.</summary>
        ///<returns>A System.String that represents the current System.Object.</returns>
        public override string ToString() {
            return this.ToString(false);
        }

        /// <summary>
        /// Formats each assignment with the optional name set, so names stay consistent with other
        /// text produced with the same set. With ignoreWeight the probability prefix is omitted.
        /// </summary>
        internal string ToString(bool ignoreWeight = false, UniqueNameSet names = null) {
            StringBuilder assgnStr = new StringBuilder();
            foreach(Assignment assgn in this.assignments) {
                assgnStr.Append(assgn.Format(null, names)).Append(", ");
            }

            // Remove drops the trailing ", " left by the loop and runs only when text was
            // appended. For probability p and assignments a and b the result is "p, {= a, b =}";
            // with no assignments it is "p, ∅".
            return (ignoreWeight ? string.Empty : this.probability.Expression.Format(null, names) + ", ") + ((assgnStr.Length == 0) ? "∅" : ("{= " + assgnStr.Remove(assgnStr.Length - 2, 2).ToString() + " =}"));
        }

        public void GetObjectData(ISerializer serializer) {
            // The serializer context must hold a Func<Location, string> under "location-names"
            // that turns the target location into its written name; any other value makes the cast
            // throw.
            serializer.AddValue("location", ((Func<Location, string>)serializer.GetContextValue("location-names"))(this.targetLocation));
            // A probability of exactly one is not written, because the deserializing constructor
            // uses one when the value is absent.
            if(!NumericValue.One.Equals(this.probability.Expression)) {
                serializer.AddValue("probability", this.probability);
            }

            if(this.assignments.Length > 0) {
                serializer.AddValue("assignments", this.assignments);
            }

            if(this.comment != null) {
                serializer.AddValue("comment", this.comment);
            }
        }

        ///<summary>Initializes a new instance of the Destination class.</summary>
        ///<param name="deserializer">The deserializer to use.</param>
        ///<param name="location">The location of the instance in the serialized XML data.</param>
        public Destination(IDeserializer deserializer, Pelrifen.Serialization.Location location) {
            // Needs "document-part" to build error locations and "location-lookup" to resolve
            // target names, both taken from the deserializer context.
            IDocumentPart documentPart = (IDocumentPart)deserializer.GetContextValue("document-part");
            this.location = new SerializationLocation(documentPart, location);
            Func<string, Pelrifen.Serialization.Location, Location> locationLookup = (Func<string, Pelrifen.Serialization.Location, Location>)deserializer.GetContextValue("location-lookup");
            // Errors about the target name point at the "location" attribute rather than at the
            // whole destination.
            Pelrifen.Serialization.Location locationLocation = location.PushOnPath("location");
            // Checks run in order: presence, readable as a string, then identifier syntax, so each
            // failure reports its own message.
            if(!deserializer.HasValue("location")) {
                throw new ErrorException(string.Empty, "A destination must have a \"location\" attribute.", new SerializationLocation(documentPart, location));
            }

            string locationStr;
            if(!deserializer.TryGetString("location", out locationStr)) {
                throw new ErrorException(string.Empty, "Error reading the \"location\" attribute of a destination.", new SerializationLocation(documentPart, locationLocation));
            }

            if(!SerializationHelpers.IsIdentifier(locationStr)) {
                throw new ErrorException(string.Empty, "Invalid identifier.", new SerializationLocation(documentPart, locationLocation));
            }

            // How an unknown name is handled depends on the lookup delegate supplied in the
            // context.
            this.targetLocation = locationLookup(locationStr, locationLocation);
            if(!deserializer.HasValue("probability")) {
                // An absent probability becomes the rational 1, with no comments, placed at this
                // destination's location.
                this.probability = new CommentedExpression(new NumericValue((Rational)1, this.location), null, null);
            } else {
                // TryGetValue writes straight into the readonly field, which the language allows
                // inside a constructor.
                if(!deserializer.TryGetValue("probability", out this.probability)) {
                    throw new ErrorException(string.Empty, "Error reading the \"probability\" attribute of a destination.", new SerializationLocation(documentPart, location.PushOnPath("probability")));
                }

                if(this.probability == null) {
                    throw new ErrorException(string.Empty, "The \"probability\" attribute of a destination must not be null.", new SerializationLocation(documentPart, location.PushOnPath("probability")));
                }
            }

            if(!deserializer.HasValue("assignments")) {
                // An absent attribute gives an empty array, matching GetObjectData, which omits
                // empty assignment lists.
                this.assignments = new Assignment[0];
            } else {
                if(!deserializer.TryGetValue("assignments", out this.assignments)) {
                    throw new ErrorException(string.Empty, "Error reading the \"assignments\" attribute of a destination.", new SerializationLocation(documentPart, location.PushOnPath("assignments")));
                }

                if(this.assignments == null) {
                    throw new ErrorException(string.Empty, "The \"assignments\" attribute of a destination must not be null.", new SerializationLocation(documentPart, location.PushOnPath("assignments")));
                }

                // Null entries are rejected here, because later code such as AllExpressions
                // dereferences every element.
                if(this.assignments.Any(ae => ae == null)) {
                    throw new ErrorException(string.Empty, "The \"assignments\" attribute of a destination must not contain null.", new SerializationLocation(documentPart, location.PushOnPath("assignments")));
                }
            }

            // The comment stays null when absent, but an attribute that is present must read as a
            // non-null string.
            if(deserializer.HasValue("comment")) {
                if(!deserializer.TryGetString("comment", out this.comment)) {
                    throw new ErrorException(string.Empty, "Error reading the \"comment\" attribute of a destination.", new SerializationLocation(documentPart, location.PushOnPath("comment")));
                }

                if(this.comment == null) {
                    throw new ErrorException(string.Empty, "The \"comment\" attribute of a destination must not be null.", new SerializationLocation(documentPart, location.PushOnPath("comment")));
                }
            }
        }

        /// <summary>
        /// Returning null, together with the throwing method below, leaves
        /// GetObjectData(ISerializer) as the way this type writes itself.
        /// </summary>
        System.Type ISerializable.SerializationType {
            get {
                return null;
            }
        }

        object ISerializable.GetObjectData(ContextHandler handler) {
            throw new InvalidOperationException();
        }

        /// <summary> Corresponds to the <see cref="SyntacticalDestinationEquality"/> meaning.
        /// </summary>
        /// <seealso cref="SyntacticalDestinationEquality"/>
        public static readonly IEqualityComparer<Destination> SyntacticalEquality = new SyntacticalDestinationEquality();

        /// <summary>
        /// Compares the probability, the identity of the target location and the assignments; the
        /// source location and comment play no part.
        /// </summary>
        private sealed class SyntacticalDestinationEquality : IEqualityComparer<Destination> {
            public bool Equals(Destination x, Destination y) {
                // Also covers both arguments being null.
                if(ReferenceEquals(x, y)) {
                    return true;
                }

                if(x == null || y == null) {
                    return false;
                }

                // The target location must be the same instance. Assignments are compared with
                // UnsequencedEquals, which goes with the unordered-bag hash in GetHashCode.
                return x.probability.Equals(y.probability) && ReferenceEquals(x.targetLocation, y.targetLocation) && x.assignments.UnsequencedEquals(y.assignments);
            }

            public int GetHashCode(Destination obj) {
                // Null hashes to 0, consistent with Equals treating two nulls as equal.
                if(obj == null) {
                    return 0;
                }

                const int prime = 31;
                int hashAssignments = Hashing.GetHashCodeUnorderedBag(obj.assignments);
                int hashProbability = obj.probability.GetHashCode();
                int hashTargetLocation = obj.targetLocation.GetHashCode();
                // Folds the three hashes as 31 × (31 × assignments + probability) + target. For
                // hashes 1, 2 and 3 this gives 31 × 33 + 3 = 1026; larger values wrap around in
                // int arithmetic.
                return prime * (prime * hashAssignments + hashProbability) + hashTargetLocation;
            }
        }
    }
}
