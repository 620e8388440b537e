using System.Text.Json.Serialization;

namespace Moar.Server;

/// <summary>
/// Represents a configuration preset entry with a name and display label.
/// </summary>
public record PresetEntry
{
    /// <summary>
    /// Gets the identifier name of the configuration preset.
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    /// <summary>
    /// Gets the display label for the configuration preset.
    /// </summary>
    [JsonPropertyName("label")]
    public string Label { get; init; } = "";
}
