/*
 * Wraps an expression into a value of option type. Its type is an option over the wrapped
 * expression's type; it has no root variable or prefix, and its only r-value child is the wrapped
 * expression. IsValid adds one rule, that the wrapped expression must not equal the empty option.
 * Safe equality and safe hashing fall back to ordinary equality and hashing.
 */
using System;
using System.Collections.Generic;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
    /// <summary>
    /// Represents an expression that yields an option value.
    /// </summary>
    public sealed class OptionValue : LValue
    {
        private readonly Expression expression;

        /// <summary>
        /// Constructs an option value expression.
        /// </summary>
        /// <param name="expression">The expression whose value is wrapped.</param>
        /// <param name="location">A location.</param>
        /// <exception cref="System.ArgumentNullException">expression is null.</exception>
        public OptionValue(Expression expression, ILocation location = null) : base(location ?? expression.Location)
        {
            if (expression == null)
            {
                throw new System.ArgumentNullException(nameof(expression));
            }
            this.expression = expression;
        }

        public override void GetObjectData(ISerializer serializer)
        {
            serializer.AddValue("op", "oa");
            serializer.AddValue("exp", expression);
        }

        public override IEnumerable<Expression> Children
        {
            get
            {
                yield return expression;
            }
        }

        public override VariableSymbol RootVariable
        {
            // No variable lies beneath a constructed option, so no root variable is reported.
            get { return null; }
        }

        public override IEnumerable<Expression> RValueChildren
        {
            // The wrapped expression is read in full, so it is the only r-value child.
            get { yield return expression; }
        }

        public override ValueSymbolType Type
        {
            // A new OptionType is built on each call around the wrapped expression's type; for an
            // int expression the result is an option over int.
            get { return new OptionType(expression.Type); }
        }

        public override bool IsValid(ComponentErrorHandler eh)
        {
            bool validSubcomponents = base.IsValid(eh);
            bool ownValid = true;

            // check for the empty option
            if (validSubcomponents && EmptyOption.Empty.Equals(expression))
            {
                eh(Strings.ErrorId, "Cannot construct an option value from the empty option.", Severity.Error, Location);
                ownValid = false;
            }

            return validSubcomponents && ownValid;
        }

        public override int GetHashCode()
        {
            return -252455021 + expression.GetHashCode();
        }

        public override bool Equals(Expression element)
        {
            if (ReferenceEquals(this, element))
            {
                return true;
            }

            OptionValue e = element as OptionValue;
            // The location is not compared, so two wrappers of equal expressions are equal.
            return e != null && this.expression.Equals(e.expression);
        }

        /// <summary>
        /// Gets the expression whose value is wrapped by this option value.
        /// </summary>
        public Expression Expression
        {
            get { return expression; }
        }

        public override string ToString()
        {
            return "some()";
        }

        public override bool SafeEquals(LValue element)
        {
            // With no variable beneath, safe equality is ordinary equality, and
            // GetSafeHashCodeValue likewise uses GetHashCode, so the two stay consistent.
            return this.Equals(element);
        }

        protected override int GetSafeHashCodeValue()
        {
            return GetHashCode();
        }

        // implementation of property "Prefix"
        public override LValue Prefix
        {
            // Returns null since no l-value lies beneath this one.
            get { return null; }
        }

        // implementation of method "Accept"
        protected internal override TResult Accept<TState, TResult>(ExpressionComputation<TState, TResult> computation, TState state)
        {
            return computation.Compute(this, state);
        }

        // implementation of method "AcceptTraverse"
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
