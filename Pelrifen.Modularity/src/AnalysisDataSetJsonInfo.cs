namespace Pelrifen.Modularity
{
	/// <summary>
	/// Gives the extra information required to output analysis data in JSON format.
	/// </summary>
	public sealed class AnalysisDataSetJsonInfo
	{
		/// <summary>
		/// Contains the path of the source file that was analyzed.
		/// </summary>
		public string FilePath;
		
		/// <summary>
		/// Contains the experiment that was analyzed.
		/// </summary>
		public IExperiment Experiment;
		
		/// <summary>
		/// Contains the name of the tool that was used.
		/// </summary>
		public string ToolName;
		
		/// <summary>
		/// Contains the wall clock time that was used.
		/// </summary>
		public long Time;
		
		/// <summary>
		/// Contains the memory use.
		/// </summary>
		public long Memory;
	}
}
