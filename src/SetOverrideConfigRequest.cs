using System.Text.Json;
using System.Text.Json.Serialization;
using SPTarkov.Server.Core.Models.Utils;

namespace Moar.Server;

/// <summary>
/// Request type for POST /moar/setOverrideConfig
/// </summary>
public record SetOverrideConfigRequest : IRequestData
{
    /// <summary>
    /// Gets the dictionary of configuration override key-value pairs.
    /// </summary>
    [JsonPropertyName("overrides")]
    public Dictionary<string, JsonElement> Overrides { get; init; }
}
