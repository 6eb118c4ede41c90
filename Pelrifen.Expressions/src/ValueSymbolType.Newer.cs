/*
 * Base for the types a value symbol can have: subclasses supply assignability, equality,
 * serialization and default initial values. The static members read types back from serialized
 * form and find a common type for several types. Built-in types deserialize from a keyword to a
 * shared instance, while structured types are read from a deserializer according to their "kind"
 * attribute and handed to the matching subclass. GetMostGeneralType folds a list of types
 * pairwise, widening bounded types by combining their bounds.
 */
using Pelrifen.Modularity;

namespace Pelrifen.Expressions;

using Pelrifen.Serialization;

public abstract class ValueSymbolType : IEquatable<ValueSymbolType>, ISerializable {
    public abstract void GetObjectData(ISerializer serializer);

    public abstract bool IsAssignableFrom(ValueSymbolType c);
    public abstract bool Equals(ValueSymbolType other);
    public abstract bool IsDependent { get; }
    public abstract Expression GetDefaultInitialValue(ILocation location);

    protected ValueSymbolType() {}

    public virtual Type SerializationType => null;

    /// <summary>
    /// Maps the five built-in keywords to their shared instances. Any other string raises
    /// ErrorException, located within the document part stored under the "document-part" context
    /// value.
    /// </summary>
    public static ValueSymbolType Deserialize(string value, ContextHandler handler, Location location) {
        switch (value) {
        case "bool":
            return BooleanType.Instance;
        case "int":
            return IntegerType.Instance;
        case "real":
            return RealType.Instance;
        case "clock":
            return ClockType.Instance;
        case "continuous":
            return ContinuousType.Instance;
        default:
            IDocumentPart documentPart = (IDocumentPart) handler.GetContextValue("document-part");
            throw new ErrorException(string.Empty, "Unsupported type.", new SerializationLocation(documentPart, location));
        }
    }

    /// <summary>
    /// A missing "kind" and a "kind" that cannot be read as a string are reported as separate
    /// errors; the second points at the kind attribute's own path.
    /// </summary>
    public static ValueSymbolType Deserialize(IDeserializer deserializer, Location location) {
        IDocumentPart documentPart = (IDocumentPart) deserializer.GetContextValue("document-part");
        if (!deserializer.HasValue("kind")) {
            throw new ErrorException(string.Empty, "A type must have a \"kind\" attribute.", new SerializationLocation(documentPart, location));
        }
        string kind;
        if (!deserializer.TryGetString("kind", out kind)) {
            throw new ErrorException(string.Empty, "Error reading the type's \"kind\" attribute.", new SerializationLocation(documentPart, location.PushOnPath("kind")));
        }
        switch (kind) {
        case "bounded":
            return BoundedType.Deserialize(deserializer, location);
        case "array":
            return ArrayType.Deserialize(deserializer, location);
        case "option":
            return OptionType.Deserialize(deserializer, location);
        case "datatype":
            // datatypes-refmode is set to true only while the datatype is read, because the using
            // block disposes the pushed value when Deserialize returns.
            using (deserializer.PushContextValue("datatypes-refmode", true)) {
                return Datatype.Deserialize(deserializer, location);
            }
        default:
            throw new ErrorException(string.Empty, "Unsupported type.", new SerializationLocation(documentPart, location));
        }
    }

    /// <summary>
    /// Unless a subclass overrides it, serializing through a ContextHandler throws
    /// InvalidOperationException.
    /// </summary>
    public virtual object GetObjectData(ContextHandler handler) {
        throw new InvalidOperationException();
    }

    public override bool Equals(object obj) {
        // Any object that is not a ValueSymbolType reaches the typed Equals as null.
        return Equals(obj as ValueSymbolType);
    }

    /// <summary>
    /// Needs at least one type, since types[0] is read first. Each later type is merged into
    /// generalType, and if neither type of a pair can be assigned from the other, no common type
    /// exists and null is returned.
    /// </summary>
    public static ValueSymbolType GetMostGeneralType(params ValueSymbolType[] types) {
        ValueSymbolType generalType = types[0];
        for (int index = 1; index < types.Length; index++) {
            // No operator is declared here, so this compares references, and an entry that is the
            // same instance is skipped without merging.
            if (generalType != types[index]) {
                ValueSymbolType specificType;
                ValueSymbolType anotherType;
                // specificType receives whichever of the two accepts assignment from the other,
                // and anotherType receives the remaining one.
                if (generalType.IsAssignableFrom(types[index])) {
                    specificType = generalType;
                    anotherType = types[index];
                }
                else if (types[index].IsAssignableFrom(generalType)) {
                    specificType = types[index];
                    anotherType = generalType;
                }
                else {
                    return null;
                }
                // Two bounded types widen to one bounded type. A bound missing on one side takes
                // the other side's bound, and two present bounds combine through CombineMin and
                // CombineMax. Example: [0, 5] and [2, 10] give Min(0, 2) as the lower bound and
                // Max(5, 10) as the upper bound.
                if (specificType is BoundedType specificBoundedType) {
                    if (anotherType is BoundedType anotherBoundedType) {
                        Expression lowerBound;
                        if (specificBoundedType.LowerBound == null) {
                            lowerBound = anotherBoundedType.LowerBound;
                        }
                        else if (anotherBoundedType.LowerBound == null) {
                            lowerBound = specificBoundedType.LowerBound;
                        }
                        else {
                            lowerBound = FunctionCall.CombineMin(specificBoundedType.LowerBound, anotherBoundedType.LowerBound);
                        }
                        Expression upperBound;
                        if (specificBoundedType.UpperBound == null) {
                            upperBound = anotherBoundedType.UpperBound;
                        }
                        else if (anotherBoundedType.UpperBound == null) {
                            upperBound = specificBoundedType.UpperBound;
                        }
                        else {
                            upperBound = FunctionCall.CombineMax(specificBoundedType.UpperBound, anotherBoundedType.UpperBound);
                        }
                        // The base type comes from specificBoundedType, and its location is merged
                        // with the other type's location.
                        generalType = new BoundedType(specificBoundedType.BaseType, lowerBound, upperBound,
                            specificBoundedType.Location.Merge(anotherBoundedType.Location));
                    }
                    else {
                        // A bounded type paired with a non-bounded one falls back to its own base
                        // type.
                        generalType = specificBoundedType.BaseType;
                    }
                }
                else {
                    generalType = specificType;
                }
            }
        }
        return generalType;
    }

    public virtual bool IsBuiltInType => false;

    public virtual bool IsNumeric => false;

    /// <summary>
    /// Types that hold no expressions expose an empty sequence unless a subclass overrides this.
    /// </summary>
    public virtual IEnumerable<Expression> Expressions => Enumerable.Empty<Expression>();
}
