/*
 * Defines the six comparison operators as expression nodes whose type is always Boolean. Through
 * the abstract base, code can rewrite a comparison without knowing its concrete class: Create maps
 * an operator enum value to a node, Rebuild swaps the operator or the operands, Flip swaps sides
 * while keeping the meaning, and Negate yields the complement. Two intermediate bases split type
 * checking: equality comparisons need mutually compatible operand types and are commutative, while
 * ordering comparisons need numeric operands and are not. Each concrete class adds its own hash
 * seed, its symbols and visitor dispatch.
 */
using System;

using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
    public abstract class Comparison : BinaryOperator
    {
        protected Comparison(Expression left, Expression right, ILocation location) : base(left, right, location)
        {
        }

        /// <summary>
        /// Every comparison is Boolean whatever its operand types, so subclasses only validate the
        /// operands.
        /// </summary>
        public override ValueSymbolType Type => BooleanType.Instance;

        /// <summary>
        /// Contract: an equivalent comparison with operands swapped, such as x &lt; 3 becoming 3
        /// &gt; x; equality operators keep their class.
        /// </summary>
        public abstract Comparison Flip();

        /// <summary>
        /// Contract: the complement over the same operands, for example x &lt; 3 becomes x &gt;= 3
        /// and x == y becomes x != y.
        /// </summary>
        public abstract Comparison Negate();

        /// <summary>
        /// Keeps both operands and changes only the operator, falling back to this node's location;
        /// rebuilding x &lt; 3 with GreaterThanOrEqual gives x &gt;= 3.
        /// </summary>
        public Comparison Rebuild(ComparisonOperator op, ILocation location = null)
        {
            return Create(this.left, this.right, op, location ?? this.Location);
        }

        /// <summary>
        /// Counterpart of the overload above: keeps the concrete operator class and substitutes the
        /// operands and location.
        /// </summary>
        public abstract Comparison Rebuild(Expression left, Expression right, ILocation location);

        /// <summary>
        /// Maps each of the six enum members to its node class; any other value, such as one cast
        /// from an out-of-range integer, throws InvalidOperationException.
        /// </summary>
        public static Comparison Create(Expression left, Expression right, ComparisonOperator op, ILocation location = null)
        {
            if (op == ComparisonOperator.Equal)
            {
                return new Equal(left, right, location);
            }
            if (op == ComparisonOperator.NotEqual)
            {
                return new NotEqual(left, right, location);
            }
            if (op == ComparisonOperator.GreaterThan)
            {
                return new GreaterThan(left, right, location);
            }
            if (op == ComparisonOperator.GreaterThanOrEqual)
            {
                return new GreaterThanOrEqual(left, right, location);
            }
            if (op == ComparisonOperator.LessThan)
            {
                return new LessThan(left, right, location);
            }
            if (op == ComparisonOperator.LessThanOrEqual)
            {
                return new LessThanOrEqual(left, right, location);
            }
            throw new InvalidOperationException();
        }

        public abstract ComparisonOperator Operator { get; }
    }

    public abstract class EqualityComparison : Comparison
    {
        protected EqualityComparison(Expression left, Expression right, ILocation location) : base(left, right, location)
        {
        }

        /// <summary>
        /// Equality holds in either order, so a == b and b == a are interchangeable.
        /// </summary>
        public override Boolean IsCommutative => true;

        public override Boolean IsValid(ComponentErrorHandler eh)
        {
            var first = base.IsValid(eh);
            var second = true;
            // Types count as compatible when they are the same instance or either accepts the
            // other; the check is skipped if base validation already failed.
            if (first && !ReferenceEquals(this.left.Type, this.right.Type) &&
                !this.left.Type.IsAssignableFrom(this.right.Type) && !this.right.Type.IsAssignableFrom(this.left.Type))
            {
                eh(String.Empty,
                    "Incompatible types \"" + this.left.Type + "\" and \"" + this.right.Type + "\".",
                    Severity.Error, this.left.Location.Merge(this.right.Location));
                second = false;
            }
            return first & second;
        }
    }

    public sealed class Equal : EqualityComparison
    {
        public Equal(Expression left, Expression right, ILocation location = null) : base(left, right, location)
        {
        }

        protected override String JaniOperator => "=";

        public override Int32 GetHashCode()
        {
            // Seed passed to the shared base hash; each comparison class uses a different one.
            return base.GetHashCode(291634752);
        }

        public override Boolean Equals(Expression element)
        {
            // Any expression that is not an Equal, including a NotEqual over the same operands,
            // arrives as null at the typed overload.
            return this.Equals(element as Equal);
        }

        public override Comparison Flip()
        {
            // Swapping the sides of == keeps the class, since a == b means b == a.
            return new Equal(this.right, this.left, this.Location);
        }

        public override Comparison Negate()
        {
            return new NotEqual(this.left, this.right, this.Location);
        }

        public override Comparison Rebuild(Expression left, Expression right, ILocation location)
        {
            return new Equal(left, right, location);
        }

        /// <summary>
        /// Reports the enum value that Create maps back to this class, so Rebuild with Operator
        /// reproduces an equivalent node.
        /// </summary>
        public override ComparisonOperator Operator => ComparisonOperator.Equal;

        public override String ToString()
        {
            // Only the operator symbol; operands are not printed.
            return "==";
        }

        protected internal override TResult Accept<TState, TResult>(ExpressionComputation<TState, TResult> computation,
            TState state)
        {
            // Dispatch to the Equal overload of Compute; a computation needs one overload for each
            // concrete comparison class.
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

    public sealed class NotEqual : EqualityComparison
    {
        public NotEqual(Expression left, Expression right, ILocation location = null) : base(left, right, location)
        {
        }

        protected override String JaniOperator => "≠";

        public override Int32 GetHashCode()
        {
            return base.GetHashCode(-640195375);
        }

        public override Boolean Equals(Expression element)
        {
            return this.Equals(element as NotEqual);
        }

        public override Comparison Flip()
        {
            return new NotEqual(this.right, this.left, this.Location);
        }

        /// <summary>
        /// The complement of != is ==, with the operands in the same order.
        /// </summary>
        public override Comparison Negate()
        {
            return new Equal(this.left, this.right, this.Location);
        }

        public override Comparison Rebuild(Expression left, Expression right, ILocation location)
        {
            return new NotEqual(left, right, location);
        }

        public override ComparisonOperator Operator => ComparisonOperator.NotEqual;

        public override String ToString()
        {
            return "!=";
        }

        protected internal override TResult Accept<TState, TResult>(ExpressionComputation<TState, TResult> computation,
            TState state)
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

    public abstract class NumericalComparison : Comparison
    {
        protected NumericalComparison(Expression left, Expression right, ILocation location) : base(left, right, location)
        {
        }

        /// <summary>
        /// Ordering comparisons depend on the side of each operand, so a &lt; b cannot be reordered
        /// without flipping the operator.
        /// </summary>
        public override Boolean IsCommutative => false;

        /// <summary>
        /// Each operand is checked separately, so two non-numeric sides give two errors, each at
        /// its own location; nothing here requires the two numeric types to match.
        /// </summary>
        public override Boolean IsValid(ComponentErrorHandler eh)
        {
            var first = base.IsValid(eh);
            var second = true;
            if (first)
            {
                if (!this.left.Type.IsNumeric)
                {
                    eh(String.Empty,
                        "Type error: expected numeric type, found \"" + this.left.Type + "\".", Severity.Error,
                        this.left.Location);
                    second = false;
                }
                if (!this.right.Type.IsNumeric)
                {
                    eh(String.Empty,
                        "Type error: expected numeric type, found \"" + this.right.Type + "\".", Severity.Error,
                        this.right.Location);
                    second = false;
                }
            }

            return first & second;
        }
    }

    public sealed class LessThan : NumericalComparison
    {
        public LessThan(Expression left, Expression right, ILocation location = null) : base(left, right, location)
        {
        }

        protected override String JaniOperator => "<";

        public override Int32 GetHashCode()
        {
            return base.GetHashCode(651629328);
        }

        public override Boolean Equals(Expression element)
        {
            // Only another LessThan can match; a GreaterThan with swapped operands becomes null
            // here even though it means the same.
            return this.Equals(element as LessThan);
        }

        public override Comparison Flip()
        {
            // a < b holds exactly when b > a.
            return new GreaterThan(this.right, this.left, this.Location);
        }

        public override Comparison Negate()
        {
            // The complement of < is >=: not (x < 3) is x >= 3.
            return new GreaterThanOrEqual(this.left, this.right, this.Location);
        }

        public override Comparison Rebuild(Expression left, Expression right, ILocation location)
        {
            // Keeps direction and strictness: rebuilding x < 3 with y and 5 gives y < 5.
            return new LessThan(left, right, location);
        }

        /// <summary>
        /// Lets generic code branch on the enum rather than on the node class.
        /// </summary>
        public override ComparisonOperator Operator => ComparisonOperator.LessThan;

        public override String ToString()
        {
            return "<";
        }

        protected internal override TResult Accept<TState, TResult>(ExpressionComputation<TState, TResult> computation,
            TState state)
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

    public sealed class LessThanOrEqual : NumericalComparison
    {
        public LessThanOrEqual(Expression left, Expression right, ILocation location = null) : base(left, right, location)
        {
        }

        protected override String JaniOperator => "≤";

        public override Int32 GetHashCode()
        {
            return base.GetHashCode(-441444683);
        }

        public override Boolean Equals(Expression element)
        {
            return this.Equals(element as LessThanOrEqual);
        }

        public override Comparison Flip()
        {
            // a <= b holds exactly when b >= a.
            return new GreaterThanOrEqual(this.right, this.left, this.Location);
        }

        public override Comparison Negate()
        {
            // not (x <= 3) is x > 3.
            return new GreaterThan(this.left, this.right, this.Location);
        }

        public override Comparison Rebuild(Expression left, Expression right, ILocation location)
        {
            return new LessThanOrEqual(left, right, location);
        }

        public override ComparisonOperator Operator => ComparisonOperator.LessThanOrEqual;

        public override String ToString()
        {
            return "<=";
        }

        protected internal override TResult Accept<TState, TResult>(ExpressionComputation<TState, TResult> computation,
            TState state)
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

    public sealed class GreaterThan : NumericalComparison
    {
        public GreaterThan(Expression left, Expression right, ILocation location = null) : base(left, right, location)
        {
        }

        protected override String JaniOperator => ">";

        public override Int32 GetHashCode()
        {
            return base.GetHashCode(-726985148);
        }

        public override Boolean Equals(Expression element)
        {
            return this.Equals(element as GreaterThan);
        }

        public override Comparison Flip()
        {
            // a > b holds exactly when b < a.
            return new LessThan(this.right, this.left, this.Location);
        }

        public override Comparison Negate()
        {
            // not (x > 3) is x <= 3.
            return new LessThanOrEqual(this.left, this.right, this.Location);
        }

        public override Comparison Rebuild(Expression left, Expression right, ILocation location)
        {
            return new GreaterThan(left, right, location);
        }

        public override ComparisonOperator Operator => ComparisonOperator.GreaterThan;

        public override String ToString()
        {
            return ">";
        }

        protected internal override TResult Accept<TState, TResult>(ExpressionComputation<TState, TResult> computation,
            TState state)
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

    public sealed class GreaterThanOrEqual : NumericalComparison
    {
        public GreaterThanOrEqual(Expression left, Expression right, ILocation location = null) : base(left, right, location)
        {
        }

        protected override String JaniOperator => "≥";

        public override Int32 GetHashCode()
        {
            return base.GetHashCode(-712056292);
        }

        public override Boolean Equals(Expression element)
        {
            return this.Equals(element as GreaterThanOrEqual);
        }

        public override Comparison Flip()
        {
            // a >= b holds exactly when b <= a.
            return new LessThanOrEqual(this.right, this.left, this.Location);
        }

        public override Comparison Negate()
        {
            // not (x >= 3) is x < 3.
            return new LessThan(this.left, this.right, this.Location);
        }

        public override Comparison Rebuild(Expression left, Expression right, ILocation location)
        {
            return new GreaterThanOrEqual(left, right, location);
        }

        public override ComparisonOperator Operator => ComparisonOperator.GreaterThanOrEqual;

        public override String ToString()
        {
            return ">=";
        }

        protected internal override TResult Accept<TState, TResult>(ExpressionComputation<TState, TResult> computation,
            TState state)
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
