/*
 * Declares the client-to-server JSON-RPC requests of the language server, each bound to a method
 * name and dispatched through MediatR, with the IRequest type argument naming the reply record.
 * JsonProperty fixes the camelCase wire keys, and Parallel lets each request be processed
 * alongside others.
 */
using MediatR;
using Newtonsoft.Json;
using OmniSharp.Extensions.JsonRpc;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using System.Collections.Generic;

// Mediator Request-Response messages must have "MethodAttribute"s; 

namespace Pelrifen.LanguageServer.LSPExtensions
{
    [Parallel, Method("pelrifen/getTools", Direction.ClientToServer)]
    public record GetTools : IRequest<PelrifenTools>;

    [Parallel, Method("pelrifen/getParameters", Direction.ClientToServer)]
    public record GetParameters : IRequest<Parameters>
    {
        [JsonProperty("toolName")] public string ToolName { get; init; }
    } 

    [Parallel, Method("pelrifen/getDocumentVars", Direction.ClientToServer)]
    public record GetDocumentVars : IRequest<ConstantsAndDistributions>
    {
        [JsonProperty("textDocument")] public TextDocumentIdentifier TextDocument { get; init; }
    }

    /// <summary>
    /// Reply payload for GetDocumentVars only, so it carries no Method attribute.
    /// </summary>
    public record ConstantsAndDistributions
    {
        [JsonProperty("constants")] public List<string> Constants { get; set; }
        [JsonProperty("distributions")] public List<string> Distributions { get; set; }
    }

    /// <summary>
    /// Returns no value; RunToken must match the token sent with the RunTool call it is meant to
    /// stop.
    /// </summary>
    [Parallel, Method("pelrifen/cancelRun", Direction.ClientToServer)]
    public record Cancellation : IRequest
    {
        [JsonProperty("runToken")] public string RunToken { get; init; }
    }

    /// <summary>
    /// Also returns no value, and its RunToken is the key a later Cancellation uses to find this
    /// run.
    /// </summary>
    [Parallel, Method("pelrifen/runTool", Direction.ClientToServer)]
    public record RunTool : IRequest
    {
        [JsonProperty("textDocument")] public TextDocumentIdentifier TextDocument { get; init; }
        [JsonProperty("toolName")] public string ToolName { get; init; }
        [JsonProperty("constants")] public List<Constant> Constants { get; init; }
        [JsonProperty("parameters")] public List<Parameter> Parameters { get; init; }
        [JsonProperty("runToken")] public string RunToken { get; init; }
     }
}
