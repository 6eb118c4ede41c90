/*
 * Shared base for expression nodes with a single operand. It stores the operand, defaults the
 * node's location to the operand's location, and exposes the operand as the only child. It also
 * gives subclasses hashing and equality helpers built on the operand. Serialization writes the
 * subclass's JaniOperator under "op" and the operand under "exp". The static Deserialize reads
 * "exp" back and passes it to a constructor delegate supplied by the caller.
 */
using System;
using System.Collections.Generic;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
    public abstract class UnaryOperator : Expression
    {
        protected readonly Expression expression;

        /// <summary>
        /// When no location is given, the node takes the operand's location.
        /// </summary>
        protected UnaryOperator(Expression expression, ILocation location) : base(location ?? expression.Location)
        {
            if (expression == null)
            {
                throw new ArgumentNullException("expression");
            }
            this.expression = expression;
        }

        public override void GetObjectData(ISerializer serializer)
        {
            serializer.AddValue("op", this.JaniOperator);
            serializer.AddValue("exp", this.expression);
        }

        /// <summary>
        /// n and name only shape the error text, and n is appended directly after "A". For example,
        /// n = "" and name = "negation" give "A negation must have an "exp" attribute."
        /// </summary>
        internal static Expression Deserialize(IDeserializer deserializer, Location location, Func<Expression, ILocation, Expression> constructor, string n, string name)
        {
            var doc = (IDocumentPart)deserializer.GetContextValue("document-part");
            var sourceLocation = new SerializationLocation(doc, location);
            if (!deserializer.HasValue("exp"))
                throw new ErrorException(string.Empty, "A" + n + " " + name + " must have an \"exp\" attribute.", sourceLocation);
            if (!deserializer.TryGetValue<Expression>("exp", out var exp))
                throw new ErrorException(string.Empty, "Error reading the \"exp\" attribute of a" + n + " " + name + ".", new SerializationLocation(doc, location.PushOnPath("exp")));
            if (exp == null)
                throw new ErrorException(string.Empty, "The \"exp\" attribute of a" + n + " " + name + " must not be null.", new SerializationLocation(doc, location.PushOnPath("exp")));
            return constructor(exp, sourceLocation);
        }

        public override IEnumerable<Expression> Children
        {
            get { yield return this.Expression; }
        }

        /// <summary>
        /// Callers pass a per-class seed, and the result is seed * 31 + the operand's hash.
        /// </summary>
        protected int GetHashCode(int result)
        {
            result = result * 31 + this.expression.GetHashCode();
            return result;
        }

        /// <summary>
        /// Only the operand is compared. Subclasses pass other through an as-cast to their own
        /// type, so a node of a different subclass arrives as null and compares unequal.
        /// </summary>
        protected bool Equals(UnaryOperator other)
        {
            return other != null && this.expression.Equals(other.expression);
        }

        public Expression Expression => expression;

        protected abstract string JaniOperator { get; }
    }
}
