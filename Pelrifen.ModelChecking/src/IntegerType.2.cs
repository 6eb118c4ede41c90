/*
 * Byte-sized choice between 16-bit and 32-bit signed integer widths, each named by its Description
 * attribute.
 */
using System.ComponentModel;

namespace Pelrifen.ModelChecking
{
	public enum IntegerType : byte
	{
		[Description("16-bit signed integers")]
		Short,

		[Description("32-bit signed integers")]
		Int,
	}
}
