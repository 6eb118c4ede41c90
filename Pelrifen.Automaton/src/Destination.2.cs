/*
 * Holds one probabilistic outcome of a transition: the target location, a probability expression,
 * the assignments applied on taking it, the source position and an optional comment. It
 * round-trips through the serialization layer. GetObjectData leaves out attributes that hold their
 * default values, and the deserializing constructor restores those same defaults when the
 * attributes are missing. Both directions depend on context values supplied by the caller:
 * "location-names" for writing, and "document-part" and "location-lookup" for reading. The
 * accessors report which variables the destination reads and writes. A nested comparer gives
 * syntactic equality for detecting duplicate destinations.
 */
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Utils.Numerics;

namespace Pelrifen.Automaton {
  public class Destination : ISerializable {
    readonly Location targetLocation;
    readonly CommentedExpression probability;
    readonly Assignment[] assignments;
    readonly ILocation location;
    readonly string comment;

    /// <summary>
    /// Every argument except the comment is required. The assignments array is stored as given, so
    /// changes the caller makes to it later are visible through Assignments.
    /// </summary>
    public Destination(Location targetLocation, CommentedExpression probability, Assignment[] assignments, ILocation location, string comment = null) {
      if (probability == null) {
        throw new ArgumentNullException("probability");
      }
      if (assignments == null) {
        throw new ArgumentNullException("assignments");
      }
      if (targetLocation == null) {
        throw new ArgumentNullException("targetLocation");
      }
      if (location == null) {
        throw new ArgumentNullException("location");
      }
      this.targetLocation = targetLocation;
      this.probability = probability;
      this.assignments = assignments;
      this.location = location;
      this.comment = comment;
    }

    public void GetObjectData(ISerializer serializer) {
      // The target is written by name, using a naming function the caller places in the serializer
      // context under "location-names"; a missing entry makes this cast or call fail.
      serializer.AddValue("location", ((Func<Location, string>)serializer.GetContextValue("location-names"))(this.targetLocation));
      // A probability of exactly 1 is not written, because the deserializing constructor
      // substitutes 1 when the attribute is absent.
      if (!NumericValue.One.Equals(this.probability.Expression)) {
        serializer.AddValue("probability", this.probability);
      }
      // An empty assignment list is not written, because reading a missing "assignments" attribute
      // yields Assignments.None.
      if (this.assignments.Length > 0) {
        serializer.AddValue("assignments", this.assignments);
      }
      if (this.comment != null) {
        serializer.AddValue("comment", this.comment);
      }
    }

    public Destination(IDeserializer deserializer, Pelrifen.Serialization.Location location) {
      var document = (IDocumentPart)deserializer.GetContextValue("document-part");
      // This field must be set before the probability default below, which builds its NumericValue
      // with this.location.
      this.location = new SerializationLocation(document, location);
      var locationLookup = (Func<string, Pelrifen.Serialization.Location, Location>)deserializer.GetContextValue("location-lookup");
      // dl is the path to the "location" attribute, so errors about the identifier point at the
      // attribute itself rather than at the whole destination.
      var dl = location.PushOnPath("location");
      if (!deserializer.HasValue("location")) {
        throw new ErrorException(String.Empty, "A destination must have a \"location\" attribute.", new SerializationLocation(document, location));
      }
      String id;
      if (!deserializer.TryGetString("location", out id)) {
        throw new ErrorException(String.Empty, "Error reading the \"location\" attribute of a destination.", new SerializationLocation(document, dl));
      }
      if (!SerializationHelpers.IsIdentifier(id)) {
        throw new ErrorException(String.Empty, "Invalid identifier.", new SerializationLocation(document, dl));
      }
      // Resolving the name is left to the context-supplied lookup; the current path is passed
      // along so the lookup can report where an unknown name was found.
      targetLocation = locationLookup(id, dl);
      if (!deserializer.HasValue("probability")) {
        // A missing probability defaults to the constant 1, which is the value GetObjectData
        // omits.
        probability = new CommentedExpression(new NumericValue(1, this.location));
      } else {
        if (!deserializer.TryGetValue("probability", out probability)) {
          throw new ErrorException(String.Empty, "Error reading the \"probability\" attribute of a destination.",
                                   new SerializationLocation(document, location.PushOnPath("probability")));
        }
        if (probability == null) {
          throw new ErrorException(String.Empty, "The \"probability\" attribute of a destination must not be null.",
                                   new SerializationLocation(document, location.PushOnPath("probability")));
        }
      }
      if (!deserializer.HasValue("assignments")) {
        assignments = Expressions.Assignments.None;
      } else {
        if (!deserializer.TryGetValue("assignments", out assignments)) {
          throw new ErrorException(String.Empty, "Error reading the \"assignments\" attribute of a destination.",
                                   new SerializationLocation(document, location.PushOnPath("assignments")));
        }
        if (assignments == null) {
          throw new ErrorException(String.Empty, "The \"assignments\" attribute of a destination must not be null.",
                                   new SerializationLocation(document, location.PushOnPath("assignments")));
        }
        // A present but partly null array is rejected here, so every later use of assignments can
        // dereference its elements without checks.
        if (assignments.Any(ae => ae == null)) {
          throw new ErrorException(String.Empty, "The \"assignments\" attribute of a destination must not contain null.",
                                   new SerializationLocation(document, location.PushOnPath("assignments")));
        }
      }
      if (deserializer.HasValue("comment")) {
        if (!deserializer.TryGetString("comment", out comment)) {
          throw new ErrorException(String.Empty, "Error reading the \"comment\" attribute of a destination.",
                                   new SerializationLocation(document, location.PushOnPath("comment")));
        }
        if (comment == null) {
          throw new ErrorException(String.Empty, "The \"comment\" attribute of a destination must not be null.",
                                   new SerializationLocation(document, location.PushOnPath("comment")));
        }
      }
    }

    /// <summary>
    /// Serialization of this type goes through GetObjectData(ISerializer) above; this explicit
    /// implementation returns no serialization type.
    /// </summary>
    Type ISerializable.SerializationType {
      get { return null; }
    }

    object ISerializable.GetObjectData(ContextHandler handler) {
      throw new InvalidOperationException();
    }

    /// <summary>
    /// Yields the probability expression first, then the left and right side of each assignment in
    /// array order. With two assignments this gives five expressions.
    /// </summary>
    public IEnumerable<Expression> AllExpressions {
      get {
        yield return probability.Expression;
        foreach (var assgn in assignments) {
          yield return assgn.Left;
          yield return assgn.Right;
        }
      }
    }

    public IEnumerable<VariableSymbol> ReadVariables {
      get {
        // Reads come from three places: the probability, the r-value parts inside each assignment
        // target (such as index expressions, but not the written variable itself), and every right
        // side. Concat does not remove duplicates, so a variable may appear more than once.
        return probability.Expression.Variables.Concat(
        assignments.SelectMany(assgn => assgn.Left.RValueChildren.SelectMany(exp => exp.Variables))).Concat(assignments.SelectMany(assgn => assgn.Right.Variables)
        );
      }
    }

    public IEnumerable<VariableSymbol> WrittenVariables {
      // Yields one root variable per assignment, in order. Two assignments to parts of the same
      // variable yield that variable twice.
      get { return assignments.Select(assgn => assgn.Left.RootVariable); }
    }

    public static readonly IEqualityComparer<Destination> SyntacticalEquality = new SyntacticalDestinationEquality();

    sealed class SyntacticalDestinationEquality : IEqualityComparer<Destination> {
      /// <summary>
      /// The source location and the comment are ignored. Target locations must be the same
      /// instance, and assignments match regardless of their order.
      /// </summary>
      public bool Equals(Destination x, Destination y) {
        if (x == y) { return true; }
        if (x == null || y == null) { return false; }
        return x.probability.Equals(y.probability)
            && (object)x.targetLocation == (object)y.targetLocation
            && Equality.UnsequencedEquals(x.assignments, y.assignments);
      }

      public int GetHashCode(Destination obj) {
        if (obj == null) { return 0; }
        // The assignments are hashed as an unordered bag so that the hash agrees with the
        // order-insensitive comparison in Equals.
        var assgns = Hashing.GetHashCodeUnorderedBag(obj.assignments);
        var prob = obj.probability.GetHashCode();
        var targetLoc = obj.targetLocation.GetHashCode();
        // Combines the three parts as 31·(31·assgns + prob) + targetLoc. For example, parts 1, 2
        // and 3 give 31·(31 + 2) + 3 = 1026.
        return 31 * (31 * assgns + prob) + targetLoc;
      }
    }

    /// <summary>
    /// The prototype of the destination's target location.
    /// </summary>
    public Location TargetNode {
      get { return targetLocation; }
    }

    public Assignment[] Assignments {
      get { return assignments; }
    }

    public CommentedExpression Probability {
      get { return probability; }
    }

    public ILocation SourceLocation {
      get { return location; }
    }

    public string Comment {
      get { return comment; }
    }

    public override string ToString() {
      return ToString(false, null);
    }

    /// <summary>
    /// For a probability p and assignments a1, a2 this produces "p, {= a1, a2 =}". With no
    /// assignments it produces "p, ∅". When ignoreWeight is set, the "p, " prefix is omitted.
    /// </summary>
    internal string ToString(bool ignoreWeight = false, UniqueNameSet names = null) {
      var sb = new StringBuilder();
      foreach (var assgn in assignments) {
        sb.Append(assgn.Format(null, names)).Append(", ");
      }
      // Each assignment is followed by ", ", so the final two characters are removed before the
      // list is closed.
      return (ignoreWeight ? String.Empty : probability.Expression.Format(null, names) + ", ") +
             ((sb.Length == 0) ? "∅" : "{= " + sb.Remove(sb.Length - 2, 2).ToString() + " =}");
    }
  }
}
