/*
 * TracesTypeInfo drops the outer brackets for ContinuousCoordinates when there is exactly one
 * trace.
 */
namespace Pelrifen.Simulation {
    public enum TraceFormat {
        Full, ContinuousCoordinates
    }
}
