/*
 * Byte-sized choice of output format, where each member's Description attribute gives readable
 * text and the file extension.
 */
using System.ComponentModel;

namespace Pelrifen.ModelChecking
{
	public enum ExportFormat : byte
	{
		[Description("Human-readable textual format (.txt)")]
		Text,

		[Description("Graphviz dot format (.dot)")]
		Dot,

		[Description("GEXF format (.gexf)")]
		Gexf,

		[Description("IMCA format (.mrm)")]
		IMCA,
	}
}
