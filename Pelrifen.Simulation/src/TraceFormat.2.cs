/*
 * Two trace output modes with fixed values, Full 0 and ContinuousCoordinates 1.
 */
namespace Pelrifen.Simulation
{
	public enum TraceFormat
	{
        Full = 0,
        ContinuousCoordinates = 1,
	}
}
