using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Pelrifen.Modularity;
using Pelrifen.Serialization;
using System.Diagnostics;
using System.Text;

namespace Pelrifen.Expressions
{
    /// <summary>
    /// Represents an atomic assignment.
    /// </summary>
    [DebuggerDisplay("{DebuggerDisplay, nq}")]
    public sealed class Assignment : IEquatable<Assignment>, ISourceElement, IPelrifenFormattable, ISerializable
    {
        /// <summary>
        /// Left-hand side.
        /// </summary>
        private readonly LValue left;

        /// <summary>
        /// Right-hand side.
        /// </summary>
        private readonly Expression right;

        /// <summary>
        /// Assignment index.
        /// </summary>
        private readonly int index;

        /// <summary>
        /// Location of the atomic assignment.
        /// </summary>
        private readonly ILocation location;

        /// <summary>
        /// Comment for this atomic assignment.
        /// </summary>
        private readonly string comment;

        /// <summary>
        /// Constructs an atomic assignment.
        /// </summary>
        /// <param name="left">L-value to be assigned.</param>
        /// <param name="right">Value to be assigned to the l-value.</param>
        /// <param name="index">Assignment index of this atomic assignment.</param>
        /// <param name="location">Location of the atomic assignment in the source text.</param>
        /// <param name="comment">Optional comment which is part of the atomic assignment.</param>
        public Assignment(LValue left, Expression right, int index, ILocation location, string comment = null)
        {
            if (left == null)
            {
                throw new ArgumentNullException(nameof(left));
            }

            if (right == null)
            {
                throw new ArgumentNullException(nameof(right));
            }

            if (location == null)
            {
                throw new ArgumentNullException(nameof(location));
            }

            this.left = left;
            this.right = right;
            this.index = index;
            this.location = location;
            this.comment = comment;
        }

        /// <summary>
        /// Deserialization constructor.
        /// </summary>
        /// <param name="deserializer">Deserializer from which to read data.</param>
        /// <param name="location">Location of the atomic assignment in the serialization.</param>
        public Assignment(IDeserializer deserializer, Location location)
        {
            // The document part comes from the deserializer context and is needed to build every
            // error location below, so it must be fetched before any checks.
            var documentPart = (IDocumentPart)deserializer.GetContextValue("document-part");
            this.location = new SerializationLocation(documentPart, location);

            // Presence and readability are checked separately so the error tells a missing
            // attribute apart from a malformed one.
            if (!deserializer.HasValue("ref"))
            {
                throw new ErrorException(string.Empty, "An assignment must have a \"ref\" attribute.", this.location);
            }

            Expression l;
            if (!deserializer.TryGetValue("ref", out l))
            {
                throw new ErrorException(string.Empty, "Error reading the \"ref\" attribute of an assignment.", new SerializationLocation(documentPart, location.PushOnPath("ref")));
            }

            if (l == null)
            {
                throw new ErrorException(string.Empty, "The \"ref\" attribute of an assignment must not be null.", new SerializationLocation(documentPart, location.PushOnPath("ref")));
            }

            // The ref attribute is read as a general expression and then narrowed, because only an
            // l-value can be the target of an assignment.
            this.left = l as LValue;
            if (this.left == null)
            {
                throw new ErrorException(string.Empty, "Invalid value for the \"ref\" attribute of an assignment.", new SerializationLocation(documentPart, location.PushOnPath("ref")));
            }

            if (!deserializer.HasValue("value"))
            {
                throw new ErrorException(string.Empty, "An assignment must have a \"value\" attribute.", this.location);
            }

            if (!deserializer.TryGetValue("value", out this.right))
            {
                throw new ErrorException(string.Empty, "Error reading the \"value\" attribute of an assignment.", new SerializationLocation(documentPart, location.PushOnPath("value")));
            }

            if (this.right == null)
            {
                throw new ErrorException(string.Empty, "The \"value\" attribute of an assignment must not be null.", new SerializationLocation(documentPart, location.PushOnPath("value")));
            }

            // The index is optional and stays zero when absent, matching serialization, which
            // writes it only when it is nonzero.
            if (deserializer.HasValue("index"))
            {
                if (!deserializer.TryGetInt32("index", out this.index))
                {
                    throw new ErrorException(string.Empty, "Error reading the \"index\" attribute of an assignment.", new SerializationLocation(documentPart, location.PushOnPath("index")));
                }
            }

            // The comment is optional and stays null when absent, but an explicit null value is
            // rejected.
            if (deserializer.HasValue("comment"))
            {
                if (!deserializer.TryGetString("comment", out this.comment))
                {
                    throw new ErrorException(string.Empty, "Error reading the \"comment\" attribute of an assignment.", new SerializationLocation(documentPart, location.PushOnPath("comment")));
                }

                if (this.comment == null)
                {
                    throw new ErrorException(string.Empty, "The \"comment\" attribute of an assignment must not be null.", new SerializationLocation(documentPart, location.PushOnPath("comment")));
                }
            }
        }

        /// <summary>
        /// Gets the left-hand side of this atomic assignment.
        /// </summary>
        public LValue Left
        {
            get
            {
                return this.left;
            }
        }

        /// <summary>
        /// Gets the right-hand side of this atomic assignment.
        /// </summary>
        public Expression Right
        {
            get
            {
                return this.right;
            }
        }

        /// <summary>
        /// Gets the assignment index of this atomic assignment.
        /// </summary>
        public int Index
        {
            get
            {
                return this.index;
            }
        }

        /// <summary>
        /// Gets the location of the atomic assignment.
        /// </summary>
        public ILocation Location
        {
            get
            {
                return this.location;
            }
        }

        /// <summary>
        /// Gets the comment of this atomic assignment.
        /// </summary>
        public string Comment
        {
            get
            {
                return this.comment;
            }
        }

        /// <summary>
        /// Gets all children of this node in the expression tree.
        /// </summary>
        public IEnumerable<Expression> Children
        {
            get
            {
                yield return this.left;
                yield return this.right;
            }
        }

        /// <summary>
        /// Gets all descendants of this node in the expression tree.
        /// </summary>
        public IEnumerable<Expression> Descendants
        {
            get
            {
                return this.left.Descendants.Concat(this.right.Descendants);
            }
        }

        /// <summary>
        /// Gets the variables that are read by this assignment.
        /// </summary>
        public HashSet<VariableSymbol> Variables
        {
            get
            {
                // Besides the right-hand side, the l-value can read variables too, for example an
                // array indexer, so those are counted as read as well.
                return new HashSet<VariableSymbol>(this.right.Variables.Concat(this.left.RValueChildren.SelectMany(rvc => rvc.Variables)));
            }
        }

        /// <summary>
        /// Checks if two atomic assignments are equal to each other.
        /// </summary>
        /// <param name="obj">Other object to check for equality.</param>
        /// <returns>Returns true if the atomic assignments are equal.</returns>
        public override bool Equals(object obj)
        {
            return this.Equals(obj as Assignment);
        }

        /// <summary>
        /// Checks if two atomic assignments are equal to each other.
        /// </summary>
        /// <param name="other">Other object to check for equality.</param>
        /// <returns>Returns true if the atomic assignments are equal.</returns>
        public bool Equals(Assignment other)
        {
            // A reference check comes first as a shortcut. The comment takes no part in equality
            // or in the hash code.
            if (other == this)
            {
                return true;
            }

            if (other == null)
            {
                return false;
            }

            return this.index == other.index && this.left.Equals(other.left) && this.right.Equals(other.right);
        }

        /// <summary>
        /// Gets the hash code of this atomic assignment.
        /// </summary>
        /// <returns>The hash code of this atomic assignment.</returns>
        public override int GetHashCode()
        {
            // The hash mixes the index, left side and right side, the same fields Equals compares,
            // so equal assignments hash alike. Overflow wraps silently in the default unchecked
            // context.
            int hash = 919638431 + this.index; // Some prime number.
            hash *= 31;
            hash += this.left.GetHashCode();
            hash *= 31;
            hash += this.right.GetHashCode();
            return hash;
        }

        /// <summary>
        /// Gets a string representation of this atomic assignment.
        /// </summary>
        /// <returns>String representation of this atomic assignment.</returns>
        public override string ToString()
        {
            // Index zero prints as a plain "=", and any other index prints with its number, for
            // example "=_2".
            return this.index == 0 ? "=" : "=_" + this.index.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Gets a string that shows how this atomic assignment is displayed by a
        /// visual debugger.
        /// </summary>
        private string DebuggerDisplay
        {
            get
            {
                var leftFormatted = this.left.Format(null, null);
                var rightFormatted = this.right.Format(null, null);
                var commentFormatted = string.IsNullOrEmpty(this.comment) ? string.Empty : " // " + this.comment;
                return leftFormatted + " " + this.ToString() + " " + rightFormatted + commentFormatted;
            }
        }

        /// <summary>
        /// Formats the atomic assignment.
        /// </summary>
        /// <returns>
        /// The atomic assignment formatted as a string.
        /// </returns>
        string IPelrifenFormattable.Format()
        {
            return this.Format(null, null);
        }

        /// <summary>
        /// Formats the atomic assignment.
        /// </summary>
        /// <param name="names">
        /// A dictionary defining the unique names for all variables, locations,
        /// et cetera in scope when formatting this atomic assignment, or null.
        /// </param>
        /// <returns>
        /// The atomic assignment formatted as a string.
        /// </returns>
        string IPelrifenFormattable.Format(UniqueNameSet names)
        {
            return this.Format(null, names);
        }

        /// <summary>
        /// Formats the atomic assignment.
        /// </summary>
        /// <param name="formatter">
        /// An expression formatter.
        /// </param>
        /// <param name="names">
        /// A dictionary defining the unique names for all variables, locations,
        /// et cetera in scope when formatting this atomic assignment, or null.
        /// </param>
        /// <returns>
        /// The atomic assignment formatted as a string.
        /// </returns>
        public string Format(ExpressionFormatter formatter = null, UniqueNameSet names = null)
        {
            var builder = new StringBuilder();
            (formatter ?? ExpressionFormatter.Instance).Format(this, new StringBuilderTextStream(builder), names);
            return builder.ToString();
        }

        Type ISerializable.SerializationType
        {
            // Serialization through this interface is not supported; callers must use the public
            // GetObjectData overload that takes an ISerializer.
            get { return null; }
        }

        object ISerializable.GetObjectData(ContextHandler handler)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Serializes the atomic assignment
        /// </summary>
        /// <param name="serializer">The serializer to which to add data.</param>
        public void GetObjectData(ISerializer serializer)
        {
            serializer.AddValue("ref", this.left);

            serializer.AddValue("value", this.right);

            // A zero index and a null comment are left out, which the deserialization constructor
            // reads back as the same defaults.
            if (this.index != 0)
            {
                serializer.AddValue("index", this.index);
            }

            if (this.comment != null)
            {
                serializer.AddValue("comment", this.comment);
            }
        }
    }
}
