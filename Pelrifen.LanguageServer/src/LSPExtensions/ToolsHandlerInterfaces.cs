/*
 * Declares the JSON-RPC handler contracts for the custom client-to-server requests, binding each
 * request type to its method name and response type.
 */
using MediatR;
using OmniSharp.Extensions.JsonRpc;

namespace Pelrifen.LanguageServer.LSPExtensions
{
    /// <summary>
    /// The handler interfaces of the requests in Messages.cs, under the same method names.
    /// </summary>
    [Parallel, Method("pelrifen/getTools", Direction.ClientToServer)]
    public interface IGetToolsHandler : IJsonRpcRequestHandler<GetTools, PelrifenTools> { }

    [Parallel, Method("pelrifen/getDocumentVars", Direction.ClientToServer)]
    public interface IGetDocumentVarsHandler : IJsonRpcRequestHandler<GetDocumentVars, ConstantsAndDistributions> { }

    [Parallel, Method("pelrifen/getParameters", Direction.ClientToServer)]
    public interface IGetParametersHandler : IJsonRpcRequestHandler<GetParameters, Parameters> { }

    /// <summary>
    /// runTool and cancelRun return no value. Because requests are marked Parallel, a cancelRun can
    /// be handled while a runTool is still running.
    /// </summary>
    [Parallel, Method("pelrifen/runTool", Direction.ClientToServer)]
    public interface IRunToolHandler : IJsonRpcRequestHandler<RunTool> { }

    [Parallel, Method("pelrifen/cancelRun", Direction.ClientToServer)]
    public interface ICancellationHandler : IJsonRpcRequestHandler<Cancellation> { }
}
