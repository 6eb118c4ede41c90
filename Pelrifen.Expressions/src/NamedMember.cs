/*
 * Holds one named, typed member of a datatype, built either directly or from a deserializer. It is
 * serialized as the structured attributes "name" and "type", with the type written through
 * ValueSymbolType's own serialization. The deserializing constructor reads back the same two
 * attributes.
 */
using System;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions {
	public sealed class NamedMember : ISerializable {
		/// <summary>
		/// All three arguments must be non-null and the name non-empty. Unlike the deserializing
		/// path, no identifier check is made here.
		/// </summary>
		public NamedMember(string name, ValueSymbolType type, ILocation location) {
			if(name == null)
				throw new ArgumentNullException("name");
			if(type == null)
				throw new ArgumentNullException("type");
			if(location == null)
				throw new ArgumentNullException("location");
			if(name.Length == 0)
				throw new ArgumentException();
			this.name = name;
			this.type = type;
			this.location = location;
		}

		/// <summary>
		/// The location is set first, so errors for missing attributes can point at the member
		/// itself, while read and validity errors point at the attribute's path. The type must read
		/// successfully and be non-null.
		/// </summary>
		public NamedMember(IDeserializer deserializer, Location location) {
			IDocumentPart part = (IDocumentPart)deserializer.GetContextValue("document-part");
			this.location = new SerializationLocation(part, location);
			if(!deserializer.HasValue("name"))
				throw new ErrorException(string.Empty, "A datatype member must have a \"name\" attribute.", this.location);
			if(!deserializer.TryGetString("name", out name))
				throw new ErrorException(string.Empty, "Error reading the datatype member's \"name\" attribute.", new SerializationLocation(part, location.PushOnPath("name")));
			if(!SerializationHelpers.IsIdentifier(name))
				throw new ErrorException(string.Empty, "The datatype member's \"name\" attribute is not a valid identifier.", new SerializationLocation(part, location.PushOnPath("name")));
			if(!deserializer.HasValue("type"))
				throw new ErrorException(string.Empty, "An datatype member must have a \"type\" attribute.", this.location);
			if(!deserializer.TryGetValue("type", out type))
				throw new ErrorException(string.Empty, "Error reading the datatype member's \"type\" attribute.", new SerializationLocation(part, location.PushOnPath("type")));
			if(type == null)
				throw new ErrorException(string.Empty, "Invalid type for datatype member.", new SerializationLocation(part, location.PushOnPath("type")));
		}

		public Type SerializationType {
			get {
				return null;
			}
		}

		public object GetObjectData(ContextHandler handler) {
			throw new InvalidOperationException();
		}

		public void GetObjectData(ISerializer serializer) {
			serializer.AddValue("name", name);
			serializer.AddValue("type", type);
		}

		public string Name {
			get {
				return name;
			}
		}

		public ValueSymbolType Type {
			get {
				return type;
			}
		}

		public ILocation Location {
			get {
				return location;
			}
		}

		private readonly string name;
		private readonly ValueSymbolType type;
		private readonly ILocation location;
	}
}
