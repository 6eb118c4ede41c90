using System;
using System.Globalization;

namespace Pelrifen.Expressions
{
    /// <summary>
    /// Generic expression formatter that can be customized easily to produce textual representations of expressions.
    /// </summary>
    public class ExpressionFormatter : ExpressionComputation<ExpressionFormatter.FormatterState, bool>
    {
        /// <summary>
        /// The formatter state.
        /// </summary>
        public class FormatterState
        {
            /// <summary>
            /// The text stream that is being written to.
            /// </summary>
            public ITextStream Stream;

            /// <summary>
            /// Manages names.
            /// </summary>
            public UniqueNameSet Names;
        }

        /// <summary>
        /// Initializes a new instance of the ExpressionFormatter class.
        /// </summary>
        protected ExpressionFormatter()
        {
        }

        #region Utilities

        /// <summary>
        /// Singleton instance used by visiting methods
        /// </summary>
        internal static readonly ExpressionFormatter Instance = new ExpressionFormatter();
        #endregion

        #region Methods

        /// <summary>
        /// Formats an expression.
        /// </summary>
        /// <param name="element">The expression to format.</param>
        /// <param name="stream">The text stream to write to.</param>
        /// <param name="names">The already defined names.</param>
        public virtual void Format(Expression element, ITextStream stream, UniqueNameSet names = null)
        {
            // Each call builds a fresh state around the caller's name set, so names handed out
            // while formatting are written back into that set and stay stable across later calls
            // that share it.
            FormatterState state = new FormatterState();
            state.Stream = stream;
            state.Names = names == null ? new UniqueNameSet() : names;
            // The name set must be prepared before dispatch, because every symbol lookup during
            // formatting indexes its category directly and would fail on a category that was never
            // added.
            AssertUniqueNames(state.Names);
            Dispatch(element, state);
        }

        /// <summary>
        /// Formats an assignment.
        /// </summary>
        /// <param name="element">The expression to format.</param>
        /// <param name="stream">The text stream to write to.</param>
        /// <param name="names">The already defined names.</param>
        public virtual void Format(Assignment element, ITextStream stream, UniqueNameSet names = null)
        {
            FormatterState state = new FormatterState();
            state.Stream = stream;
            state.Names = names == null ? new UniqueNameSet() : names;
            AssertUniqueNames(state.Names);
            // An assignment is not an Expression, so it goes straight to VisitAssignment instead
            // of through Dispatch.
            VisitAssignment(element, state);
        }

        /// <summary>
        /// Makes sure that all required categories are properly defined.
        /// </summary>
        /// <param name="names">The unique names set.</param>
        protected virtual void AssertUniqueNames(UniqueNameSet names)
        {
            // AssertCategory adds a category only when it is missing, so a caller's own naming
            // scheme for these categories is left in place.
            names.AssertCategory(typeof(ValueSymbol));
            names.AssertCategory(typeof(FunctionSymbol));
            // Built-in functions and distributions are pinned to their own ToString text; a user
            // symbol that later asks for the same name gets a suffix such as "_1" rather than
            // taking the built-in's spelling.
            foreach (FunctionSymbol builtInFunction in FunctionSymbol.BuiltInFunctions)
            {
                // AssertName throws InvalidOperationException when the name is already taken by
                // another object in this category, for example when a caller's set already gave
                // the name to something else.
                names.AssertName(typeof(FunctionSymbol), builtInFunction);
            }
            foreach (ProbabilityDistributionSymbol distribution in ProbabilityDistributionSymbol.BuiltInDistributions)
            {
                names.AssertName(typeof(FunctionSymbol), distribution);
            }
            names.AssertCategory(typeof(Datatype));
        }

        /// <summary>
        /// Formats an assignment.
        /// </summary>
        /// <param name="element">The element to format.</param>
        /// <param name="state">The formatter state.</param>
        protected virtual void VisitAssignment(Assignment element, FormatterState state)
        {
            // Index 0 is written without a prefix, so "x = 1" and "0: x = 1" read the same way;
            // any other index is printed in invariant culture, as in "2: x = 1".
            if (element.Index != 0)
            {
                state.Stream.Write(element.Index.ToString(CultureInfo.InvariantCulture)).Write(": ");
            }
            Dispatch(element.Left, state);
            state.Stream.Write(" = ");
            Dispatch(element.Right, state);
        }

        /// <summary>
        /// Checks whether the current expression needs to be enclosed in braces when the specified parent expression is also
        /// being formatted.
        /// </summary>
        /// <param name="expression">The expression to visit.</param>
        /// <param name="parent">The parent expression.</param>
        /// <param name="left">
        /// Value indicating whether the expression is <c>left</c> to the operator in the parent expression. For non-binary operators
        /// or in cases where this information is not available, pass an empty value.
        /// </param>
        /// <returns>true if the expression needs braces, false otherwise</returns>
        protected bool NeedsBraces(Expression expression, Expression parent, bool? left)
        {
            // Precedence values are all zero or negative and a higher value binds tighter, so 0
            // (atoms) > -1 (unary) > -2 (multiplicative) > -3 (additive), and so on.
            int parentPrecedence = GetPrecedence(parent);
            int expressionPrecedence = GetPrecedence(expression);

            // A child that binds tighter than its parent never needs brackets, so "a * b" under
            // "+" prints as "a * b + c".
            if (expressionPrecedence > parentPrecedence)
            {
                return false;
            }
            // A child that binds looser always needs brackets, so "a + b" under "*" prints as "(a
            // + b) * c".
            if (expressionPrecedence < parentPrecedence)
            {
                return true;
            }
            // Until, WeakUntil and Release share one level and never nest without brackets, so "(a
            // U b) U c" keeps its brackets on either side.
            if (IsNonAssociative(expression))
            {
                return true;
            }
            // At equal precedence, brackets are needed only on the side against the operator's
            // associativity, unless the operator is associative and the child is the same
            // operator. For example "a - (b - c)" keeps its brackets on the right, while "a + (b +
            // c)" prints as "a + b + c". A null side (as in Choice) never adds brackets here.
            return left != null && 
                   IsLeftAssociative(expression) != left && 
                   (IsAssociative(expression) == false || expression.GetType() != parent.GetType());
        }

        /// <summary>
        /// Returns the precedence of an expression.
        /// </summary>
        /// <param name="exp">The expression.</param>
        /// <returns>The precedence.</returns>
        protected virtual int GetPrecedence(Expression exp)
        {
            // Gaps in the numbering (-4, -7, -10) leave room for subclasses to put operators in
            // between without renumbering.
            int order = 0;
            switch (exp)
            {
                case ArrayAccess _:
                case ArrayConstructor _:
                case ArrayValue _:
                case BooleanValue _:
                case ConstantReference _:
                case ConstantValue _:
                case DatatypeAccess _:
                case DatatypeValue _:
                case Derivative _:
                case EmptyOption _:
                case ExpectedValue _:
                case FunctionCall _:
                case NamedExpression _:
                case Nondeterministic _:
                case NumericValue _:
                case OptionAccess _:
                case OptionValue _:
                case ProbabilityValue _:
                case PropertyFilter _:
                case SamplingExpression _:
                case StatePredicate _:
                case SteadyStateValue _:
                case VariableReference _:
                    // Atoms and constructs that carry their own delimiters, such as calls, filters
                    // and bracketed values, never need extra brackets.
                    order = 0;
                    break;

                case BooleanNot _:
                case UnaryMinus _:
                case IntegerCast _:
                case Always _:
                case Eventually _:
                case ExistsPath _:
                case ForAllPaths _:
                    order = -1;
                    break;

                case Multiplication _:
                case Division _:
                case Modulo _:
                    order = -2;
                    break;

                case Addition _:
                case Subtraction _:
                    order = -3;
                    break;

                case NumericalComparison _:
                    order = -5;
                    break;

                case EqualityComparison _:
                    order = -6;
                    break;

                case BooleanAnd _:
                    order = -8;
                    break;

                case BooleanOr _:
                    order = -9;
                    break;

                case Choice _:
                    order = -11;
                    break;

                case Release _:
                case Until _:
                case WeakUntil _:
                    order = -12;
                    break;

                default:
                    // An unknown expression type gets the lowest precedence, so it is bracketed
                    // under any parent and any child under it stays unbracketed, unless it is also
                    // unknown. Two unknowns at equal precedence fall back to the associativity
                    // rules.
                    order = int.MinValue;
                    break;
            }
            return order;
        }

        /// <summary>
        /// Returns a value indicating whether operators of a specified expression are evaluated from left to right.
        /// </summary>
        /// <param name="exp">The expression.</param>
        /// <returns>
        /// true if operators of the specified expression are evaluated from left to right; otherwise, false.
        /// </returns>
        protected virtual bool IsLeftAssociative(Expression exp)
        {
            switch (exp)
            {
                case UnaryMinus _:
                case BooleanNot _:
                case IntegerCast _:
                case Always _:
                case Eventually _:
                case ExistsPath _:
                case ForAllPaths _:
                    // Prefix operators count as right-associative, so an operand at the same
                    // level, such as "!!a", needs no brackets when it is passed as left = false.
                    return false;

                default:
                    return true;
            }
        }

        /// <summary>
        /// Checks whether operators of a specified expression do not allow nested operators at the same precedence level.
        /// </summary>
        /// <param name="exp">The expression.</param>
        /// <returns>
        /// true if operators of the specified expression do not allow nested operators at the same precedence level;
        /// otherwise, false.
        /// </returns>
        protected virtual bool IsNonAssociative(Expression exp)
        {
            // Overrides that add temporal binary operators at level -12 should also list them
            // here, or they will nest without brackets.
            return exp is Release || exp is Until || exp is WeakUntil;
        }

        /// <summary>
        /// Checks whether operators of a specified expression are associative.
        /// </summary>
        /// <param name="exp">The expression.</param>
        /// <returns>
        /// true if operators of the specified expression are associative; otherwise, false.
        /// </returns>
        protected virtual bool IsAssociative(Expression exp)
        {
            // Only operators whose regrouping leaves the result unchanged are listed. Subtraction,
            // Division and Modulo are left out so "a / (b / c)" keeps its brackets.
            return exp is Multiplication
                   || exp is Addition
                   || exp is BooleanAnd
                   || exp is BooleanOr;
        }
        #endregion

        #region ExpressionVisitor

        /// <summary>
        /// Returns a formatted string from reward accumulations.
        /// </summary>
        /// <param name="acc">The accumulation.</param>
        /// <returns>The string.</returns>
        private static string GetAccumulationString(RewardAccumulations acc)
        {
            // Flags are written in a fixed S, T, X order, so Steps|Exit prints as "SX"; no flags
            // give an empty string.
            string accumulation = string.Empty;
            if ((acc & RewardAccumulations.Steps) == RewardAccumulations.Steps)
            {
                accumulation += "S";
            }
            if ((acc & RewardAccumulations.Time) == RewardAccumulations.Time)
            {
                accumulation += "T";
            }
            if ((acc & RewardAccumulations.Exit) == RewardAccumulations.Exit)
            {
                accumulation += "X";
            }
            return accumulation;
        }

        /// <summary>
        /// Helper method for writing an interval.
        /// </summary>
        /// <param name="bound">The bound expression.</param>
        /// <param name="accumulations">The accumulations.</param>
        /// <param name="opExp">The optional operation expression.</param>
        /// <param name="op">The operator string.</param>
        /// <param name="state">The formatter state.</param>
        private void WriteBound(Expression bound, RewardAccumulations accumulations, Expression opExp, string op, FormatterState state)
        {
            // A null bound writes nothing, which is how absent time, step or reward limits drop
            // out of the text.
            if (bound != null)
            {
                state.Stream.Write('[');
                state.Stream.Write(GetAccumulationString(accumulations));
                if (opExp != null)
                {
                    state.Stream.Write('(');
                    Dispatch(opExp, state);
                    state.Stream.Write(')');
                }
                state.Stream.Write(op);
                Dispatch(bound, state);
                state.Stream.Write(']');
            }
        }

        /// <summary>
        /// Helper method for writing an interval.
        /// </summary>
        /// <param name="bound">The bound expression.</param>
        /// <param name="accumulations">The accumulations.</param>
        /// <param name="opExp">The optional operation expression.</param>
        /// <param name="state">The formatter state.</param>
        private void WriteBound(ExpressionInterval bound, RewardAccumulations accumulations, Expression opExp, FormatterState state)
        {
            // The whole real line means no constraint, so nothing is written. A singleton
            // collapses to a single "== lower" clause rather than two.
            if (bound.IsRealLine == false)
            {
                if (bound.IsSingleton)
                {
                    WriteBound(bound.Lower, accumulations, opExp, " == ", state);
                }
                else
                {
                    // A half-open interval with a null Upper writes only the lower clause, for
                    // example "[T >= 3]", because the string-op overload skips null bounds.
                    WriteBound(bound.Lower, accumulations, opExp, bound.IsLowerInclusive ? " >= " : " > ", state);
                    WriteBound(bound.Upper, accumulations, opExp, bound.IsUpperInclusive ? " <= " : " < ", state);
                }
            }
        }

        /// <summary>
        /// Formats a binary path operator.
        /// </summary>
        /// <param name="element">The element to format.</param>
        /// <param name="state">The formatter state.</param>
        /// <returns>(already have the result, return immediately)</returns>
        protected internal override bool Compute(BinaryPathOperator element, FormatterState state)
        {
            bool leftBraces = NeedsBraces(element.Left, element, true);
            bool rightBraces = NeedsBraces(element.Right, element, false);
            if (leftBraces)
            {
                state.Stream.Write('(');
            }
            Dispatch(element.Left, state);
            if (leftBraces)
            {
                state.Stream.Write(')');
            }
            state.Stream.Write(' ');
            // The cast selects the PathOperator overload so the operator symbol and its bounds are
            // written between the operands, not the operands again.
            Compute((PathOperator)element, state);
            state.Stream.Write(' ');
            if (rightBraces)
            {
                state.Stream.Write('(');
            }
            Dispatch(element.Right, state);
            if (rightBraces)
            {
                state.Stream.Write(')');
            }
            return true;
        }

        /// <summary>
        /// Formats an expected value.
        /// </summary>
        /// <param name="element">The element to format.</param>
        /// <param name="state">The formatter state.</param>
        /// <returns>(already have the result, return immediately)</returns>
        protected internal override bool Compute(ExpectedValue element, FormatterState state)
        {
            // Instants are written before the opening bracket, so a time instant of 5 with no
            // rewards gives a prefix like "[T == 5](...)" ahead of the body.
            WriteBound(element.TimeInstant, RewardAccumulations.Time, null, " == ", state);
            WriteBound(element.StepInstant, RewardAccumulations.Steps, null, " == ", state);
            foreach (var rewardInstant in element.RewardInstants)
            {
                WriteBound(rewardInstant.Instant, rewardInstant.Accumulation, rewardInstant.Expression, " == ", state);
            }
            state.Stream.Write('(');
            state.Stream.Write(GetAccumulationString(element.Accumulation));
            // A reward expression equal to the constant one is left out, so plain time
            // accumulation prints as "(T)" and not "(T(1))".
            if (!NumericValue.One.Equals(element.Expression))
            {
                state.Stream.Write('(');
                Dispatch(element.Expression, state);
                state.Stream.Write(')');
            }
            if (element.TargetStates != null)
            {
                state.Stream.Write(", ");
                Dispatch(element.TargetStates, state);
            }
            state.Stream.Write(')');
            return true;
        }

        /// <summary>
        /// Formats a steady state value.
        /// </summary>
        /// <param name="element">The element to format.</param>
        /// <param name="state">The formatter state.</param>
        /// <returns>(already have the result, return immediately)</returns>
        protected internal override bool Compute(SteadyStateValue element, FormatterState state)
        {
            state.Stream.Write('(');
            state.Stream.Write(GetAccumulationString(element.Accumulation));
            if (!NumericValue.One.Equals(element.Expression))
            {
                state.Stream.Write('(');
                Dispatch(element.Expression, state);
                state.Stream.Write(')');
            }
            state.Stream.Write(')');
            return true;
        }

        /// <summary>
        /// Formats a maximum expected value property.
        /// </summary>
        /// <param name="element">The element to format.</param>
        /// <param name="state">The formatter state.</param>
        /// <returns>(already have the result, return immediately)</returns>
        protected internal override bool Compute(MaximumExpectedValue element, FormatterState state)
        {
            state.Stream.Write("Xmax");
            // Writes only the "Xmax" prefix and relies on the base ExpectedValue formatting for
            // the rest, so both stay in step.
            return Compute((ExpectedValue)element, state);
        }

        /// <summary>
        /// Formats a maximum probability expression.
        /// </summary>
        /// <param name="element">The element to format.</param>
        /// <param name="state">The formatter state.</param>
        /// <returns>(already have the result, return immediately)</returns>
        protected internal override bool Compute(MaximumProbabilityValue element, FormatterState state)
        {
            state.Stream.Write("Pmax").Write('(');
            Dispatch(element.Expression, state);
            state.Stream.Write(')');
            return true;
        }

        /// <summary>
        /// Formats a maximum steady state expression.
        /// </summary>
        /// <param name="element">The element to format.</param>
        /// <param name="state">The formatter state.</param>
        /// <returns>(already have the result, return immediately)</returns>
        protected internal override bool Compute(MaximumSteadyStateValue element, FormatterState state)
        {
            state.Stream.Write("Smax");
            return Compute((SteadyStateValue)element, state);
        }

        /// <summary>
        /// Formats a minimum expected value property.
        /// </summary>
        /// <param name="element">The element to format.</param>
        /// <param name="state">The formatter state.</param>
        /// <returns>(already have the result, return immediately)</returns>
        protected internal override bool Compute(MinimumExpectedValue element, FormatterState state)
        {
            state.Stream.Write("Xmin");
            return Compute((ExpectedValue)element, state);
        }

        /// <summary>
        /// Formats a minimum probability expression.
        /// </summary>
        /// <param name="element">The element to format.</param>
        /// <param name="state">The formatter state.</param>
        /// <returns>(already have the result, return immediately)</returns>
        protected internal override bool Compute(MinimumProbabilityValue element, FormatterState state)
        {
            state.Stream.Write("Pmin").Write('(');
            Dispatch(element.Expression, state);
            state.Stream.Write(')');
            return true;
        }

        /// <summary>
        /// Formats a minimum steady state expression.
        /// </summary>
        /// <param name="element">The element to format.</param>
        /// <param name="state">The formatter state.</param>
        /// <returns>(already have the result, return immediately)</returns>
        protected internal override bool Compute(MinimumSteadyStateValue element, FormatterState state)
        {
            state.Stream.Write("Smin");
            return Compute((SteadyStateValue)element, state);
        }

        /// <summary>
        /// Formats a path operation.
        /// </summary>
        /// <param name="element">The element to format.</param>
        /// <param name="state">The formatter state.</param>
        /// <returns>(already have the result, return immediately)</returns>
        protected internal override bool Compute(PathOperator element, FormatterState state)
        {
            state.Stream.Write(element.ToString());
            WriteBound(element.TimeBounds, RewardAccumulations.Time, null, state);
            WriteBound(element.StepBounds, RewardAccumulations.Steps, null, state);
            foreach (var rewardBound in element.RewardBounds)
            {
                WriteBound(rewardBound.Bounds, rewardBound.Accumulation, rewardBound.Expression, state);
            }
            return true;
        }

        /// <summary>
        /// Formats a property filter expression.
        /// </summary>
        /// <param name="element">The element to format.</param>
        /// <param name="state">The formatter state.</param>
        /// <returns>(already have the result, return immediately)</returns>
        protected internal override bool Compute(PropertyFilter element, FormatterState state)
        {
            state.Stream.Write("filter").Write('(');
            state.Stream.Write(PropertyFilter.FunctionToString(element.Function));
            state.Stream.Write(", ");
            Dispatch(element.Values, state);
            state.Stream.Write(", ");
            Dispatch(element.States, state);
            state.Stream.Write(')');
            return true;
        }

        /// <summary>
        /// Formats a state predicate.
        /// </summary>
        /// <param name="element">The element to format.</param>
        /// <param name="state">The formatter state.</param>
        /// <returns>(already have the result, return immediately)</returns>
        protected internal override bool Compute(StatePredicate element, FormatterState state)
        {
            state.Stream.Write(element.ToString());
            return true;
        }

        /// <summary>
        /// Formats a unary path operator.
        /// </summary>
        /// <param name="element">The element to format.</param>
        /// <param name="state">The formatter state.</param>
        /// <returns>(already have the result, return immediately)</returns>
        protected internal override bool Compute(UnaryPathOperator element, FormatterState state)
        {
            // Path operators are prefix and right-associative, so this call passes left = true,
            // which brackets an operand at the same level, for example "F (G a)".
            bool braces = NeedsBraces(element.Expression, element, true);
            Compute((PathOperator)element, state);
            state.Stream.Write(' ');
            if (braces)
            {
                state.Stream.Write('(');
            }
            Dispatch(element.Expression, state);
            if (braces)
            {
                state.Stream.Write(')');
            }
            return true;
        }

        /// <summary>
        /// Visits an array access.
        /// </summary>
        /// <param name="element">The element to format.</param>
        /// <param name="state">The formatter state.</param>
        /// <returns>(already have the result, return immediately)</returns>
        protected internal override bool Compute(ArrayAccess element, FormatterState state)
        {
            Dispatch(element.Array, state);
            state.Stream.Write('[');
            Dispatch(element.Indexer, state);
            state.Stream.Write(']');
            return true;
        }

        /// <summary>
        /// Visits an array constructor.
        /// </summary>
        /// <param name="element">The element to format.</param>
        /// <param name="state">The formatter state.</param>
        /// <returns>(already have the result, return immediately)</returns>
        protected internal override bool Compute(ArrayConstructor element, FormatterState state)
        {
            state.Stream.Write("array").Write('(');
            Dispatch(element.Variable, state);
            state.Stream.Write(", ");
            Dispatch(element.Length, state);
            state.Stream.Write(", ");
            Dispatch(element.Expression, state);
            state.Stream.Write(')');
            return true;
        }

        /// <summary>
        /// Visits an array value.
        /// </summary>
        /// <param name="element">The element to format.</param>
        /// <param name="state">The formatter state.</param>
        /// <returns>(already have the result, return immediately)</returns>
        protected internal override bool Compute(ArrayValue element, FormatterState state)
        {
            state.Stream.Write("[ ");
            // The flag is true once an element has been written. It starts false so the first
            // element gets no leading comma, and an empty array prints as "[  ]".
            var first = false;
            for (int i = 0; i < element.Elements.Length; ++i)
            {
                if (first)
                {
                    state.Stream.Write(", ");
                }
                else
                {
                    first = true;
                }
                Dispatch(element.Elements[i], state);
            }
            state.Stream.Write(" ]");
            return true;
        }

        /// <summary>
        /// Formats a binary mathematical operator.
        /// </summary>
        /// <param name="element">The element to format.</param>
        /// <param name="operatorString">The operator string to use.</param>
        /// <param name="state">The formatter state.</param>
        protected void VisitBinaryOperator(BinaryOperator element, String operatorString, FormatterState state)
        {
            bool leftBraces = NeedsBraces(element.Left, element, true);
            bool rightBraces = NeedsBraces(element.Right, element, false);
            if (leftBraces)
            {
                state.Stream.Write('(');
            }
            Dispatch(element.Left, state);
            if (leftBraces)
            {
                state.Stream.Write(')');
            }
            state.Stream.Write(" " + operatorString + " ");
            if (rightBraces)
            {
                state.Stream.Write('(');
            }
            Dispatch(element.Right, state);
            if (rightBraces)
            {
                state.Stream.Write(')');
            }
        }

        /// <summary>
        /// Visits a binary operator expression.
        /// </summary>
        /// <param name="element">The element to format.</param>
        /// <param name="state">The formatter state.</param>
        /// <returns>(already have the result, return immediately)</returns>
        protected internal override bool Compute(BinaryOperator element, FormatterState state)
        {
            VisitBinaryOperator(element, element.ToString(), state);
            return true;
        }

        /// <summary>
        /// Formats a constant value.
        /// </summary>
        /// <param name="element">The element to format.</param>
        /// <param name="state">The formatter state.</param>
        /// <returns>(already have the result, return immediately)</returns>
        protected internal override bool Compute(ConstantValue element, FormatterState state)
        {
            switch (element.Value)
            {
                case MathematicalConstant.Pi:
                    state.Stream.Write("PI");
                    break;
                case MathematicalConstant.E:
                    state.Stream.Write('E');
                    break;
                default:
                    // Only the constants handled above can be written. Any other enum value
                    // throws, so a newly added constant needs a case here.
                    throw new InvalidOperationException();
            }
            return true;
        }

        /// <summary>
        /// Formats a boolean value.
        /// </summary>
        /// <param name="element">The element to format.</param>
        /// <param name="state">The formatter state.</param>
        /// <returns>(already have the result, return immediately)</returns>
        protected internal override bool Compute(BooleanValue element, FormatterState state)
        {
            state.Stream.Write(element.Value ? "true" : "false");
            return true;
        }

        /// <summary>
        /// Formats an integer cast.
        /// </summary>
        /// <param name="element">The element to format.</param>
        /// <param name="state">The formatter state.</param>
        /// <returns>(already have the result, return immediately)</returns>
        protected internal override bool Compute(IntegerCast element, FormatterState state)
        {
            // Passing left = false lets a nested prefix operator such as "(int)-x" go without
            // brackets, while a looser operand such as "a + b" is bracketed.
            bool braces = NeedsBraces(element.Expression, element, false);
            state.Stream.Write("(int)");
            if (braces)
            {
                state.Stream.Write('(');
            }
            Dispatch(element.Expression, state);
            if (braces)
            {
                state.Stream.Write(')');
            }
            return true;
        }

        /// <summary>
        /// Formats a choice expression.
        /// </summary>
        /// <param name="element">The element to format.</param>
        /// <param name="state">The formatter state.</param>
        /// <returns>(already have the result, return immediately)</returns>
        protected internal override bool Compute(Choice element, FormatterState state)
        {
            bool conditionBraces = NeedsBraces(element.Condition, element, null);
            bool consequenceBraces = NeedsBraces(element.Consequence, element, null);
            bool alternativeBraces = NeedsBraces(element.Alternative, element, null);
            // The whole conditional is always wrapped in brackets, so it can sit inside any
            // operator without its precedence being checked. Its parts pass a null side and so are
            // bracketed only when they bind looser than -11.
            state.Stream.Write('(');
            if (conditionBraces)
            {
                state.Stream.Write('(');
            }
            Dispatch(element.Condition, state);
            if (conditionBraces)
            {
                state.Stream.Write(')');
            }
            state.Stream.Write(" ? ");
            if (consequenceBraces)
            {
                state.Stream.Write('(');
            }
            Dispatch(element.Consequence, state);
            if (consequenceBraces)
            {
                state.Stream.Write(')');
            }
            state.Stream.Write(" : ");
            if (alternativeBraces)
            {
                state.Stream.Write('(');
            }
            Dispatch(element.Alternative, state);
            if (alternativeBraces)
            {
                state.Stream.Write(')');
            }
            state.Stream.Write(')');
            return true;
        }

        /// <summary>
        /// Formats an constant reference.
        /// </summary>
        /// <param name="element">The element to format.</param>
        /// <param name="state">The formatter state.</param>
        /// <returns>(already have the result, return immediately)</returns>
        protected internal override bool Compute(ConstantReference element, FormatterState state)
        {
            state.Stream.Write(state.Names.GetName(typeof(ValueSymbol), element.Constant));
            return true;
        }

        /// <summary>
        /// Formats a derivative expression.
        /// </summary>
        /// <param name="element">The element to format.</param>
        /// <param name="state">The formatter state.</param>
        /// <returns>(already have the result, return immediately)</returns>
        protected internal override bool Compute(Derivative element, FormatterState state)
        {
            state.Stream.Write("der").Write('(');
            Dispatch(element.Variable, state);
            state.Stream.Write(')');
            return true;
        }

        /// <summary>
        /// Formats an empty option.
        /// </summary>
        /// <param name="element">The element to format.</param>
        /// <param name="state">The formatter state.</param>
        /// <returns>(already have the result, return immediately)</returns>
        protected internal override bool Compute(EmptyOption element, FormatterState state)
        {
            state.Stream.Write("none");
            return true;
        }

        /// <summary>
        /// Formats a function call.
        /// </summary>
        /// <param name="element">The element to format.</param>
        /// <param name="state">The formatter state.</param>
        /// <returns>(already have the result, return immediately)</returns>
        protected internal override bool Compute(FunctionCall element, FormatterState state)
        {
            state.Stream.Write(state.Names.GetName(typeof(FunctionSymbol), element.Function)).Write('(');
            var first = false;
            foreach (var p in element.Parameters)
            {
                if (first)
                {
                    state.Stream.Write(", ");
                }
                else
                {
                    first = true;
                }
                Dispatch(p, state);
            }
            state.Stream.Write(')');
            return true;
        }

        /// <summary>
        /// Formats an expression with a name.
        /// </summary>
        /// <param name="element">The element to format.</param>
        /// <param name="state">The formatter state.</param>
        /// <returns>(already have the result, return immediately)</returns>
        protected internal override bool Compute(NamedExpression element, FormatterState state)
        {
            state.Stream.Write('(');
            state.Stream.Write(element.Name);
            state.Stream.Write(": ");
            Dispatch(element.Expression, state);
            state.Stream.Write(')');
            return true;
        }

        /// <summary>
        /// Formats a nondeterministic expression.
        /// </summary>
        /// <param name="element">The element to format.</param>
        /// <param name="state">The formatter state.</param>
        /// <returns>(already have the result, return immediately)</returns>
        protected internal override bool Compute(Nondeterministic element, FormatterState state)
        {
            state.Stream.Write("any").Write('(');
            Dispatch(element.Variable, state);
            state.Stream.Write(", ");
            Dispatch(element.Constraint, state);
            state.Stream.Write(')');
            return true;
        }

        /// <summary>
        /// Formats a numeric value.
        /// </summary>
        /// <param name="element">The element to format.</param>
        /// <param name="state">The formatter state.</param>
        /// <returns>(already have the result, return immediately)</returns>
        protected internal override bool Compute(NumericValue element, FormatterState state)
        {
            string value = element.ToString();
            // A rational value such as "1/3" is bracketed, so that "2 * (1/3)" is not read as "(2
            // * 1) / 3" by a reader of the text.
            bool braces = value.IndexOf('/') >= 0;
            if (braces)
            {
                state.Stream.Write('(');
            }
            state.Stream.Write(value);
            if (braces)
            {
                state.Stream.Write(')');
            }
            return true;
        }

        /// <summary>
        /// Visits an option access.
        /// </summary>
        /// <param name="element">The element to format.</param>
        /// <param name="state">The formatter state.</param>
        /// <returns>(already have the result, return immediately)</returns>
        protected internal override bool Compute(OptionAccess element, FormatterState state)
        {
            Dispatch(element.Variable, state);
            state.Stream.Write('!');
            return true;
        }

        /// <summary>
        /// Formats an option value.
        /// </summary>
        /// <param name="element">The element to format.</param>
        /// <param name="state">The formatter state.</param>
        /// <returns>(already have the result, return immediately)</returns>
        protected internal override bool Compute(OptionValue element, FormatterState state)
        {
            state.Stream.Write("some").Write('(');
            Dispatch(element.Expression, state);
            state.Stream.Write(')');
            return true;
        }

        /// <summary>
        /// Formats a sampling expression.
        /// </summary>
        /// <param name="element">The element to format.</param>
        /// <param name="state">The formatter state.</param>
        /// <returns>(already have the result, return immediately)</returns>
        protected internal override bool Compute(SamplingExpression element, FormatterState state)
        {
            // Distributions are written by their own Name, not through the name set.
            // AssertUniqueNames has already pinned those names so no user symbol takes them.
            state.Stream.Write(element.Distribution.Name).Write('(');
            var first = false;
            foreach (var p in element.Parameters)
            {
                if (first)
                {
                    state.Stream.Write(", ");
                }
                else
                {
                    first = true;
                }
                Dispatch(p, state);
            }
            state.Stream.Write(')');
            return true;
        }

        /// <summary>
        /// Visits a datatype access.
        /// </summary>
        /// <param name="element">The element to format.</param>
        /// <param name="state">The formatter state.</param>
        /// <returns>(already have the result, return immediately)</returns>
        protected internal override bool Compute(DatatypeAccess element, FormatterState state)
        {
            Dispatch(element.Structure, state);
            state.Stream.Write('.');
            state.Stream.Write(element.MemberName);
            return true;
        }

        /// <summary>
        /// Formats a datatype value.
        /// </summary>
        /// <param name="element">The element to format.</param>
        /// <param name="state">The formatter state.</param>
        /// <returns>(already have the result, return immediately)</returns>
        protected internal override bool Compute(DatatypeValue element, FormatterState state)
        {
            state.Stream.Write(state.Names.GetName(typeof(Datatype), element.Datatype)).Write(" { ");
            var first = false;
            for (int i = 0; i < element.MemberValues.Length; ++i)
            {
                if (first)
                {
                    state.Stream.Write(", ");
                }
                else
                {
                    first = true;
                }
                state.Stream.Write(element.MemberValues[i].Member);
                state.Stream.Write(": ");
                Dispatch(element.MemberValues[i].Value, state);
            }
            state.Stream.Write(" }");
            return true;
        }

        /// <summary>
        /// Checks whether the specified unary operator is a property unary operator or just an arithmetic one.
        /// </summary>
        /// <param name="element">The operator.</param>
        /// <returns>true if this is a property operator, false otherwise</returns>
        private bool IsPropertyUnaryOperator(Expression element)
        {
            return element is ExistsPath || element is ForAllPaths;
        }

        /// <summary>
        /// Formats a unary mathematical operator.
        /// </summary>
        /// <param name="element">The element to format.</param>
        /// <param name="operatorString">The operator string to use.</param>
        /// <param name="state">The formatter state.</param>
        protected void ComputeUnaryOperator(UnaryOperator element, String operatorString, FormatterState state)
        {
            bool braces = NeedsBraces(element.Expression, element, false);
            state.Stream.Write(operatorString);
            // A space follows E or A only when the operand is not itself E or A, so "E A x" prints
            // as "EA x".
            if (IsPropertyUnaryOperator(element) && IsPropertyUnaryOperator(element.Expression) == false)
            {
                state.Stream.Write(' ');
            }
            if (braces)
            {
                state.Stream.Write('(');
            }
            Dispatch(element.Expression, state);
            if (braces)
            {
                state.Stream.Write(')');
            }
        }

        /// <summary>
        /// Visits a unary operator expression.
        /// </summary>
        /// <param name="element">The element to format.</param>
        /// <param name="state">The formatter state.</param>
        /// <returns>(already have the result, return immediately)</returns>
        protected internal override bool Compute(UnaryOperator element, FormatterState state)
        {
            ComputeUnaryOperator(element, element.ToString(), state);
            return true;
        }

        /// <summary>
        /// Formats an variable reference.
        /// </summary>
        /// <param name="element">The element to format.</param>
        /// <param name="state">The formatter state.</param>
        /// <returns>(already have the result, return immediately)</returns>
        protected internal override bool Compute(VariableReference element, FormatterState state)
        {
            state.Stream.Write(state.Names.GetName(typeof(ValueSymbol), element.Variable));
            return true;
        }
        #endregion
    }
}
