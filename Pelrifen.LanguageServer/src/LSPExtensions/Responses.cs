using System.Collections.Generic;

// Responses are delivered by the server to the client as "Notifications" rather than "Requests" for asynchronous 
// message processing. Responses should never include the "MethodAttribute"

namespace Pelrifen.LanguageServer.LSPExtensions
{
    public record PelrifenTools
    {
        /// <summary>
        /// The wire keys come from JsonProperty, so C# names can be renamed freely, but changing
        /// these strings means changing the editor too.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("availableTools")] public List<string> AvailableTools { get; init; }
    }

    public record Parameters
    {
        /// <summary>
        /// Typed as IEnumerable, so a lazy sequence is enumerated only when Newtonsoft.Json writes
        /// the reply.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("parameterDefinitions")] public System.Collections.Generic.IEnumerable<ParameterDefinition> ParameterDefinitions { get; init; }
    }

    public record Parameter
    {
        [Newtonsoft.Json.JsonProperty("id")] public string Id { get; init; }
        [Newtonsoft.Json.JsonProperty("value")] public string Value { get; init; }
    }

    public record Constant
    {
        [Newtonsoft.Json.JsonProperty("name")] public string Name { get; init; }
        [Newtonsoft.Json.JsonProperty("value")] public string Value { get; init; }
    }

    public record ProgressIndication
    {
        [Newtonsoft.Json.JsonProperty("message")] public string Message { get; init; }
        [Newtonsoft.Json.JsonProperty("progress")] public float Progress { get; init; }
    }
}
