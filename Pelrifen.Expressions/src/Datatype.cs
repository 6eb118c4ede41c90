/*
 * Represents a named record type with named, typed members, identified by object identity rather
 * than by structure. Deserialization runs in two passes. When the "datatypes-prototypes" context
 * flag is set, each definition yields a datatype without members, which is handed to the
 * "add-datatype" callback. A later pass obtains a datatype through the "datatype-lookup" callback
 * and assigns its Members once. Inside a definition the "datatypes-refmode" flag is pushed, so
 * nested datatypes are written and read as "ref" names instead of full definitions, which keeps
 * recursive datatypes finite.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions {
	public sealed class Datatype : CompositeType, ISourceElement {
		/// <summary>
		/// Constructs a new datatype with the specified name.
		/// </summary>
		/// <param name="name">The name by which the datatype is known.</param>
		/// <param name="location">The text location in the source file where
		/// the datatype is defined.</param>
		public Datatype(string name, ILocation location) {
			if(name == null)
				throw new ArgumentNullException("name");
			if(object.ReferenceEquals(location, null))
				throw new ArgumentNullException("location");
			this.name = name;
			this.location = location;
		}

		/// <summary>
		/// Constructs a new datatype with the specified name.
		/// </summary>
		/// <param name="name">The name by which the datatype is known.</param>
		/// <param name="members">A list of all members of the datatype.</param>
		/// <param name="location">The text location in the source file where
		/// the datatype is defined.</param>
		public Datatype(string name, NamedMember[] members, ILocation location) {
			if(name == null)
				throw new ArgumentNullException("name");
			if(members == null)
				throw new ArgumentNullException("members");
			if(object.ReferenceEquals(location, null))
				throw new ArgumentNullException("location");
			this.name = name;
			this.members = members;
			this.location = location;
		}

		/// <summary>
		/// The output depends on the "datatypes-refmode" context value. When it is set, only "kind"
		/// and the name from the "datatype-names" callback are written. Otherwise the full
		/// definition is written as "name" and "members" without a "kind". Refmode is pushed while
		/// the members are written, so any datatype among their types, including this one in a
		/// recursive datatype, is written as a reference.
		/// </summary>
		public override void GetObjectData(ISerializer serializer) {
			Func<Datatype, string> getDatatypeName = (Func<Datatype, string>)serializer.GetContextValue("datatype-names");
			if(serializer.HasContextValue("datatypes-refmode") && (bool)serializer.GetContextValue("datatypes-refmode")) {
				serializer.AddValue("kind", "datatype");
				serializer.AddValue("ref", getDatatypeName(this));
			} else {
				using(serializer.PushContextValue("datatypes-refmode", true)) {
					serializer.AddValue("name", getDatatypeName(this));
					serializer.AddValue("members", members);
				}
			}
		}

		/// <summary>
		/// Mirrors GetObjectData. In refmode, the reference's "ref" name must be an identifier and
		/// is resolved through "datatype-lookup". Otherwise the "name" is validated. In the
		/// prototype pass, a datatype without members is registered and returned. In the full pass,
		/// the members are read with refmode pushed; they must be non-null, contain no null entries
		/// and have unique names, and they are then assigned to the datatype obtained from
		/// "datatype-lookup".
		/// </summary>
		public static ValueSymbolType Deserialize(IDeserializer deserializer, Location location) {
			IDocumentPart part = (IDocumentPart)deserializer.GetContextValue("document-part");
			SerializationLocation serLocation = new SerializationLocation(part, location);
			if(deserializer.HasContextValue("datatypes-refmode") && (bool)deserializer.GetContextValue("datatypes-refmode")) {
				string datatypeName;
				if(!deserializer.HasValue("ref"))
					throw new ErrorException(string.Empty, "A datatype reference must have a \"ref\" attribute.", serLocation);
				if(!deserializer.TryGetString("ref", out datatypeName))
					throw new ErrorException(string.Empty, "Error reading the datatype reference's \"ref\" attribute.", new SerializationLocation(part, location.PushOnPath("ref")));
				if(!SerializationHelpers.IsIdentifier(datatypeName))
					throw new ErrorException(string.Empty, "The datatype reference's \"ref\" attribute is not a valid identifier.", new SerializationLocation(part, location.PushOnPath("ref")));
				return ((Func<string, Location, Datatype>)deserializer.GetContextValue("datatype-lookup"))(datatypeName, serLocation);
			} else {
				if(!deserializer.HasValue("name"))
					throw new ErrorException(string.Empty, "A datatype definition must have a \"name\" attribute.", serLocation);
				string name;
				if(!deserializer.TryGetString("name", out name))
					throw new ErrorException(string.Empty, "Error reading the datatype's \"name\" attribute.", new SerializationLocation(part, location.PushOnPath("name")));
				if(!SerializationHelpers.IsIdentifier(name))
					throw new ErrorException(string.Empty, "The datatype's \"name\" attribute is not a valid identifier.", new SerializationLocation(part, location.PushOnPath("name")));
				if(deserializer.HasContextValue("datatypes-prototypes") && (bool)deserializer.GetContextValue("datatypes-prototypes")) {
					Datatype prototypeDT = new Datatype(name, serLocation);
					((Action<Datatype>)deserializer.GetContextValue("add-datatype"))(prototypeDT);
					return prototypeDT;
				} else {
					NamedMember[] members;
					using(deserializer.PushContextValue("datatypes-refmode", true)) {
						if(!deserializer.HasValue("members"))
							throw new ErrorException(string.Empty, "A datatype definition must have a \"members\" attribute.", serLocation);
						if(!deserializer.TryGetValue("members", out members))
							throw new ErrorException(string.Empty, "Error reading the datatype definition's \"members\" attribute.", new SerializationLocation(part, location.PushOnPath("members")));
						if(members == null)
							throw new ErrorException(string.Empty, "The \"members\" attribute of a datatype definition must not be null.", new SerializationLocation(part, location.PushOnPath("members")));
						if(members.Any(delegate(NamedMember ae) { return ae == null; }))
							throw new ErrorException(string.Empty, "The \"members\" attribute of a datatype definition must not contain null.", new SerializationLocation(part, location.PushOnPath("members")));
					}
					// A duplicate is reported at the location of its later occurrence; for
					// example, members a, b, a fail on the third member.
					HashSet<string> names = new HashSet<string>();
					foreach(NamedMember member in members)
						if(!names.Add(member.Name))
							throw new ErrorException(string.Empty, "Duplicate definition of datatype member \"" + member.Name + "\".", member.Location);
					Datatype newDatatype = ((Func<string, Location, Datatype>)deserializer.GetContextValue("datatype-lookup"))(name, serLocation);
					newDatatype.Members = members;
					return newDatatype;
				}
			}
		}

		/// <summary>
		/// Builds a value that holds each member's own default value, in member order.
		/// </summary>
		public override Expression GetDefaultInitialValue(ILocation location) {
			return new DatatypeValue(
				this,
				members.SelectArray(m => new DatatypeMemberValue(m.Name, m.Type.GetDefaultInitialValue(location))),
				location);
		}

		/// <summary>
		/// Only the same instance is accepted, so two datatypes with identical names and members
		/// cannot be assigned to each other.
		/// </summary>
		public override bool IsAssignableFrom(ValueSymbolType c) {
			return object.ReferenceEquals(c, this);
		}

		/// <summary>
		/// Gets the index of a named member in the datatype.
		/// </summary>
		/// <param name="memberName">The name of the member.</param>
		/// <returns>The index of the member, or -1 if the datatype has no such member.</returns>
		public int IndexOf(string memberName) {
			// A linear scan in member order using ordinal string comparison. The first match wins,
			// although deserialized members always have unique names.
			for(int i = 0; i < Members.Length; i++)
				if(memberName == Members[i].Name)
					return i;
			return -1;
		}

		public override IEnumerable<ValueSymbolType> NestedTypes {
			get {
				foreach(NamedMember member in members)
					yield return member.Type;
			}
		}

		protected override bool IsDirectlyDependent {
			get {
				// Only atomic member types are checked here. Composite members are visited by the
				// recursion in CompositeType.GetIsDependent through NestedTypes.
				return Members.Select(m => m.Type).OfType<AtomicType>().Any(t => t.IsDependent);
			}
		}

		public ILocation Location {
			get {
				return location;
			}
		}

		/// <summary>
		/// Gets the list of members of this type.
		/// </summary>
		public NamedMember[] Members {
			get {
				return members;
			}
			// The members can be set only once and must be a non-empty array. A second assignment
			// throws InvalidOperationException, and an empty array throws ArgumentException.
			set {
				if(value == null)
					throw new ArgumentNullException("value");
				if(value.Length == 0)
					throw new ArgumentException();
				if(members != null)
					throw new InvalidOperationException();
				members = value;
			}
		}

		public string Name {
			get {
				return name;
			}
		}

		/// <summary>
		/// Identity equality, consistent with IsAssignableFrom; no structural comparison is made.
		/// </summary>
		public override bool Equals(ValueSymbolType obj) {
			return object.ReferenceEquals(this, obj);
		}

		public override string ToString() {
			return name;
		}

		private readonly ILocation location;
		private NamedMember[] members;
		private readonly string name;
	}
}
