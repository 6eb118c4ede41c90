/*
 * Defines the visitor base for expression trees, the interval type with expression-valued bounds,
 * and three node kinds: addition, array access and array constructor. A computation calls
 * Dispatch, which calls the node's Accept. Accept calls back into the Compute overload for the
 * node's own class. Each Compute overload, unless overridden, passes the node on as a more general
 * type until it reaches the Expression overload, which throws. Nodes and intervals read themselves
 * from a deserializer and write themselves to a serializer through named attributes such as "op",
 * "exp", "lower" and "upper". They also supply the structural equality and hashing that the
 * combinators and interval checks use.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using Pelrifen.Serialization;
using Pelrifen.Modularity;

namespace Pelrifen.Expressions
{
	/// <summary>
	/// Base class for results computed over an expression tree, such as evaluators or printers. A
	/// subclass overrides Compute only for the node classes it handles. Any node class it skips
	/// falls back through the chain of base-class overloads. If no override matches along the way,
	/// the node reaches Compute(Expression) and a NotSupportedException is thrown.
	/// </summary>
	public abstract class ExpressionComputation<TState, TResult>
	{
		#region Dispatch

		/// <summary>
		/// Entry point for a single node. It is used instead of calling Compute directly, because
		/// the overload chosen at compile time would follow the static type of the argument, not
		/// the node's runtime class.
		/// </summary>
		protected TResult Dispatch(Expression element, TState state)
		{
			// Accept is overridden in each node class to call computation.Compute(this, state).
			// Addition.Accept shows the pattern, so the overload picked is the one for the node's
			// exact class.
			return element.Accept<TState, TResult>(this, state);
		}

		/// <summary>
		/// The query is deferred: no node is visited until the result is enumerated, and each
		/// enumeration visits the nodes again.
		/// </summary>
		protected IEnumerable<TResult> Dispatch(IEnumerable<Expression> elements, TState state)
		{
			return
				from element in elements
				select element.Accept<TState, TResult>(this, state);
		}

		#endregion

		#region Compute methods

		/// <summary>
		/// Root of every fallback chain. If a subclass overrides nothing on a node's path to here,
		/// computing that node throws NotSupportedException.
		/// </summary>
		protected internal virtual TResult Compute(Expression element, TState state)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Example of a full fallback chain: an Always node goes to UnaryPathOperator, then
		/// PathOperator, then Expression, where it throws. Overriding any one of these levels
		/// catches the node there.
		/// </summary>
		protected internal virtual TResult Compute(Pelrifen.Expressions.Always element, TState state)
		{
			return Compute((UnaryPathOperator)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.BinaryPathOperator element, TState state)
		{
			return Compute((PathOperator)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.DeadlockStatePredicate element, TState state)
		{
			return Compute((StatePredicate)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.Eventually element, TState state)
		{
			return Compute((UnaryPathOperator)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.ExistsPath element, TState state)
		{
			return Compute((BooleanUnaryOperator)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.ExpectedValue element, TState state)
		{
			return Compute((Expression)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.ForAllPaths element, TState state)
		{
			return Compute((BooleanUnaryOperator)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.InitialStatePredicate element, TState state)
		{
			return Compute((StatePredicate)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.MaximumExpectedValue element, TState state)
		{
			return Compute((ExpectedValue)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.MaximumProbabilityValue element, TState state)
		{
			return Compute((ProbabilityValue)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.MaximumSteadyStateValue element, TState state)
		{
			return Compute((SteadyStateValue)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.MinimumExpectedValue element, TState state)
		{
			return Compute((ExpectedValue)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.MinimumProbabilityValue element, TState state)
		{
			return Compute((ProbabilityValue)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.MinimumSteadyStateValue element, TState state)
		{
			return Compute((SteadyStateValue)element, state);
		}

		/// <summary>
		/// Multiplication and the other arithmetic operators land here first, so one override of
		/// the NumericBinaryOperator overload can handle all of them together.
		/// </summary>
		protected internal virtual TResult Compute(Pelrifen.Expressions.Multiplication element, TState state)
		{
			return Compute((NumericBinaryOperator)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.PathOperator element, TState state)
		{
			return Compute((Expression)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.ProbabilityValue element, TState state)
		{
			return Compute((UnaryOperator)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.PropertyFilter element, TState state)
		{
			return Compute((Expression)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.Release element, TState state)
		{
			return Compute((BinaryPathOperator)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.StatePredicate element, TState state)
		{
			return Compute((Expression)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.SteadyStateValue element, TState state)
		{
			return Compute((Expression)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.TimelockStatePredicate element, TState state)
		{
			return Compute((StatePredicate)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.UnaryPathOperator element, TState state)
		{
			return Compute((PathOperator)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.Until element, TState state)
		{
			return Compute((BinaryPathOperator)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.WeakUntil element, TState state)
		{
			return Compute((BinaryPathOperator)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.Addition element, TState state)
		{
			return Compute((NumericBinaryOperator)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.ArrayAccess element, TState state)
		{
			return Compute((LValue)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.ArrayConstructor element, TState state)
		{
			return Compute((Expression)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.ArrayValue element, TState state)
		{
			return Compute((LValue)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.BinaryOperator element, TState state)
		{
			return Compute((Expression)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.BooleanAnd element, TState state)
		{
			return Compute((BooleanBinaryOperator)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.BooleanBinaryOperator element, TState state)
		{
			return Compute((BinaryOperator)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.BooleanNot element, TState state)
		{
			return Compute((BooleanUnaryOperator)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.BooleanOr element, TState state)
		{
			return Compute((BooleanBinaryOperator)element, state);
		}
		protected internal virtual TResult Compute(Pelrifen.Expressions.BooleanUnaryOperator element, TState state)
		{
			return Compute((UnaryOperator)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.BooleanValue element, TState state)
		{
			return Compute((Expression)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.ConstantValue element, TState state)
		{
			return Compute((Expression)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.IntegerCast element, TState state)
		{
			return Compute((UnaryOperator)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.Choice element, TState state)
		{
			return Compute((Expression)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.Comparison element, TState state)
		{
			return Compute((BinaryOperator)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.ConstantReference element, TState state)
		{
			return Compute((Expression)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.Derivative element, TState state)
		{
			return Compute((Expression)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.Division element, TState state)
		{
			return Compute((NumericBinaryOperator)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.EmptyOption element, TState state)
		{
			return Compute((Expression)element, state);
		}

		/// <summary>
		/// Equal and NotEqual both pass through EqualityComparison and then Comparison. That lets
		/// one override handle both equality forms apart from the numeric orderings.
		/// </summary>
		protected internal virtual TResult Compute(Pelrifen.Expressions.Equal element, TState state)
		{
			return this.Compute((EqualityComparison)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.EqualityComparison element, TState state)
		{
			return this.Compute((Comparison)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.FunctionCall element, TState state)
		{
			return Compute((Expression)element, state);
		}

		/// <summary>
		/// The four ordering comparisons share NumericalComparison. It sits beside
		/// EqualityComparison under Comparison.
		/// </summary>
		protected internal virtual TResult Compute(Pelrifen.Expressions.GreaterThan element, TState state)
		{
			return Compute((NumericalComparison)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.GreaterThanOrEqual element, TState state)
		{
			return Compute((NumericalComparison)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.LessThan element, TState state)
		{
			return Compute((NumericalComparison)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.LessThanOrEqual element, TState state)
		{
			return Compute((NumericalComparison)element, state);
		}

		/// <summary>
		/// The access and value nodes (array, option, datatype) and VariableReference all fall back
		/// to LValue before Expression.
		/// </summary>
		protected internal virtual TResult Compute(Pelrifen.Expressions.LValue element, TState state)
		{
			return Compute((Expression)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.Modulo element, TState state)
		{
			return Compute((NumericBinaryOperator)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.NamedExpression element, TState state)
		{
			return Compute((Expression)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.Nondeterministic element, TState state)
		{
			return Compute((Expression)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.NotEqual element, TState state)
		{
			return Compute((EqualityComparison)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.NumericalComparison element, TState state)
		{
			return Compute((Comparison)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.NumericBinaryOperator element, TState state)
		{
			return Compute((BinaryOperator)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.NumericValue element, TState state)
		{
			return Compute((Expression)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.OptionAccess element, TState state)
		{
			return Compute((LValue)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.OptionValue element, TState state)
		{
			return Compute((LValue)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.SamplingExpression element, TState state)
		{
			return Compute((Expression)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.DatatypeAccess element, TState state)
		{
			return Compute((LValue)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.DatatypeValue element, TState state)
		{
			return Compute((LValue)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.Subtraction element, TState state)
		{
			return Compute((NumericBinaryOperator)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.UnaryMinus element, TState state)
		{
			return Compute((UnaryOperator)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.UnaryOperator element, TState state)
		{
			return Compute((Expression)element, state);
		}

		protected internal virtual TResult Compute(Pelrifen.Expressions.VariableReference element, TState state)
		{
			return Compute((LValue)element, state);
		}

		#endregion
	}

	/// <summary>
	/// Bridges numeric double intervals to the expression-based interval type used in property
	/// expressions.
	/// </summary>
	public static class ExpressionIntervalExtensions
	{
		// Converts a double interval into an expression interval; infinite bounds become unbounded.
		public static ExpressionInterval ToExpressionInterval(this DoubleInterval doubleInterval, ILocation loc)
		{
			// A finite bound becomes a NumericValue holding a Rational, while an infinite bound
			// becomes null, meaning unbounded. The ExpressionInterval constructor rejects a null
			// bound marked inclusive, so an infinite bound in the input must be exclusive. For
			// example, a double interval from 0 inclusive to +∞ exclusive becomes the interval
			// from 0 inclusive with no upper bound.
			return new ExpressionInterval(
				(Double.IsNegativeInfinity(doubleInterval.LowerBound.Value) ? null : new NumericValue(new Rational(doubleInterval.LowerBound.Value), loc)),
				doubleInterval.LowerBound.IsInclusive,
				(Double.IsPositiveInfinity(doubleInterval.UpperBound.Value) ? null : new NumericValue(new Rational(doubleInterval.UpperBound.Value), loc)),
				doubleInterval.UpperBound.IsInclusive);
		}
	}

	/// <summary>
	/// Interval whose bounds are expressions, not numbers. A null bound means the interval is
	/// unbounded on that side. Equality compares bounds structurally through Expression.Equals.
	/// </summary>
	public struct ExpressionInterval : IEquatable<ExpressionInterval>, ISerializable
	{
		private readonly bool isLowerInclusive;
		private readonly bool isUpperInclusive;
		/// <summary>
		/// Both sides are unbounded and exclusive, which is the only inclusiveness the checking
		/// constructor accepts for a missing bound.
		/// </summary>
		public static readonly ExpressionInterval RealLine = new ExpressionInterval(null, false, null, false);
		private readonly Expression lower;
		private readonly Expression upper;

		/// <summary>
		/// The lower and upper fields hold the same expression, with both ends inclusive. This is
		/// the shape IsSingleton recognises.
		/// </summary>
		public ExpressionInterval(Expression singletonValue)
		{
			lower = singletonValue;
			isLowerInclusive = true;
			upper = singletonValue;
			isUpperInclusive = true;
		}

		public ExpressionInterval(Expression lower, bool isLowerInclusive, Expression upper, bool isUpperInclusive)
		{
			// Rule: a missing bound must be exclusive. An inclusive missing bound is rejected with
			// ArgumentException.
			if (lower == null && isLowerInclusive || upper == null && isUpperInclusive)
				throw new ArgumentException();

			this.lower = lower;
			this.isLowerInclusive = isLowerInclusive;
			this.upper = upper;
			this.isUpperInclusive = isUpperInclusive;
		}

		/// <summary>
		/// Reads a lower and an upper bound, each optional, each with an optional "-exclusive"
		/// flag. A missing bound is stored as null and exclusive. A present bound defaults to
		/// inclusive.
		/// </summary>
		public ExpressionInterval(IDeserializer deserializer, Serialization.Location location)
		{
			var doc = (IDocumentPart)deserializer.GetContextValue("document-part");

			if (deserializer.HasValue("lower"))
			{
				// A "lower" attribute that is present but null is an error. Only leaving the
				// attribute out means unbounded.
				if (!deserializer.TryGetValue<Expression>("lower", out lower))
					throw new ErrorException(string.Empty, "Error reading the \"lower\" attribute of an interval.", new SerializationLocation(doc, location.PushOnPath("lower")));
				if (lower == null)
					throw new ErrorException(string.Empty, "The \"lower\" attribute of an interval must not be null.", new SerializationLocation(doc, location.PushOnPath("lower")));

				if (deserializer.HasValue("lower-exclusive"))
				{
					// The stored value is first the exclusive flag. It is then inverted, so
					// "lower-exclusive": true gives isLowerInclusive = false.
					if (!deserializer.TryGetBoolean("lower-exclusive", out isLowerInclusive))
						throw new ErrorException(string.Empty, "Error reading the \"lower-exclusive\" attribute of an interval.", new SerializationLocation(doc, location.PushOnPath("lower-exclusive")));

					isLowerInclusive = !isLowerInclusive;
				}
				else
					isLowerInclusive = true;
			}
			else
			{
				// An exclusivity flag with no bound to qualify is an error, not silently ignored.
				if (deserializer.HasValue("lower-exclusive"))
					throw new ErrorException(string.Empty, "An interval must not have a \"lower-exclusive\" attribute if it does not have a \"lower\" attribute.", new SerializationLocation(doc, location.PushOnPath("lower-exclusive")));

				lower = null;
				// Matches the constructor's rule that a missing bound is never inclusive.
				isLowerInclusive = false;
			}

			if (deserializer.HasValue("upper"))
			{
				if (!deserializer.TryGetValue<Expression>("upper", out upper))
					throw new ErrorException(string.Empty, "Error reading the \"upper\" attribute of an interval.", new SerializationLocation(doc, location.PushOnPath("upper")));
				if (upper == null)
					throw new ErrorException(string.Empty, "The \"upper\" attribute of an interval must not be null.", new SerializationLocation(doc, location.PushOnPath("upper")));

				// Same scheme as the lower bound: the flag read in is exclusivity, and it is
				// inverted into inclusiveness.
				if (deserializer.HasValue("upper-exclusive"))
				{
					if (!deserializer.TryGetBoolean("upper-exclusive", out isUpperInclusive))
						throw new ErrorException(string.Empty, "Error reading the \"upper-exclusive\" attribute of an interval.", new SerializationLocation(doc, location.PushOnPath("upper-exclusive")));

					isUpperInclusive = !isUpperInclusive;
				}
				else
					isUpperInclusive = true;
			}
			else
			{
				if (deserializer.HasValue("upper-exclusive"))
					throw new ErrorException(string.Empty, "An interval must not have an \"upper-exclusive\" attribute if it does not have an \"upper\" attribute.", new SerializationLocation(doc, location.PushOnPath("upper-exclusive")));

				upper = null;
				isUpperInclusive = false;
			}
		}

		#region ISerializable Members
		public Type SerializationType { get { return null; } }

		/// <summary>
		/// Only the ISerializer overload below is usable. This overload always throws
		/// InvalidOperationException.
		/// </summary>
		public object GetObjectData(ContextHandler handler)
		{
			throw new InvalidOperationException();
		}

		/// <summary>
		/// Writes only non-default information. Null bounds are left out, and "-exclusive" is
		/// written only as true, since inclusive is what the deserializing constructor assumes. A
		/// written interval is therefore read back with the same bounds and inclusiveness.
		/// </summary>
		public void GetObjectData(ISerializer serializer)
		{
			if (lower != null)
			{
				serializer.AddValue("lower", lower);
				if (!isLowerInclusive)
					serializer.AddValue("lower-exclusive", true);
			}

			if (upper != null)
			{
				serializer.AddValue("upper", upper);
				if (!isUpperInclusive)
					serializer.AddValue("upper-exclusive", true);
			}
		}
		#endregion

		/// <summary>
		/// Requires both ends inclusive and structurally equal bound expressions. For example, [x,
		/// x] is a singleton, but (x, x] is not.
		/// </summary>
		public bool IsSingleton { get { return isLowerInclusive && isUpperInclusive && lower != null && lower.Equals(upper); } }
		public bool IsRealLine { get { return lower == null && upper == null; } }
		/// <summary>
		/// True only for the interval from the literal 0 inclusive with no upper bound. The missing
		/// upper bound is necessarily exclusive.
		/// </summary>
		public bool IsConstantZeroToInfinity { get { return NumericValue.Zero.Equals(lower) && isLowerInclusive && upper == null; } }

		public override int GetHashCode()
		{
			// The flags are mixed in only for bounds that are present. Missing bounds carry no
			// inclusiveness, so nothing is lost for Equals.
			int hc = 424200815;
			if (lower != null)
			{
				hc = hc * 31 + lower.GetHashCode();
				if (isLowerInclusive)
					hc = hc * 31 + 954072870;
			}

			if (upper != null)
			{
				hc = hc * 31 + upper.GetHashCode();
				if (isUpperInclusive)
					hc = hc * 31 + 864127150;
			}

			return hc;
		}

		public override bool Equals(object obj)
		{
			return obj is ExpressionInterval && Equals((ExpressionInterval)obj);
		}

		public bool Equals(ExpressionInterval other)
		{
			// Each bound matches if both are null or the same reference, or if it is non-null and
			// structurally equal to the other.
			return isLowerInclusive == other.isLowerInclusive &&
				isUpperInclusive == other.isUpperInclusive &&
				(lower == other.lower || lower != null && lower.Equals(other.lower)) &&
				(upper == other.upper || upper != null && upper.Equals(other.upper));
		}

		public Expression Lower { get { return lower; } }
		public Expression Upper { get { return upper; } }
		public bool IsLowerInclusive { get { return isLowerInclusive; } }
		public bool IsUpperInclusive { get { return isUpperInclusive; } }

		public override string ToString()
		{
			// An interval that is not a singleton prints in bracket notation, and a missing bound
			// prints as ∞. For example, an interval from 0 inclusive with no upper bound prints
			// "[0, +∞)", and RealLine prints "(-∞, +∞)". A singleton prints its single value.
			if (!IsSingleton)
				return (isLowerInclusive ? '[' : '(') + (lower != null ? lower.Format(null,null) : "-∞") + ", " + (upper != null ? upper.Format(null,null) : "+∞") + (isUpperInclusive ? ']' : ')');
			else
				return lower.Format(null,null);
		}
	}

	/// <summary>
	/// Sum of two numeric expressions. Validity, hashing and equality come from the shared
	/// NumericBinaryOperator support.
	/// </summary>
	public sealed class Addition : NumericBinaryOperator
	{
		public Addition(Expression left, Expression right, ILocation location)
			: base(left, right, location)
		{ }

		/// <summary>
		/// Builds a sum with light simplification and never returns null. Two numeric literals fold
		/// into one literal, and a literal zero operand is dropped. For example, 2 + 3 gives the
		/// literal 5, x + 0 gives x, and x + y gives a new Addition. Every new node takes the
		/// merged location of both operands.
		/// </summary>
		public static Expression Combine(Expression left, Expression right)
		{
			if (left == null)
				throw new ArgumentNullException("left");
			if (right == null)
				throw new ArgumentNullException("right");

			var lv = left as NumericValue;
			if (lv != null)
			{
				var rv = right as  NumericValue;
				if (rv != null)
				{
					// Folding happens before the zero checks, so 0 + 0 also becomes a single
					// literal, not one of the operands.
					return new NumericValue(lv.Value + rv.Value, left.Location.Merge(right.Location));
				}
			}

			if (NumericValue.Zero.Equals(left))
				return right;

			if (NumericValue.Zero.Equals(right))
				return left;

			return new Addition(left, right, left.Location.Merge(right.Location));
		}

		/// <summary>
		/// Operator symbol used when the node is written in JANI form.
		/// </summary>
		protected override string JaniOperator { get { return "+"; } }
		public override bool IsCommutative { get { return true; } }

		public override bool IsValid(ComponentErrorHandler eh)
		{
			return this.IsValidNumeric(eh);
		}

		public override int GetHashCode()
		{
			// The seed differs per operator class, so Addition(a, b) and, for example,
			// Subtraction(a, b) hash differently.
			return this.GetHashCode(968647505);
		}

		public override bool Equals(Expression element)
		{
			// The cast turns any node that is not an Addition into null before the typed
			// comparison.
			return this.Equals(element as Addition);
		}

		public override string ToString()
		{
			return "+";
		}

		/// <summary>
		/// Choosing computation.Compute(this, ...) here, where "this" has static type Addition, is
		/// what makes the Compute(Addition) overload run.
		/// </summary>
		protected internal override TResult Accept<TState, TResult>(ExpressionComputation<TState, TResult> computation, TState state)
		{
			return computation.Compute(this, state);
		}

		/// <summary>
		/// Same double-dispatch pattern for the transformer. Traverse and Transform are routed to
		/// their Addition overloads.
		/// </summary>
		protected internal override Expression AcceptTraverse(ExpressionTransformer transformer)
		{
			return transformer.Traverse(this);
		}

		protected internal override Expression AcceptTransform(ExpressionTransformer transformer)
		{
			return transformer.Transform(this);
		}
	}

	/// <summary>
	/// Indexing into an array-valued LValue. Because the array is itself an LValue, nested accesses
	/// such as a[i][j] are chains of ArrayAccess nodes.
	/// </summary>
	public sealed class ArrayAccess : LValue
	{
		private readonly LValue array;
		private readonly Expression indexer;

		/// <summary>
		/// If no location is passed, it is merged from the array and index locations.
		/// </summary>
		public ArrayAccess(LValue array, Expression indexer, ILocation location = null)
			: base(location ?? array.Location.Merge(indexer.Location))
		{
			if (array == null)
				throw new ArgumentNullException("array");
			if (indexer == null)
				throw new ArgumentNullException("indexer");

			this.array = array;
			this.indexer = indexer;
		}

		public override void GetObjectData(ISerializer serializer)
		{
			// Serialized as "op": "aa", with the array under "exp" and the index under "index".
			// Deserialize reads the same names.
			serializer.AddValue("op", "aa");
			serializer.AddValue("exp", array);
			serializer.AddValue("index", indexer);
		}

		/// <summary>
		/// Checks that each attribute is present, readable and non-null, in the order "exp" then
		/// "index". The first problem found is raised as an ErrorException located at that
		/// attribute. "exp" must also be an LValue, so a general expression there is rejected.
		/// </summary>
		internal static ArrayAccess Deserialize(IDeserializer deserializer, Serialization.Location location)
		{
			var doc = (IDocumentPart)deserializer.GetContextValue("document-part");
			var sloc = new SerializationLocation(doc, location);

			if (!deserializer.HasValue("exp"))
				throw new ErrorException(string.Empty, "An array access must have an \"exp\" attribute.", sloc);

			Expression valueObj;
			if (!deserializer.TryGetValue<Expression>("exp", out valueObj))
				throw new ErrorException(string.Empty, "Error reading the \"exp\" attribute of an array access.", new SerializationLocation(doc, location.PushOnPath("exp")));
			if (valueObj == null)
				throw new ErrorException(string.Empty, "The \"exp\" attribute of an array access must not be null.", new SerializationLocation(doc, location.PushOnPath("exp")));

			var value = valueObj as LValue;
			if (value == null)
				throw new ErrorException(string.Empty, "Invalid value for the \"exp\" attribute of an array access.", new SerializationLocation(doc, location.PushOnPath("exp")));

			if (!deserializer.HasValue("index"))
				throw new ErrorException(string.Empty, "An array access must have a \"index\" attribute.", sloc);

			Expression indexer;
			if (!deserializer.TryGetValue<Expression>("index", out indexer))
				throw new ErrorException(string.Empty, "Error reading the \"index\" attribute of an array access.", new SerializationLocation(doc, location.PushOnPath("index")));
			if (indexer == null)
				throw new ErrorException(string.Empty, "The \"index\" attribute of an array access must not be null.", new SerializationLocation(doc, location.PushOnPath("index")));

			return new ArrayAccess(value, indexer, sloc);
		}

		public override IEnumerable<Expression> Children
		{
			get
			{
				yield return array;
				yield return indexer;
			}
		}

		/// <summary>
		/// The root variable of a chain is that of its innermost array. For example, for a[i][j] it
		/// is a.
		/// </summary>
		public override VariableSymbol RootVariable { get { return array.RootVariable; } }

		/// <summary>
		/// Yields the expressions only read, not written, by this access: the index first, then
		/// those of the prefix. For a[i][j] this gives j, then i, then whatever the variable
		/// reference a contributes.
		/// </summary>
		public override IEnumerable<Expression> RValueChildren
		{
			get
			{
				yield return indexer;
				foreach (var child in array.RValueChildren)
					yield return child;
			}
		}

		/// <summary>
		/// Assumes the array's type is an ArrayType. The cast throws for any other type, which
		/// IsValid reports as a type error instead.
		/// </summary>
		public override ValueSymbolType Type { get { return ((ArrayType)array.Type).ElementType; } }

		/// <summary>
		/// The type checks run only when base validation succeeds. Both checks run, so a wrong
		/// array type and a wrong index type are reported together.
		/// </summary>
		public override bool IsValid(ComponentErrorHandler eh)
		{
			var isValid = base.IsValid(eh);
			var isValidTypes = true;

			if (isValid)
			{
				if (!(array.Type is ArrayType))
				{
					eh("", "Type error: expected array type, found \"" + array.Type.ToString() + "\".", Severity.Error, array.Location);
					isValidTypes = false;
				}
				if (!IntegerType.Instance.IsAssignableFrom(indexer.Type))
				{
					eh("", "Type error: expected \"int\", found \"" + indexer.Type.ToString() + "\".", Severity.Error, indexer.Location);
					isValidTypes = false;
				}
			}

			return isValid && isValidTypes;
		}

		public override int GetHashCode()
		{
			unchecked
			{
				return (this.array.GetHashCode() - 166130351) * 31 + this.indexer.GetHashCode();
			}
		}

		public override bool Equals(Expression element)
		{
			if (this == element)
				return true;
			var ae = element as ArrayAccess;
			return ae != null && array.Equals(ae.array) && indexer.Equals(ae.indexer);
		}

		public LValue Array { get { return array; } }
		public Expression Indexer { get { return this.indexer; } }

		public override string ToString()
		{
			return "[]";
		}

		/// <summary>
		/// Unless OverrideSafeEquality is set, this compares only the prefixes and literal indices.
		/// The result is false only when the prefixes differ or both indices are integer literals
		/// with different values. For example, a[1] vs a[2] is false, while a[1] vs a[1] and a[1]
		/// vs a[k] are both true.
		/// </summary>
		public override bool SafeEquals(LValue element)
		{
			var ae = element as ArrayAccess;
			if (ae == null)
				return false;

			if (OverrideSafeEquality)
				return Equals(ae);

			if (!this.array.SafeEquals(ae.array))
				return false;

			var thisnv = this.indexer as NumericValue;
			if (thisnv != null && thisnv.Value.IsInteger)
			{
				var thatnv = ae.indexer as NumericValue;
				if (thatnv != null && thatnv.Value.IsInteger)
					return thisnv.Value == thatnv.Value;
			}

			return true;
		}

		protected override int GetSafeHashCodeValue()
		{
			// The index is left out of this hash because SafeEquals can return true for different
			// indices. Equal values must still hash alike.
			return 31 * array.GetSafeHashCode();
		}

		/// <summary>
		/// The prefix is the LValue being indexed, so walking Prefix repeatedly strips one access
		/// at a time.
		/// </summary>
		public override LValue Prefix { get { return this.array; } }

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

	/// <summary>
	/// Array built from a length and an element expression, which can refer to an integer variable
	/// bound by this node. The variable is in scope only inside the element expression.
	/// </summary>
	public sealed class ArrayConstructor : Expression
	{
		private readonly VariableReference variable;
		private readonly Expression length;
		private readonly Expression expression;

		public ArrayConstructor(VariableReference variable, Expression length, Expression expression, ILocation location = null)
			: base(location ?? variable.Location.Merge(length.Location).Merge(expression.Location))
		{
			if (variable == null)
				throw new ArgumentNullException(nameof(variable));
			if (length == null)
				throw new ArgumentNullException(nameof(length));
			if (expression == null)
				throw new ArgumentNullException(nameof(expression));

			this.variable = variable;
			this.length = length;
			this.expression = expression;
		}

		public override void GetObjectData(ISerializer serializer)
		{
			// "length" is written before the new naming context is pushed, so it is named under
			// the outer scope. "var" and "exp" are written inside the pushed context, using names
			// from the Clone() of the shared "variable-names-set".
			serializer.AddValue("op", "ac");
			serializer.AddValue("length", length);

			var variableNamesSet = ((UniqueNames<ValueSymbol>)serializer.GetContextValue("variable-names-set")).Clone();
			using (serializer.PushContextValue("variable-names", (Func<VariableSymbol,string>)(sym => variableNamesSet.GetName(sym, sym.Name))))
			{
				serializer.AddValue("var", variable);
				serializer.AddValue("exp", expression);
			}
		}

		internal static ArrayConstructor Deserialize(IDeserializer deserializer, Serialization.Location location)
		{
			var doc = (IDocumentPart)deserializer.GetContextValue("document-part");
			var sloc = new SerializationLocation(doc, location);

			if (!deserializer.HasValue("var"))
				throw new ErrorException(string.Empty, "An array constructor must have a \"var\" attribute.", sloc);

			var variableLocation = new SerializationLocation(doc, location.PushOnPath("var"));
			string variableName;
			if (!deserializer.TryGetString("var", out variableName))
				throw new ErrorException(string.Empty, "Error reading the \"var\" attribute of an array constructor.", variableLocation);
			if (!SerializationHelpers.IsIdentifier(variableName))
				throw new ErrorException(string.Empty, "Invalid identifier.", variableLocation);
			// The bound variable is always created with IntegerType, whatever the serialized form
			// contains. This is why IsValid's variable check holds for deserialized nodes.
			VariableReference variable = new VariableReference(new VariableSymbol(variableName, IntegerType.Instance, false, false, variableLocation, null), variableLocation);

			if (!deserializer.HasValue("length"))
				throw new ErrorException(string.Empty, "An array constructor must have a \"length\" attribute.", sloc);
			Expression lengthExpr;
			if (!deserializer.TryGetValue<Expression>("length", out lengthExpr))
				throw new ErrorException(string.Empty, "Error reading the \"length\" attribute of an array constructor.", new SerializationLocation(doc, location.PushOnPath("length")));
			if (lengthExpr == null)
				throw new ErrorException(string.Empty, "The \"length\" attribute of an array constructor must not be null.", new SerializationLocation(doc, location.PushOnPath("length")));

			// "length" is read before the variable is brought into scope, so a reference to the
			// bound name inside the length expression goes to the outer lookup.
			if (!deserializer.HasValue("exp"))
				throw new ErrorException(string.Empty, "An array constructor must have an \"exp\" attribute.", sloc);

			var outerVariableLookup = (Func<string,VariableSymbol>)deserializer.GetContextValue("variable-lookup");
			Expression expression;
			// Shadows one name. For example, with "var": "i", any "i" inside "exp" resolves to the
			// new symbol, and every other name goes to the enclosing lookup. The lookup is pushed
			// only while "exp" is read, because the using block restores the outer one afterwards.
			Func<string,VariableSymbol> variableLookup = s => s == variable.Variable.Name ? variable.Variable : outerVariableLookup(s);
			using (deserializer.PushContextValue("variable-lookup", variableLookup))
			{
				if (!deserializer.TryGetValue<Expression>("exp", out expression))
					throw new ErrorException(string.Empty, "Error reading the \"exp\" attribute of an array constructor.", new SerializationLocation(doc, location.PushOnPath("exp")));
				if (expression == null)
					throw new ErrorException(string.Empty, "The \"exp\" attribute of an array constructor must not be null.", new SerializationLocation(doc, location.PushOnPath("exp")));
			}

			return new ArrayConstructor(variable, lengthExpr, expression, sloc);
		}

		public override IEnumerable<Expression> Children
		{
			get
			{
				yield return variable;
				yield return length;
				yield return expression;
			}
		}

		/// <summary>
		/// The bound variable does not affect constantness. Only the length and element expressions
		/// are checked.
		/// </summary>
		public override bool IsConstant { get { return length.IsConstant && expression.IsConstant; } }
		/// <summary>
		/// A new ArrayType is built on every call, with the element expression's type as its
		/// element type.
		/// </summary>
		public override ValueSymbolType Type { get { return new ArrayType(expression.Type, Location); } }

		/// <summary>
		/// Checks that the bound variable and the length are int-typed. The element expression's
		/// type is not checked here.
		/// </summary>
		public override bool IsValid(ComponentErrorHandler eh)
		{
			var isValid = base.IsValid(eh);
			var isValidTypes = true;

			if (isValid)
			{
				if (!IntegerType.Instance.IsAssignableFrom(variable.Type))
				{
					eh("", "Type error: expected variable of type \"int\", found variable of type \"" + variable.Type.ToString() + "\".", Severity.Error, variable.Location);
					isValidTypes = false;
				}
				if (!IntegerType.Instance.IsAssignableFrom(length.Type))
				{
					eh("", "Type error: expected \"int\", found \"" + length.Type.ToString() + "\".", Severity.Error, length.Location);
					isValidTypes = false;
				}
			}

			return isValid && isValidTypes;
		}

		public override int GetHashCode()
		{
			unchecked
			{
				// Combines the three parts in the order variable, length, element expression.
				// Within unchecked, overflow wraps instead of throwing.
				return ((this.variable.GetHashCode() + 229234074) * 31 + this.length.GetHashCode()) * 31 + this.expression.GetHashCode();
			}
		}

		public override bool Equals(Expression element)
		{
			if (this == element)
				return true;
			var ae = element as ArrayConstructor;
			// Equal only when the bound variable, the length and the element expression are all
			// structurally equal, so the bound variable counts toward equality.
			return ae != null && variable.Equals(ae.variable) && length.Equals(ae.length) && expression.Equals(ae.expression);
		}

		public VariableReference Variable { get { return variable; } }
		public Expression Length { get { return length; } }
		public Expression Expression { get { return expression; } }

		public override string ToString()
		{
			return "array()";
		}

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
