/*
 * Lists the text formats a model can be exported in, and each member's Description attribute gives
 * a display name and file extension.
 */
namespace Pelrifen.ModelChecking
{
	#region Enumerations

	/// <summary>
	/// Text format exported.
	/// </summary>
	public enum ExportFormat : byte
	{
		[System.ComponentModel.Description("Human-readable textual format (.txt)")]
		Text,
		[System.ComponentModel.Description("Graphviz dot format (.dot)")]
		Dot,
		[System.ComponentModel.Description("GEXF format (.gexf)")]
		Gexf,
		[System.ComponentModel.Description("IMCA format (.mrm)")]
		IMCA,
	}

	#endregion
}
