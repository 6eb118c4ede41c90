using System;


namespace Pelrifen.Expressions
{
    /// <summary>
    /// Provides a mechanism for the alteration to different kinds of specification expressions through the application of the visitor pattern.
    /// </summary>
    public abstract class ExpressionTransformer
    {
        #region Instance Members

        /// <summary>
        /// Transforms a supplied <see cref="Expression"/> based upon the current state of this <see cref="ExpressionTransformer"/>.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected Expression DoTransform(Expression element)
        {
            return DispatchTraverse(element);
        }


        /// <summary>
        /// Dispatches the <see cref="Traverse(Expression)"/> method for the supplied expression.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        /// <remarks>Used to dispatch specification expressions and their associated sub- expressions.</remarks>
        protected virtual Expression DispatchTraverse(Expression element)
        {
            // Double dispatch: the node's AcceptTraverse picks the Traverse overload for its own
            // runtime type, so each Traverse method receives its exact node kind. An override here
            // sees every sub-expression before it is traversed, including those reached through
            // the ref-flag overload below.
            return element.AcceptTraverse(this);
        }


        /// <summary>
        /// Traverses the supplied specification element and managages the supplied Boolean value as necessary.
        /// </summary>
        /// <param name="element">The expression to be traversed</param>
        /// <param name="changed">
        /// A Boolean value that stores whether or not the supplied
        /// <paramref name="element"/> was changed.
        /// </param>
        /// <returns>The re- created expression</returns>
        protected Expression DispatchTraverse(Expression element, ref bool changed)
        {
            // The ref overload exists so a parent can visit several children in turn and learn
            // afterwards whether any of them came back different. The flag is only ever set to
            // true and never reset here, so one changed child marks the parent as changed whatever
            // the later children return.
            var recreatedElement = DispatchTraverse(element);
            // Change is judged by reference identity, not by value. A transform that returns a new
            // but equal node still counts as a change and forces the parent to be rebuilt;
            // returning the same instance is the only way to report "unchanged".
            if (!ReferenceEquals(recreatedElement, element))
            {
                changed = true;
            }
            return recreatedElement;
        }


        /// <summary>
        /// Dispatches the <see cref="Transform(Expression)"/> method for the supplied expression.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        /// <remarks>Used to dispatch potentially traversed specification expressions.</remarks>
        protected virtual Expression DispatchTransform(Expression element)
        {
            // Called only after a node's children have been traversed and the node has been
            // rebuilt if needed, so the Transform overloads always see a node whose
            // sub-expressions have already been rewritten (bottom-up order).
            return element.AcceptTransform(this);
        }


        /// <summary>
        /// Traverses the supplied <see cref="Addition"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(Addition element)
        {
            bool changed = false;
            var  left = DispatchTraverse(element.Left, ref changed);
            var  right = DispatchTraverse(element.Right, ref changed);

            // The pattern shared by every composite Traverse: when no child changed, the original
            // instance is passed on and no allocation happens, so identical subtrees stay shared
            // with the input tree. Only a node with a changed child gets a new instance, and it
            // keeps the original Location.
            return DispatchTransform(changed ? new Addition(left, right, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="BooleanAnd"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(BooleanAnd element)
        {
            bool changed = false;
            var  left = DispatchTraverse(element.Left, ref changed);
            var  right = DispatchTraverse(element.Right, ref changed);

            return DispatchTransform(changed ? new BooleanAnd(left, right, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="BooleanOr"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(BooleanOr element)
        {
            bool changed = false;
            var  left = DispatchTraverse(element.Left, ref changed);
            var  right = DispatchTraverse(element.Right, ref changed);

            return DispatchTransform(changed ? new BooleanOr(left, right, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="Equal"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(Equal element)
        {
            bool changed = false;
            var  left = DispatchTraverse(element.Left, ref changed);
            var  right = DispatchTraverse(element.Right, ref changed);

            return DispatchTransform(changed ? new Equal(left, right, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="NotEqual"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(NotEqual element)
        {
            bool changed = false;
            var  left = DispatchTraverse(element.Left, ref changed);
            var  right = DispatchTraverse(element.Right, ref changed);

            return DispatchTransform(changed ? new NotEqual(left, right, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="LessThan"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(LessThan element)
        {
            bool changed = false;
            var  left = DispatchTraverse(element.Left, ref changed);
            var  right = DispatchTraverse(element.Right, ref changed);

            return DispatchTransform(changed ? new LessThan(left, right, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="GreaterThan"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(GreaterThan element)
        {
            bool changed = false;
            var  left = DispatchTraverse(element.Left, ref changed);
            var  right = DispatchTraverse(element.Right, ref changed);

            return DispatchTransform(changed ? new GreaterThan(left, right, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="GreaterThanOrEqual"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(GreaterThanOrEqual element)
        {
            bool changed = false;
            var  left = DispatchTraverse(element.Left, ref changed);
            var  right = DispatchTraverse(element.Right, ref changed);

            return DispatchTransform(changed ? new GreaterThanOrEqual(left, right, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="LessThanOrEqual"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(LessThanOrEqual element)
        {
            bool changed = false;
            var  left = DispatchTraverse(element.Left, ref changed);
            var  right = DispatchTraverse(element.Right, ref changed);

            return DispatchTransform(changed ? new LessThanOrEqual(left, right, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="Division"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(Division element)
        {
            bool changed = false;
            var  left = DispatchTraverse(element.Left, ref changed);
            var  right = DispatchTraverse(element.Right, ref changed);

            return DispatchTransform(changed ? new Division(left, right, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="Modulo"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(Modulo element)
        {
            bool changed = false;
            var  left = DispatchTraverse(element.Left, ref changed);
            var  right = DispatchTraverse(element.Right, ref changed);

            return DispatchTransform(changed ? new Modulo(left, right, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="Multiplication"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(Multiplication element)
        {
            bool changed = false;
            var  left = DispatchTraverse(element.Left, ref changed);
            var  right = DispatchTraverse(element.Right, ref changed);

            return DispatchTransform(changed ? new Multiplication(left, right, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="Subtraction"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(Subtraction element)
        {
            bool changed = false;
            var  left = DispatchTraverse(element.Left, ref changed);
            var  right = DispatchTraverse(element.Right, ref changed);

            return DispatchTransform(changed ? new Subtraction(left, right, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="BooleanNot"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(BooleanNot element)
        {
            bool changed = false;
            var  expression = DispatchTraverse(element.Expression, ref changed);

            return DispatchTransform(changed ? new BooleanNot(expression, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="UnaryMinus"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(UnaryMinus element)
        {
            bool changed = false;
            var  expression = DispatchTraverse(element.Expression, ref changed);

            return DispatchTransform(changed ? new UnaryMinus(expression, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="IntegerCast"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(IntegerCast element)
        {
            bool changed = false;
            var  expression = DispatchTraverse(element.Expression, ref changed);

            return DispatchTransform(changed ? new IntegerCast(expression, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="ExpressionInterval"/> element.
        /// </summary>
        /// <param name="interval"></param>
        /// <returns></returns>
        protected virtual ExpressionInterval Traverse(ExpressionInterval interval, ref bool changed)
        {
            // A separate flag is kept so the interval can decide for itself whether to rebuild. It
            // is then merged into the caller's flag, which may already be true because of earlier
            // siblings.
            var recreatedChanged = false;

            // Either bound may be absent, for an open-ended interval, so a null bound is carried
            // through as null without being dispatched. Both bounds still write to the same flag,
            // so a change to either one rebuilds the interval.
            var lowerRecreation = interval.Lower is null ? null : DispatchTraverse(interval.Lower, ref recreatedChanged);
            var upperRecreation = interval.Upper is null ? null : DispatchTraverse(interval.Upper, ref recreatedChanged);

            // The merge uses OR, never assignment, so an unchanged interval cannot clear a change
            // already recorded by the caller's earlier children.
            changed |= recreatedChanged;
            if (!recreatedChanged)
            {
                return interval;
            }
            // The inclusivity flags are copied over unchanged because a transformer can only
            // rewrite the bound expressions, not whether the bounds are open or closed.
            return new ExpressionInterval(lowerRecreation, interval.IsLowerInclusive, upperRecreation, interval.IsUpperInclusive);
        }

        /// <summary>
        /// Traverses the supplied <see cref="PathOperator.RewardBound"/> element.
        /// </summary>
        /// <param name="bound"></param>
        /// <returns></returns>
        protected virtual PathOperator.RewardBound Traverse(PathOperator.RewardBound bound, ref bool changed)
        {
            // Same local-flag pattern as the interval overload: the reward bound is rebuilt only
            // when its own expression or its interval changed, and the result is then merged into
            // the caller's flag.
            var recreatedChanged = false;

            var expressionRecreation = DispatchTraverse(bound.Expression, ref recreatedChanged);
            // Bounds is passed to the interval overload without a null check, so a reward bound is
            // expected always to carry an interval.
            var boundsRecreation = Traverse(bound.Bounds, ref recreatedChanged);

            changed |= recreatedChanged;
            if (!recreatedChanged)
            {
                return bound;
            }
            // Accumulation is not an expression and is copied over as it stands.
            return new PathOperator.RewardBound(expressionRecreation, bound.Accumulation, boundsRecreation, bound.Location);
        }

        /// <summary>
        /// Traverses the supplied <see cref="ExpectedValue.RewardInstant"/> element.
        /// </summary>
        /// <param name="instant"></param>
        /// <returns></returns>
        protected virtual ExpectedValue.RewardInstant Traverse(ExpectedValue.RewardInstant instant, ref bool changed)
        {
            // Same local-flag pattern as the reward bound; both Expression and Instant are
            // dispatched without null checks, so both are expected to be present.
            var recreatedChanged = false;

            var expressionRecreation = DispatchTraverse(instant.Expression, ref recreatedChanged);
            var instantRecreation = DispatchTraverse(instant.Instant, ref recreatedChanged);

            changed |= recreatedChanged;
            if (!recreatedChanged)
            {
                return instant;
            }
            // Accumulation is copied over as it stands; only the two expressions can be rewritten.
            return new ExpectedValue.RewardInstant(expressionRecreation, instant.Accumulation, instantRecreation, instant.Location);
        }


        /// <summary>
        /// Traverses the supplied <see cref="Always"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(Always element)
        {
            var changed = false;
            var expression = DispatchTraverse(element.Expression, ref changed);
            // StepBounds and TimeBounds go to the interval overload, which reads Lower and Upper
            // without a null check on the interval itself, so these members are expected to be
            // non-null intervals even when unbounded.
            var stepBounds = Traverse(element.StepBounds, ref changed);
            var timeBounds = Traverse(element.TimeBounds, ref changed);

            // Array.ConvertAll always allocates a new array, even when nothing changed. The new
            // array is only used if the flag is true; otherwise the original node and its own
            // array are kept. An empty RewardBounds gives an empty array and leaves the flag
            // alone.
            var rewardBounds = Array.ConvertAll(element.RewardBounds, bound => Traverse(bound, ref changed));

            return DispatchTransform(changed ? new Always(expression, stepBounds, timeBounds, rewardBounds, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="DeadlockStatePredicate"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(DeadlockStatePredicate element)
        {
            // A leaf node with no sub-expressions: it goes straight to the transform step, so a
            // derived class can still replace it through the Transform hooks.
            return DispatchTransform(element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="Eventually"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(Eventually element)
        {
            var changed = false;
            var expression = DispatchTraverse(element.Expression, ref changed);
            var stepBounds = Traverse(element.StepBounds, ref changed);
            var timeBounds = Traverse(element.TimeBounds, ref changed);

            var rewardBounds = Array.ConvertAll(element.RewardBounds, bound => Traverse(bound, ref changed));

            return DispatchTransform(changed ? new Eventually(expression, stepBounds, timeBounds, rewardBounds, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="ExistsPath"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(ExistsPath element)
        {
            bool changed = false;
            var  expression = DispatchTraverse(element.Expression, ref changed);

            return DispatchTransform(changed ? new ExistsPath(expression, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="ForAllPaths"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(ForAllPaths element)
        {
            bool changed = false;
            var  expression = DispatchTraverse(element.Expression, ref changed);

            return DispatchTransform(changed ? new ForAllPaths(expression, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="InitialStatePredicate"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(InitialStatePredicate element)
        {
            return DispatchTransform(element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="MaximumExpectedValue"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(MaximumExpectedValue element)
        {
            var changed = false;
            var expression = DispatchTraverse(element.Expression, ref changed);
            // TargetStates, StepInstant and TimeInstant are optional, and null stays null. Unlike
            // the interval bounds, they are plain expressions and are dispatched directly.
            var targetStates = element.TargetStates is null ? null : DispatchTraverse(element.TargetStates, ref changed);
            var stepInstant = element.StepInstant is null ? null : DispatchTraverse(element.StepInstant, ref changed);
            var timeInstant = element.TimeInstant is null ? null : DispatchTraverse(element.TimeInstant, ref changed);

            // The lambda captures changed by reference, so a change in any single reward instant
            // marks the whole expected-value node as changed.
            var rewardInstants = Array.ConvertAll(element.RewardInstants, bound => Traverse(bound, ref changed));

            // Accumulation is not traversed and passes through as it stands. The argument order
            // here must match the constructor, where Accumulation sits between the expression and
            // the target states.
            return DispatchTransform(changed ? new MaximumExpectedValue(expression, element.Accumulation, targetStates, stepInstant, timeInstant, rewardInstants, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="MaximumProbabilityValue"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(MaximumProbabilityValue element)
        {
            bool changed = false;
            var  expression = DispatchTraverse(element.Expression, ref changed);

            return DispatchTransform(changed ? new MaximumProbabilityValue(expression, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="MaximumSteadyStateValue"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(MaximumSteadyStateValue element)
        {
            bool changed = false;
            var  expression = DispatchTraverse(element.Expression, ref changed);

            // Accumulation is copied over; only the inner expression can be rewritten.
            return DispatchTransform(changed ? new MaximumSteadyStateValue(expression, element.Accumulation, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="MinimumExpectedValue"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(MinimumExpectedValue element)
        {
            var changed = false;
            var expression = DispatchTraverse(element.Expression, ref changed);
            var targetStates = element.TargetStates is null ? null : DispatchTraverse(element.TargetStates, ref changed);
            var stepInstant = element.StepInstant is null ? null : DispatchTraverse(element.StepInstant, ref changed);
            var timeInstant = element.TimeInstant is null ? null : DispatchTraverse(element.TimeInstant, ref changed);

            var rewardInstants = Array.ConvertAll(element.RewardInstants, bound => Traverse(bound, ref changed));

            return DispatchTransform(changed ? new MinimumExpectedValue(expression, element.Accumulation, targetStates, stepInstant, timeInstant, rewardInstants, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="MinimumProbabilityValue"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(MinimumProbabilityValue element)
        {
            bool changed = false;
            var  expression = DispatchTraverse(element.Expression, ref changed);

            return DispatchTransform(changed ? new MinimumProbabilityValue(expression, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="MinimumSteadyStateValue"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(MinimumSteadyStateValue element)
        {
            bool changed = false;
            var  expression = DispatchTraverse(element.Expression, ref changed);

            return DispatchTransform(changed ? new MinimumSteadyStateValue(expression, element.Accumulation, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="PropertyFilter"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(PropertyFilter element)
        {
            var changed = false;
            var values = DispatchTraverse(element.Values, ref changed);
            var states = DispatchTraverse(element.States, ref changed);

            // Function is not an expression and is copied over; Values and States are both
            // traversed without null checks.
            return DispatchTransform(changed ? new PropertyFilter(element.Function, values, states, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="Until"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(Until element)
        {
            bool changed = false;
            var  left = DispatchTraverse(element.Left, ref changed);
            var  right = DispatchTraverse(element.Right, ref changed);
            // For the binary path operators both operands are traversed before the bounds, so all
            // sub-expressions are visited left to right, then bounds, then reward bounds.
            var  stepBounds = Traverse(element.StepBounds, ref changed);
            var  timeBounds = Traverse(element.TimeBounds, ref changed);

            var rewardBounds = Array.ConvertAll(element.RewardBounds, bound => Traverse(bound, ref changed));

            return DispatchTransform(changed ? new Until(left, right, stepBounds, timeBounds, rewardBounds, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="Release"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(Release element)
        {
            bool changed = false;
            var  left = DispatchTraverse(element.Left, ref changed);
            var  right = DispatchTraverse(element.Right, ref changed);
            var  stepBounds = Traverse(element.StepBounds, ref changed);
            var  timeBounds = Traverse(element.TimeBounds, ref changed);

            var rewardBounds = Array.ConvertAll(element.RewardBounds, bound => Traverse(bound, ref changed));

            return DispatchTransform(changed ? new Release(left, right, stepBounds, timeBounds, rewardBounds, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="TimelockStatePredicate"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(TimelockStatePredicate element)
        {
            return DispatchTransform(element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="WeakUntil"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(WeakUntil element)
        {
            bool changed = false;
            var  left = DispatchTraverse(element.Left, ref changed);
            var  right = DispatchTraverse(element.Right, ref changed);
            var  stepBounds = Traverse(element.StepBounds, ref changed);
            var  timeBounds = Traverse(element.TimeBounds, ref changed);

            var rewardBounds = Array.ConvertAll(element.RewardBounds, bound => Traverse(bound, ref changed));

            return DispatchTransform(changed ? new WeakUntil(left, right, stepBounds, timeBounds, rewardBounds, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="ArrayAccess"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(ArrayAccess element)
        {
            bool changed = false;
            // The cast requires the rewritten array part to still be an LValue. A transform that
            // replaces an array reference with a non-LValue expression throws InvalidCastException
            // here, and the throw happens even if nothing else changed.
            var  array = (LValue)DispatchTraverse(element.Array, ref changed);
            var  indexer = DispatchTraverse(element.Indexer, ref changed);

            return DispatchTransform(changed ? new ArrayAccess(array, indexer, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="ArrayValue"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(ArrayValue element)
        {
            var changed = false;
            // Every element is visited, and a change in any one of them rebuilds the whole array
            // literal. An empty Elements array leaves the node unchanged.
            var elements = Array.ConvertAll(element.Elements, elem => DispatchTraverse(elem, ref changed));

            return DispatchTransform(changed ? new ArrayValue(elements, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="ArrayConstructor"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(ArrayConstructor element)
        {
            bool changed = false;
            // The bound variable must survive rewriting as a VariableReference or the cast throws.
            // Transforms that replace variable references must therefore handle this position.
            var  variable = (VariableReference)DispatchTraverse(element.Variable, ref changed);
            var  length = DispatchTraverse(element.Length, ref changed);
            var  expression = DispatchTraverse(element.Expression, ref changed);

            return DispatchTransform(changed ? new ArrayConstructor(variable, length, expression, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="BooleanValue"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(BooleanValue element)
        {
            return DispatchTransform(element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="Choice"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(Choice element)
        {
            bool changed = false;
            var  condition = DispatchTraverse(element.Condition, ref changed);
            var  consequence = DispatchTraverse(element.Consequence, ref changed);
            var  alternative = DispatchTraverse(element.Alternative, ref changed);

            return DispatchTransform(changed ? new Choice(condition, consequence, alternative, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="ConstantReference"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(ConstantReference element)
        {
            return DispatchTransform(element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="ConstantValue"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(ConstantValue element)
        {
            return DispatchTransform(element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="DatatypeAccess"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(DatatypeAccess element)
        {
            var changed = false;
            // The rewritten structure must remain an LValue; MemberName is a name, not an
            // expression, and is never rewritten.
            var structure = (LValue)DispatchTraverse(element.Structure, ref changed);

            return DispatchTransform(changed ? new DatatypeAccess(structure, element.MemberName, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="DatatypeValue"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(DatatypeValue element)
        {
            var changed = false;
            // A new DatatypeMemberValue wrapper is built for every member on each visit, but these
            // wrappers are thrown away unless some value changed, in which case the original node
            // is kept. Member is copied over; only the value is rewritten.
            var memberValues = Array.ConvertAll(element.MemberValues, mv => new DatatypeMemberValue(mv.Member, DispatchTraverse(mv.Value, ref changed)));

            return DispatchTransform(changed ? new DatatypeValue(element.Datatype, memberValues, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="Derivative"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(Derivative element)
        {
            var changed = false;
            // The derivative's variable must stay a VariableReference after rewriting, or the cast
            // throws.
            var variable = (VariableReference)DispatchTraverse(element.Variable, ref changed);

            return DispatchTransform(changed ? new Derivative(variable, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="EmptyOption"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(EmptyOption element)
        {
            return DispatchTransform(element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="FunctionCall"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(FunctionCall element)
        {
            var changed = false;
            // Function is not traversed and is copied over; only the arguments are rewritten. A
            // call with no parameters is returned unchanged.
            var parameters = Array.ConvertAll(element.Parameters, param => DispatchTraverse(param, ref changed));

            return DispatchTransform(changed ? new FunctionCall(element.Function, parameters, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="NamedExpression"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(NamedExpression element)
        {
            bool changed = false;
            var  expression = DispatchTraverse(element.Expression, ref changed);

            // Name is preserved; only the inner expression is rewritten.
            return DispatchTransform(changed ? new NamedExpression(element.Name, expression, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="Nondeterministic"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(Nondeterministic element)
        {
            bool changed = false;
            // The variable must stay a VariableReference; the constraint can be any expression.
            var  variable = (VariableReference)DispatchTraverse(element.Variable, ref changed);
            var  constraint = DispatchTraverse(element.Constraint, ref changed);

            return DispatchTransform(changed ? new Nondeterministic(variable, constraint, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="NumericValue"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(NumericValue element)
        {
            return DispatchTransform(element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="OptionAccess"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(OptionAccess element)
        {
            bool changed = false;
            // The option's variable must stay an LValue after rewriting.
            var  variable = (LValue)DispatchTraverse(element.Variable, ref changed);

            return DispatchTransform(changed ? new OptionAccess(variable, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="OptionValue"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(OptionValue element)
        {
            bool changed = false;
            var  expression = DispatchTraverse(element.Expression, ref changed);

            return DispatchTransform(changed ? new OptionValue(expression, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="SamplingExpression"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(SamplingExpression element)
        {
            var changed = false;
            var parameters = Array.ConvertAll(element.Parameters, param => DispatchTraverse(param, ref changed));

            // Distribution is copied over; only the parameter expressions are rewritten.
            return DispatchTransform(changed ? new SamplingExpression(element.Distribution, parameters, element.Location) : element);
        }


        /// <summary>
        /// Traverses the supplied <see cref="VariableReference"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Traverse(VariableReference element)
        {
            return DispatchTransform(element);
        }


        /// <summary>
        /// Transforms the supplied <see cref="Expression"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(Expression element)
        {
            // The root of every fallback chain: each specific Transform overload casts up one
            // level and calls the next, ending here as identity. Overriding this one method
            // therefore affects every node kind that has no nearer override.
            return element;
        }


        /// <summary>
        /// Transforms the supplied <see cref="Always"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(Always element)
        {
            // Each cast picks the overload for the parent type at compile time. Changing a cast
            // target changes which hooks a derived class sees for this kind, for example Always →
            // UnaryPathOperator → PathOperator → Expression.
            return Transform((UnaryPathOperator)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="BinaryPathOperator"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(BinaryPathOperator element)
        {
            return Transform((PathOperator)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="DeadlockStatePredicate"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(DeadlockStatePredicate element)
        {
            return Transform((StatePredicate)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="Eventually"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(Eventually element)
        {
            return Transform((UnaryPathOperator)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="ExistsPath"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(ExistsPath element)
        {
            return Transform((BooleanUnaryOperator)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="ExpectedValue"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(ExpectedValue element)
        {
            // ExpectedValue skips any intermediate operator level and falls straight to
            // Expression, so a UnaryOperator override never sees expected-value nodes.
            return Transform((Expression)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="ForAllPaths"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(ForAllPaths element)
        {
            return Transform((BooleanUnaryOperator)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="InitialStatePredicate"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(InitialStatePredicate element)
        {
            return Transform((StatePredicate)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="MaximumExpectedValue"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(MaximumExpectedValue element)
        {
            return Transform((ExpectedValue)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="MaximumProbabilityValue"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(MaximumProbabilityValue element)
        {
            return Transform((ProbabilityValue)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="MaximumSteadyStateValue"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(MaximumSteadyStateValue element)
        {
            return Transform((SteadyStateValue)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="MinimumExpectedValue"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(MinimumExpectedValue element)
        {
            return Transform((ExpectedValue)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="MinimumProbabilityValue"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(MinimumProbabilityValue element)
        {
            return Transform((ProbabilityValue)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="MinimumSteadyStateValue"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(MinimumSteadyStateValue element)
        {
            return Transform((SteadyStateValue)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="Multiplication"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(Multiplication element)
        {
            return Transform((NumericBinaryOperator)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="PathOperator"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(PathOperator element)
        {
            return Transform((Expression)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="ProbabilityValue"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(ProbabilityValue element)
        {
            // Probability values fall back through UnaryOperator, so an override of
            // Transform(UnaryOperator) also receives minimum and maximum probability nodes, not
            // just arithmetic and Boolean unary operators.
            return Transform((UnaryOperator)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="PropertyFilter"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(PropertyFilter element)
        {
            return Transform((Expression)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="Release"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(Release element)
        {
            return Transform((BinaryPathOperator)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="StatePredicate"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(StatePredicate element)
        {
            return Transform((Expression)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="SteadyStateValue"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(SteadyStateValue element)
        {
            return Transform((Expression)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="TimelockStatePredicate"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(TimelockStatePredicate element)
        {
            return Transform((StatePredicate)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="UnaryPathOperator"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(UnaryPathOperator element)
        {
            return Transform((PathOperator)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="Until"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(Until element)
        {
            return Transform((BinaryPathOperator)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="WeakUntil"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(WeakUntil element)
        {
            return Transform((BinaryPathOperator)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="Addition"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(Addition element)
        {
            return Transform((NumericBinaryOperator)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="ArrayAccess"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(ArrayAccess element)
        {
            return Transform((LValue)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="ArrayConstructor"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(ArrayConstructor element)
        {
            return Transform((Expression)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="ArrayValue"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(ArrayValue element)
        {
            // ArrayValue falls back through LValue, as do OptionValue and DatatypeValue, so an
            // LValue override also sees these literal values.
            return Transform((LValue)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="BinaryOperator"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(BinaryOperator element)
        {
            return Transform((Expression)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="BooleanAnd"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(BooleanAnd element)
        {
            return Transform((BooleanBinaryOperator)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="BooleanBinaryOperator"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(BooleanBinaryOperator element)
        {
            return Transform((BinaryOperator)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="BooleanNot"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(BooleanNot element)
        {
            return Transform((BooleanUnaryOperator)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="BooleanOr"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(BooleanOr element)
        {
            return Transform((BooleanBinaryOperator)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="BooleanUnaryOperator"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(BooleanUnaryOperator element)
        {
            // ExistsPath and ForAllPaths reach UnaryOperator through this Boolean level, so an
            // override here also sees path quantifiers, not just BooleanNot.
            return Transform((UnaryOperator)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="BooleanValue"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(BooleanValue element)
        {
            return Transform((Expression)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="IntegerCast"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(IntegerCast element)
        {
            return Transform((UnaryOperator)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="Choice"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(Choice element)
        {
            return Transform((Expression)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="Comparison"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(Comparison element)
        {
            return Transform((BinaryOperator)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="ConstantReference"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(ConstantReference element)
        {
            return Transform((Expression)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="ConstantValue"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(ConstantValue element)
        {
            return Transform((Expression)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="Derivative"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(Derivative element)
        {
            return Transform((Expression)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="Division"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(Division element)
        {
            return Transform((NumericBinaryOperator)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="EmptyOption"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(EmptyOption element)
        {
            return Transform((Expression)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="Equal"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(Equal element)
        {
            // Equality comparisons go Equal/NotEqual → EqualityComparison → Comparison →
            // BinaryOperator → Expression; ordering comparisons go through NumericalComparison
            // instead.
            return Transform((EqualityComparison)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="EqualityComparison"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(EqualityComparison element)
        {
            return Transform((Comparison)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="FunctionCall"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(FunctionCall element)
        {
            return Transform((Expression)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="GreaterThan"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(GreaterThan element)
        {
            return Transform((NumericalComparison)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="GreaterThanOrEqual"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(GreaterThanOrEqual element)
        {
            return Transform((NumericalComparison)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="LessThan"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(LessThan element)
        {
            return Transform((NumericalComparison)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="LessThanOrEqual"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(LessThanOrEqual element)
        {
            return Transform((NumericalComparison)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="LValue"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(LValue element)
        {
            return Transform((Expression)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="Modulo"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(Modulo element)
        {
            return Transform((NumericBinaryOperator)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="NamedExpression"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(NamedExpression element)
        {
            return Transform((Expression)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="Nondeterministic"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(Nondeterministic element)
        {
            return Transform((Expression)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="NotEqual"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(NotEqual element)
        {
            return Transform((EqualityComparison)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="NumericalComparison"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(NumericalComparison element)
        {
            return Transform((Comparison)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="NumericBinaryOperator"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(NumericBinaryOperator element)
        {
            return Transform((BinaryOperator)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="NumericValue"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(NumericValue element)
        {
            return Transform((Expression)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="OptionAccess"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(OptionAccess element)
        {
            return Transform((LValue)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="OptionValue"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(OptionValue element)
        {
            return Transform((LValue)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="SamplingExpression"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(SamplingExpression element)
        {
            return Transform((Expression)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="DatatypeAccess"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(DatatypeAccess element)
        {
            return Transform((LValue)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="DatatypeValue"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(DatatypeValue element)
        {
            return Transform((LValue)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="Subtraction"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(Subtraction element)
        {
            return Transform((NumericBinaryOperator)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="UnaryMinus"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(UnaryMinus element)
        {
            return Transform((UnaryOperator)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="UnaryOperator"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(UnaryOperator element)
        {
            return Transform((Expression)element);
        }

        /// <summary>
        /// Transforms the supplied <see cref="VariableReference"/> element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        protected internal virtual Expression Transform(VariableReference element)
        {
            return Transform((LValue)element);
        }
        #endregion
    }
}
