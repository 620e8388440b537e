/*
 * Loads the mod's JSON config files from the config folder under the mod directory when the
 * singleton is built, and can reload them all on demand. LoadJson reads each file on its own, so a
 * missing or malformed file leaves only that property null and is logged instead of thrown.
 * IsLoaded reports only whether config.json and mapConfig.json both parsed. Spawn files can also
 * be edited: a spawn file is read into a dictionary, changed, written back indented, and the
 * matching in-memory document is then parsed again.
 */
using System.Reflection;
using System.Text.Json;
using SPTarkov.DI.Annotations;
using SPTarkov.Server.Core.Helpers;
using SPTarkov.Server.Core.Models.Utils;

namespace Moar.Server;

[Injectable(InjectionType.Singleton)]
public class MoarConfigStore : IDisposable
{
    private readonly ISptLogger<MoarConfigStore> _logger;

    public JsonDocument? Config { get; private set; }
    public JsonDocument? MapConfig { get; private set; }
    public JsonDocument? BossConfig { get; private set; }
    public JsonDocument? AdvancedConfig { get; private set; }
    public JsonDocument? Presets { get; private set; }
    public JsonDocument? PresetWeightings { get; private set; }
    public JsonDocument? PmcSpawns { get; private set; }
    public JsonDocument? ScavSpawns { get; private set; }
    public JsonDocument? SniperSpawns { get; private set; }
    public JsonDocument? PlayerSpawns { get; private set; }

    public string ModPath { get; private set; } = string.Empty;
    public string ConfigRoot { get; private set; } = string.Empty;
    public bool IsLoaded { get; private set; }

    public MoarConfigStore(ISptLogger<MoarConfigStore> logger, ModHelper modHelper)
    {
        _logger = logger;

        // ModPath is resolved from the assembly that contains this class, and ConfigRoot is the
        // config folder inside it.
        ModPath = modHelper.GetAbsolutePathToModFolder(Assembly.GetExecutingAssembly());
        ConfigRoot = Path.Combine(ModPath, "config");

        _logger.Info("MOAR: ModPath = " + ModPath);
        _logger.Info("MOAR: ConfigRoot = " + ConfigRoot);

        // A missing directory is only logged. LoadAll still runs, each file then comes back null
        // with its own warning, and IsLoaded ends false.
        if (!Directory.Exists(ConfigRoot))
        {
            _logger.Warning("MOAR: Config directory not found: " + ConfigRoot);
        }

        LoadAll();

        // Only these two documents decide IsLoaded. The other eight may be null while IsLoaded is
        // true, so readers must null-check them.
        IsLoaded = Config != null && MapConfig != null;
        _logger.Info($"MOAR: Config loaded = {IsLoaded}");
    }

    /// <summary>
    /// Disposes every current document before parsing all ten files again, so JsonElement values
    /// taken from the old documents must not be used afterwards.
    /// </summary>
    public void Reload()
    {
        DisposeAll();
        LoadAll();
        IsLoaded = Config != null && MapConfig != null;
    }

    public void Dispose()
    {
        DisposeAll();
    }

    private void LoadAll()
    {
        Config = LoadJson("config.json");
        MapConfig = LoadJson("mapConfig.json");
        BossConfig = LoadJson("bossConfig.json");
        AdvancedConfig = LoadJson("advancedConfig.json");
        Presets = LoadJson("Presets.json");
        PresetWeightings = LoadJson("PresetWeightings.json");
        PmcSpawns = LoadJson(Path.Combine("Spawns", "pmcSpawns.json"));
        ScavSpawns = LoadJson(Path.Combine("Spawns", "scavSpawns.json"));
        SniperSpawns = LoadJson(Path.Combine("Spawns", "sniperSpawns.json"));
        PlayerSpawns = LoadJson(Path.Combine("Spawns", "playerSpawns.json"));
    }

    private void DisposeAll()
    {
        Config?.Dispose();
        MapConfig?.Dispose();
        BossConfig?.Dispose();
        AdvancedConfig?.Dispose();
        Presets?.Dispose();
        PresetWeightings?.Dispose();
        PmcSpawns?.Dispose();
        ScavSpawns?.Dispose();
        SniperSpawns?.Dispose();
        PlayerSpawns?.Dispose();
    }

    /// <summary>
    /// The relative path is combined with ConfigRoot, for example Spawns/pmcSpawns.json. It returns
    /// null with a warning on a missing file, or with an error on any read or parse exception, so
    /// it never throws to the caller.
    /// </summary>
    private JsonDocument? LoadJson(string relativePath)
    {
        var fullPath = Path.Combine(ConfigRoot, relativePath);

        if (!File.Exists(fullPath))
        {
            _logger.Warning("MOAR: missing config file: " + fullPath);
            return null;
        }

        try
        {
            var json = File.ReadAllText(fullPath);
            return JsonDocument.Parse(json);
        }
        catch (Exception ex)
        {
            _logger.Error("MOAR: failed to parse config file: " + fullPath + ". Error: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Indented output options for rewriting spawn files, created once and reused for every write.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    /// <summary>
    /// Matching ignores case, so "PMCSpawns" and "pmcspawns" both return PmcSpawns, and any other
    /// type gives null.
    /// </summary>
    public JsonDocument? GetSpawnDocument(string type)
    {
        return type.ToLowerInvariant() switch
        {
            "pmcspawns" => PmcSpawns,
            "scavspawns" => ScavSpawns,
            "sniperspawns" => SniperSpawns,
            "playerspawns" => PlayerSpawns,
            _ => null
        };
    }

    /// <summary>
    /// The file name is built from type exactly as passed, so "pmcSpawns" opens
    /// Spawns/pmcSpawns.json, while ReloadSpawnDoc matches type case-insensitively against four
    /// fixed file names. A map missing from the file first gets a new empty list. Errors are logged
    /// and swallowed, so a failed write leaves the in-memory document as it was.
    /// </summary>
    public void AddSpawnToFile(string type, string map, SpawnPosition position)
    {
        var fileName = type + ".json";
        var path = Path.Combine(ConfigRoot, "Spawns", fileName);

        try
        {
            var dict = ReadSpawnFileAsDict(path);

            if (!dict.ContainsKey(map))
                dict[map] = new List<Dictionary<string, double>>();

            // Coordinates are rounded to two decimals before they are stored, so an X of 12.3456
            // is saved as 12.35.
            dict[map].Add(new Dictionary<string, double>
            {
                ["x"] = Math.Round(position.X, 2),
                ["y"] = Math.Round(position.Y, 2),
                ["z"] = Math.Round(position.Z, 2)
            });

            // Writes the whole dictionary back and replaces the file, which creates the file if it
            // did not exist.
            WriteSpawnFile(path, dict);

            // refresh the in-memory doc
            ReloadSpawnDoc(type);
        }
        catch (Exception ex)
        {
            _logger.Error("MOAR: Failed to add spawn to " + path + ": " + ex.Message);
        }
    }

    /// <summary>
    /// The index is zero-based into the map's list, and removing an entry shifts every later entry
    /// down by one. An unknown map or an index outside 0..Count-1 only logs a warning and writes
    /// nothing.
    /// </summary>
    public void DeleteSpawnFromFile(string type, string map, int index)
    {
        var fileName = type + ".json";
        var path = Path.Combine(ConfigRoot, "Spawns", fileName);

        try
        {
            var dict = ReadSpawnFileAsDict(path);

            if (!dict.TryGetValue(map, out var list) || index < 0 || index >= list.Count)
            {
                _logger.Warning($"MOAR: Cannot delete spawn index {index} from {map} in {type}");
                return;
            }

            list.RemoveAt(index);
            WriteSpawnFile(path, dict);
            ReloadSpawnDoc(type);
        }
        catch (Exception ex)
        {
            _logger.Error("MOAR: Failed to delete spawn from " + path + ": " + ex.Message);
        }
    }

    /// <summary>
    /// The file is read as an object that maps each map name to a list of objects holding numeric
    /// x, y and z. A missing file or a JSON null yields an empty dictionary, while malformed JSON
    /// throws and is caught by the calling method.
    /// </summary>
    private Dictionary<string, List<Dictionary<string, double>>> ReadSpawnFileAsDict(string path)
    {
        if (!File.Exists(path))
            return new Dictionary<string, List<Dictionary<string, double>>>();

        var json = File.ReadAllText(path);
        var result = JsonSerializer.Deserialize<Dictionary<string, List<Dictionary<string, double>>>>(json);
        return result ?? new Dictionary<string, List<Dictionary<string, double>>>();
    }

    private void WriteSpawnFile(string path, Dictionary<string, List<Dictionary<string, double>>> data)
    {
        var json = JsonSerializer.Serialize(data, WriteOptions);
        File.WriteAllText(path, json);
    }

    /// <summary>
    /// Disposes the old document before parsing its fixed file name again. Any type other than the
    /// four spawn types leaves everything unchanged.
    /// </summary>
    private void ReloadSpawnDoc(string type)
    {
        switch (type.ToLowerInvariant())
        {
            case "pmcspawns":
                PmcSpawns?.Dispose();
                PmcSpawns = LoadJson(Path.Combine("Spawns", "pmcSpawns.json"));
                break;
            case "scavspawns":
                ScavSpawns?.Dispose();
                ScavSpawns = LoadJson(Path.Combine("Spawns", "scavSpawns.json"));
                break;
            case "sniperspawns":
                SniperSpawns?.Dispose();
                SniperSpawns = LoadJson(Path.Combine("Spawns", "sniperSpawns.json"));
                break;
            case "playerspawns":
                PlayerSpawns?.Dispose();
                PlayerSpawns = LoadJson(Path.Combine("Spawns", "playerSpawns.json"));
                break;
        }
    }
}
