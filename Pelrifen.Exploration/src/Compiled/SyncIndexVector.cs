using System;

namespace Pelrifen.Exploration.Compiled;

/// <summary>
/// A synchronisation vector in terms of edge label indices: one label per component, -1 where the
/// component does not take part, and the label of the resulting transition. Built by the
/// constructor of each compiled network.
/// </summary>
public sealed class SyncIndexVector
{
    public SyncIndexVector(int[] labels, int result)
    {
        Labels = labels ?? throw new ArgumentNullException(nameof(labels));
        Result = result;
    }

    public int[] Labels { get; }

    public int Result { get; }
}
