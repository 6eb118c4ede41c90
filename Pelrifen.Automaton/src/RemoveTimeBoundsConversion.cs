/*
 * Replaces the time bounds in an NSHA model's properties with comparisons against one added global
 * clock variable, leaving the path operators without time bounds. Convert runs a single
 * TimeBoundTransformer over each property in turn. After each call it collects whether a clock
 * comparison was generated, whether any is open, whether any compares with a non-integer bound and
 * whether an error was reported. If any property reported an error, no model is produced.
 * Otherwise the clock is added as a global variable that starts at 0, the restrictions the new
 * comparisons break are removed, and the no-time-bounds restriction is added.
 */
namespace Pelrifen.Automaton
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Linq;

    using Pelrifen.Expressions;
    using Pelrifen.Modularity;

    [Export(typeof(IComponent))]
    public sealed class RemoveTimeBoundsConversion
        : ModelConversion<NSHAModel>
    {
        public override Guid Id => AutomatonComponents.RemoveTimeBoundsConversion;

        public override string Name => "Conversion of time bounds in properties to an explicit global clock";

        public override Guid SourceFormalism => AutomatonComponents.NSHAModellingFormalism;

        override public IEnumerable<Guid> GetSourceRestrictions(IParameterObject conversionParameters)
        {
            return Enumerable.Empty<Guid>();
        }

        public override Guid TargetFormalism => AutomatonComponents.NSHAModellingFormalism;

        public override IEnumerable<Guid> GetTargetRestrictions(IParameterObject conversionParameters)
        {
            return Enumerable.Empty<Guid>();
        }

        /// <summary>
        /// Expression rewriter that moves the time bounds of path operators, and the time instants
        /// of expected values, into comparisons with the global clock. Its state lives in fields,
        /// so one instance handles one expression at a time. isNested marks that an enclosing
        /// operator already had its bound rewritten, and isOddNumberOfNegations tracks whether the
        /// current node sits under an odd count of BooleanNot nodes.
        /// </summary>
        sealed class TimeBoundTransformer
            : ExpressionTransformer
        {
            /// <summary>
            /// Error callback for this component; it is called with an empty first argument, a
            /// message, a severity and the location of the offending bound.
            /// </summary>
            private readonly ComponentErrorHandler ceh;
            private readonly VariableSymbol globalClock;
            private bool isNested = false;
            private bool hasError = false;
            /// <summary>
            /// Flipped on entering and again on leaving every BooleanNot, so it is true exactly
            /// when the current node is under an odd number of negations.
            /// </summary>
            private bool isOddNumberOfNegations = false;
            private bool needsGlobalClock = false;
            /// <summary>
            /// Set when a generated comparison is open in effect: a strict one outside negations,
            /// or a closed one or an equality under an odd number of negations, because negating
            /// global_time &lt;= 5 gives global_time &gt; 5.
            /// </summary>
            private bool addedOpenClockConstraint = false;
            /// <summary>
            /// Set when a bound's type is not assignable to the integer type, for example a bound
            /// of 2.5.
            /// </summary>
            private bool addedNonIntegerClockConstraint = false;

            public TimeBoundTransformer(VariableSymbol globalClock, ComponentErrorHandler ceh)
            {
                if (globalClock == null)
                    throw new ArgumentNullException("globalClock");
                if (ceh == null)
                    throw new ArgumentNullException("ceh");

                this.globalClock = globalClock;
                this.ceh = ceh;
            }

            public Expression TransformTimeBounds(Expression element)
            {
                // Every flag is reset, so the properties read after this call describe only this
                // expression, even though Convert reuses one transformer for all properties.
                this.isNested = false;
                this.hasError = false;
                this.isOddNumberOfNegations = false;
                this.needsGlobalClock = false;
                this.addedOpenClockConstraint = false;
                this.addedNonIntegerClockConstraint = false;
                return this.DoTransform(element);
            }

            /// <summary>
            /// Conjoins the given constraint with one clock comparison per end of the interval,
            /// using strict operators for exclusive ends. For [2,5] and φ it yields (φ &amp;&amp;
            /// global_time &gt;= 2) &amp;&amp; global_time &lt;= 5. A missing end adds nothing, so
            /// an interval with neither end returns existingConstraint unchanged.
            /// </summary>
            private Expression TransformTimeBound(ExpressionInterval bound, Expression existingConstraint = null)
            {
                var constraint = existingConstraint;
                if (bound.Lower != null)
                    constraint = this.TransformTimeBound(bound.Lower, bound.IsLowerInclusive ? ComparisonOperator.GreaterEqual : ComparisonOperator.Greater, constraint);
                if (bound.Upper != null)
                    constraint = this.TransformTimeBound(bound.Upper, bound.IsUpperInclusive ? ComparisonOperator.LessEqual : ComparisonOperator.Less, constraint);
                return constraint;
            }

            /// <summary>
            /// Builds the condition that the clock lies outside the interval, with the negated
            /// lower end and the negated upper end joined by or. That condition is joined to
            /// existingConstraint with and, or with or when disjunction is set. For inclusive [2,5]
            /// with disjunction it yields φ || (global_time &lt; 2 || global_time &gt; 5); an
            /// exclusive end is negated to &lt;= or &gt;= instead.
            /// </summary>
            private Expression TransformAndNegateTimeBound(ExpressionInterval bound, Expression existingConstraint = null, bool disjunction = false)
            {
                Expression timeBoundConstraint = null;
                if (bound.Lower != null)
                    timeBoundConstraint = this.TransformTimeBound(bound.Lower, bound.IsLowerInclusive ? ComparisonOperator.Less : ComparisonOperator.LessEqual);
                if (bound.Upper != null)
                    timeBoundConstraint = this.TransformTimeBound(bound.Upper, bound.IsUpperInclusive ? ComparisonOperator.Greater : ComparisonOperator.GreaterEqual, timeBoundConstraint, true);
                if (existingConstraint != null)
                {
                    if (!disjunction)
                        return new BooleanAnd(existingConstraint, timeBoundConstraint);
                    else
                        return new BooleanOr(existingConstraint, timeBoundConstraint);
                }
                else return timeBoundConstraint;
            }

            private Expression TransformTimeBound(Expression bound, ComparisonOperator comparison, Expression existingConstraint = null, bool disjunction = false)
            {
                // Any generated comparison means the clock has to be added to the network's global
                // variables.
                this.needsGlobalClock = true;
                // Under an odd number of negations the comparison ends up negated, so the closed
                // operators and equality count as open; otherwise the strict operators and
                // inequality do.
                if (this.isOddNumberOfNegations)
                    this.addedOpenClockConstraint |= comparison == ComparisonOperator.GreaterEqual || comparison == ComparisonOperator.LessEqual || comparison == ComparisonOperator.Equal;
                else
                    this.addedOpenClockConstraint |= comparison == ComparisonOperator.Greater || comparison == ComparisonOperator.Less || comparison == ComparisonOperator.Unequal;
                if (!IntegerType.Instance.IsAssignableFrom(bound.Type))
                    this.addedNonIntegerClockConstraint = true;
                // The clock is always the left operand, giving global_time op bound, placed at the
                // bound's source location.
                var timeBoundConstraint = Comparison.Create(new VariableReference(this.globalClock, bound.Location), bound, comparison, bound.Location);
                if (existingConstraint != null)
                {
                    if (!disjunction)
                        return new BooleanAnd(existingConstraint, timeBoundConstraint);
                    else
                        return new BooleanOr(existingConstraint, timeBoundConstraint);
                }
                else return timeBoundConstraint;
            }

            protected override Expression Transform(ExpectedValue element)
            {
                // A time instant met inside an operator whose bound was already rewritten is
                // reported as unsupported. hasError makes Convert drop the whole result, and
                // traversal still continues so that later problems are reported too.
                if (this.isNested && element.TimeInstant != null)
                {
                    this.hasError = true;
                    this.ceh(string.Empty, "Nested time bounds or time instants are not supported.", Severity.Error, element.TimeInstant.Location);
                }
                return base.Transform(element);
            }

            protected override Expression Transform(PathOperator element)
            {
                // The same check applies to path operators whose bounds are not the whole real
                // line. The error points at the lower bound, or at the upper one when there is no
                // lower bound.
                if (this.isNested && !element.TimeBounds.IsRealLine)
                {
                    this.hasError = true;
                    this.ceh(string.Empty, "Nested time bounds or time instants are not supported.", Severity.Error, (element.TimeBounds.Lower ?? element.TimeBounds.Upper).Location);
                }
                return base.Transform(element);
            }

            protected override Expression Traverse(Always element)
            {
                // isNested is saved and restored in finally, so only the operands of a rewritten
                // operator count as nested, even if traversal throws.
                var oldIsNested = this.isNested;
                if (!element.TimeBounds.IsRealLine)
                {
                    this.isNested = true;
                    // G[l,u] φ becomes G(φ || global_time < l || global_time > u), so φ only has
                    // to hold while the clock is inside the interval. For example, G[0,10] φ gives
                    // G(φ || (global_time < 0 || global_time > 10)).
                    var timeBoundConstraint = this.TransformAndNegateTimeBound(element.TimeBounds, element.Expression, true);
                    // The rebuilt node carries RealLine as its time bounds, so the bound now lives
                    // only in the clock constraint.
                    element = new Always(
                        timeBoundConstraint,
                        element.StepBounds, ExpressionInterval.RealLine,
                        element.RewardBounds, element.Location);
                }

                try
                {
                    return base.Traverse(element);
                }
                finally
                {
                    this.isNested = oldIsNested;
                }
            }

            protected override Expression Traverse(Eventually element)
            {
                var oldIsNested = this.isNested;
                if (!element.TimeBounds.IsRealLine)
                {
                    this.isNested = true;
                    // With an upper end, F[l,u] φ becomes (global_time <= u) U (φ && global_time
                    // >= l), so φ must be reached before the clock passes u. F[2,5] φ gives
                    // (global_time <= 5) U (φ && global_time >= 2); with no lower end the right
                    // operand is φ alone.
                    if (element.TimeBounds.Upper != null)
                    {
                        var lower = this.TransformTimeBound(new ExpressionInterval(element.TimeBounds.Lower, element.TimeBounds.IsLowerInclusive, null, false), element.Expression);
                        var upper = this.TransformTimeBound(new ExpressionInterval(null, false, element.TimeBounds.Upper, element.TimeBounds.IsUpperInclusive));
                        var timeBoundConstraint = new Until(upper, lower, element.StepBounds, ExpressionInterval.RealLine, element.RewardBounds, element.Location);
                        // This branch returns directly, so it restores isNested itself rather than
                        // reaching the finally below.
                        try
                        {
                            return base.Traverse(timeBoundConstraint);
                        }
                        finally
                        {
                            this.isNested = oldIsNested;
                        }
                    }
                    else
                    {
                        // With only a lower end, F[l,∞) φ becomes F(φ && global_time >= l).
                        var timeBoundConstraint = this.TransformTimeBound(element.TimeBounds, element.Expression);
                        element = new Eventually(
                            timeBoundConstraint,
                            element.StepBounds, ExpressionInterval.RealLine,
                            element.RewardBounds, element.Location);
                    }
                }

                try
                {
                    return base.Traverse(element);
                }
                finally
                {
                    this.isNested = oldIsNested;
                }
            }

            /// <summary>
            /// For an expected value with a time instant, the target states become TargetStates ||
            /// global_time == instant, or just the equality when there are no target states. The
            /// element is then rebuilt without its time instant, and wasTimeBounded tells the
            /// caller whether this happened.
            /// </summary>
            private Expression TraverseExpectedValue(ExpectedValue element, out bool wasTimeBounded)
            {
                // An element without a time instant is returned unchanged and counts as not
                // bounded.
                if (element.TimeInstant == null)
                {
                    wasTimeBounded = false;
                    return element;
                }

                wasTimeBounded = true;
                var timeBoundConstraint = this.TransformTimeBound(element.TimeInstant, ComparisonOperator.Equal, element.TargetStates, true);
                return element.Reconstruct(element.Expression, element.Accumulation, timeBoundConstraint, element.StepInstant, null, element.RewardInstants, element.Location);
            }

            protected override Expression Traverse(MaximumExpectedValue element)
            {
                var oldIsNested = this.isNested;
                element = (MaximumExpectedValue)this.TraverseExpectedValue(element, out var wasTimeBounded);
                // The element counts as nested only when its own time instant was rewritten; any
                // bound or instant inside it is then reported as unsupported.
                if (wasTimeBounded)
                    this.isNested = true;
                try
                {
                    return base.Traverse(element);
                }
                finally
                {
                    this.isNested = oldIsNested;
                }
            }

            protected override Expression Traverse(MinimumExpectedValue element)
            {
                var oldIsNested = this.isNested;
                element = (MinimumExpectedValue)this.TraverseExpectedValue(element, out var wasTimeBounded);
                if (wasTimeBounded)
                    this.isNested = true;
                try
                {
                    return base.Traverse(element);
                }
                finally
                {
                    this.isNested = oldIsNested;
                }
            }

            protected override Expression Traverse(BooleanNot element)
            {
                // The parity is flipped for the operand and flipped back in finally, so sibling
                // nodes see the parity of the enclosing context.
                this.isOddNumberOfNegations = !this.isOddNumberOfNegations;
                try
                {
                    return base.Traverse(element);
                }
                finally
                {
                    this.isOddNumberOfNegations = !this.isOddNumberOfNegations;
                }
            }

            protected override Expression Traverse(Release element)
            {
                var oldIsNested = this.isNested;
                if (!element.TimeBounds.IsRealLine)
                {
                    this.isNested = true;
                    // For inclusive ends, φ R[l,u] ψ becomes (φ && global_time >= l && global_time
                    // <= u) R (ψ || global_time < l || global_time > u). The left side thus counts
                    // only inside the interval, and ψ is required only there.
                    var leftTimeBound = this.TransformTimeBound(element.TimeBounds, element.Left);
                    var rightTimeBound = this.TransformAndNegateTimeBound(element.TimeBounds, element.Right, true);
                    element = new Release(leftTimeBound, rightTimeBound, element.StepBounds, ExpressionInterval.RealLine, element.RewardBounds, element.Location);
                }

                try
                {
                    return base.Traverse(element);
                }
                finally
                {
                    this.isNested = oldIsNested;
                }
            }

            protected override Expression Traverse(Until element)
            {
                var oldIsNested = this.isNested;
                if (!element.TimeBounds.IsRealLine)
                {
                    this.isNested = true;
                    // φ U[l,u] ψ becomes (φ && global_time <= u) U (ψ && global_time >= l): the
                    // left side carries only the upper end and the right side only the lower end.
                    // For example, φ U[3,7] ψ gives (φ && global_time <= 7) U (ψ && global_time >=
                    // 3).
                    var leftTimeBound = this.TransformTimeBound(new ExpressionInterval(null, false, element.TimeBounds.Upper, element.TimeBounds.IsUpperInclusive), element.Left);
                    var rightTimeBound = this.TransformTimeBound(new ExpressionInterval(element.TimeBounds.Lower, element.TimeBounds.IsLowerInclusive, null, false), element.Right);
                    element = new Until(leftTimeBound, rightTimeBound, element.StepBounds, ExpressionInterval.RealLine, element.RewardBounds, element.Location);
                }

                try
                {
                    return base.Traverse(element);
                }
                finally
                {
                    this.isNested = oldIsNested;
                }
            }

            protected override Expression Traverse(WeakUntil element)
            {
                var oldIsNested = this.isNested;
                if (!element.TimeBounds.IsRealLine)
                {
                    this.isNested = true;
                    // For inclusive ends, φ W[l,u] ψ becomes (φ || global_time < l || global_time
                    // > u) W (ψ && global_time >= l && global_time <= u). φ is therefore only
                    // required while the clock is inside the interval.
                    var leftTimeBound = this.TransformAndNegateTimeBound(element.TimeBounds, element.Left, true);
                    var rightTimeBound = this.TransformTimeBound(element.TimeBounds, element.Right);
                    element = new WeakUntil(leftTimeBound, rightTimeBound, element.StepBounds, ExpressionInterval.RealLine, element.RewardBounds, element.Location);
                }

                try
                {
                    return base.Traverse(element);
                }
                finally
                {
                    this.isNested = oldIsNested;
                }
            }

            public bool HasError => this.hasError;

            public bool NeedsGlobalClock => needsGlobalClock;

            public bool AddedOpenClockConstraint => this.addedOpenClockConstraint;

            public bool AddedNonIntegerClockConstraint => this.addedNonIntegerClockConstraint;
        }

        protected override IModel[] Convert(NSHAModel source, OperationState operationState, IErrorHandler errors)
        {
            var needsGlobalClock = false;
            var addedOpenClockConstraint = false;
            var addedNonIntegerClockConstraint = false;
            // One clock symbol is shared by every property; it is only added to the network when
            // some property needed it.
            var globalClock = new VariableSymbol("global_time", ClockType.Instance, false, source.AutomataNetwork.Location);
            var hasError = false;
            // One transformer serves all properties. TransformTimeBounds resets its flags, so they
            // are read right after each call and ORed into the totals above.
            TimeBoundTransformer tbt = new TimeBoundTransformer(globalClock, errors.GetComponentErrorHandler(this.Id));

            // transform the time bounds in the properties
            var newProperties = new Property[source.AutomataNetwork.Properties.Length];
            // Properties keep their name, location and comment; only the expression is replaced,
            // at the same index.
            for (int i = 0; i < newProperties.Length; ++i)
            {
                var oldProp = source.AutomataNetwork.Properties[i];
                var newCondition = tbt.TransformTimeBounds(oldProp.Expression);
                hasError |= tbt.HasError;
                needsGlobalClock |= tbt.NeedsGlobalClock;
                addedOpenClockConstraint |= tbt.AddedOpenClockConstraint;
                addedNonIntegerClockConstraint |= tbt.AddedNonIntegerClockConstraint;
                newProperties[i] = new Property(oldProp.Name, newCondition, oldProp.Location, oldProp.Comment);
            }

            // The check runs after the loop, so every property is visited and all unsupported
            // nesting is reported before the conversion returns null.
            if (hasError)
                return null;

            // Add global clock, initialise to 0, if required
            VariableSymbol[] globalVars = needsGlobalClock ? source.AutomataNetwork.GlobalVariables.Append(globalClock).ToArray() : source.AutomataNetwork.GlobalVariables;
            // With the clock added, the initial-state restriction becomes old && global_time == 0,
            // keeping its source location and comment; without the clock it is reused as is.
            var initialState = needsGlobalClock 
                ? new CommentedExpression(new BooleanAnd(source.AutomataNetwork.InitialStatesRestriction.Expression, new Equal(new VariableReference(globalClock, globalClock.Location), new NumericValue(0, globalClock.Location), globalClock.Location), source.AutomataNetwork.InitialStatesRestriction.SourceLocation), source.AutomataNetwork.InitialStatesRestriction.SourceLocation, source.AutomataNetwork.InitialStatesRestriction.Comment) 
                : source.AutomataNetwork.InitialStatesRestriction;

            // All other parts of the network are taken over from the source; only the global
            // variables, the initial-state restriction and the properties change.
            var newAutomataNetwork = new AutomataNetwork(
                source.AutomataNetwork.JaniVersion, source.AutomataNetwork.Name, source.AutomataNetwork.Metadata, source.AutomataNetwork.ModelType, 
                source.AutomataNetwork.Features, source.AutomataNetwork.EdgeLabels, source.AutomataNetwork.Constants, globalVars, initialState, source.AutomataNetwork.Datatypes, source.AutomataNetwork.GlobalFunctions,
                newProperties, 
                source.AutomataNetwork.AutomataComposition, source.AutomataNetwork.Location);

            // restrictions that no longer hold after adding the global clock constraints are removed
            var newRestrictions = source.Restrictions
                .Where(g => !(
                    (needsGlobalClock && g == AutomatonComponents.NoClockVariablesRestriction) ||
                    (addedOpenClockConstraint && g == AutomatonComponents.NoOpenClockConstraintsRestriction) ||
                    (addedNonIntegerClockConstraint && g == AutomatonComponents.OnlyIntegerClockConstraintsRestriction)
                    ))
                .Concat(new[] { AutomatonComponents.NoTimeBoundsRestriction })
                .ToArray();

            // The restriction set was filtered above. For example, a single property using G[0,10]
            // φ with integer bounds drops no-clock-variables and, through its strict comparisons,
            // no-open-clock-constraints, but keeps only-integer-clock-constraints; no-time-bounds
            // is appended in every case.
            var newNstaModel = new NSHAModel(newAutomataNetwork, null, source.OriginalDocument, newRestrictions,
                source.Tags);

            operationState.Progress = 1.0f;
            return new IModel[] { newNstaModel };
        }
    }
}
