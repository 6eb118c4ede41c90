/*
 * Computes an interval that bounds the best (maximum or minimum, per the task's nondeterminism
 * resolution) probability of reaching target states within a time bound in a Markov automaton.
 * States split into Markovian states, which have exit rates, and probabilistic states, which offer
 * choices. AddSwitchStep stores a SwitchStepConfiguration on the task, and Calculate builds a
 * SwitchStepRun, which borrows the state space's unmanaged arrays until Dispose. Run allocates
 * step buffers and classifies states. It then repeatedly picks a strategy, finds how far time may
 * advance within the error budget, and folds a Poisson-weighted uniformised step into reachVal.
 * The error charged at each step is summed, and the sum widens the reported interval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Globalization;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Pelrifen.Modularity;
using Pelrifen.Expressions;
using Pelrifen.Automaton;
using Pelrifen.Exploration;
using Pelrifen.Serialization;
using State = Pelrifen.StateSpace.State;
using Transition = Pelrifen.StateSpace.Transition;
using Branch = Pelrifen.StateSpace.Branch;
using UnsafeBitSet = Pelrifen.StateSpace.UnsafeBitSet;
using MathNet.Numerics.Distributions;

namespace Pelrifen.ModelChecking
{
    using StateSpace = Pelrifen.StateSpace.StateSpace;

    internal static partial class SwitchStep
    {
        #region Properties

        /// <summary>
        /// Divisor applied to the configured bound to get timeBound; at 1 the bound is used as
        /// given.
        /// </summary>
        private const double scaleRateTime = 1;

        #endregion

        #region Configuration

        /// <summary>
        /// Immutable settings read by SwitchStepRun: the time bound, and the half width, which
        /// SwitchStepRun doubles into its total error budget epsilon.
        /// </summary>
        public sealed class SwitchStepConfiguration
        {
            private readonly double boundValue;

            private readonly double halfWidth;

            /// <summary>
            /// When true, a cancelled run logs a warning before it returns its partial interval.
            /// </summary>
            private readonly bool reportCancellation;

            /// <summary>
            /// Rejects a negative bound and a half width of zero or less; a bound of exactly 0 is
            /// accepted.
            /// </summary>
            public SwitchStepConfiguration( double boundValue, double halfWidth, bool reportCancellation )
            {
                #region Check arguments

                if ( boundValue < 0 )
                {
                    throw new ArgumentOutOfRangeException( "boundValue" );
                }

                if ( halfWidth <= 0 )
                {
                    throw new ArgumentOutOfRangeException( "halfWidth" );
                }

                #endregion

                this.boundValue = boundValue;
                this.halfWidth = halfWidth;
                this.reportCancellation = reportCancellation;
            }

            public double BoundValue
            {
                get
                {
                    return boundValue;
                }
            }
            public double HalfWidth
            {
                get
                {
                    return halfWidth;
                }
            }

            public bool ReportCancellation
            {
                get
                {
                    return reportCancellation;
                }
            }
        }

        /// <summary>
        /// Validates through the SwitchStepConfiguration constructor, so bad arguments throw before
        /// anything is stored. The object is then registered under the key "SwitchStep", which
        /// GetSwitchStep reads back.
        /// </summary>
        public static SwitchStepConfiguration AddSwitchStep( this PropertyAnalysisTask task, double boundValue, double halfWidth, bool reportCancellation = true )
        {
            #region Check arguments for null

            if ( task == null )
            {
                throw new ArgumentNullException( "task" );
            }

            #endregion

            var result = new SwitchStepConfiguration( boundValue, halfWidth, reportCancellation );

            task.AddConfiguration( "SwitchStep", result );

            return result;
        }

        public static SwitchStepConfiguration GetSwitchStep( this PropertyAnalysisTask task )
        {
            // An object of another type stored under this key makes the cast throw
            // InvalidCastException.
            return (SwitchStepConfiguration)task.GetConfiguration( "SwitchStep" );
        }

        #endregion

        #region Custom algorithms
        private partial class SwitchStepRun : IDisposable
        {
            private readonly PropertyAnalysisTask task;

            /// <summary>
            /// Raw view of the state array, usable only while statesDisposer is not disposed; the
            /// other pointer fields follow the same rule with their own disposers.
            /// </summary>
            private readonly unsafe State* states;

            private readonly unsafe double* exitRates;

            private readonly unsafe Transition* transitions;

            private readonly unsafe Branch* branches;

            /// <summary>
            /// probabilities[j] is the probability of branch j, read alongside branches[j].
            /// </summary>
            private readonly unsafe double* probabilities;

            private readonly unsafe double*[] rewards;

            /// <summary>
            /// target[i] is true for states that count as reached; Precomputations files them under
            /// goalStates.
            /// </summary>
            private readonly UnsafeBitSet target;

            private readonly UnsafeBitSet avoid;

            private readonly Disposer statesDisposer;

            private readonly Disposer exitRatesDisposer;

            private readonly Disposer transitionsDisposer;

            private readonly Disposer branchesDisposer;

            private readonly Disposer probabilitiesDisposer;

            private readonly Disposer rewardsDisposer;

            private readonly Disposer targetDisposer;

            private readonly Disposer avoidDisposer;

            private readonly StateSpace stateSpace;

            /// <summary>
            /// Largest exit rate among Markovian states, or 0 when there are none; it serves as the
            /// uniformisation rate.
            /// </summary>
            private readonly double maxExitRate;

            private readonly double minExitRate;

            private readonly double avgExitRate;

            private readonly long maxTransitions;

            private readonly long minTransitions;

            private readonly double avgTransitions;

            /// <summary>
            /// Total error budget, twice the configured half width.
            /// </summary>
            private readonly double epsilon;

            private readonly double timeBound;

            /// <summary>
            /// Number of states, which is also the row length of the step buffers.
            /// </summary>
            private readonly long N;


            delegate double OptimumFunction( double val1, double val2 );
            /// <summary>
            /// Picks the better of two values: Math.Max under Maximum, Math.Min under Minimum, null
            /// otherwise.
            /// </summary>
            private readonly OptimumFunction Optimum;


            private readonly double paramW;

            private readonly double paramEpsI;

            private readonly double paramDerivValMax;

            private double paramDerivNMax;

            /// <summary>
            /// Number of step rows after row 0 that the step buffers hold; AllocateMemory sets it,
            /// and it is -1 before that.
            /// </summary>
            private long paramKmax;

            /// <summary>
            /// Fewest rows built per round in FindNextSwitchingPoint.
            /// </summary>
            private readonly long paramDStepsMin;

            /// <summary>
            /// Longest step that paramKmax rows can cover; see GetDeltaForKmax.
            /// </summary>
            private double deltaKmax;

            //MIXED ERRORS:
            private double[] dProbLower;
            /// <summary>
            /// dProbLower and dProbUpper hold one row of N values per step k at offset k·N, for k
            /// up to paramKmax. The lower row follows the strategy and the upper row allows every
            /// transition.
            /// </summary>
            private double[] dProbUpper;
            /// <summary>
            /// vdiff[k] is a per-step scalar, weighted by Poisson probabilities in ComputeUpper.
            /// </summary>
            private double[] vdiff;
            //MAXIMA TRANSITIONS:
            private double[] vdiffs;
            /// <summary>
            /// tb[t] collects the weighted vdiffs of transition t during CheckMixedBounds.
            /// </summary>
            private double[] tb;
            /// <summary>
            /// Transition indices ended by maximaListEndValue; readers stop at that marker, not at
            /// the array end.
            /// </summary>
            private long[] maxima;
            private List<long> tmpMaximaList;

            /// <summary>
            /// -1 is never a transition index, so it can mark the end of maxima.
            /// </summary>
            private const long maximaListEndValue = -1;
            /// <summary>
            /// strategy[s] is the global transition index chosen at probabilistic state s.
            /// </summary>
            private long[] strategy;
            /// <summary>
            /// Index lists filled by Precomputations; only the first markovianN, probabilisticN,
            /// goalN and zeroN entries hold data.
            /// </summary>
            private long[] markovianStates;
            private long[] probabilisticStates;
            private long[] goalStates;
            private long[] zeroStates;
            /// <summary>
            /// Null until SortProbabilisticStates runs; its value picks computeTotalReward.
            /// </summary>
            private bool? isPSAcyclic;
            /// <summary>
            /// smask[t] marks whether transition t is open to computeTotalReward.
            /// </summary>
            private bool[] smask;
            /// <summary>
            /// Twice N long; Run copies the current values into the first N entries.
            /// </summary>
            private double[] derivatives;
            /// <summary>
            /// Uniformisation rate for the current strategy; NaN until the first iteration sets it.
            /// </summary>
            private double maxStratExitRate;
            /// <summary>
            /// Per-state probability of reaching a target within the time covered so far;
            /// ComputeBound rebuilds it after each step.
            /// </summary>
            private double[] reachVal;


            private long markovianN;
            private long probabilisticN;
            private long goalN;
            private long zeroN;
            /// <summary>
            /// Shortest step length: timeBound split into tmpStep equal parts.
            /// </summary>
            private readonly double minDelta;
            /// <summary>
            /// Error charged for one minDelta step, maxExitRate²·minDelta²/2.
            /// </summary>
            private readonly double maxErrorMinDelta;
            private readonly double markovianError;
            private readonly double probabilisticError;

            delegate void TotalRewardFunction( double[] vv, int vvlCur, int vvlNxt, Boolean hasReward, Boolean updateMask, out Boolean uniqueOptimals );
            /// <summary>
            /// Precomputations sets this to the acyclic or the cyclic variant; it is null before
            /// that.
            /// </summary>
            private TotalRewardFunction computeTotalReward;

            /// <summary>
            /// Reads the configuration, borrows the state-space arrays, gathers exit-rate and
            /// transition-count statistics, and derives the fixed step size and per-step error
            /// shares. The step buffers stay null until AllocateMemory runs.
            /// </summary>
            public unsafe SwitchStepRun( PropertyAnalysisTask task, StateSpace stateSpace )
            {
                this.task = task;
                this.stateSpace = stateSpace;

                var stepRun = task.GetSwitchStep();
                timeBound = stepRun.BoundValue / scaleRateTime;
                // epsilon is the full width of the requested interval: a half width of 0.005 gives
                // 0.01.
                epsilon = stepRun.HalfWidth * 2;
                paramW = 0.1;
                // paramW is the share of epsilon set aside for the Markovian and probabilistic
                // truncation errors below.
                paramEpsI = paramW * epsilon;
                paramDerivValMax = 1.0E+12;
                paramDerivNMax = -1;
                paramKmax = -1;
                N = stateSpace.StateCount;
                markovianN = 0;
                goalN = 0;
                zeroN = 0;
                paramDStepsMin = 1;

                // Move memory pointers into local context
                statesDisposer = stateSpace.GetStates( out states );
                // Each Get call hands out a raw pointer together with a Disposer; the pointers
                // stay usable only until Dispose releases these.
                exitRatesDisposer = stateSpace.GetExitRates( out exitRates );
                transitionsDisposer = stateSpace.GetTransitions( out transitions );
                branchesDisposer = stateSpace.GetBranches( out branches );
                probabilitiesDisposer = stateSpace.GetDoubleProbabilities( out probabilities );
                rewardsDisposer = stateSpace.GetRewardValues( out rewards );
                targetDisposer = stateSpace.GetBitmap( task.TargetStatesKey, out target );
                avoidDisposer = stateSpace.GetBitmap( task.AvoidStatesKey, out avoid );

                double maxE = 0, minE = double.MaxValue, totalE = 0;
                // minT starts at int.MaxValue and minE at double.MaxValue, so with no states of
                // one kind the matching minimum keeps its start value while the average falls back
                // to 0.
                long maxT = 0, minT = int.MaxValue;
                double totalT = 0;
                long countE = 0, countT = 0;

                // States for which IsMarkovian holds feed the exit-rate statistics, and all others
                // feed the transition-count statistics.
                for ( long i = 0; i < stateSpace.StateCount; i++ )
                {
                    State state = states[i];
                    double rate = exitRates[i];
                    if ( IsMarkovian( i ) )
                    {
                        maxE = Math.Max( maxE, rate );
                        minE = Math.Min( minE, rate );
                        totalE += rate;
                        countE++;
                    }
                    else
                    {
                        maxT = Math.Max( maxT, state.TransitionCount );
                        minT = Math.Min( minT, state.TransitionCount );
                        totalT += state.TransitionCount;
                        countT++;
                    }
                }

                maxExitRate = maxE;
                minExitRate = minE;
                if ( countE > 0 )
                {
                    avgExitRate = totalE / countE;
                }
                else
                {
                    avgExitRate = 0;
                }
                maxTransitions = maxT;
                minTransitions = minT;
                if ( countT > 0 )
                {
                    avgTransitions = totalT / countT;
                }
                else
                {
                    avgTransitions = 0;
                }

                maxStratExitRate = Double.NaN;
                deltaKmax = 0;

                //VI TIME STEP:
                long tmpStep = Math.Max( 1L, (long)Math.Ceiling( maxExitRate * maxExitRate * timeBound * timeBound / 2 / epsilon ) );
                // tmpStep = max(1, ceil(E²T²/(2ε))), with E = maxExitRate and T = timeBound. So
                // minDelta = T/tmpStep keeps the per-step error E²δ²/2 at most ε/tmpStep, and
                // tmpStep such steps stay within ε. For E 2, T 1 and ε 0.01: tmpStep is 200,
                // minDelta 0.005 and maxErrorMinDelta 0.00005. With no Markovian states E is 0,
                // tmpStep is 1 and minDelta equals T.
                minDelta = timeBound / tmpStep;
                maxErrorMinDelta = maxExitRate * maxExitRate * minDelta * minDelta / 2;
                // Both truncation precisions spread paramW·ε over tmpStep steps: 0.1·0.01/200 =
                // 5e-6 in the example above.
                markovianError = paramW * epsilon / tmpStep;
                probabilisticError = paramW * epsilon / tmpStep;


                isPSAcyclic = null;
                computeTotalReward = null;

                // For any other resolution Optimum stays null, so Optimum, NotOptimum and
                // IsStrictlyBetter may only run under Maximum or Minimum.
                if ( task.NondeterminismResolution == NondeterminismResolution.Maximum )
                {
                    Optimum = Math.Max;
                }
                else if ( task.NondeterminismResolution == NondeterminismResolution.Minimum )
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
                //MAXIMA TRANSITIONS:
                vdiffs = null;
                tb = null;
                strategy = null;
                reachVal = null;
                maxima = null;
                tmpMaximaList = null;
                // Run overwrites this with GetDeltaForKmax once memory has been allocated.
                deltaKmax = minDelta;

            }

            /// <summary>
            /// Releases the borrowed state-space buffers, after which the raw pointer fields must
            /// not be read. Managed arrays are left to the garbage collector.
            /// </summary>
            public void Dispose()
            {
                statesDisposer.Dispose();
                exitRatesDisposer.Dispose();
                transitionsDisposer.Dispose();
                branchesDisposer.Dispose();
                probabilitiesDisposer.Dispose();
                rewardsDisposer.Dispose();
                targetDisposer.Dispose();
                avoidDisposer.Dispose();
            }

            /// <summary>
            /// Returns whichever value Optimum does not keep: under Maximum, (0.3, 0.7) gives 0.3.
            /// On a tie it returns val2, which equals val1.
            /// </summary>
            private double NotOptimum( double val1, double val2 )
            {
                if ( Optimum( val1, val2 ) != val1 )
                {
                    return val1;
                }
                return val2;
            }
            /// <summary>
            /// Needs RawAllocateMemory first, because it writes into the N-sized index arrays.
            /// Target states go to goalStates and non-target states for which IsZero holds go to
            /// zeroStates. The remaining states split by IsMarkovian, so each state lands in
            /// exactly one list.
            /// </summary>
            private void Precomputations()
            {
                markovianN = 0;
                probabilisticN = 0;
                goalN = 0;
                zeroN = 0;

                for ( long i = 0; i < N; i++ )
                {
                    if ( !target[i] && !IsZero( i ) )
                    {
                        if ( IsMarkovian( i ) )
                        {
                            markovianStates[markovianN] = i;
                            markovianN++;
                        }
                        else
                        {
                            probabilisticStates[probabilisticN] = i;
                            probabilisticN++;
                        }
                    }
                    else if ( target[i] )
                    {
                        goalStates[goalN] = i;
                        goalN++;
                    }
                    else
                    {
                        zeroStates[zeroN] = i;
                        zeroN++;
                    }
                }

                // SortProbabilisticStates always leaves isPSAcyclic with a value, so one of the
                // two delegates is set here.
                SortProbabilisticStates();
                if ( isPSAcyclic == true )
                {
                    computeTotalReward = ComputeTotalRewardAcyclic;
                }
                else if ( isPSAcyclic == false )
                {
                    computeTotalReward = ComputeTotalRewardCyclic;
                }
            }

            /// <summary>
            /// True only when the values differ and Optimum keeps val1, so a tie never counts as an
            /// improvement.
            /// </summary>
            private Boolean IsStrictlyBetter( double val1, double val2 )
            {
                return val1 != val2 && Optimum( val1, val2 ) == val1;
            }

            /// <summary>
            /// Runs ComputeDistance from every state, sharing one visited array and one distance
            /// list across the sweeps. Unless a cycle was flagged, it rewrites probabilisticStates
            /// in ascending distance order.
            /// </summary>
            private void SortProbabilisticStates()
            {
                List<KeyValuePair<int, int>?> stateDistance = new List<KeyValuePair<int, int>?>( (int)N );
                for ( int i = 0; i < N; i++ )
                {
                    stateDistance.Add( null );
                }

                Boolean[] stateVisited = Enumerable.Repeat( false, (int)N ).ToArray();

                for ( int i = 0; i < N; i++ )
                {
                    ComputeDistance( i, stateVisited, stateDistance );
                }

                // If nothing set isPSAcyclic, the probabilistic part is taken as acyclic.
                if ( !isPSAcyclic.HasValue )
                {
                    isPSAcyclic = true;
                }
                if ( isPSAcyclic == true )
                {

                    List<KeyValuePair<int, int>> distances = new List<KeyValuePair<int, int>>( (int)N );
                    for ( int i = 0; i < N; i++ )
                    {
                        KeyValuePair<int, int>? pair = stateDistance[i];
                        // Every entry must have been filled by ComputeDistance by now, since Value
                        // on a null entry throws.
                        distances.Add( pair.Value );
                    }
                    // List.Sort is not stable, so states with equal distance keep no fixed
                    // relative order.
                    distances.Sort( ( pair1, pair2 ) => pair1.Value.CompareTo( pair2.Value ) );

                    int count = 0;
                    foreach ( KeyValuePair<int, int> entry in distances )
                    {
                        // Only probabilistic states that are neither target nor zero are written
                        // back, overwriting the list from Precomputations in distance order.
                        if ( IsProbabilistic( entry.Key ) && !target[entry.Key] && !IsZero( entry.Key ) )
                        {
                            probabilisticStates[count] = entry.Key;
                            count++;
                        }
                    }
                }
            }

            /// <summary>
            /// Leaves vv untouched and only reports uniqueOptimal as true; Run stops with an error
            /// before any step when isPSAcyclic is false.
            /// </summary>
            private void ComputeTotalRewardCyclic( double[] vv, int vvlCur, int vvlNxt, bool hasRewards, bool updateMask, out bool uniqueOptimal )
            {
                uniqueOptimal = true;
            }


            /// <summary>
            /// Finds the smallest right &gt;= 1 with P(X &lt;= right) &gt;= 1 - precision for X ~
            /// Poisson(qt). It bisects between lbound, whose CDF falls short, and rbound, whose CDF
            /// is enough; left is always 0. For qt 2 and precision 0.01 the CDF is 0.983 at 5 and
            /// 0.995 at 6, so right is 6.
            /// </summary>
            private static void PoissonBounds( double qt, double precision, out int left, out int right )
            {
                int lbound = 1, rbound = int.MaxValue, mid;

                // When qt is 0, or the CDF at 1 already suffices, it returns right = 1 without
                // searching.
                if ( qt == 0 || Poisson.CDF( qt, lbound ) >= 1.0 - precision )
                {
                    left = 0;
                    right = lbound;
                    return;
                }
                while ( ( rbound - lbound ) > 1 )
                {
                    mid = lbound + ( rbound - lbound ) / 2;
                    if ( Poisson.CDF( qt, mid ) >= 1 - precision )
                    {
                        rbound = mid;
                    }
                    else
                    {
                        lbound = mid;
                    }
                }
                left = 0;
                right = rbound;
            }

            /// <summary>
            /// Sizes the step-indexed buffers at paramKmax + 1 rows, so a larger paramKmax needs
            /// more memory, and gives maxima one extra slot for the end marker. The checked cast
            /// throws OverflowException when the transition count exceeds int.MaxValue, and
            /// AllocateMemory treats that like running out of memory.
            /// </summary>
            private void RawAllocateMemory()
            {
                dProbLower = new double[( paramKmax + 1 ) * N];
                dProbUpper = new double[( paramKmax + 1 ) * N];
                vdiffs = new double[( paramKmax + 1 ) * stateSpace.TransitionCount];
                vdiff = new double[paramKmax + 1];
                //MAXIMA:
                tb = new double[stateSpace.TransitionCount];
                strategy = new long[N];
                reachVal = new double[N];
                smask = new bool[stateSpace.TransitionCount];
                markovianStates = new long[N];
                probabilisticStates = new long[N];
                goalStates = new long[N];
                zeroStates = new long[N];
                derivatives = new double[2 * N];
                maxima = new long[stateSpace.TransitionCount + 1];
                tmpMaximaList = new List<long>( checked((int)stateSpace.TransitionCount) );
            }

            /// <summary>
            /// Drops the buffer references so they can be collected; AllocateMemory calls it before
            /// rethrowing a failed allocation.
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
                //MAXIMA TRANSITIONS:
                vdiffs = null;
                tb = null;
                strategy = null;
                reachVal = null;
                maxima = null;
                tmpMaximaList = null;
            }

            /// <summary>
            /// Starts paramKmax at 1000 and halves it after each OutOfMemoryException or
            /// OverflowException: 1000, 500, 250, 125, 62, 31, 15, 7, 3, 1. A failure at 0 or 1
            /// clears the buffers and rethrows, and any other exception rethrows at once.
            /// </summary>
            private void AllocateMemory()
            {
                paramKmax = 1000;
                bool allocated = false;
                while ( !allocated )
                {
                    try
                    {
                        RawAllocateMemory();
                        allocated = true;
                    }
                    catch ( Exception e )
                    {
                        if ( ( e is OutOfMemoryException ) || ( e is OverflowException ) )
                        {
                            if ( paramKmax >= 0 && paramKmax <= 1 )
                            {
                                MemoryNull();
                                throw;
                            }
                            else
                            {
                                paramKmax /= 2;
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }

            /// <summary>
            /// Returns the longest step length whose Poisson right bound, at rate maxExitRate and
            /// precision markovianError, still fits in paramKmax rows. It returns the full
            /// timeBound when that fits, and NaN when even minDelta needs more rows. Otherwise it
            /// bisects [minDelta, timeBound] until the range is narrower than minDelta and returns
            /// the feasible lower end.
            /// </summary>
            private double GetDeltaForKmax()
            {
                double minProp, maxProp, midProp, timeB;
                int maxIb, maxI;
                minProp = minDelta;
                maxProp = timeBound;
                timeB = markovianError;

                PoissonBounds( maxExitRate * timeBound, timeB, out maxIb, out maxI );
                if ( maxI <= paramKmax )
                {
                    return timeBound;
                }
                PoissonBounds( maxExitRate * minDelta, timeB, out maxIb, out maxI );
                if ( maxI > paramKmax )
                {
                    return Double.NaN;
                }

                do
                {
                    midProp = ( maxProp + minProp ) / 2.0;
                    PoissonBounds( maxExitRate * midProp, timeB, out maxIb, out maxI );
                    if ( maxI > paramKmax )
                    {
                        maxProp = midProp;
                    }
                    else
                    {
                        minProp = midProp;
                    }
                } while ( Math.Abs( maxProp - minProp ) >= minDelta );

                return minProp;
            }

            /// <summary>
            /// Turns the step rows of vv into start values for the next step. Goal states become 1
            /// and zero states 0. Each Markovian state gets the sum over i = 0..k of P(i jumps in
            /// delta at rate maxStratExitRate) times its row-i value, plus the tail P(more than k
            /// jumps) times gv, capped at 1. Probabilistic states are then recomputed from these by
            /// computeTotalReward under the current strategy.
            /// </summary>
            private unsafe void ComputeBound( double[] vv, double delta, int k, double[] gt, double gv, LocationErrorHandler leh )
            {
                double exR = maxStratExitRate * delta;
                double pmf;
                double tailVal;
                Boolean unif;

                // All of gt is cleared first, so probabilistic states hold 0 until
                // computeTotalReward fills them, and zero states stay at 0.
                for ( int i = 0; i < N; i++ )
                {
                    gt[i] = 0;
                }
                for ( int i = 0; i < goalN; i++ )
                {
                    long index = goalStates[i];
                    gt[index] = 1;
                }
                for ( int i = 0; i <= k; i++ )
                {
                    pmf = Poisson.PMF( exR, i );
                    for ( int j = 0; j < markovianN; j++ )
                    {
                        long index = markovianStates[j];
                        gt[index] += pmf * vv[i * N + index];
                        // Capping after each added term keeps every value at most 1 even when
                        // rounding pushes the sum over.
                        gt[index] = gt[index] > 1 ? 1 : gt[index];
                    }
                }

                // Mass beyond k jumps is not expanded but charged at gv, which Run passes as
                // abstrVal.
                tailVal = ( 1 - Poisson.CDF( exR, k ) ) * gv;
                if ( tailVal > 0 )
                {
                    for ( int i = 0; i < markovianN; i++ )
                    {
                        long index = markovianStates[i];
                        gt[index] += tailVal;
                        gt[index] = gt[index] > 1 ? 1 : gt[index];
                    }
                }
                SetMaskToStrategy( states, strategy );
                computeTotalReward( gt, 0, 0, false, false, out unif );
            }

            private double ComputeExitRateForStrategy( long[] strategy )
            {
                return maxExitRate;
            }

            /// <summary>
            /// Fills row k of dProbLower and dProbUpper from row k-1 of dProbLower, so row k-1 must
            /// already exist. Run fills row 0, and the callers go up one row at a time from 1.
            /// </summary>
            private unsafe void GetNextDiscreteValues( int k, LocationErrorHandler leh )
            {
                long previousRow = ( k - 1 ) * N;
                long currentRow = ( k ) * N;
                vdiff[k] = double.MinValue;

                for ( int i = 0; i < goalN; i++ )
                {
                    long index = goalStates[i];
                    dProbLower[currentRow + index] = 1;
                    dProbUpper[currentRow + index] = 1;
                }
                for ( int i = 0; i < zeroN; i++ )
                {
                    long index = zeroStates[i];
                    dProbLower[currentRow + index] = 0;
                    dProbUpper[currentRow + index] = 0;
                }
                for ( int i = 0; i < markovianN; i++ )
                {
                    long stateI = markovianStates[i];
                    State sIndex = states[stateI];
                    double exitR = exitRates[stateI];

                    // Uniformisation with rate maxStratExitRate. The state keeps weight 1 - E/Λ
                    // and passes E/Λ along its branches. For example, E 2 and Λ 4 keep half and
                    // spread half. This needs Λ >= every exit rate, which holds because
                    // ComputeExitRateForStrategy returns maxExitRate.
                    double tmp = dProbLower[previousRow + stateI] * ( ( -1 * ( exitR ) / maxStratExitRate ) + 1 );
                    // A Markovian state's branches come from its first transition, running from
                    // transitions[TransitionIndex] up to where transitions[TransitionIndex + 1]
                    // starts.
                    for ( long j = (long)transitions[sIndex.TransitionIndex]; j < (long)transitions[sIndex.TransitionIndex + 1]; j++ )
                    {
                        Branch branch = branches[j];
                        tmp += ( probabilities[j] * exitR * dProbLower[previousRow + branch.TargetStateIndex] / maxStratExitRate );
                    }
                    dProbLower[currentRow + stateI] = tmp;
                    // Markovian entries are the same in both rows; the two rows differ only at
                    // probabilistic states.
                    dProbUpper[currentRow + stateI] = tmp;
                }

                Boolean unif;
                // In the lower row each probabilistic state may use only its strategy transition.
                // For the upper row every transition is unmasked, so computeTotalReward may choose
                // among all of them.
                SetMaskToStrategy( states, strategy );
                computeTotalReward( dProbLower, (int)currentRow, (int)currentRow, false, false, out unif );
                SetMaskTo( true );
                computeTotalReward( dProbUpper, (int)currentRow, (int)currentRow, false, false, out unif );
            }

            /// <summary>
            /// Leaves open only the transition that strategy chooses for each probabilistic state;
            /// strategy holds global transition indices, the same indexing as smask.
            /// </summary>
            private unsafe void SetMaskToStrategy( State* states, long[] strategy )
            {
                SetMaskTo( false );
                for ( int i = 0; i < probabilisticN; i++ )
                {
                    long index = probabilisticStates[i];
                    smask[strategy[index]] = true;
                }
            }

            private void SetMaskTo( bool val )
            {
                for ( int i = 0; i < smask.Length; i++ )
                {
                    smask[i] = val;
                }
            }

            /// <summary>
            /// tailVal times P(X &gt; iter) for X ~ Poisson(qt).
            /// </summary>
            private static double PoissonTail( double qt, int iter, double tailVal )
            {
                return tailVal * ( 1 - Poisson.CDF( qt, iter ) );
            }
            /// <summary>
            /// Sum of vdiff over steps 0..k, each weighted by its Poisson(qt) probability.
            /// </summary>
            private double ComputeUpper( int k, double qt )
            {
                double upper = 0;
                for ( int i = 0; i <= k; i++ )
                {
                    upper += Poisson.PMF( qt, i ) * vdiff[i];
                }
                return upper;
            }
            /// <summary>
            /// Bounds the error of keeping the current strategy for step lengths in [dLeft,
            /// dRight]. For each candidate transition in maxima, it sums vdiffs over steps 0..k
            /// weighted by Poisson probabilities at rate maxExitRate. It then adds the truncation
            /// term errMax and scales the largest result by nMax steps. The result goes to
            /// intervErrMax, and the scan stops as soon as it passes threshold.
            /// </summary>
            private void CheckMixedBounds(
              double dLeft,
              double dRight,
              int minI,
              int k,
              long nMax,
              double threshold,
              double tailVal,
              out double intervErrMax )
            {
                double expR1 = this.maxExitRate * dLeft, expR2 = this.maxExitRate * dRight;
                double err1, err2, errMax, diffMax, value;
                int i = 0, j = 0, dummy;
                long tmp1, tmp2;

                // Only the left output is kept, and PoissonBounds always sets it to 0, so the sum
                // starts at step 0.
                PoissonBounds( expR1, this.markovianError, out i, out dummy );
                PoissonBounds( expR2, this.markovianError, out j, out dummy );

                for ( int idx = 0; idx < tb.Length; idx++ )
                {
                    tb[idx] = 0;
                }
                diffMax = 0;
                // Under Maximum, one markovianError is added on top of the scaled error.
                if ( task.NondeterminismResolution == NondeterminismResolution.Maximum )
                {
                    diffMax += this.markovianError;
                }

                errMax = tailVal * ( this.markovianError + this.probabilisticError );

                // As a function of time, the chance of exactly tmp jumps peaks at tmp/maxExitRate.
                // NextTimeIntervalForI keeps the interval after that peak when tmp < minI and
                // before it otherwise, so each weight is monotone there. Taking the end that gives
                // the larger product therefore bounds the term over the whole interval.
                for ( int tmp = i; tmp <= k; tmp++ )
                {
                    err1 = Poisson.PMF( expR1, tmp );
                    err2 = Poisson.PMF( expR2, tmp );

                    tmp1 = tmp * stateSpace.TransitionCount;
                    tmp2 = 0;
                    while ( maxima[tmp2] != maximaListEndValue )
                    {
                        long tmpMax = maxima[tmp2];
                        long tmp3 = tmp1 + tmpMax;
                        tmp2++;
                        if ( vdiffs[tmp3] < 0 )
                        {
                            value = ( tmp < minI ) ? err2 : err1;
                        }
                        else
                        {
                            value = ( tmp < minI ) ? err1 : err2;
                        }
                        tb[tmpMax] += value * vdiffs[tmp3];
                    }
                }

                // Keeps intervErrMax at nMax times the largest tb plus errMax seen so far, plus
                // diffMax; with an empty maxima list the result stays 0.
                value = double.MinValue;
                intervErrMax = 0;
                long tmpi = 0;
                while ( maxima[tmpi] != maximaListEndValue )
                {
                    long tmpMax = maxima[tmpi];
                    tmpi++;
                    double tmpValue = tb[tmpMax] + errMax;
                    if ( tmpValue > value )
                    {
                        value = tmpValue;
                        intervErrMax = Math.Max( intervErrMax, nMax * value + diffMax );
                        // Stopping early is enough here, since the caller only compares the result
                        // with threshold.
                        if ( intervErrMax > threshold )
                        {
                            return;
                        }
                    }
                }

            }

            /// <summary>
            /// Keeps in tmpMaximaList the non-strategy transitions of probabilistic states whose
            /// vdiffs over steps 0..k are not dominated. A candidate that is at least as large at
            /// every step removes a listed one, and a candidate that is smaller at every step is
            /// not added. Two transitions equal at every step leave only the later one. The
            /// survivors are copied to maxima and ended with maximaListEndValue.
            /// </summary>
            private unsafe void FindMaximalTransitions( State* states, int k )
            {
                tmpMaximaList.Clear();

                for ( int i = 0; i < probabilisticN; i++ )
                {
                    long index = probabilisticStates[i];
                    State curState = states[index];
                    long strCon = strategy[index];
                    for ( long j = curState.TransitionIndex; j < curState.TransitionIndex + curState.TransitionCount; j++ )
                    {
                        if ( j == strCon )
                        {
                            continue;
                        }
                        Boolean ins = true;
                        for ( int maxi = 0; maxi < tmpMaximaList.Count; maxi++ )
                        {
                            long curMax = tmpMaximaList[maxi];
                            Boolean supTr = true;
                            Boolean infTr = true;
                            for ( int step = k; step >= 0; step-- )
                            {
                                double curPoint = vdiffs[step * stateSpace.TransitionCount + j];
                                double maxPoint = vdiffs[step * stateSpace.TransitionCount + curMax];
                                supTr = supTr && curPoint >= maxPoint;
                                infTr = infTr && curPoint < maxPoint;
                                // Once neither relation can hold at every step, the remaining
                                // steps cannot change the outcome.
                                if ( !supTr && !infTr )
                                {
                                    break;
                                }
                            }
                            if ( supTr )
                            {
                                // maxi is decremented so the loop revisits the index that the
                                // removal shifted into.
                                tmpMaximaList.RemoveAt( maxi-- );
                            }
                            else
                            {
                                ins = ins && !infTr;
                            }
                        }
                        if ( ins )
                        {
                            tmpMaximaList.Add( j );
                        }
                    }
                }

                long maxAux = 0;
                foreach ( long tmp in tmpMaximaList )
                {
                    maxima[maxAux] = tmp;
                    maxAux++;
                }
                // maxima has TransitionCount + 1 slots, so the end marker fits even when every
                // transition survives.
                maxima[maxAux] = maximaListEndValue;

            }

            /// <summary>
            /// Lists every non-strategy transition of every probabilistic state in maxima.
            /// CheckMixedBounds then considers all of them until FindMaximalTransitions prunes the
            /// list; Run calls this after each strategy change.
            /// </summary>
            private unsafe void ResetMaximalTransitions()
            {


                long maxAux = 0;
                for ( int i = 0; i < probabilisticN; i++ )
                {
                    long index = probabilisticStates[i];
                    State curState = states[index];
                    long strCon = strategy[index];
                    for ( long j = curState.TransitionIndex; j < curState.TransitionIndex + curState.TransitionCount; j++ )
                    {
                        if ( j == strCon )
                        {
                            continue;
                        }
                        maxima[maxAux] = j;
                        maxAux++;

                    }
                }
                maxima[maxAux] = maximaListEndValue;
            }

            /// <summary>
            /// Searches interv for the longest step whose error stays within the budget (curTime +
            /// mid)/timeBound·ε − prevErr, which grants error in proportion to elapsed time. At T
            /// 1, ε 0.01, curTime 0.2, mid 0.1 and prevErr 0.001 the budget is 0.002. It tries the
            /// whole interval first and returns true if that passes; otherwise it prunes maxima
            /// once and bisects. On that path it returns false, with the longest feasible length in
            /// maxDelta and its error in accErr.
            /// </summary>
            private unsafe bool CheckInterval( Interval interv, int minI, int i, double curTime, double prevErr,
                                                 double lowerTailVal, double upperTailVal, ref bool isVcheckSet, out double maxDelta, out double accErr )
            {
                double mixedErr = maxErrorMinDelta;
                int pmax = i;
                double acc;
                double threshold;
                double upperBound;
                long nmax;
                double upE;
                double lowE;
                if (task.NondeterminismResolution == NondeterminismResolution.Maximum)
                {
                    upE = maxExitRate;
                    lowE = maxStratExitRate;
                }else{
                    upE = maxStratExitRate;
                    lowE = maxExitRate;
                }
                double left = interv.Lower, right = interv.Upper;
                double mid = right;
                double minerr = 1;
                Boolean isFirstPass = true;
                Boolean feasible = false;

                while (true)
                {
                    acc = (curTime + mid) / timeBound * epsilon - prevErr;
                    threshold = acc;
                    // nmax counts how many minDelta-sized steps fit in mid and scales the per-step
                    // mixed error.
                    nmax = (long)(Math.Ceiling(mid / minDelta));
                    // Once the Poisson upper bound has passed, isVcheckSet stays true, also for
                    // later calls through the ref parameter, and the mixed check is skipped.
                    if (!isVcheckSet)
                    {
                        CheckMixedBounds(left, mid, minI, i, nmax, threshold, lowerTailVal, out minerr);
                    }
                    else
                    {
                        minerr = 1;
                    }
                    if( !isVcheckSet && minerr <= threshold)
                    {
                        left = mid;
                        mixedErr = minerr;
                        feasible = true;
                    }
                    else
                    { 
                        // Bound from the strategy's own differences: the Poisson-weighted vdiff
                        // sum up to pmax plus the difference of the two tail charges.
                        upperBound = PoissonTail(upE * mid, pmax, upperTailVal) - PoissonTail(lowE * mid, pmax, lowerTailVal) + ComputeUpper(pmax, upE * mid);
                        if (upperBound <= threshold)
                        {
                            left = mid;
                            mixedErr = upperBound;
                            isVcheckSet = true;
                            feasible = true;
                        }
                        else
                        {
                            // The verification check failed.
                            if (!isFirstPass)
                            {
                                // On the first pass mid already equals right, so right is kept
                                // there.
                                right = mid;
                            }
                        }
                    }
                    // Passing on the first pass means the whole interval is usable, so its upper
                    // end is returned without bisection.
                    if (isFirstPass && feasible)
                    {
                        accErr = mixedErr;
                        maxDelta = interv.Upper;
                        return true;
                    }
                    // If no length was feasible, left is still interv.Lower and mixedErr keeps
                    // maxErrorMinDelta.
                    if (Math.Abs(right - left) < minDelta)
                    {
                        accErr = mixedErr;
                        maxDelta = left;
                        return false;
                    }

                    //Begin to search near the longest feasible time bound.
                    if (isFirstPass)
                    {
                        // Pruning happens once per call, before the first bisection step.
                        FindMaximalTransitions(states, pmax);

                    }
                    isFirstPass = false;
                    mid = (right + left) / 2;
                }
            }

            /// <summary>
            /// Returns an interval starting at a whose upper end is the least of three values.
            /// These are b; the longest time, found by bisection to within minDelta, up to which
            /// the Poisson right bound at rate maxExitRate fits in i steps; and minI/maxExitRate,
            /// with minI = ceil(a·maxExitRate). When maxI &lt;= i the step limit plays no part and
            /// b is used instead.
            /// </summary>
            private Interval NextTimeIntervalForI( double a, double b, int i, int maxI, out int minI )
            {
                Interval result = new Interval( a, b );
                double left = a, right = b, mid;
                int tmpIL, tmpI;

                if ( maxI <= i )
                {
                    mid = b;
                }
                else
                {
                    do
                    {
                        mid = ( right + left ) / 2;
                        PoissonBounds( maxExitRate * mid, this.markovianError, out tmpIL, out tmpI );
                        if ( tmpI > i )
                        {
                            right = mid;
                        }
                        else
                        {
                            left = mid;
                        }
                    } while ( Math.Abs( right - left ) >= minDelta );
                    mid = left;
                }

                minI = (int)( Math.Ceiling( a * maxExitRate ) );
                double tmpUpp = Math.Min( ( minI ) / maxExitRate, mid );
                tmpUpp = Math.Min( tmpUpp, b );
                // A zero-length interval is avoided by moving minI one further. For example,
                // maxExitRate 4 and a 0.5 give minI 2 and 2/4 = 0.5 = a, so minI becomes 3 and the
                // upper end can reach 0.75.
                if ( tmpUpp == a )
                {
                    ++minI;
                    tmpUpp = Math.Min( ( minI ) / maxExitRate, mid );
                    tmpUpp = Math.Min( tmpUpp, b );
                }
                result.Upper = tmpUpp;
                return result;
            }

            /// <summary>
            /// Builds step rows for the current strategy and returns how far time may advance from
            /// curTime. k receives the number of rows to use, and accErr the error charged.
            /// </summary>
            private double FindNextSwitchingPoint( double curTime, double prevErr, double lowerTailVal, double upperTailVal, LocationErrorHandler leh, out double accErr, out int k )
            {

                Boolean isVcheckSet = false;
                double curDelta = minDelta;

                double timeB = timeBound - curTime;
                // A remaining time of at most minDelta is covered by one step and one row, charged
                // the fixed error maxErrorMinDelta.
                if( timeB <= curDelta )
                {
                    k = 1;
                    accErr = maxErrorMinDelta;
                    GetNextDiscreteValues(1, leh);
                    return timeB;
                }
              
                timeB = timeBound - curTime;
                double origTimeB = markovianError;
                double upperBound = timeB;
                double lowerBound = curDelta;
            
                int lowerK;

                int out0;
                // kmax is the number of Poisson terms that the whole remaining time needs at
                // markovianError precision.
                PoissonBounds( maxStratExitRate * timeB, origTimeB, out lowerK, out out0 );

                int kmax = out0;

                bool remainingK = GetDiffCoefficients(0, leh);

                int k2 = 1;
                // Rows are built at least paramDStepsMin times, and beyond that while
                // GetDiffCoefficients returns true and both kmax and paramKmax allow.
                while (k2 <= paramDStepsMin || (remainingK && k2 <= kmax && k2 <= paramKmax) )
                {
                    GetNextDiscreteValues(k2, leh);
                    remainingK = GetDiffCoefficients(k2, leh);
                    ++k2;
                }
                 // Moves k2 back to the last row built, keeping it at least 1.
                 k2 = Math.Max(1,k2-1 );
                // Every row needed for the remaining time exists, so the whole remainder is
                // covered in one jump with no error charged.
                if( kmax <= k2 && kmax <= paramKmax )
                {
                    k = k2;
                    accErr = 0;
                    return upperBound;
                    
                }else if( k2 >= paramKmax && kmax > paramKmax )
                {
                    // Row capacity ran out before the remaining time was covered, so the step
                    // shrinks to deltaKmax, the longest length that paramKmax rows can cover.
                    k = k2;
                    accErr = 0;
                    return deltaKmax;
                }
                Interval intTmp;
                int minI;
                double err;
                do
                {
                    // Each round takes the next interval that the current k2 rows can cover and
                    // checks it; a failed check ends the search at the longest feasible length
                    // found.
                    intTmp = NextTimeIntervalForI( lowerBound, upperBound, k2, kmax, out minI );
                    if ( !CheckInterval( intTmp, minI, k2, curTime, prevErr, lowerTailVal, upperTailVal,
                                          ref isVcheckSet, out err, out accErr ) )
                    {
                        k = k2;
                        return err;
                    }
                    else
                    {
                        // A passed interval becomes the new lower end, and up to paramDStepsMin
                        // more rows are built so the next interval can reach further.
                        lowerBound = intTmp.Upper;
                        int step = 1;
                        while ( step <= paramDStepsMin && ( ( k2 < kmax || intTmp.Upper < upperBound ) && k2 < paramKmax ) )
                        {
                            ++k2;
                            ++step;
                            GetNextDiscreteValues( k2, leh );
                            GetDiffCoefficients(k2, leh);
                        }
                        // Stops once the rows cover kmax and the interval has reached the
                        // remaining time.
                        if ( k2 >= kmax && intTmp.Upper >= upperBound )
                        {
                            break;
                        }
                    }
                } while ( k2 < paramKmax );

                k = k2;
                return intTmp.Upper;
                }

            /// <summary>
            /// Reports progress through operationState and messages through leh. The finally block
            /// always marks the operation completed, early returns included. Returns Interval.None
            /// when memory, paramKmax or cycles among probabilistic states rule the run out.
            /// </summary>
            public Interval Run(AnalysisDataSet dataSet, string statusFormat, OperationState operationState, LocationErrorHandler leh)
            {
                operationState.Status = string.Format(statusFormat, "SwitchStep loop");

                Stopwatch sw = null;
                CancellationToken cancellationToken = default;
                float progressStart = 0;

                bool isDirectionFeasible;
                double avDelta, delta, curTime, minDelta, maxDelta, factAccErr;
                SwitchStepConfiguration switchStepRun;
                bool canceled;

                try
                {


                    sw = Stopwatch.StartNew();
                    cancellationToken = operationState.CancellationToken;
                    progressStart = operationState.Progress;

                    try
                    {
                        AllocateMemory();
                    }
                    catch (Exception e)
                    {
                        // By the time this catch sees an allocation failure, AllocateMemory has
                        // already halved paramKmax as far as it goes.
                        if (e is OutOfMemoryException || e is OverflowException)
                        {
                            leh(string.Empty, "Looks like the model is too large for SwitchStep, can't allocate enough memory.", Severity.Error);
                            return Interval.None;
                        }
                    }
                    // deltaKmax is NaN when paramKmax, after any halving, cannot cover even one
                    // minDelta step.
                    deltaKmax = GetDeltaForKmax();
                    if (Double.IsNaN(deltaKmax))
                    {
                        leh(string.Empty, "paramKmax is too small: " + paramKmax.ToString(CultureInfo.InvariantCulture) + ".", Severity.Error);
                        return Interval.None;
                    }

                    Precomputations();
                    // At least 10, or 0.1% of the Markovian states when that is larger.
                    paramDerivNMax = Math.Max(0.001 * markovianN, 10);

                    if (isPSAcyclic == false)
                    {
                        leh(string.Empty, "MA models with cycles among probabilistic states are not supported.", Severity.Error);// SwitchStep finishes without a result.
                        return Interval.None;
                    }
                    // Start values are 1 at target states and 0 elsewhere; computeTotalReward then
                    // carries them through probabilistic states with every transition allowed.
                    for (long i = 0; i < N; i++)
                    {
                        reachVal[i] = target[i] ? 1.0 : 0.0;
                    }

                    SetMaskTo(true);
                    computeTotalReward(reachVal, 0, 0, false, false, out isDirectionFeasible);

                    curTime = 0;
                    delta = 1;
                    factAccErr = 0;

                    // This local minDelta shadows the field and only records the shortest step
                    // taken, for the report; it starts at timeBound.
                    minDelta = timeBound; avDelta = 0; maxDelta = 0;
                    int steps = 0;
                    double err = 0;

                    switchStepRun = task.GetSwitchStep();
                    canceled = false;

                    // The callback captures these locals, so the status text shows their latest
                    // values.
                    using (operationState.SetStatusCallback(() => "Iteration " + steps.ToString(CultureInfo.InvariantCulture) + ", " +
                            "current time " + curTime.ToString(CultureInfo.InvariantCulture) + ", " +
                            "avg. step " + avDelta.ToString(CultureInfo.InvariantCulture) + ", accumulated error " +
                            factAccErr.ToString(CultureInfo.InvariantCulture)))
                    {
                        try
                        {
                            while (curTime < timeBound)
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                vdiff[0] = 0;

                                // Under Maximum, abstrVal becomes the smallest reachVal over
                                // non-zero states, starting from 1; under Minimum, the largest,
                                // starting from -1. concrVal becomes the best value over
                                // non-target states, starting from -1 or 1. They go to
                                // FindNextSwitchingPoint as the lower and upper tail values.
                                double concrVal = task.NondeterminismResolution == NondeterminismResolution.Maximum ? -1 : 1;
                                double abstrVal = task.NondeterminismResolution == NondeterminismResolution.Maximum ? 1 : -1;
                                int minI;
                                for (int i = 0; i < N; i++)
                                {
                                    // Row 0 of both bound buffers starts from the current values,
                                    // and derivatives gets them too.
                                    dProbLower[i] = reachVal[i];
                                    dProbUpper[i] = reachVal[i];
                                    derivatives[i] = reachVal[i];
                                    vdiff[0] = Math.Max(vdiff[0], dProbUpper[i] - dProbLower[i]);
                                    if (!IsZero(i))
                                    {
                                        abstrVal = NotOptimum(abstrVal, reachVal[i]);
                                    }
                                    if (!target[i])
                                    {
                                        concrVal = Optimum(concrVal, reachVal[i]);
                                    }
                                }

                                // Each iteration picks a strategy for the current values, uses
                                // maxExitRate as the uniformisation rate, and resets maxima before
                                // searching for the step length.
                                this.FindOptimalStrategy(strategy, leh);
                                maxStratExitRate = ComputeExitRateForStrategy(strategy);
                                ResetMaximalTransitions();

                                delta = FindNextSwitchingPoint(curTime, factAccErr, abstrVal, concrVal, leh, out err, out minI);

                                // minI here is the k that FindNextSwitchingPoint returned, the
                                // number of rows folded into reachVal.
                                ComputeBound(dProbLower, delta, minI, reachVal, abstrVal, leh);

                                curTime += delta;
                                // Running mean of step lengths: steps of 0.4 and then 0.2 give
                                // 0.4, then 0.4 + (0.2 − 0.4)/2 = 0.3.
                                avDelta += (delta - avDelta) / (steps + 1);
                                maxDelta = Math.Max(delta, maxDelta);
                                minDelta = Math.Min(delta, minDelta);

                                // Progress rises from progressStart by the fraction of timeBound
                                // covered.
                                operationState.Progress = (float)(progressStart + (curTime) / (timeBound));
                                factAccErr += err;

                                ++steps;
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation ends the loop but still yields a result, whose upper
                            // end is widened to 1 below.
                            if (switchStepRun.ReportCancellation)
                            {
                                leh(string.Empty, "SwitchStep iteration for property \"" + task.PropertyName + "\" was aborted before convergence.", Severity.Warning);
                            }
                            canceled = true;
                        }


                        // The result is read at state index 0. Under Maximum, reachVal gives the
                        // lower end and the summed error is added on top; under Minimum, it gives
                        // the upper end and the error is subtracted. Both ends are clipped to [0,
                        // 1], so Maximum with 0.42 and error 0.003 gives [0.42, 0.423].
                        double res1 = -1, res2 = -1;
                        if (task.NondeterminismResolution == NondeterminismResolution.Maximum)
                        {
                            res1 = reachVal[0];
                            res2 = Math.Min(res1 + factAccErr, 1);
                        }
                        else
                        {
                            res2 = Math.Min(reachVal[0], 1);
                            res1 = Math.Max(res2 - factAccErr, 0);
                        }

                        if (canceled)
                        {
                            res2 = 1;
                        }

                        // A summed error above epsilon means the interval is wider than requested.
                        if ((epsilon - factAccErr) < 0)
                        {
                            leh(string.Empty, "The desired accuracy could not be achieved for selected parameters.", Severity.Warning);
                        }
                        sw.Stop();

                        DoubleInterval intervalResult = new DoubleInterval(new DoubleLowerBound(res1, true), new DoubleUpperBound(res2, true));
                        // When dataSet is null, nothing is recorded here or below.
                        dataSet?.AddResult(new AnalysisResult("Probability bounds", intervalResult.ToString(CultureInfo.InvariantCulture)), AnalysisDataSet.Position.First);

                        // Statistics from the constructor and from the run are grouped under a
                        // data set of their own.
                        AnalysisDataSet innerSet = new AnalysisDataSet("SwitchStep");
                        innerSet.AddResult(new AnalysisResult("Time", sw.Elapsed.TotalSeconds), AnalysisDataSet.Position.First);
                        innerSet.AddResult(new AnalysisResult("Number of iterations", steps), AnalysisDataSet.Position.First);
                        innerSet.AddResult(new AnalysisResult("Min. delta", minDelta), AnalysisDataSet.Position.First);
                        innerSet.AddResult(new AnalysisResult("Max. delta", maxDelta), AnalysisDataSet.Position.First);
                        innerSet.AddResult(new AnalysisResult("Avg. delta", avDelta), AnalysisDataSet.Position.First);
                        innerSet.AddResult(new AnalysisResult("Max. exit rate", maxExitRate), AnalysisDataSet.Position.First);
                        innerSet.AddResult(new AnalysisResult("Min. exit rate", minExitRate), AnalysisDataSet.Position.First);
                        innerSet.AddResult(new AnalysisResult("Avg. exit rate", avgExitRate), AnalysisDataSet.Position.First);
                        innerSet.AddResult(new AnalysisResult("Markovian states", markovianN), AnalysisDataSet.Position.First);
                        innerSet.AddResult(new AnalysisResult("Probabilistic states", probabilisticN), AnalysisDataSet.Position.First);
                        innerSet.AddResult(new AnalysisResult("Max number of transitions", maxTransitions), AnalysisDataSet.Position.First);
                        innerSet.AddResult(new AnalysisResult("Min number of transitions", minTransitions), AnalysisDataSet.Position.First);
                        innerSet.AddResult(new AnalysisResult("Avg. number of transitions", avgTransitions), AnalysisDataSet.Position.First);
                        dataSet?.AddDataSet(innerSet, AnalysisDataSet.Position.First);

                        operationState.Progress = 1;
                        return new Interval(res1, res2);
                    }
                }
                finally
                {
                    operationState.MarkCompleted();
                }
            }
        }
        #endregion

        #region Properties

        /// <summary>
        /// Wraps a single run in using, so the borrowed state-space buffers are released even when
        /// Run throws.
        /// </summary>
        public static Interval Calculate( PropertyAnalysisTask task, StateSpace stateSpace, AnalysisDataSet dataSet, string statusFormat, OperationState operationState, LocationErrorHandler leh )
        {
            using ( SwitchStepRun state = new SwitchStepRun( task, stateSpace ) )
            {
                return state.Run( dataSet, statusFormat, operationState, leh );
            }
        }

        #endregion
    }
}
