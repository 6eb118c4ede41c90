/*
 * Internal outcome of an iteration: it finished, was cancelled or ended in an error.
 */
namespace Pelrifen.ModelChecking
{
	internal enum IterationStatus
	{
		Finished,
		Cancelled,
		Error,
	}
}
