/*
 * Represents a conditional expression that yields consequence when condition holds and alternative
 * otherwise. Deserialize reads the same "if", "then" and "else" keys that GetObjectData writes and
 * validates each in turn. IsValid checks that the condition is Boolean and that the branch types
 * are compatible, and Type picks the wider branch type by that same rule. Equality and hashing are
 * structural over all three children, taken in that order.
 */
using System;
using System.Collections.Generic;

using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
    public sealed class Choice : Expression
    {
        private readonly Expression condition;
        private readonly Expression consequence;
        private readonly Expression alternative;

        /// <summary>
        /// When no location is given, the node spans the merge of its three children's locations.
        /// </summary>
        public Choice(Expression condition, Expression consequence, Expression alternative,
            ILocation location = null) : base(location ?? condition.Location.Merge(consequence.Location).Merge(alternative.Location))
        {
            if (condition == null)
            {
                throw new ArgumentNullException("condition");
            }
            if (consequence == null)
            {
                throw new ArgumentNullException("consequence");
            }
            if (alternative == null)
            {
                throw new ArgumentNullException("alternative");
            }

            this.condition = condition;
            this.consequence = consequence;
            this.alternative = alternative;
        }
        public override void GetObjectData(ISerializer serializer)
        {
            serializer.AddValue("op", "ite");
            serializer.AddValue("if", this.condition);
            serializer.AddValue("then", this.consequence);
            serializer.AddValue("else", this.alternative);
        }
        /// <summary>
        /// Each attribute passes three checks in turn: present, readable as an expression, not
        /// null; the first failure throws. A missing attribute is reported at the conditional
        /// itself, while a read or null failure points one step deeper at the attribute through
        /// PushOnPath.
        /// </summary>
        internal static Choice Deserialize(IDeserializer deserializer, Location location)
        {
            // The document part is taken from the deserializer context and tags every location
            // reported below.
            var dp = (IDocumentPart)deserializer.GetContextValue("document-part");
            var source = new SerializationLocation(dp, location);
            if (!deserializer.HasValue("if"))
            {
                throw new ErrorException(String.Empty,
                    "A conditional must have an \"if\" attribute.", source);
            }
            Expression condition;
            if (!deserializer.TryGetValue<Expression>("if", out condition))
            {
                throw new ErrorException(String.Empty,
                    "Error reading the \"if\" attribute of a conditional.",
                    new SerializationLocation(dp, location.PushOnPath("if")));
            }
            if (condition == null)
            {
                throw new ErrorException(String.Empty,
                    "The \"if\" attribute of a conditional must not be null.",
                    new SerializationLocation(dp, location.PushOnPath("if")));
            }
            if (!deserializer.HasValue("then"))
            {
                throw new ErrorException(String.Empty,
                    "A conditional must have a \"then\" attribute.", source);
            }
            Expression consequence;
            if (!deserializer.TryGetValue<Expression>("then", out consequence))
            {
                throw new ErrorException(String.Empty,
                    "Error reading the \"then\" attribute of a conditional.",
                    new SerializationLocation(dp, location.PushOnPath("then")));
            }
            if (consequence == null)
            {
                throw new ErrorException(String.Empty,
                    "The \"then\" attribute of a conditional must not be null.",
                    new SerializationLocation(dp, location.PushOnPath("then")));
            }
            if (!deserializer.HasValue("else"))
            {
                throw new ErrorException(String.Empty,
                    "A conditional must have an \"else\" attribute.", source);
            }
            Expression alternative;
            if (!deserializer.TryGetValue<Expression>("else", out alternative))
            {
                throw new ErrorException(String.Empty,
                    "Error reading the \"else\" attribute of a conditional.",
                    new SerializationLocation(dp, location.PushOnPath("else")));
            }
            if (alternative == null)
            {
                throw new ErrorException(String.Empty,
                    "The \"else\" attribute of a conditional must not be null.",
                    new SerializationLocation(dp, location.PushOnPath("else")));
            }
            return new Choice(condition, consequence, alternative, source);
        }

        /// <summary>
        /// Yields children in the order the constructor takes them: condition, consequence,
        /// alternative.
        /// </summary>
        public override IEnumerable<Expression> Children
        {
            get
            {
                yield return this.condition;
                yield return this.consequence;
                yield return this.alternative;
            }
        }

        /// <summary>
        /// Identical types win outright. Otherwise the consequence type is chosen if it accepts the
        /// alternative, else the alternative type if it accepts the consequence, so branches typed
        /// T and U where T accepts U give T in either order. If neither accepts the other it
        /// throws; IsValid reports that case as an error, so validate before reading Type.
        /// </summary>
        public override ValueSymbolType Type
        {
            get
            {
                if (ReferenceEquals(this.consequence.Type, this.alternative.Type))
                {
                    return this.consequence.Type;
                }
                if (this.consequence.Type.IsAssignableFrom(this.alternative.Type))
                {
                    return this.consequence.Type;
                }
                if (this.alternative.Type.IsAssignableFrom(this.consequence.Type))
                {
                    return this.alternative.Type;
                }
                throw new InvalidOperationException();
            }
        }

        public override Boolean IsValid(ComponentErrorHandler eh)
        {
            var first = base.IsValid(eh);
            var second = true;
            // The checks below run only if base validation passed; both then run, so a non-Boolean
            // condition and mismatched branches are reported together.
            if (first)
            {
                if (!BooleanType.Instance.IsAssignableFrom(this.condition.Type))
                {
                    eh(String.Empty,
                        "Type error: expected \"bool\", found \"" + this.condition.Type + "\".", Severity.Error,
                        this.condition.Location);
                    second = false;
                }
                // Same three-way test as Type, so Type throws exactly when this error is reported.
                if (!ReferenceEquals(this.consequence.Type, this.alternative.Type) &&
                    !this.consequence.Type.IsAssignableFrom(this.alternative.Type) &&
                    !this.alternative.Type.IsAssignableFrom(this.consequence.Type))
                {
                    eh(String.Empty, "Incompatible types \"" +
                        this.consequence.Type + "\" and \"" + this.alternative.Type + "\".", Severity.Error,
                        this.consequence.Location.Merge(this.alternative.Location));
                    second = false;
                }
            }
            return first & second;
        }

        public override Int32 GetHashCode()
        {
            // Polynomial hash with factor 31 over condition, consequence and alternative, in that
            // order; swapping the branches changes the result, and in an unchecked context
            // overflow wraps.
            return ((-646331612 + this.condition.GetHashCode()) * 31 + this.consequence.GetHashCode()) * 31 +
                this.alternative.GetHashCode();
        }

        public override Boolean Equals(Expression element)
        {
            if (ReferenceEquals(this, element))
            {
                return true;
            }
            if (!(element is Choice c))
            {
                return false;
            }
            // Children are compared pairwise; this node's own location takes no part.
            return this.condition.Equals(c.condition) && this.consequence.Equals(c.consequence) &&
                this.alternative.Equals(c.alternative);
        }

        public Expression Condition => this.condition;
        public Expression Consequence => this.consequence;
        public Expression Alternative => this.alternative;

        /// <summary>
        /// Returns only the operator symbol, not the operands.
        /// </summary>
        public override String ToString()
        {
            return "?:";
        }

        protected internal override TResult Accept<TState, TResult>(ExpressionComputation<TState, TResult> computation,
            TState state)
        {
            // Double dispatch to the Choice overload of Compute on the computation.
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
