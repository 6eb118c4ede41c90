/*
 * Models the boolean type as one shared instance behind a private constructor, so identity
 * comparison settles equality and assignability. It serializes as the plain string "bool" through
 * the handler-based overload, while the ISerializer overload throws.
 */
namespace Pelrifen.Expressions {
    using Pelrifen.Modularity;
    using Pelrifen.Serialization;
    using System;

    /// <summary>
    /// Represents the boolean type.
    /// </summary>
    public sealed class BooleanType : AtomicType {
        public static readonly BooleanType Instance = new BooleanType();

        private BooleanType() {
        }

        public override Type SerializationType {
            get { return typeof(string); }
        }

        public override object GetObjectData(ContextHandler handler) {
            return "bool";
        }

        public override void GetObjectData(ISerializer serializer) {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Variables of this type start as false unless given another initial value.
        /// </summary>
        public override Expression GetDefaultInitialValue(ILocation location) {
            return new BooleanValue(false, location);
        }

        public override bool IsAssignableFrom(ValueSymbolType c) {
            // Only the shared instance itself is accepted, since no other BooleanType can be
            // created.
            return this == c;
        }

        public override bool IsBuiltInType {
            get { return true; }
        }

        public override bool IsDependent {
            get { return false; }
        }

        public override int GetHashCode() {
            return 108985800;
        }

        public override bool Equals(ValueSymbolType obj) {
            return this == obj;
        }

        public override string ToString() {
            return "bool";
        }
    }
}
