/*
 * Defines the shared contract for all value types: equality, assignability, the numeric and
 * dependence flags, default initial values and serialization. Built-in atomic types are written as
 * plain strings and read back by the string Deserialize. Composite types are written as attribute
 * sets; the structured Deserialize picks the class from the "kind" attribute, and that class's own
 * Deserialize reads the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions {
	/// <summary>
	/// Base class of all expression types.
	/// </summary>
	public abstract class ValueSymbolType : IEquatable<ValueSymbolType>, ISerializable {
		public abstract void GetObjectData(ISerializer serializer);

		/// <summary>
		/// Maps the plain-string form back to the shared instances. Any other string, including the
		/// name of a composite type, raises "Unsupported type." at the given location.
		/// </summary>
		public static ValueSymbolType Deserialize(string value, ContextHandler handler, Location location) {
			switch(value) {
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
					IDocumentPart part = (IDocumentPart)handler.GetContextValue("document-part");
					throw new ErrorException(string.Empty, "Unsupported type.", new SerializationLocation(part, location));
			}
		}

		/// <summary>
		/// Dispatches on "kind". For "datatype" the refmode flag is pushed first, so a datatype
		/// reached this way is read as a "ref" to an existing definition, never as a full
		/// definition.
		/// </summary>
		public static ValueSymbolType Deserialize(IDeserializer deserializer, Location location) {
			IDocumentPart part = (IDocumentPart)deserializer.GetContextValue("document-part");
			if(!deserializer.HasValue("kind"))
				throw new ErrorException(string.Empty, "A type must have a \"kind\" attribute.", new SerializationLocation(part, location));
			string typeKind;
			if(!deserializer.TryGetString("kind", out typeKind))
				throw new ErrorException(string.Empty, "Error reading the type's \"kind\" attribute.", new SerializationLocation(part, location.PushOnPath("kind")));
			switch(typeKind) {
				case "bounded":
					return BoundedType.Deserialize(deserializer, location);
				case "array":
					return ArrayType.Deserialize(deserializer, location);
				case "option":
					return OptionType.Deserialize(deserializer, location);
				case "datatype":
					using(deserializer.PushContextValue("datatypes-refmode", true))
						return Datatype.Deserialize(deserializer, location);
				default:
					throw new ErrorException(string.Empty, "Unsupported type.", new SerializationLocation(part, location));
			}
		}

		public abstract bool IsAssignableFrom(ValueSymbolType c);

		/// <summary>
		/// Atomic types override this to string, together with GetObjectData(ContextHandler), which
		/// throws by default.
		/// </summary>
		public virtual System.Type SerializationType {
			get {
				return null;
			}
		}

		public virtual object GetObjectData(ContextHandler handler) {
			throw new InvalidOperationException();
		}

		public abstract bool Equals(ValueSymbolType other);

		/// <summary>
		/// Routes every comparison to the typed overload, passing null when obj is not a
		/// ValueSymbolType, so each subclass implements only Equals(ValueSymbolType).
		/// </summary>
		public override bool Equals(object obj) {
			return Equals(obj as ValueSymbolType);
		}

		protected ValueSymbolType() {
		}

		public virtual bool IsBuiltInType {
			get {
				return false;
			}
		}

		public virtual bool IsNumeric {
			get {
				return false;
			}
		}

		/// <summary>
		/// Gets the expressions that occur directly in this type.
		/// </summary>
		public virtual IEnumerable<Expression> Expressions {
			get {
				return Enumerable.Empty<Expression>();
			}
		}

		/// <summary>
		/// Gets a value indicating whether a value of the type
		/// may depend on a continuous quantity.
		/// </summary>
		public abstract bool IsDependent { get; }

		/// <summary>
		/// Gets the default initial value for a variable of this type.
		/// </summary>
		/// <param name="location">A location to report any error against.</param>
		public abstract Expression GetDefaultInitialValue(ILocation location);
	}
}
