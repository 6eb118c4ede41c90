/*
 * Describes an array type by a single element type, which may itself be an array, so nested arrays
 * are chains of ArrayType instances. Serialization writes a "kind" entry and the element type
 * under "base", and Deserialize rebuilds the type from "base" alone, attaching the source
 * location. Assignability, equality, hashing and the text form all recurse into the element type.
 * The default initial value is an array constructor whose element default comes from the element
 * type.
 */
namespace Pelrifen.Expressions {
    using Pelrifen.Modularity;
    using Pelrifen.Serialization;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Represents the type of an array.
    /// </summary>
    public sealed class ArrayType : CompositeType, ISourceElement {
        private ValueSymbolType elementType;
        private readonly ILocation location;

        /// <summary>
        /// Creates a new instance of the ArrayType class.
        /// </summary>
        /// <param name="elementType">The type of the array's elements.</param>
        /// <param name="location">The exact location in the source code of the type's declaration.</param>
        public ArrayType(ValueSymbolType elementType, ILocation location) {
            // Both arguments are required, so ElementType and Location are never null on a
            // constructed instance.
            if (elementType == null) {
                throw new ArgumentNullException("elementType");
            }
            if (location == null) {
                throw new ArgumentNullException("location");
            }

            this.elementType = elementType;
            this.location = location;
        }

        public override void GetObjectData(ISerializer serializer) {
            serializer.AddValue("kind", "array");
            serializer.AddValue("base", this.elementType);
        }

        public static ValueSymbolType Deserialize(IDeserializer deserializer, Location location) {
            var documentPart = (IDocumentPart)deserializer.GetContextValue("document-part");
            var currentLocation = new SerializationLocation(documentPart, location);

            // A missing attribute is reported at the array's own location, while an unreadable or
            // null one is reported at the "base" path beneath it.
            if (!deserializer.HasValue("base")) {
                throw new ErrorException("", "An array type must have a \"base\" attribute.", currentLocation);
            }
            ValueSymbolType baseType;
            if (!deserializer.TryGetValue<ValueSymbolType>("base", out baseType)) {
                throw new ErrorException("", "Error reading the array type's \"base\" attribute.", new SerializationLocation(documentPart, location.PushOnPath("base")));
            }
            if (baseType == null) {
                throw new ErrorException("", "Invalid element type for array type.", new SerializationLocation(documentPart, location.PushOnPath("base")));
            }

            return new ArrayType(baseType, currentLocation);
        }

        public override Expression GetDefaultInitialValue(ILocation location) {
            // Builds an ArrayConstructor from an index variable named "i" of integer type, a
            // numeric zero and the element type's own default, all at the given location. For
            // bool[] the element part is BooleanValue false; for bool[][] it is itself such an
            // array constructor.
            return new ArrayConstructor(
                new VariableReference(new VariableSymbol("i", IntegerType.Instance, false, location), location),
                new NumericValue(Rational.Zero, location),
                elementType.GetDefaultInitialValue(location),
                location);
        }

        public override bool IsAssignableFrom(ValueSymbolType c) {
            var arrayType = c as ArrayType;
            // Any non-array argument gives false. For arrays the check is delegated to the element
            // types, so bool[][] accepts bool[][] exactly when bool[] accepts bool[], which in
            // turn asks BooleanType.
            return arrayType != null && elementType.IsAssignableFrom(arrayType.elementType);
        }

        public override IEnumerable<ValueSymbolType> NestedTypes {
            get { yield return this.elementType; }
        }

        protected override bool IsDirectlyDependent {
            get { return false; }
        }

        public override int GetHashCode() {
            // Derived only from the element type's hash plus a fixed constant, so types that are
            // equal under Equals also hash equally.
            return 747176198 + elementType.GetHashCode();
        }

        public override bool Equals(ValueSymbolType obj) {
            // Reference identity is a shortcut; otherwise two array types are equal when their
            // element types are, whatever their locations.
            if (this == obj) { return true; }
            var other = obj as ArrayType;
            return other != null && this.elementType.Equals(other.elementType);
        }

        /// <summary>
        /// Gets a human-readable representation of the type.
        /// </summary>
        public override string ToString() {
            // Nested arrays add one suffix per level, so an array of bool arrays prints as
            // "bool[][]".
            return this.elementType.ToString() + "[]";
        }

        /// <summary>
        /// Gets the type of the array's elements.
        /// </summary>
        public ValueSymbolType ElementType {
            get { return this.elementType; }
        }

        public ILocation Location {
            get { return location; }
        }
    }
}
