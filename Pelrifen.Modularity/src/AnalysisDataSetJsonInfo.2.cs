namespace Pelrifen.Modularity {
  /// <summary>
  /// Additional information necessary to format an <see cref="AnalysisDataSet" /> as JSON data.
  /// </summary>
  public sealed class AnalysisDataSetJsonInfo {
    /// <summary>
    /// Path of the analysed model file.
    /// </summary>
    public string FilePath;
    /// <summary>
    /// Values of the open model parameters, or null if there are none.
    /// </summary>
    public IExperiment Experiment;
    /// <summary>
    /// Name of the tool that performed the analysis.
    /// </summary>
    public string ToolName;
    /// <summary>
    /// Total time taken, in milliseconds.
    /// </summary>
    public long Time;
    /// <summary>
    /// Memory usage; only written if positive.
    /// </summary>
    public long Memory;
  }
}
