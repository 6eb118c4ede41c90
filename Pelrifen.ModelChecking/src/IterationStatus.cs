namespace Pelrifen.ModelChecking
{
	/// <summary>
	/// Outcome of an iterative computation.
	/// </summary>
	internal enum IterationStatus
	{
		Finished,
		Cancelled,
		/// <summary>
		/// The numbers do not match NativeResult: Error is 3 here and 2 there, so convert between
		/// the two by name, not by cast.
		/// </summary>
		Stuck,
		Error,
	}
}
