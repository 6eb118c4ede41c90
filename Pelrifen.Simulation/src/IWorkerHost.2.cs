/*
 * Declares the callbacks a worker uses to report per-thread batch results, diagnostics and errors
 * to its host, and to announce that it has stopped.
 */
using Pelrifen.Modularity;

namespace Pelrifen.Simulation
{
    internal interface IWorkerHost
    {
        void ProcessResult(Worker worker, int thread, BatchResult result);
        void ProcessDiagnostics(Worker worker, int thread, ThreadJobDiagnostics diagnostics);
        void ProcessError(Worker worker, int thread, string identifier, string message, Severity severity);
        void OnWorkerStopped(Worker worker);
    }
}
