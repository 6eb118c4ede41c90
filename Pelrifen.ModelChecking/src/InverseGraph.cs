/*
 * Registers on a PropertyAnalysisTask, under the key "Inverse graph", the names of the two
 * state-space data entries for predecessor indices and predecessor lists, and reads them back.
 * AddInverseGraph defaults these names to "Predecessor indices" and "Predecessors" and rejects a
 * null task. GetInverseGraph returns the stored configuration cast to its type.
 */
using Pelrifen.StateSpace;
using System;
using System.Runtime.CompilerServices;

namespace Pelrifen.ModelChecking;

public static class InverseGraph
{
    public sealed class InverseGraphConfiguration
    {
        public string PredecessorIndexKey { get; }
        public string PredecessorsKey { get; }

        public InverseGraphConfiguration(string predecessorIndexKey, string predecessorsKey)
        {
            this.PredecessorIndexKey = predecessorIndexKey;
            this.PredecessorsKey = predecessorsKey;
        }
    }

    private const string Action = "inverse graph";

    public static InverseGraphConfiguration AddInverseGraph(this PropertyAnalysisTask task, string predecessorIndexKey = "Predecessor indices", string predecessorsKey = "Predecessors")
    {
        if (task == null)
        {
            throw new ArgumentNullException(nameof(task));
        }
        var configuration = new InverseGraphConfiguration(predecessorIndexKey, predecessorsKey);
        task.AddConfiguration("Inverse graph", configuration);
        return configuration;
    }

    public static InverseGraphConfiguration GetInverseGraph(this PropertyAnalysisTask task)
    {
        return (InverseGraphConfiguration)task.GetConfiguration("Inverse graph");
    }
}
