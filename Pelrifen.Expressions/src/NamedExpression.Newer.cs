/*
 * Attaches a name to an expression for export only; type, children and evaluation come from the
 * wrapped expression. GetObjectData writes "name" and "exp", and Deserialize reads them back,
 * rejecting a missing, unreadable or null value with an error located at the offending attribute.
 * Equality and hashing take both the name and the wrapped expression into account.
 */
using System;
using System.Collections.Generic;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
    /// <summary>
    /// Represents an expression that gives a name to another expression.
    /// This is solely for exporting and has no effect on any computations.
    /// </summary>
    public sealed class NamedExpression : Expression
    {
        /// <summary>
        /// Never null, although an empty string is accepted.
        /// </summary>
        readonly string name;
        readonly Expression expression;

        /// <summary>
        /// With no location given, the wrapped expression's location is reused.
        /// </summary>
        public NamedExpression(string name, Expression expression, ILocation? location = null)
            : base(location ?? expression.Location)
        {
            if (name == null)
                throw new ArgumentNullException(nameof(name));
            if (expression == null)
                throw new ArgumentNullException(nameof(expression));

            this.name = name;
            this.expression = expression;
        }

        public override void GetObjectData(ISerializer serializer)
        {
            serializer.AddValue("name", name);
            serializer.AddValue("exp", expression);
        }
        internal static NamedExpression Deserialize(IDeserializer deserializer, Serialization.Location location)
        {
            // parLocation is kept for the resulting node and for errors about the object as a
            // whole.
            var parDocumentPart = (IDocumentPart)deserializer.GetContextValue("document-part");
            var parLocation = new SerializationLocation(parDocumentPart, location);

            // Unlike "exp", "name" has no separate HasValue check, so a missing name is reported
            // by this read error.
            if (!deserializer.TryGetString("name", out var parName))
                throw new ErrorException(string.Empty, "Error reading the \"name\" attribute of a named expression.", new SerializationLocation(parDocumentPart, location.PushOnPath("name")));
            if (parName == null)
                throw new ErrorException(string.Empty, "The \"name\" attribute of a named expression must not be null.", new SerializationLocation(parDocumentPart, location.PushOnPath("name")));

            if (!deserializer.HasValue("exp"))
                throw new ErrorException(string.Empty, "A named expression must have an \"exp\" attribute.", parLocation);
            // The wrapped expression is deserialized recursively through the same deserializer and
            // its context.
            if (!deserializer.TryGetValue<Expression>("exp", out var parExpression))
                throw new ErrorException(string.Empty, "Error reading the \"exp\" attribute of a named expression.", new SerializationLocation(parDocumentPart, location.PushOnPath("exp")));
            if (parExpression == null)
                throw new ErrorException(string.Empty, "The \"exp\" attribute of a named expression must not be null.", new SerializationLocation(parDocumentPart, location.PushOnPath("exp")));

            return new NamedExpression(parName, parExpression, parLocation);
        }
        public override IEnumerable<Expression> Children
        {
            get
            {
                // The wrapped expression is the only child, so traversals reach it directly.
                yield return expression;
            }
        }
        public override ValueSymbolType Type => expression.Type;

        public override int GetHashCode()
        {
            // Seed plus the name's hash, then the expression's hash folded in with factor 31.
            int result = -645781945 + name.GetHashCode();
            result = result * 31 + expression.GetHashCode();
            return result;
        }
        /// <summary>
        /// Equal only if the names match exactly as strings and the wrapped expressions are equal;
        /// the same name on different expressions is unequal.
        /// </summary>
        public override bool Equals(Expression? element)
        {
            if (element == this)
                return true;
            if (!(element is NamedExpression ne))
                return false;

            return name == ne.name && expression.Equals(ne.expression);
        }
        /// <summary>
        /// The name that should be exported.
        /// </summary>
        public string Name => name;
        /// <summary>
        /// The expression that is given the name.
        /// </summary>
        public Expression Expression => expression;
        /// <summary>
        /// For example the name "goal" around a max call gives "goal: max".
        /// </summary>
        public override string ToString() => name + ": " + expression.ToString();

        /// <summary>
        /// Double dispatch to the NamedExpression overloads of the computation and transformer.
        /// </summary>
        protected internal override TResult Accept<TState, TResult>(ExpressionComputation<TState, TResult> computation, TState state)
        {
            return computation.Compute(this, state);
        }
        protected internal override Expression AcceptTraverse(ExpressionTransformer transformer)
        {
            return transformer.Traverse(this);
        }
        protected internal override Expression AcceptTransform(ExpressionTransformer transformer)
        {
            return transformer.Transform(this);
        }
    }
}
