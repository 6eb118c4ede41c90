/*
 * Wraps an expression with an optional free-text comment and a source location, and moves it
 * through the serialization layer. Writing stores only the expression under "exp" and the comment
 * under "comment". The location is never written; reading rebuilds it from the "document-part"
 * context value and the serialization location. Equality and hashing look only at the expression,
 * so wrappers that differ only in comment or location compare equal.
 */
using System;
using System.Diagnostics;

using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Automaton
{
    [DebuggerDisplay("{DebuggerDisplay, nq}")]
    public sealed class CommentedExpression: IEquatable<CommentedExpression>, ISerializable
    {
        private readonly Expression expression;
        private readonly ILocation  location;
        private readonly String     comment;

        /// <summary>
        /// When no location is passed, the expression's own location is used, so SourceLocation is
        /// null only if both are null.
        /// </summary>
        public CommentedExpression(Expression expression, ILocation location = null, String comment = null)
        {
            if (expression == null)
                throw new ArgumentNullException("expression");
            this.expression = expression;
            this.location   = location ?? expression.Location;
            this.comment    = comment;
        }
        public void GetObjectData(ISerializer serializer)
        {
            serializer.AddValue("exp", expression);
            // A null comment is left out, so reading it back yields a null comment, not an empty
            // one.
            if (comment != null)
                serializer.AddValue("comment", comment);
        }
        /// <summary>
        /// "exp" is mandatory and "comment" optional. Each failure raises ErrorException at that
        /// attribute's path, or at the element itself when "exp" is absent.
        /// </summary>
        public CommentedExpression(IDeserializer deserializer, Serialization.Location location)
        {
			// The cast needs the deserializer context to hold an IDocumentPart under this key.
			var document = (IDocumentPart)deserializer.GetContextValue("document-part");
            this.location = new SerializationLocation(document, location);
            if (!deserializer.HasValue("exp"))
                throw new ErrorException(String.Empty, "A commented expression must have a \"exp\" attribute.", this.location);
            if (!deserializer.TryGetValue("exp", out expression))
                throw new ErrorException(String.Empty, "Error reading the \"exp\" attribute of a commented expression.", new SerializationLocation(document, location.PushOnPath("exp")));
			if (expression == null)
	            throw new ErrorException(String.Empty, "The \"exp\" attribute of a commented expression must not be null.", new SerializationLocation(document, location.PushOnPath("exp")));
            if (deserializer.HasValue("comment"))
            {
                if (!deserializer.TryGetString("comment", out comment))
                    throw new ErrorException(String.Empty, "Error reading the \"comment\" attribute of a commented expression.", new SerializationLocation(document, location.PushOnPath("comment")));
                if (comment == null)
		            throw new ErrorException(String.Empty, "The \"comment\" attribute of a commented expression must not be null.", new SerializationLocation(document, location.PushOnPath("comment")));
            }
        }
        public System.Type SerializationType
        {
            get { return null; }
        }
        /// <summary>
        /// This overload always throws; data is written through GetObjectData(ISerializer).
        /// </summary>
        public object GetObjectData(ContextHandler handler)
        {
            throw new InvalidOperationException();
        }
        /// <summary>
        /// Hashes the expression alone so that equal wrappers hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return expression.GetHashCode();
        }
        public override bool Equals(object obj)
        {
            return Equals(obj as CommentedExpression);
        }
        public bool Equals(CommentedExpression other)
        {
            return other != null && expression.Equals(other.expression);
        }
        public Expression Expression
        {
            get { return expression; }
        }
        public ILocation SourceLocation
        {
            get { return location; }
        }
        public String Comment
        {
            get { return comment; }
        }
        /// <summary>
        /// For example, a comment "step" shows as the formatted expression followed by " // step".
        /// A null or empty comment adds nothing.
        /// </summary>
        private String DebuggerDisplay
        {
            get { return expression.Format(null, null) + (String.IsNullOrEmpty(comment) ? String.Empty : (" // " + comment)); }
        }
        /// <summary>
        /// Unlike the debugger display, this leaves out the comment.
        /// </summary>
        public override String ToString()
        {
            return expression.ToString();
        }
    }
}
