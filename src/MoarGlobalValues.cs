/*
 * Holds mutable state shared through one singleton instance: the base config, override settings
 * and preset choice, plus location, spawn and zone data keyed by int index. It has no logic of its
 * own, every property is publicly settable, and LocationsBase starts null.
 */
using System.Text.Json;
using SPTarkov.DI.Annotations;

namespace Moar.Server;

[Injectable(InjectionType.Singleton)]
public class MoarGlobalValues
{
    public JsonElement? BaseConfig { get; set; } = null;
    public bool IsInitialized { get; set; }
    public Dictionary<string, JsonElement> OverrideConfig { get; set; } = new();
    public string CurrentPreset { get; set; } = string.Empty;
    public string ForcedPreset { get; set; } = "random";

    public List<object> LocationsBase { get; set; } = null; 
    public Dictionary<int, List<object>> IndexedMapSpawns { get; set; } = new();
    public Dictionary<int, List<string>> AddedMapZones { get; set; } = new();
    public Dictionary<string, string> SpawnPointTypes { get; set; } = new();
    public Dictionary<int, object> PlayerSpawn { get; set; } = new();
}
