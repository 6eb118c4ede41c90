/*
 * Bounds the probability of reaching target states within a time bound, on a state space that
 * mixes Markovian states (which have exit rates) with probabilistic states (which choose among
 * transitions), resolving that choice towards a maximum or a minimum. AddSwitchStep stores a
 * SwitchStepConfiguration on the task. Calculate builds a SwitchStepRun, which holds raw views
 * into the state space until it is disposed. Run allocates the work buffers, partitions and orders
 * the states, then advances time in steps. Each step fixes a strategy, computes Poisson-weighted
 * discrete values, searches for how long that strategy stays within the error budget, and folds
 * the result back into reachVal. The returned interval is the value of state 0, widened by the
 * accumulated error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;

using Pelrifen.Expressions;
using Pelrifen.ModelChecking;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;

using MathNet.Numerics.Distributions;

// perform unsafe anyway
#pragma warning disable CS8500

namespace Pelrifen.ModelChecking
{
    static partial class SwitchStep
    {
        /// <summary>
        /// Divides the configured bound to get the internal time bound; at 1.0 the two are equal.
        /// </summary>
        private const double scaleRateTime = 1.0;

        /// <summary>
        /// Immutable holder for the settings a run reads: the time bound, the half-width of the
        /// accepted error band, and whether cancellation is reported as a warning.
        /// </summary>
        public sealed class SwitchStepConfiguration
        {
            private readonly double boundValue;
            private readonly double halfWidth;
            private readonly bool reportCancellation;

            /// <summary>
            /// A zero bound is accepted and makes Run's time loop skip entirely, so the result
            /// comes straight from the starting values. A zero or negative half-width is rejected
            /// because the run divides by epsilon, which is twice this value.
            /// </summary>
            public SwitchStepConfiguration(double boundValue, double halfWidth, bool reportCancellation)
            {
                if (boundValue < 0.0)
                    throw new ArgumentOutOfRangeException(nameof(boundValue));
                if (halfWidth <= 0.0)
                    throw new ArgumentOutOfRangeException(nameof(halfWidth));
                this.boundValue = boundValue;
                this.halfWidth = halfWidth;
                this.reportCancellation = reportCancellation;
            }

            public double BoundValue
            {
                get { return boundValue; }
            }

            public double HalfWidth
            {
                get { return halfWidth; }
            }

            public bool ReportCancellation
            {
                get { return reportCancellation; }
            }
        }

        /// <summary>
        /// Builds the configuration, throwing for a bad bound or half-width, and registers it under
        /// the "SwitchStep" key. GetSwitchStep and the run's constructor read it back from there,
        /// so this must be called before Calculate.
        /// </summary>
        public static SwitchStepConfiguration AddSwitchStep(this PropertyAnalysisTask task, double boundValue, double halfWidth, bool reportCancellation = true)
        {
            if (task == null)
                throw new ArgumentNullException(nameof(task));
            SwitchStepConfiguration configuration = new SwitchStepConfiguration(boundValue, halfWidth, reportCancellation);
            task.AddConfiguration("SwitchStep", configuration);
            return configuration;
        }

        /// <summary>
        /// Casts the object stored under "SwitchStep" back to the configuration type; the run
        /// constructor and Run both read the settings through this.
        /// </summary>
        public static SwitchStepConfiguration GetSwitchStep(this PropertyAnalysisTask task)
        {
            return (SwitchStepConfiguration)task.GetConfiguration("SwitchStep");
        }

        /// <summary>
        /// The using block disposes the run, releasing every state-space view it obtained. This
        /// happens whether Run returns a result, returns null after reporting an error, or throws.
        /// </summary>
        public static Interval? Calculate(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace, AnalysisDataSet dataSet, string statusFormat, OperationState operationState, LocationErrorHandler leh)
        {
            using (SwitchStepRun run = new SwitchStepRun(task, stateSpace))
            {
                return run.Run(dataSet, statusFormat, operationState, leh);
            }
        }

        private partial class SwitchStepRun : IDisposable
        {
            private readonly PropertyAnalysisTask task;
            /// <summary>
            /// Raw views into the state space, valid only until the matching disposer is disposed.
            /// States point into transitions through TransitionIndex and TransitionCount, and
            /// transitions point into branches through BranchIndex and BranchCount.
            /// </summary>
            private readonly unsafe State *states;
            private readonly unsafe Transition *transitions;
            private readonly unsafe Branch *branches;
            private readonly unsafe double*[] rewards;
            private readonly UnsafeBitSet target;
            private readonly UnsafeBitSet avoid;
            /// <summary>
            /// One disposer for each pointer or bitmap obtained in the constructor; Dispose
            /// releases all of them.
            /// </summary>
            private readonly Disposer statesDisposer;
            private readonly Disposer transitionsDisposer;
            private readonly Disposer branchesDisposer;
            private readonly Disposer rewardsDisposer;
            private readonly Disposer targetDisposer;
            private readonly Disposer avoidDisposer;

            private readonly StateSpace.StateSpace stateSpace;

            /// <summary>
            /// Statistics gathered in the constructor: exit rates over Markovian states, transition
            /// counts over the other states. They are only reported in the result data set, except
            /// maxExitRate, which also drives every Poisson bound.
            /// </summary>
            private readonly double maxExitRate;
            private readonly double minExitRate;
            private readonly double avgExitRate;
            private readonly long maxTransitions;
            private readonly long minTransitions;
            private readonly double avgTransitions;

            /// <summary>
            /// epsilon is the whole error budget (twice the half-width); timeBound is the horizon
            /// Run's loop advances curTime towards.
            /// </summary>
            private readonly double epsilon;
            private readonly double timeBound;
            /// <summary>
            /// Number of states; also the row stride in dProbLower and dProbUpper and the length of
            /// the per-state arrays.
            /// </summary>
            private readonly long N;

            /// <summary>
            /// paramKmax is chosen by AllocateMemory and caps the discrete rows per time step.
            /// paramDStepsMin is the number of rows always computed before any error check.
            /// paramDerivValMax clamps values when rewards are in play.
            /// </summary>
            private double paramW;
            private double paramEpsI;
            private double paramDerivValMax;
            private double paramDerivNMax;
            long paramKmax;
            long paramDStepsMin;

            /// <summary>
            /// Longest time step for which paramKmax Poisson terms still meet markovianError.
            /// GetDeltaForKmax sets it, and FindNextSwitchingPoint returns it when it runs out of
            /// rows.
            /// </summary>
            private double deltaKmax;

            /// <summary>
            /// Row-major buffers with paramKmax + 1 rows. dProbLower and dProbUpper hold N values
            /// per row, with row k at k * N; vdiffs holds one value per transition per row; vdiff
            /// holds one value per row. tb is per-transition scratch shared by
            /// ComputeTotalRewardAcyclic and checkMixedBounds.
            /// </summary>
            private double[] dProbLower;
            private double[] dProbUpper;
            private double[] vdiff;
            private double[] vdiffs;
            private double[] tb;
            /// <summary>
            /// maxima lists candidate transition indexes, ended by maximaListEndValue, and is
            /// refilled by ResetMaximalTransitions and FindMaximalTransitions; tmpMaximaList is the
            /// latter's working list.
            /// </summary>
            private long[] maxima;
            List<long> tmpMaximaList;
            /// <summary>
            /// strategy[j] is the transition index chosen at state j; only entries for
            /// probabilistic states are read.
            /// </summary>
            private long[] strategy;

            /// <summary>
            /// State partitions filled by Precomputations; each holds indexes in its first
            /// markovianN, probabilisticN, goalN or zeroN entries.
            /// </summary>
            private long[] markovianStates;
            private long[] probabilisticStates;
            private long[] goalStates;
            private long[] zeroStates;

            /// <summary>
            /// Null until SortProbabilisticStates decides it; Run stops with an error when it ends
            /// up false.
            /// </summary>
            private bool? isPSAcyclic;

            /// <summary>
            /// smask enables transitions for the computeTotalReward pass. reachVal is the value
            /// vector carried from one time step to the next.
            /// </summary>
            private bool[] smask;
            private double[] derivatives;
            private double maxStratExitRate;
            private double[] reachVal;
            private long markovianN;
            private long probabilisticN;
            private long goalN;
            private long zeroN;

            /// <summary>
            /// minDelta is the finest time resolution, and maxErrorMinDelta is the error charged
            /// for one step of that length. markovianError and probabilisticError are the Poisson
            /// truncation precision and the per-term tail charge.
            /// </summary>
            private double minDelta;
            private double maxErrorMinDelta;
            private double markovianError;
            private double probabilisticError;
            /// <summary>
            /// Sentinel that ends the list in maxima; the scans stop at the first entry equal to it
            /// instead of carrying a count.
            /// </summary>
            private static readonly long maximaListEndValue = -1;

            /// <summary>
            /// Optimum returns the preferred of two values (Math.Max or Math.Min, by resolution).
            /// computeTotalReward is the single-pass update chosen in Precomputations.
            /// </summary>
            private delegate double OptimumFunction(double val1, double val2);
            private delegate void TotalRewardFunction(double[] vv, int vvlCur, int vvlNxt, bool hasReward, bool updateMask, out bool uniqueOptimals);

            private TotalRewardFunction? computeTotalReward;
            private OptimumFunction? Optimum;

            /// <summary>
            /// Reads the configuration, derives the error and step constants, obtains the
            /// state-space views and gathers statistics. The work buffers stay null until Run calls
            /// AllocateMemory.
            /// </summary>
            public unsafe SwitchStepRun(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace)
            {
                this.task = task;
                this.stateSpace = stateSpace;

                SwitchStepConfiguration configuration = task.GetSwitchStep();

                timeBound = configuration.BoundValue / scaleRateTime;
                epsilon = 2.0 * configuration.HalfWidth;
                paramW = 0.1; // the precision of time eps_I := paramW * epsilon
                paramEpsI = paramW * epsilon;
                paramDerivValMax = 1e+12;
                // -1 marks paramKmax as not yet chosen; AllocateMemory sets it before any use.
                paramDerivNMax = -1;
                paramKmax = -1;

                N = stateSpace.StateCount;

                markovianN = 0;
                goalN = 0;
                zeroN = 0;
                paramDStepsMin = 1;

                // Each Get call hands back a pointer or bitmap along with the disposer that
                // releases it.
                statesDisposer = stateSpace.GetStates(out states);
                transitionsDisposer = stateSpace.GetTransitions(out transitions);
                branchesDisposer = stateSpace.GetBranches(out branches);
                rewardsDisposer = stateSpace.GetRewardValues(out rewards);
                targetDisposer = stateSpace.GetBitmap(task.TargetStatesKey, out target);
                avoidDisposer = stateSpace.GetBitmap(task.AvoidStatesKey, out avoid);

                // Locals accumulate during the loop, so each readonly field is assigned once
                // afterwards.
                double maxExitRate = 0.0;
                double minExitRate = double.MaxValue;
                double totalExitRate = 0.0;

                long maxTransitions = 0;
                // minTransitions starts at int.MaxValue and minExitRate at double.MaxValue; these
                // starting values stay and get reported when no state of that kind exists.
                long minTransitions = int.MaxValue;
                double totalTransitions = 0.0;

                long markovianStateCount = 0;
                long mixedStateCount = 0;

                for (long j = 0; j < stateSpace.StateCount; j++)
                {
                    State state = states[j];
                    // States for which IsMarkovian is false are counted as mixed, so their
                    // transition counts, not their exit rates, feed the statistics.
                    if (IsMarkovian(j))
                    {
                        maxExitRate = Math.Max(maxExitRate, state.ExitRate);
                        minExitRate = Math.Min(minExitRate, state.ExitRate);
                        totalExitRate += state.ExitRate;
                        markovianStateCount++;
                    }
                    else
                    {
                        maxTransitions = Math.Max(maxTransitions, state.TransitionCount);
                        minTransitions = Math.Min(minTransitions, state.TransitionCount);
                        totalTransitions += state.TransitionCount;
                        mixedStateCount++;
                    }
                }

                this.maxExitRate = maxExitRate;
                this.minExitRate = minExitRate;

                // Averages fall back to 0 instead of dividing by a zero count.
                if (markovianStateCount > 0)
                {
                    this.avgExitRate = totalExitRate / markovianStateCount;
                }
                else
                {
                    this.avgExitRate = 0.0;
                }

                this.maxTransitions = maxTransitions;
                this.minTransitions = minTransitions;

                if (mixedStateCount > 0)
                {
                    this.avgTransitions = totalTransitions / mixedStateCount;
                }
                else
                {
                    this.avgTransitions = 0.0;
                }

                // NaN until Run's loop sets it from the strategy chosen for each step.
                maxStratExitRate = double.NaN;

                deltaKmax = 0;

                // Sizes the finest step so that the error maxExitRate² · δ² / 2, summed over
                // minimalKmax steps, stays within epsilon. With maxExitRate 2, timeBound 1 and
                // epsilon 0.02, minimalKmax is ceil(4 / 2 / 0.02) = 100, so minDelta is 0.01.
                long minimalKmax = Math.Max(1L, (long)Math.Ceiling(maxExitRate * maxExitRate * timeBound * timeBound / 2.0 / epsilon));
                // With no Markovian states, or a zero maxExitRate, minimalKmax is kept at 1 and
                // minDelta is the whole time bound.
                minDelta = timeBound / minimalKmax;

                // In the example above this is 4 · 0.0001 / 2 = 0.0002, the error
                // FindNextSwitchingPoint charges when only one minimal step remains.
                maxErrorMinDelta = maxExitRate * maxExitRate * minDelta * minDelta / 2.0;

                // paramW takes a tenth of the budget and spreads it over minimalKmax steps: 0.1 ·
                // 0.02 / 100 = 0.00002 in the example.
                markovianError = paramW * epsilon / minimalKmax;
                probabilisticError = paramW * epsilon / minimalKmax;

                isPSAcyclic = null;

                computeTotalReward = null;
                // Optimum stays null for any other resolution; NotOptimum, IsStrictlyBetter and
                // Run call it directly.
                if (task.NondeterminismResolution == NondeterminismResolution.Maximum)
                {
                    Optimum = Math.Max;
                }
                else if (task.NondeterminismResolution == NondeterminismResolution.Minimum)
                {
                    Optimum = Math.Min;
                }
                else
                {
                    Optimum = null;
                }

                smask = null;
                markovianStates = null;
                probabilisticStates = null;
                goalStates = null;
                zeroStates = null;
                derivatives = null;

                dProbLower = null;
                dProbUpper = null;
                vdiff = null;
                vdiffs = null;
                tb = null;
                strategy = null;

                reachVal = null;

                maxima = null;
                tmpMaximaList = null;

                // Placeholder until Run replaces it with GetDeltaForKmax's result.
                deltaKmax = minDelta;
            }

            /// <summary>
            /// Releases the state-space views; the managed buffers are left to the garbage
            /// collector.
            /// </summary>
            public void Dispose()
            {
                statesDisposer.Dispose();
                transitionsDisposer.Dispose();
                branchesDisposer.Dispose();
                rewardsDisposer.Dispose();
                targetDisposer.Dispose();
                avoidDisposer.Dispose();
            }

            /// <summary>
            /// Returns the value Optimum does not pick. Under Maximum, NotOptimum(3, 5) and
            /// NotOptimum(5, 3) both give 3. Run uses it to track the least favourable value among
            /// non-zero states.
            /// </summary>
            private double NotOptimum(double val1, double val2)
            {
                if (Optimum(val1, val2) != val1)
                {
                    return val1;
                }

                return val2;
            }

            /// <summary>
            /// Decides whether two transitions have the same branch distribution regardless of
            /// branch order. It sorts each list of (target, probability) pairs by probability, then
            /// by target, and compares position by position with exact equality. So {(a, 0.5), (b,
            /// 0.5)} and {(b, 0.5), (a, 0.5)} match.
            /// </summary>
            private unsafe bool AreDuplicates(State st, long t1, long t2)
            {
                var transition1 = transitions[t1];
                var transition2 = transitions[t2];

                // Different branch counts can't match; equal counts let one loop walk both ranges
                // in step.
                if (transition1.BranchCount != transition2.BranchCount)
                {
                    return false;
                }

                int bc = transition1.BranchCount;
                List<KeyValuePair<long, double>> br1 = new List<KeyValuePair<long, double>>(bc);
                List<KeyValuePair<long, double>> br2 = new List<KeyValuePair<long, double>>(bc);

                long bi1 = transition1.BranchIndex;
                long bi2 = transition2.BranchIndex;

                while (bi1 < transition1.BranchIndex + bc)
                {
                    Branch branch1 = branches[bi1];
                    Branch branch2 = branches[bi2];

                    br1.Add(new KeyValuePair<long, double>(branch1.TargetStateIndex, branch1.Probability));
                    br2.Add(new KeyValuePair<long, double>(branch2.TargetStateIndex, branch2.Probability));

                    bi1++;
                    bi2++;
                }

                var res1 = (from x in br1 orderby x.Value ascending, x.Key ascending select x).ToArray();
                var res2 = (from x in br2 orderby x.Value ascending, x.Key ascending select x).ToArray();

                for (int i = 0; i < bc; i++)
                {
                    var pair1 = res1[i];
                    var pair2 = res2[i];

                    if (pair1.Key != pair2.Key || pair1.Value != pair2.Value)
                    {
                        return false;
                    }
                }

                return true;
            }

            /// <summary>
            /// Partitions every state into four groups: goal (in target), zero (IsZero and not in
            /// target), Markovian, or probabilistic (the rest, split by IsMarkovian). It then
            /// orders probabilisticStates and picks computeTotalReward. It needs the arrays from
            /// AllocateMemory, and a state that is both in target and IsZero counts as goal.
            /// </summary>
            private void Precomputations()
            {
                // Counts restart at zero, so a repeated call rebuilds the lists instead of
                // appending to them.
                markovianN = 0;
                probabilisticN = 0;
                goalN = 0;
                zeroN = 0;

                for (long i = 0; i < N; i++)
                {
                    if (!target[i] && !IsZero(i))
                    {
                        if (IsMarkovian(i))
                        {
                            markovianStates[markovianN] = i;
                            markovianN += 1;
                        }
                        else
                        {
                            probabilisticStates[probabilisticN] = i;
                            probabilisticN += 1;
                        }
                    }
                    else if (target[i])
                    {
                        goalStates[goalN] = i;
                        goalN += 1;
                    }
                    else
                    {
                        zeroStates[zeroN] = i;
                        zeroN += 1;
                    }
                }

                // Sets isPSAcyclic as a side effect, so the choice of update below has to come
                // after it.
                SortProbabilisticStates();

                // SortProbabilisticStates always leaves isPSAcyclic true or false, so exactly one
                // of these branches assigns computeTotalReward.
                if (isPSAcyclic == true)
                {
                    computeTotalReward = ComputeTotalRewardAcyclic;
                }
                else if (isPSAcyclic == false)
                {
                    computeTotalReward = ComputeTotalRewardCyclic;
                }
            }

            /// <summary>
            /// True only when the two values differ and Optimum picks the first. Under Maximum,
            /// (0.7, 0.5) is true and (0.5, 0.5) is false, so ties never count as better.
            /// </summary>
            private bool IsStrictlyBetter(double val1, double val2)
            {
                return val1 != val2 && Optimum(val1, val2) == val1;
            }

            /// <summary>
            /// Runs ComputeDistance from every state with one shared visited array and distance
            /// list. If the probabilistic part is acyclic, it rewrites probabilisticStates sorted
            /// by ascending distance value. ComputeTotalRewardAcyclic reads successor values from
            /// the same vector it writes, so this order decides which successors are already
            /// updated when a state is processed.
            /// </summary>
            private void SortProbabilisticStates()
            {
                // One nullable slot per state; a slot left null means ComputeDistance recorded no
                // distance for that state.
                List<KeyValuePair<int, int>?> distances = new List<KeyValuePair<int, int>?>((int)N);

                for (int i = 0; i < N; i++)
                {
                    distances.Add(null);
                }

                bool[] visitedStates = Enumerable.Repeat<bool>(false, (int)N).ToArray();
                for (int i = 0; i < N; i++)
                {
                    ComputeDistance(i, visitedStates, distances);
                }

                // Nothing set it while distances were computed, so the probabilistic part is
                // treated as acyclic.
                if (isPSAcyclic == null)
                {
                    isPSAcyclic = true;
                }

                if (isPSAcyclic == true)
                {
                    List<KeyValuePair<int, int>> values = new List<KeyValuePair<int, int>>((int)N);

                    for (int i = 0; i < N; i++)
                    {
                        // Reading .Value throws InvalidOperationException if a slot was left null,
                        // so this path relies on every state having a distance.
                        KeyValuePair<int, int>? val = distances[i];
                        KeyValuePair<int, int> value = val.Value;
                        values.Add(value);
                    }

                    // List.Sort is not stable, so states with equal distance may come out in any
                    // order among themselves.
                    values.Sort(delegate (KeyValuePair<int, int> pair1, KeyValuePair<int, int> pair2)
                    {
                        return pair1.Value.CompareTo(pair2.Value);
                    });

                    int vi = 0;
                    foreach (var v in values)
                    {
                        // The filter mirrors Precomputations' test but uses IsProbabilistic
                        // (transitions present and a NaN exit rate). It overwrites the leading
                        // entries of probabilisticStates.
                        if (IsProbabilistic(v.Key) && target[v.Key] == false && !IsZero(v.Key))
                        {
                            probabilisticStates[vi] = v.Key;
                            vi++;
                        }
                    }
                }
            }

            /// <summary>
            /// One pass over probabilistic states in stored order. Each enabled transition's value
            /// is the probability-weighted sum of vv at its targets, clamped to [0, 1] without
            /// rewards or to ±paramDerivValMax with them. The state's entry in the vvlNxt row
            /// becomes the best of these under Optimum. uniqueOptimal reports whether each state
            /// has at most one transition tying the best, or whether every value hit a clamp.
            /// </summary>
            private unsafe void ComputeTotalRewardAcyclic(double[] vv, int vvlCur, int vvlNxt, bool hasRewards, bool updateMask, out bool uniqueOptimal)
            {
                double hhBound = hasRewards ? paramDerivValMax : 1.0;
                double hhBoundNeg = hasRewards ? (-1.0 * paramDerivValMax) : 0.0;
                bool flagDerivsNegativity = true;

                uniqueOptimal = true;
                // When vvlCur equals vvlNxt, as in every call here, values written for earlier
                // states are read by later ones within the same pass.
                for (int i = 0; i < probabilisticN; i++)
                {
                    long s = probabilisticStates[i];
                    State stateS = states[s];
                    bool firstDeriv = true;
                    for (long j = stateS.TransitionIndex; j < stateS.TransitionIndex + stateS.TransitionCount; j++)
                    {
                        if (smask[j])
                        {
                            Transition transitionSAlph = transitions[j];
                            tb[j] = 0.0;
                            for (long i2 = transitionSAlph.BranchIndex; i2 < transitionSAlph.BranchIndex + transitionSAlph.BranchCount; i2++)
                            {
                                Branch branchSAlph = branches[i2];
                                tb[j] += branchSAlph.Probability * vv[vvlCur + branchSAlph.TargetStateIndex];
                            }

                            tb[j] = (tb[j] > hhBound) ? hhBound : tb[j];
                            tb[j] = (tb[j] < hhBoundNeg) ? hhBoundNeg : tb[j];

                            // Starts true and stays true only while every computed value sits at a
                            // clamp; with no probabilistic states it stays true.
                            flagDerivsNegativity &= tb[j] <= hhBoundNeg || tb[j] >= hhBound;

                            // The first enabled transition seeds the entry, so later ones are
                            // compared against a real value. A state with no enabled transition
                            // keeps whatever the entry already held.
                            if (firstDeriv)
                            {
                                vv[vvlNxt + s] = tb[j];
                            }

                            if (IsStrictlyBetter(tb[j], vv[vvlNxt + s]))
                            {
                                vv[vvlNxt + s] = tb[j];
                            }

                            firstDeriv = false;
                        }
                    }

                    // Second pass: transitions that tie the best are counted, and strictly worse
                    // ones are disabled when updateMask is set. Under Maximum with values 0.3 and
                    // 0.6, the entry is 0.6, the 0.3 transition is masked, and alphasCnt is 1.
                    int alphasCnt = 0;
                    for (long j = stateS.TransitionIndex; j < stateS.TransitionIndex + stateS.TransitionCount; j++)
                    {
                        if (smask[j])
                        {
                            if (!IsStrictlyBetter(vv[vvlNxt + s], tb[j]))
                            {
                                alphasCnt++;
                            }
                            else
                            {
                                if (updateMask)
                                {
                                    smask[j] = false;
                                }
                            }
                        }
                    }

                    uniqueOptimal = (uniqueOptimal && (alphasCnt <= 1));
                }

                uniqueOptimal = uniqueOptimal | flagDerivsNegativity;
            }

            /// <summary>
            /// Leaves vv untouched and only reports uniqueOptimal as true; Run stops with an error
            /// before a cyclic model reaches any update.
            /// </summary>
            private void ComputeTotalRewardCyclic(double[] vv, int vvlCur, int vvlNxt, bool hasRewards, bool updateMask, out bool uniqueOptimal)
            {
                uniqueOptimal = true;
            }

            /// <summary>
            /// Finds the smallest right with Poisson.CDF(qt, right) ≥ 1 - precision by bisection.
            /// i1 stays below the target and i2 at or above it; left is always 0. With qt = 1 and
            /// precision 0.01, the CDF at 3 is about 0.981 and at 4 about 0.996, so right is 4.
            /// </summary>
            private void PoissonBounds(double qt, double precision, out int left, out int right)
            {
                int i1 = 1;
                int i2 = int.MaxValue;

                // A zero rate, or a CDF already high enough at 1, returns right = 1 without
                // bisecting, so no CDF is evaluated at a zero rate.
                if (qt == 0 || Poisson.CDF(qt, i1) >= 1.0 - precision)
                {
                    left = 0;
                    right = i1;
                    return;
                }

                while (i2 - i1 > 1)
                {
                    // The midpoint is written as i1 + (i2 - i1) / 2 so it can't overflow while i2
                    // starts at int.MaxValue.
                    int iavg = i1 + (i2 - i1) / 2;

                    if (Poisson.CDF(qt, iavg) >= 1.0 - precision)
                    {
                        i2 = iavg;
                    }
                    else
                    {
                        i1 = iavg;
                    }
                }

                left = 0;
                right = i2;
            }

            /// <summary>
            /// Sizes every buffer from paramKmax, N and the transition count. With paramKmax 1000
            /// and a million states, dProbLower alone holds 1.001 billion doubles. The checked cast
            /// throws OverflowException when the transition count exceeds int range, and
            /// AllocateMemory treats that like running out of memory.
            /// </summary>
            private void RawAllocateMemory()
            {
                dProbLower = new double[(paramKmax + 1) * N];
                dProbUpper = new double[(paramKmax + 1) * N];

                vdiffs = new double[(paramKmax + 1) * stateSpace.TransitionCount];
                vdiff = new double[paramKmax + 1];

                tb = new double[stateSpace.TransitionCount];
                strategy = new long[N];
                reachVal = new double[N];

                smask = new bool[stateSpace.TransitionCount];
                markovianStates = new long[N];
                probabilisticStates = new long[N];
                goalStates = new long[N];
                zeroStates = new long[N];
                derivatives = new double[2 * N];

                // One extra slot leaves room for maximaListEndValue after every transition.
                maxima = new long[(int)stateSpace.TransitionCount + 1];
                tmpMaximaList = new List<long>(checked((int)stateSpace.TransitionCount));
            }

            /// <summary>
            /// Drops references to the buffers so they can be collected before the allocation
            /// failure is rethrown.
            /// </summary>
            private void MemoryNull()
            {
                smask = null;
                markovianStates = null;
                probabilisticStates = null;
                goalStates = null;
                derivatives = null;

                dProbLower = null;
                dProbUpper = null;
                vdiff = null;
                vdiffs = null;
                tb = null;
                strategy = null;
                reachVal = null;

                maxima = null;
                tmpMaximaList = null;
            }

            /// <summary>
            /// Tries paramKmax = 1000 and halves it after each memory or overflow failure: 1000,
            /// 500, 250, 125, 62, 31, 15, 7, 3, 1. It rethrows once the attempt at 1 fails, and
            /// each retry reallocates everything from scratch. Other exceptions pass through at
            /// once.
            /// </summary>
            private void AllocateMemory()
            {
                paramKmax = 1000;
                bool flagAllocated = false;
                while (!flagAllocated)
                {
                    try
                    {
                        RawAllocateMemory();
                        flagAllocated = true;
                    }
                    catch (Exception e)
                    {
                        if (e is OutOfMemoryException || e is OverflowException)
                        {
                            if (paramKmax <= 1 && paramKmax >= 0)
                            {
                                MemoryNull();
                                throw;
                            }

                            paramKmax /= 2;
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }

            /// <summary>
            /// Bisects in [minDelta, timeBound] for the longest step whose Poisson truncation point
            /// at maxExitRate still fits within paramKmax rows. It returns timeBound if the whole
            /// horizon fits and NaN if even minDelta doesn't. The loop keeps l on the fitting side
            /// and r on the failing side, and returns l once they are closer than minDelta.
            /// </summary>
            double GetDeltaForKmax()
            {
                double l = minDelta;
                double r = timeBound;
                double m;

                int left;
                int right;
                double precisionLeft = markovianError;

                PoissonBounds(maxExitRate * timeBound, precisionLeft, out left, out right);
                if (paramKmax >= right)
                {
                    return timeBound;
                }

                PoissonBounds(maxExitRate * minDelta, precisionLeft, out left, out right);
                if (right > paramKmax)
                {
                    return double.NaN;
                }

                do
                {
                    m = (r + l) / 2;

                    PoissonBounds(maxExitRate * m, precisionLeft, out left, out right);
                    if (right > paramKmax)
                    {
                        r = m;
                    }
                    else
                    {
                        l = m;
                    }
                } while (!(Math.Abs(r - l) < minDelta));

                return l;
            }

            /// <summary>
            /// Builds the next value vector from the rows in vv. Goal states get 1 and zero states
            /// 0. Markovian states get the Poisson(qt)-weighted sum of rows 0 to
            /// requiredNumberOfIterations, capped at 1, plus the leftover tail mass times gv.
            /// Probabilistic states then get one pass under the current strategy. In Run, gt is
            /// reachVal itself, so the old values are overwritten here.
            /// </summary>
            private unsafe void ComputeBound(double[] vv, double delta, int requiredNumberOfIterations, double[] gt, double gv, LocationErrorHandler leh)
            {
                double qt = maxStratExitRate * delta;

                for (int i = 0; i < N; i++)
                {
                    gt[i] = 0.0;
                }

                for (int i = 0; i < goalN; i++)
                {
                    long j = goalStates[i];
                    gt[j] = 1.0;
                }

                // The cap at 1 is applied after every term, so a sum that would pass 1 stays at 1.
                for (int k = 0; k <= requiredNumberOfIterations; k++)
                {
                    double poissonMultValue = Poisson.PMF(qt, k);

                    for (int i = 0; i < markovianN; i++)
                    {
                        long j = markovianStates[i];
                        gt[j] += poissonMultValue * vv[k * N + j];
                        gt[j] = (gt[j] > 1.0) ? 1.0 : gt[j];
                    }
                }

                // The probability of more than requiredNumberOfIterations jumps, the mass the
                // computed rows don't cover, is charged at gv to every Markovian state.
                double poissonTailValue = (1.0 - Poisson.CDF(qt, requiredNumberOfIterations)) * gv;
                if (poissonTailValue > 0)
                {
                    for (int i = 0; i < markovianN; i++)
                    {
                        long j = markovianStates[i];

                        gt[j] += poissonTailValue;
                        gt[j] = (gt[j] > 1.0) ? 1.0 : gt[j];
                    }
                }

                // Only the strategy's transitions are enabled, so probabilistic states take the
                // strategy's value, not the optimum.
                SetMaskToStrategy(states, strategy);
                computeTotalReward(gt, 0, 0, false, false, out bool tmp);
            }

            /// <summary>
            /// A state counts as probabilistic here when it has transitions and its exit rate is
            /// NaN.
            /// </summary>
            private unsafe bool IsProbabilistic(long j)
            {
                State st = states[j];
                return st.TransitionCount > 0 && double.IsNaN(st.ExitRate);
            }

            /// <summary>
            /// Returns maxExitRate for every strategy, which keeps maxStratExitRate at or above
            /// every Markovian exit rate used in GetNextDiscreteValues.
            /// </summary>
            private double ComputeExitRateForStrategy(long[] strategy)
            {
                return maxExitRate;
            }

            /// <summary>
            /// For row k, stores in vdiffs each probabilistic transition's one-step value minus the
            /// state's current value. Under Minimum the difference is negated, so a non-negative
            /// entry means the transition is at least as good in the optimising direction. Returns
            /// true only when every entry is negative. It also raises vdiff[k] to the largest
            /// upper-lower gap at probabilistic states, so vdiff[k] must already be initialised.
            /// </summary>
            private unsafe bool GetDiffCoefficients(int k, LocationErrorHandler leh)
            {
                bool diffNegativity = true;
                for (int i = 0; i < probabilisticN; i++)
                {
                    long j = probabilisticStates[i];
                    State state = states[j];

                    for (long t = state.TransitionIndex; t < state.TransitionIndex + state.TransitionCount; t++)
                    {
                        Transition transition = transitions[t];

                        double dprob = 0.0;

                        for (long bi = transition.BranchIndex; bi < transition.BranchIndex + transition.BranchCount; bi++)
                        {
                            Branch branch = branches[bi];

                            dprob += branch.Probability * dProbLower[k * N + branch.TargetStateIndex];
                        }

                        // Under Maximum, a state value of 0.4 and a transition reaching 0.5 in
                        // expectation give 0.1, which clears diffNegativity.
                        vdiffs[k * stateSpace.TransitionCount + t] = dprob - dProbLower[k * N + j];
                        if (task.NondeterminismResolution == NondeterminismResolution.Minimum)
                        {
                            vdiffs[k * stateSpace.TransitionCount + t] *= -1.0;
                        }

                        if (vdiffs[k * stateSpace.TransitionCount + t] >= 0)
                        {
                            diffNegativity = false;
                        }
                    }
                }

                // vdiff[k] is only raised here. GetNextDiscreteValues resets it to double.MinValue
                // and Run sets vdiff[0] to 0; with no probabilistic states it keeps that value.
                for (int i = 0; i < probabilisticN; i++)
                {
                    long j = probabilisticStates[i];
                    if (task.NondeterminismResolution == NondeterminismResolution.Maximum)
                    {
                        vdiff[k] = Math.Max(vdiff[k], dProbUpper[k * N + j] - dProbLower[k * N + j]);
                    }
                    else
                    {
                        vdiff[k] = Math.Max(vdiff[k], dProbLower[k * N + j] - dProbUpper[k * N + j]);
                    }
                }

                return diffNegativity;
            }

            /// <summary>
            /// Computes row k of dProbLower and dProbUpper from row k - 1 by one uniformised step
            /// at rate maxStratExitRate. Goal states are fixed at 1 and zero states at 0. A
            /// Markovian state keeps (1 - E/Λ) of its previous value and moves E/Λ along the
            /// branches of its first transition. Probabilistic states are then filled from the new
            /// row: the lower row under the strategy, the upper row with all transitions enabled.
            /// </summary>
            private unsafe void GetNextDiscreteValues(int k, LocationErrorHandler leh)
            {
                long offsetPrev = (long)(k - 1) * N;
                long offsetCur = (long)k * N;

                vdiff[k] = double.MinValue;

                for (int i = 0; i < goalN; i++)
                {
                    long j = goalStates[i];
                    dProbLower[offsetCur + j] = 1.0;
                    dProbUpper[offsetCur + j] = 1.0;
                }

                for (int i = 0; i < zeroN; i++)
                {
                    long j = zeroStates[i];
                    dProbLower[offsetCur + j] = 0.0;
                    dProbUpper[offsetCur + j] = 0.0;
                }

                for (int i = 0; i < markovianN; i++)
                {
                    long j = markovianStates[i];
                    State state = states[j];
                    // With E = 1, Λ = 2, a previous value of 0.2 and one branch of probability 1
                    // to a state at 1.0, the result is 0.5 · 0.2 + 0.5 · 1.0 = 0.6. The self
                    // weight is non-negative because Λ is the largest exit rate.
                    double dprob = dProbLower[offsetPrev + j] * (-1.0 * state.ExitRate / maxStratExitRate + 1.0);

                    Transition transition = transitions[state.TransitionIndex];
                    for (long t = transition.BranchIndex; t < transition.BranchIndex + transition.BranchCount; t++)
                    {
                        Branch branch = branches[t];
                        dprob += branch.Probability * state.ExitRate * dProbLower[offsetPrev + branch.TargetStateIndex] / maxStratExitRate;
                    }

                    // Markovian entries are computed from the lower row only and written to both
                    // rows, so the two rows differ only at probabilistic states.
                    dProbLower[offsetCur + j] = dprob;
                    dProbUpper[offsetCur + j] = dprob;
                }

                // The lower row is filled under the strategy and the upper row with every
                // transition enabled; smask is left fully enabled on return.
                SetMaskToStrategy(states, strategy);
                computeTotalReward(dProbLower, (int)offsetCur, (int)offsetCur, false, false, out bool minTmp);

                SetMaskTo(true);
                computeTotalReward(dProbUpper, (int)offsetCur, (int)offsetCur, false, false, out bool maxTmp);
            }

            /// <summary>
            /// Disables every transition, then enables strategy[j] for each probabilistic state, so
            /// a following pass computes the value of following the strategy.
            /// </summary>
            private unsafe void SetMaskToStrategy(State *states, long[] strategy)
            {
                SetMaskTo(false);

                for (int i = 0; i < probabilisticN; i++)
                {
                    long j = probabilisticStates[i];
                    smask[strategy[j]] = true;
                }
            }

            private void SetMaskTo(bool val)
            {
                for (int i = 0; i < smask.Length; i++)
                {
                    smask[i] = val;
                }
            }

            /// <summary>
            /// tailVal times the probability that a Poisson(qt) variable exceeds iter.
            /// </summary>
            private double PoissonTail(double qt, int iter, double tailVal)
            {
                return tailVal * (1.0 - Poisson.CDF(qt, iter));
            }

            /// <summary>
            /// Sums the Poisson(qt) weights of rows 0 to k against vdiff, the per-row largest
            /// upper-minus-lower gap.
            /// </summary>
            private double ComputeUpper(int k, double qt)
            {
                double sum = 0;

                for (long i = 0; i <= k; i++)
                {
                    sum += Poisson.PMF(qt, (int)i) * vdiff[i];
                }

                return sum;
            }

            /// <summary>
            /// Bounds the error of keeping the strategy over [dLeft, dRight]. For each candidate in
            /// maxima, it sums vdiffs over the rows up to k with a Poisson weight taken at one end
            /// of the interval. It then scales the largest sum plus the tail charge by nMax, and
            /// stops early once the bound passes threshold.
            /// </summary>
            private void checkMixedBounds(double dLeft, double dRight, int minI, int k, long nMax, double threshold, double tailVal, out double intervErrMax)
            {
                double lambdaLeft = maxExitRate * dLeft;
                double lambdaRight = maxExitRate * dRight;

                int left, tmpRight;
                // PoissonBounds always returns left = 0, so the sums below start at row 0.
                PoissonBounds(lambdaLeft, markovianError, out left, out tmpRight);

                int tmpLeft, right;
                PoissonBounds(lambdaRight, markovianError, out tmpLeft, out right);

                // tb is scratch shared with ComputeTotalRewardAcyclic, so it is cleared before
                // accumulating.
                for (int i = 0; i < tb.Length; i++)
                {
                    tb[i] = 0;
                }

                double sumErr = 0;
                // markovianError is added to the error only under Maximum.
                if (task.NondeterminismResolution == NondeterminismResolution.Maximum)
                {
                    sumErr += markovianError;
                }

                double preTailVal = tailVal * (markovianError + probabilisticError);

                for (int n = left; n <= k; n++)
                {
                    double poissLeft = Poisson.PMF(lambdaLeft, n);
                    double poissRight = Poisson.PMF(lambdaRight, n);

                    long offset = (long)n * stateSpace.TransitionCount;
                    long cnt = 0;
                    while (maxima[cnt] != maximaListEndValue)
                    {
                        long trans = maxima[cnt];
                        long transCur = offset + trans;
                        cnt++;

                        double poiss;

                        // Below minI, a non-negative difference takes the left-end weight and a
                        // negative one the right-end weight; from minI on, the choice flips. Since
                        // dRight never exceeds minI / maxExitRate, the rate never passes n when n
                        // ≥ minI, so the Poisson weight grows across the interval and a
                        // non-negative term gets the larger weight.
                        if (vdiffs[transCur] < 0)
                        {
                            poiss = n < minI ? poissRight : poissLeft;
                        }
                        else
                        {
                            poiss = n < minI ? poissLeft : poissRight;
                        }

                        tb[trans] += poiss * vdiffs[transCur];
                    }
                }

                // Walks the candidates again, keeping the running maximum of tb plus the tail
                // charge, scaled by nMax, the number of minDelta slices in the step. With nMax =
                // 3, a best sum of 0.001 and sumErr 0.00002, the result is 0.00302.
                double sumMax = double.MinValue;

                intervErrMax = 0;
                long cntTb = 0;
                while (maxima[cntTb] != maximaListEndValue)
                {
                    long t = maxima[cntTb];
                    cntTb++;

                    double sumCurr = tb[t] + preTailVal;
                    if (sumCurr > sumMax)
                    {
                        sumMax = sumCurr;
                        intervErrMax = Math.Max(intervErrMax, nMax * sumMax + sumErr);
                        if (intervErrMax > threshold)
                        {
                            break;
                        }
                    }
                }
            }

            /// <summary>
            /// Keeps only the non-strategy transitions of probabilistic states whose vdiffs over
            /// rows 0 to k aren't dominated by another candidate. A new transition at least as
            /// large in every row removes the compared entry, and one strictly smaller in every row
            /// is not added; incomparable pairs both stay. The result is copied into maxima,
            /// followed by the end marker.
            /// </summary>
            private unsafe void FindMaximalTransitions(State* states, int k)
            {
                tmpMaximaList.Clear();

                for (int i = 0; i < probabilisticN; i++)
                {
                    long j = probabilisticStates[i];
                    State state = states[j];

                    for (long t = state.TransitionIndex; t < state.TransitionIndex + state.TransitionCount; t++)
                    {
                        if (t != strategy[j])
                        {
                            bool isMax = true;

                            for (int tCompIndex = 0; tCompIndex < tmpMaximaList.Count; tCompIndex++)
                            {
                                long tComp = tmpMaximaList[tCompIndex];

                                // The comparison runs from row k down to 0 and stops as soon as
                                // neither relation can still hold. For example, (0.2, 0.3) against
                                // (0.1, 0.3) is at least as large in both rows, so the second is
                                // dropped.
                                bool equal = true, notEqual = true;
                                for (int tNumber = k; tNumber >= 0; tNumber--)
                                {
                                    double valCurr = vdiffs[tNumber * stateSpace.TransitionCount + t];
                                    double valComp = vdiffs[tNumber * stateSpace.TransitionCount + tComp];

                                    equal &= valCurr >= valComp;
                                    notEqual &= valCurr < valComp;

                                    if (!(equal || notEqual))
                                    {
                                        break;
                                    }
                                }

                                if (equal)
                                {
                                    // Stepping the index back keeps the loop from skipping the
                                    // entry that shifts into the removed slot.
                                    tmpMaximaList.RemoveAt(tCompIndex--);
                                }

                                isMax &= !notEqual;
                            }

                            if (isMax)
                            {
                                tmpMaximaList.Add(t);
                            }
                        }
                    }
                }

                long maximaCount = 0;
                foreach (long val in tmpMaximaList)
                {
                    maxima[maximaCount] = val;
                    maximaCount++;
                }

                maxima[maximaCount] = maximaListEndValue;
            }

            /// <summary>
            /// Refills maxima with every non-strategy transition of every probabilistic state. This
            /// is the candidate set checkMixedBounds uses before FindMaximalTransitions narrows it.
            /// </summary>
            private unsafe void ResetMaximalTransitions()
            {
                long maximaOffset = 0;

                for (int i = 0; i < probabilisticN; i++)
                {
                    long j = probabilisticStates[i];
                    State state = states[j];

                    for (long t = state.TransitionIndex; t < state.TransitionIndex + state.TransitionCount; t++)
                    {
                        if (t != strategy[j])
                        {
                            maxima[maximaOffset] = t;
                            maximaOffset++;
                        }
                    }
                }

                maxima[maximaOffset] = maximaListEndValue;
            }

            /// <summary>
            /// Decides how much of interv the current strategy can cover within the error budget at
            /// curTime + m. The whole interval is tried first; if accepted, it returns true with
            /// maxDelta = interv.Upper. Otherwise the candidates are narrowed once and the length
            /// is bisected, returning false with the largest accepted end, or interv.Lower if none
            /// passed. isVcheckSet persists across calls, so once the second bound has been used,
            /// later checks skip checkMixedBounds.
            /// </summary>
            private unsafe bool CheckInterval(Interval interv, int minI, int i, double curTime, double prevErr, double lowerTailVal, double upperTailVal, ref bool isVcheckSet, out double maxDelta, out double accErr)
            {
                double sumErr = maxErrorMinDelta;
                double threshold = 1;

                // The names are crossed: l is the upper end and r the lower. Acceptance moves r up
                // to m and rejection moves l down to m.
                double l = interv.Upper, r = interv.Lower;
                double m = l;

                bool intervalAccepted = false;
                bool needFindMaximalTransitions = true;

                double optMax, optMin;
                // Under Maximum, the upper tail uses maxExitRate and the lower tail
                // maxStratExitRate; Minimum swaps them.
                if (task.NondeterminismResolution == NondeterminismResolution.Maximum)
                {
                    optMax = maxExitRate;
                    optMin = maxStratExitRate;
                }
                else
                {
                    optMax = maxStratExitRate;
                    optMin = maxExitRate;
                }

                while (true)
                {
                    // The budget grows linearly with time. With timeBound 1, epsilon 0.02, curTime
                    // 0.5, m 0.1 and prevErr 0.005, the threshold is 0.6 · 0.02 - 0.005 = 0.007.
                    threshold = (curTime + m) / timeBound * epsilon - prevErr;
                    // Number of minDelta slices in a step of length m, which scales the mixed
                    // bound.
                    long numberOfDeltas = (long)Math.Ceiling(m / minDelta);

                    double checkerErr;
                    if (!isVcheckSet)
                    {
                        checkMixedBounds(r, m, minI, i, (long)(numberOfDeltas), threshold, lowerTailVal, out checkerErr);
                    }
                    else
                    {
                        checkerErr = 1.0;
                    }

                    if (!isVcheckSet && checkerErr <= threshold)
                    {
                        r = m;
                        sumErr = checkerErr;
                        intervalAccepted = true;
                    }
                    else
                    {
                        // Second bound: the difference of the two Poisson tail charges plus
                        // ComputeUpper's weighted sum of per-row gaps.
                        double upperMax = PoissonTail(optMax * m, i, upperTailVal);
                        double lowerMax = PoissonTail(optMin * m, i, lowerTailVal);
                        double tmpError2 = upperMax - lowerMax + ComputeUpper(i, optMax * m);
                        if (tmpError2 <= threshold)
                        {
                            r = m;
                            sumErr = tmpError2;
                            isVcheckSet = true;
                            intervalAccepted = true;
                        }
                        else
                        {
                            // A rejection on the first pass leaves l at the upper end, so the
                            // first bisection midpoint is the interval's centre.
                            if (needFindMaximalTransitions == false)
                            {
                                l = m;
                            }
                        }
                    }

                    // Only a first-pass acceptance returns the whole interval; later acceptances
                    // just narrow the bisection.
                    if (needFindMaximalTransitions && intervalAccepted)
                    {
                        accErr = sumErr;
                        maxDelta = interv.Upper;
                        return true;
                    }

                    // Stops once the bracket is narrower than minDelta, returning r, which only
                    // ever moves to accepted points.
                    if (Math.Abs(l - r) < minDelta)
                    {
                        accErr = sumErr;
                        maxDelta = r;
                        return false;
                    }

                    if (needFindMaximalTransitions)
                    {
                        // Computed once, after the whole interval failed, so checkMixedBounds then
                        // works on the undominated transitions for row i.
                        FindMaximalTransitions(states, i);
                    }

                    needFindMaximalTransitions = false;
                    m = (l + r) / 2;
                }
            }

            /// <summary>
            /// Returns the interval from leftVal to the nearest of three points: minI /
            /// maxExitRate, the longest time for which i Poisson terms meet markovianError, and
            /// rightVal. minI is ceil(leftVal · maxExitRate), bumped by one when the resulting end
            /// equals leftVal. For example, with maxExitRate 2 and leftVal 0.5, minI goes from 1 to
            /// 2 and the end becomes 1.0 if the other limits allow it.
            /// </summary>
            private Interval NextTimeIntervalForI(double leftVal, double rightVal, int i, int maxI, out int minI)
            {
                Interval interv = new Interval(leftVal, rightVal);
                double l = leftVal;
                double r = rightVal;

                double minDeltaForI;
                // When i already reaches the truncation point for the whole remaining time, i
                // terms suffice everywhere and rightVal is the limit.
                if (maxI <= i)
                {
                    minDeltaForI = rightVal;
                }
                else
                {
                    do
                    {
                        double m = (r + l) / 2;

                        int left, right;
                        PoissonBounds(maxExitRate * m, markovianError, out left, out right);

                        if (right > i)
                        {
                            r = m;
                        }
                        else
                        {
                            l = m;
                        }
                    } while (!(Math.Abs(r - l) < minDelta));

                    minDeltaForI = l;
                }

                minI = (int)Math.Ceiling(leftVal * maxExitRate);
                double candMinTime = Math.Min(minI / maxExitRate, minDeltaForI);
                candMinTime = Math.Min(candMinTime, rightVal);
                if (candMinTime == leftVal)
                {
                    minI = minI + 1;
                    candMinTime = Math.Min(minI / maxExitRate, minDeltaForI);
                    candMinTime = Math.Min(candMinTime, rightVal);
                }

                interv.Upper = candMinTime;
                return interv;
            }

            /// <summary>
            /// Chooses the length of the next step for the current strategy; k returns the number
            /// of rows used and accErr the error charged. It computes at least paramDStepsMin rows,
            /// and more while every difference coefficient stays negative, up to the truncation
            /// point or paramKmax. It takes the whole remaining time when the rows suffice and
            /// deltaKmax when paramKmax runs out. Otherwise it grows the step interval by interval
            /// through CheckInterval.
            /// </summary>
            private double FindNextSwitchingPoint(double curTime, double prevErr, double lowerTailVal, double upperTailVal, LocationErrorHandler leh, out double accErr, out int k)
            {
                bool isVerticalCheckSet = false;
                double evPrec = minDelta;

                double deltaTime = timeBound - curTime;

                // Within one minimal step of the bound, a single row is computed and the fixed
                // minimal-step error is charged.
                if (deltaTime <= evPrec)
                {
                    k = 1;
                    accErr = maxErrorMinDelta;

                    GetNextDiscreteValues(1, leh);
                    return deltaTime;
                }

                double rp = timeBound - curTime;
                double lp = minDelta;
                deltaTime = rp;

                double plambda = markovianError;
                int left, right;
                // maxtrunc is how many Poisson terms the full remaining time needs at
                // markovianError.
                PoissonBounds(maxStratExitRate * rp, plambda, out left, out right);
                int maxtrunc = right;

                bool diffNegativity = GetDiffCoefficients(0, leh);
                int t;
                // The increment computes coefficients for row t before t advances, so after the
                // loop t is one past the last row and is stepped back. Rows continue past
                // paramDStepsMin only while GetDiffCoefficients reports every entry negative.
                for (t = 1; t <= paramDStepsMin || (diffNegativity && (t <= maxtrunc) && (t <= paramKmax)); diffNegativity = GetDiffCoefficients(t, leh), t++)
                {
                    GetNextDiscreteValues(t, leh);
                }

                t = Math.Max(1, t - 1);

                // The rows already cover the whole remaining time, so it is taken with no extra
                // error.
                if (maxtrunc <= t && maxtrunc <= paramKmax)
                {
                    k = t;
                    accErr = 0.0;
                    return rp;
                }
                else if (t >= paramKmax && maxtrunc > paramKmax)
                {
                    // Rows ran out before the truncation point, so the step falls back to
                    // deltaKmax, also with no extra error.
                    k = t;
                    accErr = 0.0;
                    return deltaKmax;
                }

                double minTime;
                int minI;

                Interval nexttIntervalUp;

                do
                {
                    // Each round checks the next interval for the current row count; a rejection
                    // ends the search at the largest accepted time.
                    nexttIntervalUp = NextTimeIntervalForI(lp, rp, t, maxtrunc, out minI);

                    if (!CheckInterval(nexttIntervalUp, minI, t, curTime, prevErr, lowerTailVal, upperTailVal, ref isVerticalCheckSet, out minTime, out accErr))
                    {
                        k = t;
                        return minTime;
                    }

                    lp = nexttIntervalUp.Upper;

                    int newK;
                    // Adds up to paramDStepsMin rows before the next interval, while the
                    // truncation point isn't reached or the interval hasn't hit the end, and never
                    // beyond paramKmax.
                    for (newK = 1; newK <= paramDStepsMin && ((t < maxtrunc || nexttIntervalUp.Upper < rp) && t < paramKmax); newK++, t++)
                    {
                        GetNextDiscreteValues(t + 1, leh);
                        GetDiffCoefficients(t + 1, leh);
                    }

                    // Both the rows and the interval now reach the remaining time, so nothing
                    // further needs checking.
                    if (t >= maxtrunc && nexttIntervalUp.Upper >= rp)
                    {
                        break;
                    }
                } while (t < paramKmax);

                k = t;
                return nexttIntervalUp.Upper;
            }

            /// <summary>
            /// Allocates buffers, picks deltaKmax, partitions the states, rejects cyclic
            /// probabilistic parts and seeds reachVal. It then repeats time steps until timeBound
            /// or cancellation, and builds the interval from state 0's value and the accumulated
            /// error. Errors are reported through leh and return null, and the finally block marks
            /// the operation completed on every path.
            /// </summary>
            public Interval? Run(AnalysisDataSet dataSet, string statusFormat, OperationState operationState, LocationErrorHandler leh)
            {
                operationState.Status = string.Format(statusFormat, "SwitchStep loop");

                Stopwatch pelrifenWatch = Stopwatch.StartNew();

                CancellationToken cancellation = operationState.CancellationToken;

                float progressValue = operationState.Progress;

                try
                {
                    try
                    {
                        AllocateMemory();
                    }
                    catch (Exception e)
                    {
                        // Memory or overflow failures are reported and end the run with null.
                        if (e is OutOfMemoryException || e is OverflowException)
                        {
                            leh(string.Empty, "Looks like the model is too large for SwitchStep, can't allocate enough memory.", Severity.Error);
                            return null;
                        }
                    }

                    // Needs paramKmax from AllocateMemory; NaN means even a minDelta step needs
                    // more rows than were allocated.
                    deltaKmax = GetDeltaForKmax();
                    if (double.IsNaN(deltaKmax))
                    {
                        leh(string.Empty, "paramKmax is too small: " + paramKmax.ToString(CultureInfo.InvariantCulture) + ".", Severity.Error);
                        return null;
                    }

                    Precomputations();

                    // At least 10, or a thousandth of the Markovian state count if that is larger.
                    paramDerivNMax = Math.Max(0.001 * markovianN, 10);

                    if (isPSAcyclic == false)
                    {
                        leh(string.Empty, "MA models with cycles among probabilistic states are not supported.", Severity.Error);
                        return null;
                    }

                    // Starting values are 1 for target states and 0 elsewhere; one pass with every
                    // transition enabled then gives probabilistic states their best immediate
                    // value.
                    for (long i = 0; i < N; i++)
                    {
                        reachVal[i] = target[i] ? 1.0 : 0.0;
                    }

                    SetMaskTo(true);
                    computeTotalReward(reachVal, 0, 0, false, false, out bool tmp);

                    double curTime = 0.0;
                    double factAccErr = 0.0;
                    double avDelta = 0.0;

                    double maxD = 0.0;
                    double minD = timeBound;

                    int cSteps = 0;
                    bool setIndBreak = false;
                    double accErr = 0.0;

                    SwitchStepConfiguration configuration = task.GetSwitchStep();

                    // The callback captures the loop variables, so each status read shows the
                    // latest iteration, time, average step and error.
                    using var setter = operationState.SetStatusCallback(() => string.Format(
                        "Iteration " + cSteps.ToString(CultureInfo.InvariantCulture) + ", current time " + curTime.ToString(CultureInfo.InvariantCulture) +
                        ", avg. step " + avDelta.ToString(CultureInfo.InvariantCulture) +
                        ", accumulated error " + factAccErr.ToString(CultureInfo.InvariantCulture)));

                    try
                    {
                        while (curTime < timeBound)
                        {
                            cancellation.ThrowIfCancellationRequested();

                            // Row 0 of both buffers starts from reachVal, so the gap in vdiff[0]
                            // starts at 0.
                            vdiff[0] = 0.0;

                            // initExtremum becomes the Optimum over non-target states, and
                            // upperDoubleExtremum the NotOptimum over states that aren't IsZero.
                            // Under Maximum, with two non-target states at 0.2 and 0.7, neither
                            // IsZero, initExtremum is 0.7 and upperDoubleExtremum is 0.2. They
                            // feed the tail charges in FindNextSwitchingPoint and ComputeBound.
                            double initExtremum = task.NondeterminismResolution == NondeterminismResolution.Maximum ? -1 : 1;
                            double upperDoubleExtremum = task.NondeterminismResolution == NondeterminismResolution.Maximum ? 1 : -1;
                            for (int i = 0; i < N; i++)
                            {
                                dProbLower[i] = reachVal[i];
                                dProbUpper[i] = reachVal[i];
                                derivatives[i] = reachVal[i];

                                vdiff[0] = Math.Max(vdiff[0], dProbUpper[i] - dProbLower[i]);

                                if (!IsZero(i))
                                {
                                    upperDoubleExtremum = NotOptimum(upperDoubleExtremum, reachVal[i]);
                                }

                                if (!target[i])
                                {
                                    initExtremum = Optimum(initExtremum, reachVal[i]);
                                }
                            }

                            // Fills strategy first; ResetMaximalTransitions and every later
                            // strategy mask read it.
                            FindOptimalStrategy(strategy, leh);
                            maxStratExitRate = ComputeExitRateForStrategy(strategy);
                            ResetMaximalTransitions();

                            int curI;
                            double curdelta = FindNextSwitchingPoint(curTime, factAccErr, upperDoubleExtremum, initExtremum, leh, out accErr, out curI);
                            // Writes the next value vector into reachVal from the rows
                            // FindNextSwitchingPoint computed.
                            ComputeBound(dProbLower, curdelta, curI, reachVal, upperDoubleExtremum, leh);

                            curTime += curdelta;
                            // Running mean of step lengths: steps of 0.2 then 0.4 give 0.2, then
                            // 0.2 + 0.2 / 2 = 0.3.
                            avDelta += (curdelta - avDelta) / (cSteps + 1);
                            maxD = Math.Max(curdelta, maxD);
                            minD = Math.Min(curdelta, minD);
                            // Progress is offset from the value it had when Run started.
                            operationState.Progress = (float)(progressValue + curTime / timeBound);

                            factAccErr += accErr;

                            cSteps++;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        if (configuration.ReportCancellation)
                        {
                            leh(string.Empty, "SwitchStep iteration for property \"" + task.PropertyName + "\" was aborted before convergence.", Severity.Warning);
                        }

                        // Cancellation ends the loop but still produces a result, with the upper
                        // bound forced to 1 below.
                        setIndBreak = true;
                    }

                    // Under Maximum, state 0's value is the lower end and the error widens it
                    // upward, capped at 1. Under Minimum, it is the upper end and the error widens
                    // it downward, floored at 0. For example, under Maximum a value of 0.4 with
                    // error 0.003 gives [0.4, 0.403].
                    double resVal = -1;
                    double resVal2 = -1;
                    if (task.NondeterminismResolution == NondeterminismResolution.Maximum)
                    {
                        resVal = reachVal[0];
                        resVal2 = Math.Min(resVal + factAccErr, 1);
                    }
                    else
                    {
                        resVal2 = Math.Min(reachVal[0], 1);
                        resVal = Math.Max(resVal2 - factAccErr, 0);
                    }

                    if (setIndBreak)
                    {
                        resVal2 = 1;
                    }

                    // When the accumulated error exceeds epsilon, the run only warns and still
                    // returns its interval.
                    if (epsilon - factAccErr < 0)
                    {
                        leh(string.Empty, "The desired accuracy could not be achieved for selected parameters.", Severity.Warning);
                    }

                    pelrifenWatch.Stop();

                    DoubleInterval res = new DoubleInterval(new DoubleLowerBound(resVal, true), new DoubleUpperBound(resVal2, true));

                    // Without a data set, only the returned interval carries the result.
                    if (dataSet != null)
                    {
                        dataSet.AddResult(new AnalysisResult("Probability bounds", res.ToString(CultureInfo.InvariantCulture)));

                        AnalysisDataSet switchStepDataSet = new AnalysisDataSet("SwitchStep");

                        switchStepDataSet.AddResult(new AnalysisResult("Time", pelrifenWatch.Elapsed.TotalSeconds));
                        switchStepDataSet.AddResult(new AnalysisResult("Number of iterations", cSteps));
                        switchStepDataSet.AddResult(new AnalysisResult("Min. delta", minD));
                        switchStepDataSet.AddResult(new AnalysisResult("Max. delta", maxD));
                        switchStepDataSet.AddResult(new AnalysisResult("Avg. delta", avDelta));
                        switchStepDataSet.AddResult(new AnalysisResult("Max. exit rate", maxExitRate));
                        switchStepDataSet.AddResult(new AnalysisResult("Min. exit rate", minExitRate));
                        switchStepDataSet.AddResult(new AnalysisResult("Avg. exit rate", avgExitRate));
                        switchStepDataSet.AddResult(new AnalysisResult("Markovian states", markovianN));
                        switchStepDataSet.AddResult(new AnalysisResult("Probabilistic states", probabilisticN));
                        switchStepDataSet.AddResult(new AnalysisResult("Max number of transitions", maxTransitions));
                        switchStepDataSet.AddResult(new AnalysisResult("Min number of transitions", minTransitions));
                        switchStepDataSet.AddResult(new AnalysisResult("Avg. number of transitions", avgTransitions));

                        dataSet.AddDataSet(switchStepDataSet);
                    }

                    operationState.Progress = 1f;

                    return new Interval(resVal, resVal2);
                }
                finally
                {
                    operationState.MarkCompleted();
                }
            }
        }
    }
}
