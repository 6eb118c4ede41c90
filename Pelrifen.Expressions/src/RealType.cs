/*
 * Provides the built-in real type as one shared instance, serialized as the plain string "real"
 * and defaulting to 0.
 */
using System;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions {
	/// <summary>
	/// Highest type in the order integer &lt; real.
	/// </summary>
	public sealed class RealType : AtomicType {
		private RealType() {
		}

		public override Type SerializationType {
			get {
				return typeof(string);
			}
		}

		public override object GetObjectData(ContextHandler handler) {
			return "real";
		}

		public override void GetObjectData(ISerializer serializer) {
			throw new InvalidOperationException();
		}

		public override Expression GetDefaultInitialValue(ILocation location) {
			return new NumericValue(0, location);
		}

		/// <summary>
		/// Any numeric type is accepted, so int, clock, continuous, real itself and bounded types
		/// over either base can all be assigned to real, whereas IntegerType accepts only int and
		/// bounded int.
		/// </summary>
		public override bool IsAssignableFrom(ValueSymbolType c) {
			return c.IsNumeric;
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
			return 490311196;
		}

		public override bool Equals(ValueSymbolType obj) {
			return object.ReferenceEquals(this, obj);
		}

		public override string ToString() {
			return "real";
		}

		public static readonly RealType Instance = new RealType();
	}
}
