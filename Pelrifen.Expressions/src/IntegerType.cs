/*
 * Provides the built-in int type through the shared Instance, serialized as the plain string
 * "int". It accepts itself and bounded types whose base is int, and it defaults new variables to
 * 0.
 */
using System;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions {
	/// <summary>
	/// Lowest type in the order integer &lt; real.
	/// </summary>
	public class IntegerType : AtomicType {
		/// <summary>
		/// Protected, unlike the private constructors of the other built-in types, so the class can
		/// be derived from. A derived instance never equals Instance, because Equals compares
		/// references.
		/// </summary>
		protected IntegerType() {
		}

		public override Type SerializationType {
			get {
				return typeof(string);
			}
		}

		public override object GetObjectData(ContextHandler handler) {
			return "int";
		}

		public override void GetObjectData(ISerializer serializer) {
			throw new InvalidOperationException();
		}

		public override Expression GetDefaultInitialValue(ILocation location) {
			return new NumericValue(0, location);
		}

		/// <summary>
		/// Recurses through BoundedType.BaseType. A bounded int is accepted, but a bounded real is
		/// not, because RealType.Instance is neither this instance nor a bounded type. Real, clock
		/// and continuous are all refused.
		/// </summary>
		public override bool IsAssignableFrom(ValueSymbolType c) {
			if(object.ReferenceEquals(this, c))
				return true;
			BoundedType boundedC = c as BoundedType;
			return boundedC != null && IsAssignableFrom(boundedC.BaseType);
		}

		public override bool IsBuiltInType {
			get {
				return true;
			}
		}

		public override bool IsNumeric {
			get {
				return true;
			}
		}

		public override bool IsDependent {
			get {
				return false;
			}
		}

		public override int GetHashCode() {
			return -4030146;
		}

		public override bool Equals(ValueSymbolType obj) {
			return object.ReferenceEquals(this, obj);
		}

		public override string ToString() {
			return "int";
		}

		public static readonly IntegerType Instance = new IntegerType();
	}
}
