using System;
using System.Collections.Generic;

namespace Pelrifen.Exploration.Compiled;

/// <summary>
/// Computes the transitions of a network in a state from the transitions of its components. A
/// component's transitions without label (label 0) are taken alone; labelled ones only together
/// with the other components of a synchronisation vector whose labels they match.
/// </summary>
public sealed class Synchroniser<T>
    where T : struct, IState<T>
{
    private readonly int componentCount;
    private readonly int labelCount;
    // transitionsByLabel[c][l]: the enabled transitions of component c with label l
    private readonly List<int>[][] transitionsByLabel;
    private readonly List<Synchronisation> result = new List<Synchronisation>();

    public Synchroniser(int componentCount, int labelCount)
    {
        this.componentCount = componentCount;
        this.labelCount = labelCount;
        transitionsByLabel = new List<int>[componentCount][];
        for (int c = 0; c < componentCount; c++)
        {
            transitionsByLabel[c] = new List<int>[labelCount];
            for (int l = 0; l < labelCount; l++)
                transitionsByLabel[c][l] = new List<int>();
        }
    }

    /// <summary>
    /// Transitions whose discrete guard is false are left out; with excludeCurrentlyDisabledTransitions,
    /// also those whose complete guard is false in the state, in the time modes that compile it as
    /// a truth value (not the symbolic and zone modes, where a guard constrains time instead).
    /// </summary>
    public Synchronisation[] Synchronise(Network<T> network, SyncIndexVector[] syncIndexVectors, ref T state, bool excludeCurrentlyDisabledTransitions)
    {
        var components = network.Components;
        if (components.Length != componentCount)
            throw new ArgumentException(null, nameof(network));
        excludeCurrentlyDisabledTransitions &= network.Configuration.TimeType is not (ExplorationTimeType.Symbolic or ExplorationTimeType.Zones);

        for (int c = 0; c < componentCount; c++)
        {
            var byLabel = transitionsByLabel[c];
            for (int l = 0; l < labelCount; l++)
                byLabel[l].Clear();

            var component = components[c];
            int count = component.GetTransitionCount(ref state);
            for (int t = 0; t < count; t++)
            {
                if (!component.GetDiscreteGuard(ref state, t))
                    continue;
                if (excludeCurrentlyDisabledTransitions && !component.GetGuard(ref state, t))
                    continue;
                byLabel[component.GetTransitionLabel(ref state, t)].Add(t);
            }
        }

        result.Clear();

        // unlabelled transitions: one component alone
        for (int c = 0; c < componentCount; c++)
        {
            foreach (var t in transitionsByLabel[c][0])
            {
                var transitions = new int[componentCount];
                Array.Fill(transitions, -1);
                transitions[c] = t;
                result.Add(new Synchronisation(0, transitions));
            }
        }

        // labelled transitions: every combination of matching transitions for each vector
        foreach (var vector in syncIndexVectors)
        {
            var labels = vector.Labels;
            bool possible = true;
            for (int c = 0; c < componentCount && possible; c++)
            {
                if (labels[c] != -1 && transitionsByLabel[c][labels[c]].Count == 0)
                    possible = false;
            }
            if (!possible)
                continue;

            var current = new int[componentCount];
            Array.Fill(current, -1);
            AddCombinations(vector, 0, current);
        }

        return result.ToArray();
    }

    private void AddCombinations(SyncIndexVector vector, int component, int[] current)
    {
        if (component == componentCount)
        {
            result.Add(new Synchronisation(vector.Result, (int[])current.Clone()));
            return;
        }

        int label = vector.Labels[component];
        if (label == -1)
        {
            AddCombinations(vector, component + 1, current);
            return;
        }

        foreach (var t in transitionsByLabel[component][label])
        {
            current[component] = t;
            AddCombinations(vector, component + 1, current);
        }
        current[component] = -1;
    }
}
