/*
 * One-byte message kinds numbered in declaration order, with HandshakeRequest as 0.
 */
namespace Pelrifen.Simulation {
    internal enum RemoteCommunicationMessage : byte {
        HandshakeRequest,
        HandshakeReply,
        StopRequest,
        StoppedReply,
        ModelMessage,
        JobMessage,
        AllowanceMessage,
        ResultMessage,
        DiagnosticsMessage,
        ErrorMessage
    }
}
