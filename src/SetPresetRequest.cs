using System.Text.Json.Serialization;
using SPTarkov.Server.Core.Models.Utils;

namespace Moar.Server;

/// <summary>
/// Request type for POST /moar/setPreset
/// </summary>
public record SetPresetRequest : IRequestData
{
    /// <summary>
    /// Gets the name of the preset used to configure server and mod options.
    /// </summary>
    [JsonPropertyName("Preset")]
    public string Preset { get; init; }
}
