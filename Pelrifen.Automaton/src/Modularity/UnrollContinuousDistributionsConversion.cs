/*
 * Rewrites a network of stochastic hybrid automata so that sampling from continuous distributions
 * is unrolled per automaton by DistributionUnrolling, giving a model of the same formalism.
 * Convert first settles whether the model already meets the no-infinite-distributions restriction
 * and, if so, returns it unchanged. It rejects infinite-support sampling in initial-value
 * expressions. The parameters choose between a residual probability and user intervals; in
 * interval mode each named interval set is first made pairwise disjoint by MakeDisjoint. The new
 * model copies every network component except the automata composition and lists the extra
 * restriction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ComponentModel.Composition;
using System.ComponentModel;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton.Modularity
{
    /// <summary>
    /// A modular transformation to unroll continuous probability distributions
    /// from a network of stochastic hybrid automata.
    /// </summary>
    [Export( typeof( Pelrifen.Modularity.IComponent ) )]
    public sealed class UnrollContinuousDistributionsConversion : ModelConversion<NSHAModel, UnrollContinuousDistributionsConversion.ConversionParams>
    {
        /// <summary>
        /// Which of the two settings applies depends on UseIntervals, and IsValid checks only the
        /// one in use.
        /// </summary>
        [Serializable]
        public sealed class ConversionParams : ParameterObject
        {
            public ConversionParams()
            {
            }

            private bool useIntervals;

            [Description( "Use the specified abstraction intervals for continuous distributions instead of a residual probability computation.")]
            [Category(CategoryConversionParameters)]
            [Browsable(true)]
            public bool UseIntervals
            {
                get { return this.useIntervals; }
                set { this.useIntervals = value; }
            }

            private IDictionary<string, DoubleInterval[]> intervals;

            [Description("Abstraction intervals for continuous distributions.")]
            [Category(CategoryConversionParameters)]
            [Browsable(true)]
            public IDictionary<string, DoubleInterval[]> Intervals
            {
                get { return this.intervals; }
                set { this.intervals = value; }
            }

            private double residualProbability = 0.05;

            [Browsable(true)]
            [Category(CategoryConversionParameters)]
            [Description("The residual probability for interval abstraction.")]
            [DefaultValue(0.05)]
            public double ResidualProbability
            {
                get { return this.residualProbability; }
                set { this.residualProbability = value; }
            }

            /// <summary>
            /// Both parameter errors are reported even when base validation already failed, and the
            /// result is false if any check fails. Example: with UseIntervals false, a
            /// ResidualProbability of 0 or 1 fails while 0.05 passes. With UseIntervals true, a
            /// null Intervals fails whatever the probability.
            /// </summary>
            public override bool IsValid(LocationErrorHandler leh)
            {
                bool valid = base.IsValid(leh);

                bool parametersValid = true;

                if (!this.useIntervals && (this.residualProbability <= 0 || this.residualProbability >= 1))
                {
                    leh(string.Empty, "The residual probability must be in ]0, 1[.", Severity.Error);
                    parametersValid = false;
                }

                if (this.useIntervals && this.intervals == null)
                {
                    leh(string.Empty, "Intervals must be given when the residual probability computation is not used.", Severity.Error);
                    parametersValid = false;
                }

                return valid && parametersValid;
            }
        }

        public override Guid Id
        {
            get { return AutomatonComponents.UnrollContinuousDistributionsConversion; }
        }

        public override string Name
        {
            get { return "Unroll continuous distributions in NSHA"; }
        }

        public override Guid SourceFormalism
        {
            get { return AutomatonComponents.NSHAModellingFormalism; }
        }

        /// <summary>
        /// The input needs no restriction, because Convert runs the infinite-distribution check
        /// itself.
        /// </summary>
        public override IEnumerable<Guid> GetSourceRestrictions(IParameterObject conversionParameters)
        {
            return Enumerable.Empty<Guid>();
        }

        public override Guid TargetFormalism
        {
            get { return this.SourceFormalism; }
        }

        public override IEnumerable<Guid> GetTargetRestrictions(IParameterObject conversionParameters)
        {
            yield return AutomatonComponents.NoInfiniteDistributionsRestriction;
        }

        protected override string ConversionStatusString
        {
            get { return "Unrolling continuous probability distributions..."; }
        }

        protected override IModel[] Convert(ConversionParams conversionParameters, NSHAModel nstaModel, OperationState operationState, IErrorHandler errors)
        {
            ComponentErrorHandler ceh = errors.GetComponentErrorHandler(this.Id);
            LocationErrorHandler leh = errors.GetLocationErrorHandler(new DocumentLocation(nstaModel.OriginalDocument), this.Id);

            // Progress is split into two sub-states: index 0 covers the restriction check and
            // index 1 the unrolling.
            var subStates = operationState.Bind(1, 95);

            // The check runs only when the model does not already list the restriction. A null
            // result means it was cancelled or failed; its own messages go to
            // IgnoringErrorHandler, so only the generic error below is reported.
            if (!nstaModel.Restrictions.Contains(AutomatonComponents.NoInfiniteDistributionsRestriction))
            {
                if (nstaModel.Check((IModelRestriction)Components.Instance.GetRequired(AutomatonComponents.NoInfiniteDistributionsRestriction), subStates[0], IgnoringErrorHandler.Instance) == null)
                {
                    errors.Add(new Error(string.Empty, "An error occurred while searching for infinite-support probability distributions.", Severity.Error, new DocumentLocation(nstaModel.OriginalDocument), this.Id));
                    return null;
                }
            }
            else
            {
                subStates[0].Progress = 1;
                subStates[0].MarkCompleted();
            }

            // If the restriction is listed at this point, there is nothing to unroll, and the
            // input model is returned as the single result.
            if (nstaModel.Restrictions.Contains(AutomatonComponents.NoInfiniteDistributionsRestriction))
                return new IModel[] { nstaModel };

            // Collects the network-wide initial-states expression followed by each automaton's
            // own. Any sampling from a distribution without finite support in them is rejected,
            // with the error placed at the first such expression.
            var iv = new Expression[] { nstaModel.AutomataNetwork.InitialStatesRestriction.Expression }.Concat(nstaModel.AutomataNetwork.AutomataComposition.Automata.Select(ar => ar.Automaton.InitialStatesRestriction.Expression));
            var sss = iv.SelectMany(expr => expr.Descendants.OfType<SamplingExpression>().Where(se => !se.Distribution.IsFiniteSupport));

            if (sss.FirstOrDefault() != null)
            {
                errors.Add(new Error(string.Empty, "Infinite-support distributions in initial values of variables are not supported.", Severity.Error, sss.FirstOrDefault().Location, this.Id));
                return null;
            }

            errors.Add(new Error(string.Empty, "Sampling assignments based on infinite-support probability distributions are replaced by nondeterministic assignments, analysis results are only valid as upper/lower bounds for maximum/minimum reachability probabilities and expected-reward values.", Severity.Warning, new DocumentLocation(nstaModel.OriginalDocument), this.Id));

            // The new model gets the source restrictions with NoInfiniteDistributionsRestriction
            // appended at the end, matching what GetTargetRestrictions declares.
            var restrArr = nstaModel.Restrictions.ToArray();
            var newRestrictions = new Guid[restrArr.Length + 1];
            Array.Copy(restrArr, newRestrictions, restrArr.Length);
            newRestrictions[restrArr.Length] = AutomatonComponents.NoInfiniteDistributionsRestriction;

            // Stays null in residual-probability mode. In interval mode every key of Intervals
            // gets its disjoint version; IsValid rejects a null Intervals when UseIntervals is
            // set. The information message lists adjusted intervals only for keys whose array
            // MakeDisjoint changed.
            Dictionary<string, DoubleInterval[]> disjointIntervals = null;
            if (conversionParameters.UseIntervals)
            {
                disjointIntervals = new Dictionary<string, DoubleInterval[]>();

                foreach (string key in conversionParameters.Intervals.Keys)
                {
                    bool changed;
                    disjointIntervals.Add(key, MakeDisjoint(conversionParameters.Intervals[key], leh, out changed));
                    if (changed)
                        leh(string.Empty, "Adjusted intervals for \"" + key + "\" are: " + IntervalAbstractionTypeInfo.Instance.FormatValue(disjointIntervals[key], CultureInfo.InvariantCulture), Severity.Information);
                }
            }

            IModel newModel = null;
            // Each automaton is unrolled with either the disjoint intervals or the residual
            // probability. A null result from Transform ends the conversion with no model.
            var result = nstaModel.AutomataNetwork.AutomataComposition.Transform(
                (Automaton automaton) => conversionParameters.UseIntervals ?
                    DistributionUnrolling.UnrollContinuousDistributions(automaton, disjointIntervals, ceh) :
                    DistributionUnrolling.UnrollContinuousDistributions(automaton, conversionParameters.ResidualProbability, ceh), null);
            if (result == null)
                return null;

            // Everything from the source network is carried over unchanged except the automata
            // composition, which is replaced by the transformed one. The document, tags and the
            // extended restrictions come along too.
            newModel = new NSHAModel(new AutomataNetwork(nstaModel.AutomataNetwork.JaniVersion,
                nstaModel.AutomataNetwork.Name, nstaModel.AutomataNetwork.Metadata, nstaModel.AutomataNetwork.ModelType,
                nstaModel.AutomataNetwork.Features, nstaModel.AutomataNetwork.EdgeLabels, nstaModel.AutomataNetwork.Constants,
                nstaModel.AutomataNetwork.GlobalVariables, nstaModel.AutomataNetwork.InitialStatesRestriction,
                nstaModel.AutomataNetwork.Datatypes, nstaModel.AutomataNetwork.GlobalFunctions,
                nstaModel.AutomataNetwork.Properties,
                result, nstaModel.AutomataNetwork.Location), null,
                nstaModel.OriginalDocument, newRestrictions, nstaModel.Tags);

            subStates[1].Progress = 1;
            subStates[1].MarkCompleted();

            return new IModel[] { newModel };
        }

        // Checks for and splits up overlapping intervals, replacing
        // each group of overlapping intervals with disjoint intervals.
        private static DoubleInterval[] MakeDisjoint(DoubleInterval[] overlappingIntervals, LocationErrorHandler leh, out bool intervalsChanged)
        {
            // Empty intervals are dropped first, so they neither count as overlaps nor reach the
            // result.
            List<DoubleInterval> intervals = new List<DoubleInterval>(overlappingIntervals.Where(i => !i.IsEmpty));
            bool intervalChanged = false;
            bool restart = false;
            intervalsChanged = false;

            // Each pass compares every pair with i less than j. A pass is repeated while it
            // adjusted bounds or had to restart after a split, so the loop ends only after a pass
            // finds no overlap.
            do
            {
                intervalChanged = false;
                restart = false;
                for (int i = 0; i < intervals.Count && !restart; i++)
                {
                    for (int j = i + 1; j < intervals.Count && !restart; j++)
                    {
                        DoubleInterval ov = intervals[i] & intervals[j];
                        if (!ov.IsEmpty)
                        {
                            intervalsChanged = true;

                            int lower, upper;
                            // The interval with the smaller lower bound becomes lower; on equal
                            // lower bounds, i is taken as lower.
                            if (intervals[i].LowerBound <= intervals[j].LowerBound)
                            {
                                lower = i;
                                upper = j;
                            }
                            else
                            {
                                lower = j;
                                upper = i;
                            }

                            // Containment case: the outer interval is cut around the inner one,
                            // with inclusivity inverted at the cut points, so the three pieces
                            // cover the original span without sharing a point. Example: [0, 10]
                            // containing [2, 4] gives [0, 2), [2, 4] and (4, 10].
                            if (intervals[lower].UpperBound >= intervals[upper].UpperBound)
                            {
                                leh(string.Empty, "Abstraction interval " + intervals[upper].ToString(CultureInfo.InvariantCulture) +
                                    " is fully contained within " + intervals[lower].ToString(CultureInfo.InvariantCulture) + ", splitting intervals.", Severity.Warning);
                                DoubleInterval ov1 = new DoubleInterval(intervals[lower].LowerBound,
                                    new DoubleUpperBound(intervals[upper].LowerBound.Value, !intervals[upper].LowerBound.IsInclusive));
                                DoubleInterval ov2 = new DoubleInterval(
                                    new DoubleLowerBound(intervals[upper].UpperBound.Value, !intervals[upper].UpperBound.IsInclusive),
                                    intervals[lower].UpperBound);
                                // The list has changed and indices have shifted, so the scan
                                // restarts from the first pair instead of going on with stale
                                // indices.
                                intervals[lower] = ov1;
                                intervals.Add(ov2);
                                // A piece can be empty; for example, [0, 10] containing [0, 4]
                                // yields [0, 0), which is removed here.
                                intervals.RemoveAll(x => x.IsEmpty);
                                restart = true;
                            }
                            else
                            {
                                leh(string.Empty, "Abstraction intervals " + intervals[lower].ToString(CultureInfo.InvariantCulture) +
                                    " and " + intervals[upper].ToString(CultureInfo.InvariantCulture) + " overlap, adjusting bounds.", Severity.Warning);
                                // Partial overlap: both intervals are cut at the middle of their
                                // intersection. Lower keeps its upper inclusivity, and upper gets
                                // the opposite. Example: [0, 6] and [4, 10] overlap on [4, 6], so
                                // the midpoint 5 gives [0, 5] and (5, 10].
                                double ovm = (ov.UpperBound.Value + ov.LowerBound.Value) / 2;
                                intervals[lower] = new DoubleInterval(intervals[lower].LowerBound,
                                    new DoubleUpperBound(ovm, intervals[lower].UpperBound.IsInclusive));
                                // This reads the already updated lower interval, whose upper
                                // inclusivity is the original one, so the shared cut point ends up
                                // in exactly one of the two intervals.
                                intervals[upper] = new DoubleInterval(
                                    new DoubleLowerBound(ovm, !intervals[lower].UpperBound.IsInclusive),
                                    intervals[upper].UpperBound);
                                intervalChanged = true;
                            }
                        }
                    }
                }
            } while (intervalChanged || restart);

            // The result is ordered by the value of each lower bound only; inclusivity plays no
            // part in the ordering.
            intervals.Sort((i1, i2) => i1.LowerBound.Value.CompareTo(i2.LowerBound.Value));
            return intervals.ToArray();
        }
    }
}
