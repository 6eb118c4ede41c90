namespace Pelrifen.ModelChecking
{
	/// <summary>
	/// Integer type used for model variables.
	/// </summary>
	public enum IntegerType : byte
	{
		/// <summary>
		/// Short, and any value other than Int, compiles variables as short.
		/// </summary>
		[System.ComponentModel.Description("16-bit signed integers")]
		Short,
		[System.ComponentModel.Description("32-bit signed integers")]
		Int,
	}
}
