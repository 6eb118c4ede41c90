/*
 * Provides the built-in clock type as one shared instance that is numeric, accepts any numeric
 * value and defaults to 0. It is serialized only as the plain string "clock", which
 * ValueSymbolType.Deserialize maps back to Instance. The structured GetObjectData overload throws.
 */
using System;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions {
	public sealed class ClockType : AtomicType {
		private ClockType() {
		}

		public override Type SerializationType {
			get {
				return typeof(string);
			}
		}

		public override object GetObjectData(ContextHandler handler) {
			return "clock";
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
			return -761435351;
		}

		/// <summary>
		/// Reference equality is enough because the private constructor leaves Instance as the only
		/// object.
		/// </summary>
		public override bool Equals(ValueSymbolType obj) {
			return object.ReferenceEquals(this, obj);
		}

		public override string ToString() {
			return "clock";
		}
		public static readonly ClockType Instance = new ClockType();
	}
}
