/*
 * Provides the built-in continuous type as one shared instance that accepts any numeric value and
 * defaults to 0. It is written as the plain string "continuous", which ValueSymbolType.Deserialize
 * maps back to Instance. The structured serializer overload throws.
 */
using System;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions {
	public sealed class ContinuousType : AtomicType {
		private ContinuousType() {
		}

		public override Type SerializationType {
			get {
				return typeof(string);
			}
		}

		public override object GetObjectData(ContextHandler handler) {
			return "continuous";
		}

		public override void GetObjectData(ISerializer serializer) {
			throw new InvalidOperationException();
		}

		public override Expression GetDefaultInitialValue(ILocation location) {
			return new NumericValue(0, location);
		}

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
			return -622612697;
		}

		public override bool Equals(ValueSymbolType obj) {
			return object.ReferenceEquals(this, obj);
		}

		/// <summary>
		/// The display name "var" differs from the serialized name "continuous", so ToString output
		/// cannot be passed back to Deserialize.
		/// </summary>
		public override string ToString() {
			return "var";
		}

		public static readonly ContinuousType Instance = new ContinuousType();
	}
}
