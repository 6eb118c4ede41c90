/*
 * Holds one member-name and expression pair of a datatype value, built either directly or from a
 * deserializer, and written back under the same "member" and "value" keys. Instances cannot change
 * after construction. Equality covers both the name and the expression, but ordering looks only at
 * the name, and DatatypeValue relies on that ordering when it sorts its members.
 */
using System;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
    public sealed class DatatypeMemberValue : ISerializable, IEquatable<DatatypeMemberValue>, IComparable<DatatypeMemberValue>
    {
        private readonly string member;
        private readonly Expression value;

        public DatatypeMemberValue(string member, Expression value)
        {
            if (member is null)
            {
                throw new ArgumentNullException(nameof(member));
            }

            if (value is null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            this.member = member;
            this.value = value;
        }

        /// <summary>
        /// Reads the pair from a deserializer and throws an ErrorException for the first problem
        /// found. A missing key is reported at the element itself. A key that is present but
        /// unreadable, invalid or null is reported with "member" or "value" pushed onto the
        /// location path.
        /// </summary>
        public DatatypeMemberValue(IDeserializer deserializer, Location location)
        {
            // The document part is used only to build the locations of the errors below.
            var documentPart = (IDocumentPart)deserializer.GetContextValue("document-part");

            if (!deserializer.HasValue("member"))
            {
                throw new ErrorException(string.Empty, "An element of a datatype value must have a \"member\" attribute.", new SerializationLocation(documentPart, location));
            }

            if (!deserializer.TryGetString("member", out this.member))
            {
                throw new ErrorException(string.Empty, "Error reading the \"member\" attribute of an element of a datatype value.", new SerializationLocation(documentPart, location.PushOnPath("member")));
            }

            // Being a readable string is not enough: the name must also be a valid identifier.
            if (!SerializationHelpers.IsIdentifier(this.member))
            {
                throw new ErrorException(string.Empty, "Invalid identifier.", new SerializationLocation(documentPart, location.PushOnPath("member")));
            }

            if (!deserializer.HasValue("value"))
            {
                throw new ErrorException(string.Empty, "An element of a datatype value must have a \"value\" attribute.", new SerializationLocation(documentPart, location));
            }

            if (!deserializer.TryGetValue("value", out this.value))
            {
                throw new ErrorException(string.Empty, "Error reading the \"value\" attribute of an element of a datatype value.", new SerializationLocation(documentPart, location.PushOnPath("value")));
            }

            // A value can be read successfully and still be null, so null is rejected separately.
            if (this.value is null)
            {
                throw new ErrorException(string.Empty, "The \"value\" attribute of an element of a datatype value must not be null.", new SerializationLocation(documentPart, location.PushOnPath("value")));
            }
        }

        public void GetObjectData(ISerializer serializer)
        {
            serializer.AddValue("member", this.member);
            serializer.AddValue("value", this.value);
        }

        /// <summary>
        /// This overload is not supported, and every call throws InvalidOperationException.
        /// </summary>
        public object GetObjectData(ContextHandler handler)
        {
            throw new System.InvalidOperationException();
        }

        public Type SerializationType
        {
            get { return null; }
        }

        /// <summary>
        /// Orders by member name alone, using string.CompareTo, which is culture-sensitive. Two
        /// pairs with the same name but different expressions compare as 0, although Equals treats
        /// them as different. A null other returns 1.
        /// </summary>
        public int CompareTo(DatatypeMemberValue other)
        {
            // This class does not overload ==, so this is a reference check.
            if (this == other)
            {
                return 0;
            }

            if (other is null)
            {
                return 1;
            }

            return this.member.CompareTo(other.member);
        }

        public override int GetHashCode()
        {
            // unchecked lets the multiply and add wrap around on overflow instead of throwing.
            unchecked
            {
                return (233227538 + this.member.GetHashCode()) * 31
                                 + this.value.GetHashCode();
            }
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as DatatypeMemberValue);
        }

        public bool Equals(DatatypeMemberValue other)
        {
            return other != null
                && this.member.Equals(other.member)
                && this.value.Equals(other.Value);
        }

        public string Member => this.member;

        public Expression Value => this.value;
    }
}
