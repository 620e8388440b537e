using System.Text.Json.Serialization;
using SPTarkov.Server.Core.Models.Utils;

namespace Moar.Server;

/// <summary>
/// Request type for POST /moar/addBotSpawn and /moar/deleteBotSpawn
/// </summary>
public record AddSpawnRequest : IRequestData
{
    /// <summary>
    /// Gets the map identifier the spawn point belongs to.
    /// </summary>
    [JsonPropertyName("map")]
    public string Map { get; init; } = "";

    /// <summary>
    /// Position data specifying where players should spawn.
    /// </summary>
    [JsonPropertyName("position")]
    public SpawnPosition Position { get; init; } = new();

    /// <summary>
    /// Gets the type of spawn to configure (e.g. "pmc", "scav", "sniper", "player").
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; init; } = "";
}

/// <summary>
/// Represents the X, Y, and Z coordinates for custom player spawn points on a map.
/// </summary>
public record SpawnPosition
{
    /// <summary>
    /// Gets or sets the X coordinate for the spawn position.
    /// </summary>
    [JsonPropertyName("x")]
    public double X { get; set; }

    /// <summary>
    /// Gets or sets the Y coordinate for the spawn position.
    /// </summary>
    [JsonPropertyName("y")]
    public double Y { get; set; }

    /// <summary>
    /// Gets or sets the Z coordinate for the spawn position.
    /// </summary>
    [JsonPropertyName("z")]
    public double Z { get; set; }
}
