/*
 * Represents a numeric type limited by a constant lower bound, a constant upper bound or both,
 * over an int or real base type. Instances come from the constructor or from Deserialize, which
 * reads back the "base", "lower-bound" and "upper-bound" attributes written by GetObjectData and
 * then calls the constructor. Both paths check that every bound is constant and that at least one
 * bound is given. GetUnion merges two bounded types that share a base, taking Min of the lower
 * bounds and Max of the upper bounds. Equality and hashing compare the base type and both bounds.
 */
using System;
using System.Collections.Generic;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions {
	public sealed class BoundedType : CompositeType {
		/// <summary>
		/// Either bound may be null, but not both. Any bound that is given must report IsConstant;
		/// otherwise a ConsistencyException is raised at that bound's own location, not at the
		/// type's location.
		/// </summary>
		public BoundedType(ValueSymbolType baseType, Expression lowerBound, Expression upperBound, ILocation location = null) {
			if(baseType == null)
				throw new ArgumentNullException("baseType");
			if(lowerBound == null && upperBound == null)
				throw new ArgumentException();
			this.baseType = baseType;
			this.Location = location;
			if(lowerBound != null) {
				if(!lowerBound.IsConstant)
					throw new ConsistencyException(lowerBound.Location, "Expected constant expression.");
				this.lowerBound = lowerBound;
			}
			if(upperBound != null) {
				if(!upperBound.IsConstant)
					throw new ConsistencyException(upperBound.Location, "Expected constant expression.");
				this.upperBound = upperBound;
			}
		}

		/// <summary>
		/// "kind" is written so that ValueSymbolType.Deserialize can route back to this class. A
		/// missing bound is left out rather than written as null, and Deserialize depends on this
		/// because it treats a present but null bound as an error.
		/// </summary>
		public override void GetObjectData(ISerializer serializer) {
			serializer.AddValue("kind", "bounded");
			serializer.AddValue("base", baseType);
			if(lowerBound != null)
				serializer.AddValue("lower-bound", lowerBound);
			if(upperBound != null)
				serializer.AddValue("upper-bound", upperBound);
		}

		/// <summary>
		/// Each failure raises an ErrorException at a location extended with the name of the
		/// failing attribute. The base is read as a plain string, and only "int" or "real" are
		/// accepted; these map to the IntegerType and RealType singletons. Each bound that is
		/// present must read, be non-null and be constant. The at-least-one-bound check runs last,
		/// after both bounds have been read.
		/// </summary>
		public static ValueSymbolType Deserialize(IDeserializer deserializer, Location location) {
			IDocumentPart part = (IDocumentPart)deserializer.GetContextValue("document-part");
			if(!deserializer.HasValue("base"))
				throw new ErrorException(string.Empty, "A bounded type must have a \"base\" attribute.", new SerializationLocation(part, location));
			string baseTypeName;
			if(!deserializer.TryGetString("base", out baseTypeName))
				throw new ErrorException(string.Empty, "Error reading the bounded type's \"base\" attribute.", new SerializationLocation(part, location.PushOnPath("base")));
			if(baseTypeName != "int" && baseTypeName != "real")
				throw new ErrorException(string.Empty, "A bounded type's base type must be \"int\" or \"real\".", new SerializationLocation(part, location.PushOnPath("base")));
			Expression lowerBound = null;
			if(deserializer.HasValue("lower-bound")) {
				if(!deserializer.TryGetValue("lower-bound", out lowerBound))
					throw new ErrorException(string.Empty, "Error reading the bounded type's \"lower-bound\" attribute.", new SerializationLocation(part, location.PushOnPath("lower-bound")));
				if(lowerBound == null)
					throw new ErrorException(string.Empty, "Invalid lower bound expression for bounded type.", new SerializationLocation(part, location.PushOnPath("lower-bound")));
				if(!lowerBound.IsConstant)
					throw new ErrorException(string.Empty, "A bounded type's lower bound must be a constant expression.", new SerializationLocation(part, location.PushOnPath("lower-bound")));
			}
			Expression upperBound = null;
			if(deserializer.HasValue("upper-bound")) {
				if(!deserializer.TryGetValue("upper-bound", out upperBound))
					throw new ErrorException(string.Empty, "Error reading the bounded type's upper bound.", new SerializationLocation(part, location.PushOnPath("upper-bound")));
				if(upperBound == null)
					throw new ErrorException(string.Empty, "Invalid upper bound expression for bounded type.", new SerializationLocation(part, location.PushOnPath("upper-bound")));
				if(!upperBound.IsConstant)
					throw new ErrorException(string.Empty, "A bounded type's upper bound must be a constant expression.", new SerializationLocation(part, location.PushOnPath("upper-bound")));
			}
			if(lowerBound == null && upperBound == null)
				throw new ErrorException(string.Empty, "A bounded type must have a \"lower-bound\" attribute, an \"upper-bound\" attribute, or both.", new SerializationLocation(part, location));
			ValueSymbolType baseType = (baseTypeName == "int" ? IntegerType.Instance : RealType.Instance);
			return new BoundedType(baseType, lowerBound, upperBound);
		}

		/// <summary>
		/// Gets the location at which this type was written, if known.
		/// </summary>
		public ILocation Location { get; }

		/// <summary>
		/// A variable of this type starts at its lower bound, or at its upper bound when there is
		/// no lower one. For example, a type with only an upper bound of 10 defaults to that
		/// expression 10. The location argument is not used.
		/// </summary>
		public override Expression GetDefaultInitialValue(ILocation location) {
			return lowerBound ?? upperBound;
		}

		/// <summary>
		/// Assignability is decided by the base type.
		/// </summary>
		public override bool IsAssignableFrom(ValueSymbolType c) {
			// The bounds play no part here. With an int base, IntegerType accepts plain int and
			// any bounded type over int, whatever that type's range.
			return baseType.IsAssignableFrom(c);
		}

		public override IEnumerable<Expression> Expressions {
			get {
				if(lowerBound != null)
					yield return lowerBound;
				if(upperBound != null)
					yield return upperBound;
			}
		}

		public override IEnumerable<ValueSymbolType> NestedTypes {
			get {
				yield return baseType;
			}
		}

		/// <summary>
		/// Always true, so CompositeType.IsDependent reports every bounded type as dependent
		/// without looking at its base type.
		/// </summary>
		protected override bool IsDirectlyDependent {
			get {
				return true;
			}
		}

		/// <summary>
		/// Both types must have equal base types, else InvalidOperationException. If both have a
		/// lower bound, the result's lower bound is a Min call over the two, and if both have an
		/// upper bound, it is a Max call; if only one has a given bound, that bound is reused. For
		/// example, [0, 5] and [2, 9] give [Min(0, 2), Max(5, 9)], while [0, none] and [none, 9]
		/// give [0, 9]. Since each operand has at least one bound, the result never has both bounds
		/// null.
		/// </summary>
		public BoundedType GetUnion(BoundedType bt2) {
			if(!baseType.Equals(bt2.baseType))
				throw new InvalidOperationException();
			Expression newLowerBound;
			if(lowerBound == null)
				newLowerBound = bt2.lowerBound;
			else if(bt2.lowerBound == null)
				newLowerBound = lowerBound;
			else
				newLowerBound = new FunctionCall(FunctionSymbol.Min, new Expression[] { lowerBound, bt2.lowerBound }, lowerBound.Location.Merge(bt2.lowerBound.Location));
			Expression newUpperBound;
			if(upperBound == null)
				newUpperBound = bt2.upperBound;
			else if(bt2.upperBound == null)
				newUpperBound = upperBound;
			else
				newUpperBound = new FunctionCall(FunctionSymbol.Max, new Expression[] { upperBound, bt2.upperBound }, upperBound.Location.Merge(bt2.upperBound.Location));
			return new BoundedType(baseType, newLowerBound, newUpperBound);
		}

		public override bool IsNumeric {
			get {
				return true;
			}
		}

		public ValueSymbolType BaseType {
			get {
				return baseType;
			}
		}

		public Expression LowerBound {
			get {
				return lowerBound;
			}
		}

		public Expression UpperBound {
			get {
				return upperBound;
			}
		}

		/// <summary>
		/// Combines the base type and both bounds by repeated multiplication by 31, with a missing
		/// bound counting as 0. Types that are equal under Equals then hash alike, provided
		/// Expression hashing agrees with Expression equality.
		/// </summary>
		public override int GetHashCode() {
			return ((unchecked(566736249 * 31) + baseType.GetHashCode()) * 31 + (lowerBound == null ? 0 : lowerBound.GetHashCode())) * 31 + (upperBound == null ? 0 : upperBound.GetHashCode());
		}

		/// <summary>
		/// Bounds are compared with object.Equals, so two missing bounds match; otherwise the
		/// Expression's own equality decides.
		/// </summary>
		public override bool Equals(ValueSymbolType obj) {
			if(object.ReferenceEquals(this, obj))
				return true;
			BoundedType other = obj as BoundedType;
			return other != null &&
				baseType.Equals(other.baseType) &&
				object.Equals(other.lowerBound, lowerBound) &&
				object.Equals(other.upperBound, upperBound);
		}

		/// <summary>
		/// Prints only the base type, for example "int(..)", without the bound values.
		/// </summary>
		public override string ToString() {
			return baseType.ToString() + "(..)";
		}

		private ValueSymbolType baseType;
		private Expression lowerBound;
		private Expression upperBound;
	}
}
