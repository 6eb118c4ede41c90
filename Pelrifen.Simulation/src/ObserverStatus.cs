/*
 * Trace lifecycle states; TraceStreamObserver starts in TraceEnded and switches between them.
 */
namespace Pelrifen.Simulation {
    internal enum ObserverStatus {
        TraceEnded, TraceInProgress
    }
}
