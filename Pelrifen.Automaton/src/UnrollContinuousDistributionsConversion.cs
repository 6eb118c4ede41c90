/*
 * Replaces sampling from infinite-support probability distributions in an NSHA model with
 * nondeterministic choices over intervals, applying DistributionUnrolling to each automaton.
 * Convert skips models that already carry the no-infinite-distributions restriction, rejects
 * models whose initial-state restrictions sample from such distributions, and warns that results
 * become bounds. MakeDisjoint first normalises any user-supplied abstraction intervals into
 * sorted, non-overlapping arrays, keyed by the same names as in ConversionParams.Intervals. The
 * rebuilt model shares everything but the automata composition with the input and adds the
 * restriction to its list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using System.ComponentModel;

namespace Pelrifen.Automaton
{
    /// <summary>
    /// Conversion of an NSHA to its equivalent by replacing infinite probability distributions with nondeterministic assignments, results of analysis
    /// hold as upper bounds for maximum and lower bounds for minimum values.
    /// </summary>
    public sealed class UnrollContinuousDistributionsConversion : ModelConversion<NSHAModel, UnrollContinuousDistributionsConversion.ConversionParams>
    {
        /// <inheritdoc/>
        public override Guid Id
        {
            get { return AutomatonComponents.UnrollContinuousDistributionsConversion; }
        }

        /// <inheritdoc/>
        public override string Name
        {
            get { return "Unroll continuous distributions in NSHA"; }
        }

        /// <inheritdoc/>
        public override Guid SourceFormalism
        {
            get { return AutomatonComponents.NSHAModellingFormalism; }
        }

        /// <inheritdoc/>
        public override IEnumerable<Guid> GetSourceRestrictions(IParameterObject conversionParameters)
        {
            return Enumerable.Empty<Guid>();
        }

        /// <inheritdoc/>
        public override Guid TargetFormalism
        {
            get { return this.SourceFormalism; }
        }

        /// <inheritdoc/>
        public override IEnumerable<Guid> GetTargetRestrictions(IParameterObject conversionParameters)
        {
            yield return AutomatonComponents.NoInfiniteDistributionsRestriction;
        }

        /// <inheritdoc/>
        protected override String ConversionStatusString
        {
            get { return "Unrolling continuous probability distributions..."; }
        }

        /// <inheritdoc/>
        protected override IModel[] Convert(ConversionParams conversionParameters, NSHAModel nstaModel, OperationState operationState, IErrorHandler errors)
        {
            var ceh = errors.GetComponentErrorHandler(this.Id);
            var leh = errors.GetLocationErrorHandler(new DocumentLocation(nstaModel.OriginalDocument), this.Id);


            // Sub-state 0 covers the restriction check and sub-state 1 covers the unrolling.
            var opStates = operationState.Bind(1, 95);
            if (!nstaModel.Restrictions.Contains(AutomatonComponents.NoInfiniteDistributionsRestriction))
            {
                // The check reports into IgnoringErrorHandler, so its findings stay hidden. A
                // false result only means distributions must be unrolled, while null means the
                // check could not finish and aborts the conversion.
                if (nstaModel.Check(Components.GetRequired<IModelRestriction>(AutomatonComponents.NoInfiniteDistributionsRestriction), opStates[0], IgnoringErrorHandler.Instance) == null)
                {
                    errors.Add(new Error(String.Empty,
                        "An error occurred while searching for infinite-support probability distributions.", Severity.Error, new DocumentLocation(nstaModel.OriginalDocument), this.Id));
                    return null;
                }
            }
            else
            {
                // The check is skipped when the restriction is already listed, so its sub-state is
                // completed directly.
                opStates[0].Progress = 1.0f;
                opStates[0].MarkCompleted();
            }

            // Such a model has nothing to unroll and is returned unchanged as the single result.
            if (nstaModel.Restrictions.Contains(AutomatonComponents.NoInfiniteDistributionsRestriction))
            {
                return new IModel[] { nstaModel };
            }

            // Gathers the network-level initial-states restriction and each automaton's own, then
            // picks the first sampling expression whose distribution lacks finite support. Only
            // that one is reported, and no model is produced.
            var ivWithInfSampl = new Expression[] { nstaModel.AutomataNetwork.InitialStatesRestriction.Expression }
                .Concat(nstaModel.AutomataNetwork.AutomataComposition.Automata.Select(ar => ar.Automaton.InitialStatesRestriction.Expression))
                .SelectMany(iv => iv.Descendants.OfType<SamplingExpression>()
                                      .Where(se => !se.Distribution.IsFiniteSupport)).FirstOrDefault();
            if (ivWithInfSampl != null)
            {
                errors.Add(new Error(String.Empty, "Infinite-support distributions in initial values of variables are not supported.", Severity.Error, ivWithInfSampl.Location, this.Id));
                return null;
            }

            errors.Add(new Error(String.Empty, "Sampling assignments based on infinite-support probability distributions are replaced by nondeterministic assignments, analysis results are only valid as upper/lower bounds for maximum/minimum reachability probabilities and expected-reward values.", Severity.Warning, new DocumentLocation(nstaModel.OriginalDocument), this.Id));
            // Models that already list the restriction returned earlier, so the appended entry is
            // never a duplicate. Working on a copy keeps the input's array unchanged.
            var newRestrictions = nstaModel.Restrictions.ToArray();
            Array.Resize(ref newRestrictions, newRestrictions.Length + 1);
            newRestrictions[newRestrictions.Length - 1] = AutomatonComponents.NoInfiniteDistributionsRestriction;

            // Stays null when no explicit intervals are given, whether Intervals is null or empty;
            // DistributionUnrolling then receives null.
            Dictionary<string, DoubleInterval[]> disjointIntervals = null;
            if (conversionParameters.Intervals != null && conversionParameters.Intervals.Count() > 0)
            {
                disjointIntervals = new Dictionary<string, DoubleInterval[]>();
                foreach (string dname in conversionParameters.Intervals.Keys)
                {
                    // Each named interval array is made disjoint on its own. MakeDisjoint raises
                    // the warnings about individual overlaps, and the adjusted result is echoed as
                    // information only if something changed.
                    disjointIntervals.Add(dname, MakeDisjoint(conversionParameters.Intervals[dname], leh, out bool changed));
                    if (changed)
                    {
                        leh.Invoke(String.Empty, "Adjusted intervals for \"" + dname + "\" are: " + IntervalAbstractionTypeInfo.Instance.FormatValue(disjointIntervals[dname], CultureInfo.InvariantCulture), Severity.Information);
                    }
                }
            }
            IModel ret = null;

            // Both probabilities are passed through as given, possibly null;
            // ConversionParams.IsValid restricts non-null values to lie strictly between 0 and 1.
            AutomataComposition newComp = nstaModel.AutomataNetwork.AutomataComposition
                .Transform(automaton => DistributionUnrolling.UnrollContinuousDistributions(
                    automaton,
                    disjointIntervals,
                    conversionParameters.IntervalProbability,
                    conversionParameters.ResidualProbability,
                    ceh), null);
            // A null composition ends the conversion with no result.
            if (newComp == null)
            {
                return null;
            }

            // Only the automata composition and the restriction list differ from the input network
            // and model.
            ret = new NSHAModel(
                new AutomataNetwork(
                nstaModel.AutomataNetwork.JaniVersion,
                nstaModel.AutomataNetwork.Name,
                nstaModel.AutomataNetwork.Metadata,
                nstaModel.AutomataNetwork.ModelType,
                nstaModel.AutomataNetwork.Features,
                nstaModel.AutomataNetwork.EdgeLabels,
                nstaModel.AutomataNetwork.Constants,
                nstaModel.AutomataNetwork.GlobalVariables,
                nstaModel.AutomataNetwork.InitialStatesRestriction,
                nstaModel.AutomataNetwork.Datatypes,
                nstaModel.AutomataNetwork.GlobalFunctions,
                nstaModel.AutomataNetwork.Properties,
                newComp,
                nstaModel.AutomataNetwork.Location),
                null,
                nstaModel.OriginalDocument,
                newRestrictions,
                nstaModel.Tags);
            
            opStates[1].Progress = 1.0f;
            opStates[1].MarkCompleted();
            return new IModel[] { ret };
        }

        /// <summary>
        /// Turns possibly overlapping intervals into a disjoint set sorted by lower bound, dropping
        /// empty ones up front. Each pair is intersected. A contained interval splits its container
        /// around itself, while a partial overlap is resolved by moving both bounds to the middle
        /// of the overlap. intervalsChanged reports whether any overlap was found. The input array
        /// is not modified, because a new list is built from it.
        /// </summary>
        private static DoubleInterval[] MakeDisjoint(DoubleInterval[] overlappingIntervals, LocationErrorHandler leh, out Boolean intervalsChanged)
        {
            List<DoubleInterval> allIntervals = new List<DoubleInterval>(overlappingIntervals.Where(i => !i.IsEmpty));
            intervalsChanged = false;

        outer:
            while (true)
            {
                bool changed;
                do
                {
                    changed = false;
                    for (int j = 0; j < allIntervals.Count; ++j)
                    {
                        for (int k = j + 1; k < allIntervals.Count; ++k)
                        {
                            // The & operator yields the intersection of the two intervals; an
                            // empty intersection means this pair needs no change.
                            DoubleInterval ovl = allIntervals[j] & allIntervals[k];
                            if (!ovl.IsEmpty)
                            {
                                intervalsChanged = true;

                                int lower, upper;
                                // The interval with the smaller lower bound becomes the lower one;
                                // when the lower bound values are equal, j is chosen.
                                if (allIntervals[j].LowerBound <= allIntervals[k].LowerBound)
                                {
                                    lower = j; upper = k;
                                }
                                else
                                {
                                    lower = k; upper = j;
                                }

                                // Containment case. For example, [0,10] and [2,4] give split1
                                // [0,2) and split2 (4,10], and the inner [2,4] is kept, so the
                                // list becomes [0,2), [2,4], (4,10]. The split bounds flip the
                                // inclusiveness of the inner interval's bounds, so the pieces
                                // neither overlap nor leave a gap.
                                if (allIntervals[lower].UpperBound >= allIntervals[upper].UpperBound)
                                {
                                    leh.Invoke(String.Empty,
                        "Abstraction interval " + allIntervals[upper].ToString(CultureInfo.InvariantCulture) + " is fully contained within " + allIntervals[lower].ToString(CultureInfo.InvariantCulture) + ", splitting intervals.",
                                        Severity.Warning);

                                    var split1 = new DoubleInterval(allIntervals[lower].LowerBound, new DoubleUpperBound(allIntervals[upper].LowerBound.Value, !allIntervals[upper].LowerBound.IsInclusive));
                                    var split2 = new DoubleInterval(new DoubleLowerBound(allIntervals[upper].UpperBound.Value, !allIntervals[upper].UpperBound.IsInclusive), allIntervals[lower].UpperBound);
                                    if (!split2.IsEmpty)
                                    {
                                        // split2 is appended before the lower interval is removed
                                        // or replaced. Appending only extends the end of the list,
                                        // so the lower index stays valid for the next step.
                                        allIntervals.Add(split2);
                                    }
                                    if (split1.IsEmpty)
                                    {
                                        allIntervals.RemoveAt(lower);
                                    }
                                    else
                                    {
                                        allIntervals[lower] = split1;
                                    }

                                    // The list has changed, so the scan restarts from the beginning
                                    // instead of continuing with shifted indices.
                                    goto outer; // sic!
                                }
                                else
                                {
                                    leh.Invoke(String.Empty,
                        "Abstraction intervals " + allIntervals[lower].ToString(CultureInfo.InvariantCulture) + " and " + allIntervals[upper].ToString(CultureInfo.InvariantCulture) + " overlap, adjusting bounds.",
                                        Severity.Warning);
                                    // bring the two left intervals together at the middle of the overlapping interval
                                    double mid = (ovl.UpperBound.Value + ovl.LowerBound.Value) / 2;
                                    // Example: [0,3] and [2,5] overlap in [2,3], so mid is 2.5;
                                    // the lower interval becomes [0,2.5] and the upper one
                                    // (2.5,5].
                                    allIntervals[lower] = new DoubleInterval(allIntervals[lower].LowerBound, new DoubleUpperBound(mid, allIntervals[lower].UpperBound.IsInclusive));
                                    // This reads the already replaced lower interval, whose upper
                                    // inclusiveness is unchanged, and negates it so that the
                                    // midpoint belongs to exactly one of the two intervals.
                                    allIntervals[upper] = new DoubleInterval(new DoubleLowerBound(mid, !allIntervals[lower].UpperBound.IsInclusive), allIntervals[upper].UpperBound);

                                    // A partial overlap does not restart the scan. Instead, the
                                    // do-while repeats the full pair scan until a pass finds no
                                    // overlap.
                                    changed = true;
                                }
                            }
                        }
                    }

                } while (changed);
                // Reached only after a pass without any overlap; the enclosing loop exists only as
                // the target of the goto restart.
                break;
            }

            // Sorting compares only the numeric lower bound and ignores whether it is inclusive.
            allIntervals.Sort((i1, i2) => i1.LowerBound.Value.CompareTo(i2.LowerBound.Value));
            return allIntervals.ToArray();
        }

        /// <summary>
        /// Conversion parameters for an <see cref="UnrollContinuousDistributionsConversion"/>.
        /// </summary>
        [Serializable]
        public sealed class ConversionParams : ParameterObject
        {
            /// <summary>
            /// Keys are matched by name, and Convert makes each array disjoint before it is used.
            /// </summary>
            private IDictionary<String, DoubleInterval[]> intervals;
            private Double? residualProbability, intervalProbability;

            /// <inheritdoc/>
            [Browsable(true), Category(""), Description("Explicit abstraction intervals for continuous distributions.")]
            public IDictionary<String, DoubleInterval[]> Intervals { get => intervals; set => intervals = value; }

            /// <inheritdoc/>
            [Browsable(true), Category(""), Description("The residual probability for automatic interval abstraction of continuous distributions. If not specified, use the per-interval probability for each open-ended interval.")]
            [DefaultValue(0.05)]
            public Double? ResidualProbability { get => residualProbability; set => residualProbability = value; }

            /// <inheritdoc/>
            [Browsable(true), Category(""), Description("The per-interval probability for automatic interval abstraction of continuous distributions. If not specified, generate intervals of width 1 with integer bounds.")]
            [DefaultValue(0.05)]
            public Double? IntervalProbability { get => intervalProbability; set => intervalProbability = value; }

            /// <inheritdoc/>
            public override bool IsValid(LocationErrorHandler leh)
            {
                bool ret = base.IsValid(leh);

                bool allRight = true;
                // Null means unspecified and is accepted. A value must lie strictly between 0 and
                // 1, so 0.05 passes while 0 or 1 is rejected.
                if (residualProbability != null && (residualProbability <= 0 || residualProbability >= 1))
                {
                    leh.Invoke(String.Empty, "The residual probability must be in ]0, 1[.", Severity.Error);
                    allRight = false;
                }

                // The same open-range rule applies as for the residual probability.
                if (intervalProbability != null && (intervalProbability <= 0 || intervalProbability >= 1))
                {
                    leh.Invoke(String.Empty, "The per-interval probability must be in ]0, 1[.", Severity.Error);
                    allRight = false;
                }

                // The non-short-circuit & combines the base validation with both range checks;
                // each failing check has already reported its error.
                return ret & allRight;
            }
        }
    }
}
