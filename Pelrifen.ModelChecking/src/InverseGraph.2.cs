/*
 * Lets a PropertyAnalysisTask carry an inverse-graph configuration holding two key names with
 * default values. AddInverseGraph registers the configuration under the fixed "Inverse graph" key,
 * and GetInverseGraph reads it back from the same key, cast to InverseGraphConfiguration?.
 */
namespace Pelrifen.ModelChecking
{
  public static class InverseGraph
  {
    public sealed class InverseGraphConfiguration(string predecessorIndexKey, string predecessorsKey)
    {
      public string PredecessorIndexKey { get; } = predecessorIndexKey;
      public string PredecessorsKey { get; } = predecessorsKey;
    }

    public static InverseGraphConfiguration AddInverseGraph(this PropertyAnalysisTask task, string predecessorIndexKey = "Predecessor indices", string predecessorsKey = "Predecessors")
    {
      ArgumentNullException.ThrowIfNull(task, nameof(task));
      InverseGraphConfiguration configuration = new InverseGraphConfiguration(predecessorIndexKey, predecessorsKey);
      task.AddConfiguration("Inverse graph", configuration);
      return configuration;
    }

    public static InverseGraphConfiguration? GetInverseGraph(this PropertyAnalysisTask task)
    {
      return (InverseGraphConfiguration?)task.GetConfiguration("Inverse graph");
    }

    private const string Action = "inverse graph";
  }
}
