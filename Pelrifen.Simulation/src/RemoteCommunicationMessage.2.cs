/*
 * Lists the byte codes of remote communication messages: handshake and stop request/reply pairs,
 * followed by model, job, allowance, result, diagnostics and error messages.
 */
using Pelrifen.Exploration;
using Pelrifen.Modularity;

namespace Pelrifen.Simulation
{
    enum RemoteCommunicationMessage : byte
    {
        HandshakeRequest = 0,
        HandshakeReply = 1,
        StopRequest = 2,
        StoppedReply = 3,
        ModelMessage = 4,
        JobMessage = 5,
        AllowanceMessage = 6,
        ResultMessage = 7,
        DiagnosticsMessage = 8,
        ErrorMessage = 9
    }
}
