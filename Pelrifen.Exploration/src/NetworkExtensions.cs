/*
 * Combines per-component answers of a network into answers for whole synchronisations, where a
 * synchronisation holds one transition index per component, or -1 for a component that does not
 * take part. A target combination picks one target index per involved component. The probability
 * methods take such a combination and multiply the per-component probabilities as double, Rational
 * or Formula.
 */
using System;
using System.Collections.Generic;
using Pelrifen.Exploration.Formulas;

namespace Pelrifen.Exploration;

public static class NetworkExtensions
{
    /// <summary>
    /// Returns one array of label strings per synchronisation, indexed by component. Entries of
    /// components that do not take part stay null. A null edge label or a null ToString result
    /// becomes an empty string.
    /// </summary>
    public static string[][] GetSynchronisingEdgeLabels<T>(this Network<T> network, ref T state, Synchronisation[] synchronisations) where T : struct, IState<T>
    {
        var results = new string[synchronisations.Length][];

        for(var i = 0; i < synchronisations.Length; i++)
        {
            var syn = synchronisations[i];
            // A zero-length synchronisation yields null rather than an empty array; the inner loop
            // then does not run, so the null is never written to.
            var transitionLabels = syn.Length == 0 ? null : new string[syn.Length];

            for(var j = 0; j < syn.Length; j++)
            {
                if(syn.Transitions[j] != -1)
                {
                    var labelIndex = network.Components[j].GetTransitionLabel(ref state, syn.Transitions[j]);
                    transitionLabels[j] = network.EdgeLabels[labelIndex]?.ToString() ?? string.Empty;
                }
            }

            results[i] = transitionLabels;
        }

        return results;
    }


    /// <summary>
    /// Builds the Cartesian product of target indices over the involved components in a linked
    /// list, growing it one component at a time. Example: components with 2 and 3 targets give
    /// [0,0],[0,1],[0,2],[1,0],[1,1],[1,2], with earlier components varying slowest.
    /// </summary>
    public static int[][] GetTargetCombinations<T>(this Network<T> network, ref T sourceState, Synchronisation transition) where T : struct, IState<T>
    {
        // The delay synchronisation has no component transitions to expand, so asking for its
        // targets throws.
        if(transition == Synchronisation.Delay)
        {
            throw new InvalidOperationException();
        }

        var combinations = new LinkedList<int[]>();
        var current = new int[transition.Length];

        for(var i = 0; i < current.Length; i++)
            current[i] = -1;

        combinations.AddLast(current);

        for(var i = 0; i < transition.Length; i++)
        {
            var syn = transition.Transitions[i];

            if(syn != -1)
            {
                var tgtCount = network.Components[i].GetTargetCount(ref sourceState, syn);

                // After the copies for targets 1..n-1 are inserted, c points at the last inserted
                // node. c.Next therefore moves to the next pre-existing combination, so new nodes
                // are not expanded again for this component.
                for(var c = combinations.First; c != null; c = c.Next)
                {
                    c.Value[i] = 0;

                    for(var j = 1; j < tgtCount; j++)
                    {
                        var nextC = new int[transition.Length];
                        Array.Copy(c.Value, nextC, transition.Length);
                        nextC[i] = j;
                        c = combinations.AddAfter(c, nextC);
                    }
                }
            }
        }

        return combinations.ToArray();
    }

    /// <summary>
    /// Multiplies the target counts of the involved components. When every count is at least one,
    /// this equals the number of arrays that GetTargetCombinations returns.
    /// </summary>
    public static int GetTargetCombinationCount<T>(this Network<T> network, ref T sourceState, Synchronisation transition) where T : struct, IState<T>
    {
        var total = 1;

        for(var i = 0; i < transition.Length; i++)
        {
            var syn = transition.Transitions[i];

            if(syn != -1)
            {
                total *= network.Components[i].GetTargetCount(ref sourceState, syn);
            }
        }

        return total;
    }


    /// <summary>
    /// Uses the same index for components, synchronisation transitions and the combination. Entries
    /// of -1 contribute no factor, so a combination with no involved component has probability 1.
    /// </summary>
    public static double GetProbability<T>(this Network<T> network, ref T sourceState, Synchronisation transition, int[] targetCombination) where T : struct, IState<T>
    {
        var probability = 1.0;

        for(var i = 0; i < network.Components.Length; i++)
        {
            var syn = transition.Transitions[i];

            if(targetCombination[i] != -1)
            {
                probability *= network.Components[i].GetProbability(ref sourceState, syn, targetCombination[i]);
            }
        }

        return probability;
    }

    public static Rational GetRationalProbability<T>(this Network<T> network, ref T sourceState, Synchronisation transition, int[] targetCombination) where T : struct, IState<T>
    {
        var probability = (Rational)1;

        for(var i = 0; i < network.Components.Length; i++)
        {
            var syn = transition.Transitions[i];

            if(targetCombination[i] != -1)
            {
                probability *= network.Components[i].GetRationalProbability(ref sourceState, syn, targetCombination[i]);
            }
        }

        return probability;
    }

    public static Formula GetSymbolicProbability<T>(this Network<T> network, ref T sourceState, Synchronisation transition, int[] targetCombination) where T : struct, IState<T>
    {
        var one = new Number((Rational)1);
        var probability = (Formula)one;

        for(var i = 0; i < network.Components.Length; i++)
        {
            var syn = transition.Transitions[i];

            if(targetCombination[i] != -1)
            {
                var p = network.Components[i].GetSymbolicProbability(ref sourceState, syn, targetCombination[i]);

                // The neutral one is not kept as a factor: the first factor replaces it, and later
                // factors equal to one are skipped. Factors p0, p1, p2 give Mul(Mul(p0, p1), p2),
                // and a single factor is returned unchanged.
                if(one.Equals(probability))
                    probability = p;
                else if(!one.Equals(p))
                    probability = new Operation(Operator.Mul, new[] { probability, p });
            }
        }

        return probability;
    }
}
