/*
 * Represents an optional value of some element type, plus the special None instance, whose element
 * type is null. Deserialize reads the "base" attribute written by GetObjectData and always builds
 * an option with a non-null element type, so it never produces None. Assignability and equality
 * treat None as a separate case, and a variable of any option type starts as an empty option.
 */
using System;
using System.Collections.Generic;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions {
	public sealed class OptionType : CompositeType {
		/// <summary>
		/// Used only for None, and leaves elementType null.
		/// </summary>
		private OptionType() {
		}

		public OptionType(ValueSymbolType elementType) {
			if(elementType == null)
				throw new ArgumentNullException("elementType");
			this.elementType = elementType;
		}

		public override void GetObjectData(ISerializer serializer) {
			serializer.AddValue("kind", "option");
			serializer.AddValue("base", elementType);
		}

		public static ValueSymbolType Deserialize(IDeserializer deserializer, Location location) {
			IDocumentPart part = (IDocumentPart)deserializer.GetContextValue("document-part");
			if(!deserializer.HasValue("base"))
				throw new ErrorException(string.Empty, "An option type must have a \"base\" attribute.", new SerializationLocation(part, location));
			ValueSymbolType elementType;
			if(!deserializer.TryGetValue("base", out elementType))
				throw new ErrorException(string.Empty, "Error reading the option type's \"base\" attribute.", new SerializationLocation(part, location.PushOnPath("base")));
			if(elementType == null)
				throw new ErrorException(string.Empty, "Invalid element type for option type.", new SerializationLocation(part, location.PushOnPath("base")));
			return new OptionType(elementType);
		}

		/// <summary>
		/// None is accepted into any option type. Otherwise this element type must accept the
		/// other's. For example, int option accepts none, int option and bounded-int option, while
		/// None accepts only None.
		/// </summary>
		public override bool IsAssignableFrom(ValueSymbolType c) {
			OptionType other = c as OptionType;
			return other != null && (other.elementType == null || elementType != null && elementType.IsAssignableFrom(other.elementType));
		}

		public override IEnumerable<ValueSymbolType> NestedTypes {
			get {
				if(elementType != null)
					yield return elementType;
			}
		}

		/// <summary>
		/// Always false; any dependence comes from the element type, which is reached through
		/// NestedTypes.
		/// </summary>
		protected override bool IsDirectlyDependent {
			get {
				return false;
			}
		}

		public override Expression GetDefaultInitialValue(ILocation location) {
			return new EmptyOption(location);
		}

		public override int GetHashCode() {
			return unchecked(416681501 * 31) + (elementType == null ? 0 : elementType.GetHashCode());
		}

		/// <summary>
		/// None equals only itself, because with a null element type the second clause is false.
		/// </summary>
		public override bool Equals(ValueSymbolType obj) {
			return object.ReferenceEquals(this, obj) ||
				elementType != null && obj is OptionType && elementType.Equals(((OptionType)obj).elementType);
		}

		public override string ToString() {
			return elementType == null ? "none" : (elementType.ToString() + " option");
		}

		public ValueSymbolType ElementType {
			get {
				return elementType;
			}
		}

		public static readonly OptionType None = new OptionType();
		private readonly ValueSymbolType elementType;
	}
}
