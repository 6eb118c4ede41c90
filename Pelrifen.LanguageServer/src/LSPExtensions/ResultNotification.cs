/*
 * Carries a run token, data and text under camelCase JSON names.
 */
using Newtonsoft.Json;

namespace Pelrifen.LanguageServer.LSPExtensions;

public record ResultNotification
{
    [JsonProperty("runToken")]
    public string? RunToken { get; init; }
    
    [JsonProperty("data")]
    public string? Data { get; init; }
    
    [JsonProperty("text")]
    public string? Text { get; init; }
}
