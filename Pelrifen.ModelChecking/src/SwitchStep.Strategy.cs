using System;
using System.Collections.Generic;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using State = Pelrifen.StateSpace.State;

namespace Pelrifen.ModelChecking
{
    internal static partial class SwitchStep
    {
        private partial class SwitchStepRun
        {
            /// <summary>
            /// A Markovian state has a (non-NaN) exit rate.
            /// </summary>
            private unsafe bool IsMarkovian( long i )
            {
                return exitRates != null && !double.IsNaN( exitRates[i] );
            }

            /// <summary>
            /// A state that cannot reach the target (an avoid state: after the S0 precomputation,
            /// the states of probability 0).
            /// </summary>
            private bool IsZero( long i )
            {
                return avoid != null && avoid[i];
            }

            /// <summary>
            /// A state with transitions that take no time.
            /// </summary>
            private unsafe bool IsProbabilistic( long j )
            {
                return states[j].TransitionCount > 0 && !IsMarkovian( j );
            }

            /// <summary>
            /// Sets distance[i] to (i, d), where d is 0 for all but the probabilistic states that
            /// are neither target nor zero, and 1 + the largest distance of a successor for those.
            /// Ascending distance thus puts every probabilistic state after its probabilistic
            /// successors. Meeting a state whose distance is still being computed means a cycle
            /// among the probabilistic states, which sets isPSAcyclic to false.
            /// </summary>
            private unsafe void ComputeDistance( int i, bool[] visited, List<KeyValuePair<int, int>?> distance )
            {
                if ( visited[i] )
                {
                    if ( distance[i] == null )
                    {
                        isPSAcyclic = false;
                    }
                    return;
                }
                visited[i] = true;

                int d = 0;
                if ( IsProbabilistic( i ) && !target[i] && !IsZero( i ) )
                {
                    State state = states[i];
                    for ( long t = state.TransitionIndex; t < state.TransitionIndex + state.TransitionCount; t++ )
                    {
                        for ( long b = transitions[t].BranchIndex; b < transitions[t + 1].BranchIndex; b++ )
                        {
                            int successor = (int)branches[b].TargetStateIndex;
                            ComputeDistance( successor, visited, distance );
                            if ( distance[successor] != null )
                            {
                                d = Math.Max( d, distance[successor].Value.Value + 1 );
                            }
                        }
                    }
                }
                distance[i] = new KeyValuePair<int, int>( i, d );
            }

            /// <summary>
            /// One sweep over the probabilistic states in sorted order, taking the optimum over
            /// masked transitions. Values are clamped to [0,1], or to +-paramDerivValMax with
            /// rewards (derivatives). With updateMask set, non-optimal transitions are removed from
            /// the mask.
            /// </summary>
            private unsafe void ComputeTotalRewardAcyclic( double[] vv, int vvlCur, int vvlNxt, bool hasRewards, bool updateMask, out bool uniqueOptimal )
            {
                double hhBound = hasRewards ? paramDerivValMax : 1.0;
                double hhBoundNeg = hasRewards ? ( -1.0 * paramDerivValMax ) : 0.0;
                bool flagDerivsNegativity = true;

                uniqueOptimal = true;
                for ( int i = 0; i < probabilisticN; i++ )
                {
                    long s = probabilisticStates[i];
                    State stateS = states[s];
                    bool firstDeriv = true;
                    for ( long j = stateS.TransitionIndex; j < stateS.TransitionIndex + stateS.TransitionCount; j++ )
                    {
                        if ( smask[j] )
                        {
                            tb[j] = 0.0;
                            for ( long b = transitions[j].BranchIndex; b < transitions[j + 1].BranchIndex; b++ )
                            {
                                tb[j] += probabilities[b] * vv[vvlCur + branches[b].TargetStateIndex];
                            }

                            tb[j] = ( tb[j] > hhBound ) ? hhBound : tb[j];
                            tb[j] = ( tb[j] < hhBoundNeg ) ? hhBoundNeg : tb[j];

                            // When every value sits at a clamp bound, the optimum is treated as
                            // unique even if several choices tie.
                            flagDerivsNegativity &= tb[j] <= hhBoundNeg || tb[j] >= hhBound;

                            if ( firstDeriv || IsStrictlyBetter( tb[j], vv[vvlNxt + s] ) )
                            {
                                vv[vvlNxt + s] = tb[j];
                            }
                            firstDeriv = false;
                        }
                    }

                    int alphasCnt = 0;
                    for ( long j = stateS.TransitionIndex; j < stateS.TransitionIndex + stateS.TransitionCount; j++ )
                    {
                        if ( smask[j] )
                        {
                            if ( !IsStrictlyBetter( vv[vvlNxt + s], tb[j] ) )
                            {
                                alphasCnt++;
                            }
                            else if ( updateMask )
                            {
                                smask[j] = false;
                            }
                        }
                    }

                    // More than one transition reaching the optimum means the optimal choice is
                    // not unique.
                    uniqueOptimal = uniqueOptimal && alphasCnt <= 1;
                }

                uniqueOptimal = uniqueOptimal | flagDerivsNegativity;
            }

            /// <summary>
            /// Stores for each transition of a probabilistic state at step k how much it would
            /// change the lower value, negated under Minimum, so that a positive entry always means
            /// the transition beats the strategy. Returns true only when every such entry is
            /// negative.
            /// </summary>
            private unsafe bool GetDiffCoefficients( int k, LocationErrorHandler leh )
            {
                bool diffNegativity = true;
                long row = k * N;
                long transitionRow = k * stateSpace.TransitionCount;
                for ( int i = 0; i < probabilisticN; i++ )
                {
                    long j = probabilisticStates[i];
                    State state = states[j];

                    for ( long t = state.TransitionIndex; t < state.TransitionIndex + state.TransitionCount; t++ )
                    {
                        double dprob = 0.0;
                        for ( long b = transitions[t].BranchIndex; b < transitions[t + 1].BranchIndex; b++ )
                        {
                            dprob += probabilities[b] * dProbLower[row + branches[b].TargetStateIndex];
                        }

                        vdiffs[transitionRow + t] = dprob - dProbLower[row + j];
                        if ( task.NondeterminismResolution == NondeterminismResolution.Minimum )
                        {
                            vdiffs[transitionRow + t] *= -1.0;
                        }

                        if ( vdiffs[transitionRow + t] >= 0 )
                        {
                            diffNegativity = false;
                        }
                    }
                }

                for ( int i = 0; i < probabilisticN; i++ )
                {
                    long j = probabilisticStates[i];
                    if ( task.NondeterminismResolution == NondeterminismResolution.Maximum )
                    {
                        vdiff[k] = Math.Max( vdiff[k], dProbUpper[row + j] - dProbLower[row + j] );
                    }
                    else
                    {
                        vdiff[k] = Math.Max( vdiff[k], dProbLower[row + j] - dProbUpper[row + j] );
                    }
                }

                return diffNegativity;
            }

            /// <summary>
            /// Picks, for every probabilistic state, the transition that stays optimal for a short
            /// time beyond the current one: the optimum of the values (reachVal), with ties broken
            /// by the optimum of the first time derivative, then the second, and so on (at most
            /// paramDerivNMax derivatives), until the optimal transition is unique. The derivative
            /// of a Markovian state with exit rate E is E times (the branch-weighted derivatives of
            /// the successors minus its own); goal and zero states have derivative 0. Writes the
            /// global index of the chosen transition to strategy.
            /// </summary>
            private unsafe void FindOptimalStrategy( long[] strategy, LocationErrorHandler leh )
            {
                SetMaskTo( true );
                bool unique;
                computeTotalReward( reachVal, 0, 0, false, true, out unique );
                for ( long i = 0; i < N; i++ )
                {
                    derivatives[i] = reachVal[i];
                }

                int cur = 0;
                for ( int d = 0; !unique && d < paramDerivNMax; d++ )
                {
                    int nxt = 1 - cur;
                    long curRow = cur * N;
                    long nxtRow = nxt * N;
                    for ( long i = 0; i < N; i++ )
                    {
                        derivatives[nxtRow + i] = 0;
                    }
                    for ( int i = 0; i < markovianN; i++ )
                    {
                        long s = markovianStates[i];
                        long t = states[s].TransitionIndex;
                        double v = 0;
                        for ( long b = transitions[t].BranchIndex; b < transitions[t + 1].BranchIndex; b++ )
                        {
                            v += probabilities[b] * derivatives[curRow + branches[b].TargetStateIndex];
                        }
                        v = exitRates[s] * ( v - derivatives[curRow + s] );
                        derivatives[nxtRow + s] = Math.Max( -paramDerivValMax, Math.Min( paramDerivValMax, v ) );
                    }
                    computeTotalReward( derivatives, (int)nxtRow, (int)nxtRow, true, true, out unique );
                    cur = nxt;
                }

                for ( int i = 0; i < probabilisticN; i++ )
                {
                    long s = probabilisticStates[i];
                    State state = states[s];
                    strategy[s] = state.TransitionIndex;
                    for ( long t = state.TransitionIndex; t < state.TransitionIndex + state.TransitionCount; t++ )
                    {
                        if ( smask[t] )
                        {
                            strategy[s] = t;
                            break;
                        }
                    }
                }
            }
        }
    }
}
