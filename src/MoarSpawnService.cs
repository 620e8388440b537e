/*
 * Rebuilds each raid map's spawn setup in the server's location database from the merged mod
 * config, mostly through reflection by property name. BuildWaves is the entry point: it
 * initializes once, snapshots or restores each map base, trims player spawn points and settles
 * escape limits. It then fills each base's BossLocationSpawn list with boss, zombie, PMC and
 * scav/marksman waves, optionally smooths them and writes the maps back. Maps travel as one list
 * indexed like MoarConstants.OriginalMapList and ConfigLocations, with null for a map the database
 * lacks. Order matters: the player spawn stored by UpdateSpawnLocations steers later zone
 * ordering, and escape limits must be final before any wave reads them.
 */
using System.Collections;
using System.Reflection;
using System.Text.Json;
using Moar.Server.Spawning;
using Moar.Server.Zombies;
using SPTarkov.DI.Annotations;
using SPTarkov.Server.Core.Models.Spt.Config;
using SPTarkov.Server.Core.Models.Utils;
using SPTarkov.Server.Core.Servers;

namespace Moar.Server;

/// <summary>
/// Scoped service holding one per-instance cache, the wave element type. All durable state
/// (snapshot, spawn points, chosen player spawns, initialized flag) lives in the injected
/// MoarGlobalValues, so it outlives this instance.
/// </summary>
[Injectable(InjectionType.Scoped)]
public class MoarSpawnService
{
    private readonly ISptLogger<MoarSpawnService> _logger;
    private readonly DatabaseServer _databaseServer;
    private readonly ConfigServer _configServer;
    private readonly MoarConfigStore _configStore;
    private readonly MoarGlobalValues _globalValues;
    private readonly MoarPresetService _presetService;
    private readonly ZombieService _zombieService;
    private readonly MoarSpawnSetupService _spawnSetupService;
    /// <summary>
    /// Runtime type of the elements in a map's BossLocationSpawn list. It is learned from existing
    /// waves, either before any are cleared or on demand, and every wave built from a dictionary is
    /// created as this type so it fits the typed list. Once set it is never reset for this
    /// instance.
    /// </summary>
    private Type? _cachedBossLocationType;

    /// <summary>
    /// Only stores the injected services. No work happens here; the one-time setup runs lazily from
    /// BuildWaves through Initialize.
    /// </summary>
    public MoarSpawnService(
        ISptLogger<MoarSpawnService> logger,
        DatabaseServer databaseServer,
        ConfigServer configServer,
        MoarConfigStore configStore,
        MoarGlobalValues globalValues,
        MoarPresetService presetService,
        ZombieService zombieService,
        MoarSpawnSetupService spawnSetupService)
    {
        _logger = logger;
        _databaseServer = databaseServer;
        _configServer = configServer;
        _configStore = configStore;
        _globalValues = globalValues;
        _presetService = presetService;
        _zombieService = zombieService;
        _spawnSetupService = spawnSetupService;
    }

    /// <summary>
    /// One-time setup run before the first build. The base config is cloned first, because
    /// JsonElement.Clone yields an element that stays usable after its JsonDocument is disposed.
    /// Preset logic and spawn setup run before the merged config is read, and zombies are set up
    /// only when that config has zombiesEnabled set to JSON true. IsInitialized is set last, so an
    /// exception earlier in this method leaves it false and the next BuildWaves call runs the whole
    /// setup again.
    /// </summary>
    private void Initialize()
    {
        _logger.Info("MOAR: Initializing...");
        if (_configStore.Config != null)
            _globalValues.BaseConfig = _configStore.Config.RootElement.Clone();
        _presetService.CheckPresetLogic();
        _spawnSetupService.SetupSpawns();
        var config = _presetService.GetMergedConfig();
        if (GetConfigBool(config, "zombiesEnabled"))
            _zombieService.SetUpZombies();
        _globalValues.IsInitialized = true;
        _logger.Info("MOAR: Initialization complete");
    }

    /// <summary>
    /// Public entry that rebuilds every map's waves each time it is called. The whole body sits in
    /// one try block, so any exception is logged with its stack trace and the method returns, and
    /// steps already applied to the database objects stay applied. Repeated calls start from the
    /// stored snapshot rather than from the previous build's output.
    /// </summary>
    public void BuildWaves()
    {
        try
        {
            // Lazy first-call setup; every later call skips straight to the rebuild.
            if (!_globalValues.IsInitialized)
            {
                Initialize();
            }

            var locationConfig = _configServer.GetConfig<LocationConfig>();
            var botConfig = _configServer.GetConfig<BotConfig>();
            var pmcConfig = _configServer.GetConfig<PmcConfig>();

            // Adjusts the server's location config before building. It sets the Lighthouse rogue
            // wait to 60, turns off bot type limits, sets container fit attempts to 1, switches
            // off custom bot waves and empties the Boss and Normal custom wave dictionaries. Each
            // setter is a try-style call, so a property the config type lacks is passed over
            // without an error.
            if (locationConfig != null)
            {
                var rogueSpawnSettings = MoarReflection.GetPropertyValue(locationConfig, "RogueLighthouseSpawnTimeSettings", "rogueLighthouseSpawnTimeSettings");
                if (rogueSpawnSettings != null) MoarReflection.TrySetPropertyValue(rogueSpawnSettings, "WaitTimeSeconds", 60);
                MoarReflection.TrySetPropertyValue(locationConfig, "EnableBotTypeLimits", false);
                MoarReflection.TrySetPropertyValue(locationConfig, "FitLootIntoContainerAttempts", 1);
                MoarReflection.TrySetPropertyValue(locationConfig, "AddCustomBotWavesToMaps", false);
                var customWaves = MoarReflection.GetPropertyValue(locationConfig, "CustomWaves");
                if (customWaves != null)
                {
                    MoarReflection.TrySetPropertyValue(customWaves, "Boss", new Dictionary<string, object>());
                    MoarReflection.TrySetPropertyValue(customWaves, "Normal", new Dictionary<string, object>());
                }
            }

            // Both spellings of each table name are passed to the lookup. Without locations
            // nothing can be built, so the method logs an error and returns before any map is
            // touched.
            var tables = _databaseServer.GetTables();
            var locationsObj = MoarReflection.GetPropertyValue(tables, "Locations", "locations");
            var botsObj = MoarReflection.GetPropertyValue(tables, "Bots", "bots");

            if (locationsObj == null)
            {
                _logger.Error("MOAR: Could not get locations from database");
                return;
            }

            // Merged config as a mutable dictionary of JSON values. Later steps overwrite entries
            // in it (spawnSmoothing, randomSpawns, startingPmcs), and the steps after them read
            // the changed values.
            var config = _presetService.GetMergedConfig();

            // Chooses the preset name for the console line only. A forced value equal to "custom"
            // in any casing prints as "custom", any other non-empty forced value is printed as
            // given, and otherwise CurrentPreset is shown.
            var activePreset = (_globalValues.ForcedPreset?.ToLowerInvariant() == "custom") ? "custom"
                : (!string.IsNullOrEmpty(_globalValues.ForcedPreset)) ? _globalValues.ForcedPreset
                : _globalValues.CurrentPreset;
            Console.WriteLine($"[MOAR] Preset: {activePreset}");

            var locationList = new List<object?>();
            var mapsFound = new List<string>();
            var mapsNotFound = new List<string>();

            // These keys feed only the log line below. When the locations object does not
            // enumerate as a dictionary, the fallback lists its public instance property names,
            // skipping primitive types and types whose name contains "String".
            var dbKeys = new List<string>();
            foreach (var (key, _) in MoarReflection.EnumerateDictionary(locationsObj))
            {
                dbKeys.Add(key);
            }

            if (dbKeys.Count == 0)
            {
                foreach (var prop in locationsObj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (prop.PropertyType.Name.Contains("String") || prop.PropertyType.IsPrimitive)
                        continue;
                    dbKeys.Add(prop.Name);
                }
            }

            _logger.Info($"MOAR: Locations type = {locationsObj.GetType().FullName}");
            _logger.Info($"MOAR: Database location keys ({dbKeys.Count}): {string.Join(", ", dbKeys)}");

            // Builds locationList with exactly one slot per entry in OriginalMapList, adding null
            // for a map the database lacks. This keeps index i aligned with OriginalMapList[i] and
            // ConfigLocations[i] in every later loop. The SPT property name is used as a second
            // lookup name when SptPropertyNames maps the map name.
            foreach (var mapName in MoarConstants.OriginalMapList)
            {
                var sptName = MoarConstants.SptPropertyNames.TryGetValue(mapName, out var spt) ? spt : mapName;
                var locObj = MoarReflection.GetPropertyValue(locationsObj, mapName, sptName);
                if (locObj != null)
                {
                    locationList.Add(locObj);
                    mapsFound.Add(mapName);
                }
                else
                {
                    locationList.Add(null);
                    mapsNotFound.Add(mapName);
                }
            }

            if (mapsNotFound.Count > 0)
                _logger.Warning($"MOAR: Maps NOT found in database: {string.Join(", ", mapsNotFound)}");
            _logger.Info($"MOAR: Maps loaded ({mapsFound.Count}/{MoarConstants.OriginalMapList.Length}): {string.Join(", ", mapsFound)}");

            // On the first build each base is deep-copied into LocationsBase; a null slot stays
            // null. On later builds six properties are copied back from that snapshot into the
            // live bases, so spawn points, boss waves, open zones and escape limits do not
            // accumulate edits across calls. The loop stops at the shorter of the two lists.
            if (_globalValues.LocationsBase == null)
            {
                _globalValues.LocationsBase = locationList.Select(l => l != null ? CloneBase(l) : null).ToList();
            }
            else
            {
                for (int i = 0; i < locationList.Count && i < _globalValues.LocationsBase.Count; i++)
                {
                    if (locationList[i] != null && _globalValues.LocationsBase[i] != null)
                        RestoreBase(locationList[i], _globalValues.LocationsBase[i]);
                }
            }

            // Runs while the original boss waves still exist. BuildBossWaves may empty every list
            // and CullBossesByChance removes waves, so learning the element type here keeps it
            // available to DictToWaveObject later.
            CacheBossLocationType(locationList);

            // Sets RemoveExistingPmcWaves to true and replaces every entry in CustomPmcWaves with
            // an empty list, so only the waves built below add PMCs.
            if (pmcConfig != null)
            {
                MoarReflection.TrySetPropertyValue(pmcConfig, "RemoveExistingPmcWaves", true);
                var customPmcWaves = MoarReflection.GetPropertyValue(pmcConfig, "CustomPmcWaves");
                if (customPmcWaves != null)
                {
                    foreach (var (key, _) in MoarReflection.EnumerateDictionary(customPmcWaves))
                    {
                        MoarReflection.TrySetNestedPropertyValue(customPmcWaves, key, new List<object>());
                    }
                }
                _logger.Info("MOAR: PMC config cleared");
            }

            // When starting PMCs are on and either random spawns are off or smoothing is on, the
            // config is rewritten to random spawns on and smoothing off. Example: startingPmcs
            // true, randomSpawns false and spawnSmoothing false ends as randomSpawns true and
            // spawnSmoothing false. BuildPmcWaves, BuildScavMarksmanWaves and the smoothing check
            // below all read the rewritten values.
            var startingPmcs = GetConfigBool(config, "startingPmcs");
            var randomSpawns = GetConfigBool(config, "randomSpawns");
            var spawnSmoothing = GetConfigBool(config, "spawnSmoothing");
            if (startingPmcs && (!randomSpawns || spawnSmoothing))
            {
                _logger.Warning("[MOAR] Starting pmcs on, turning off cascade system and smoothing.");
                config["spawnSmoothing"] = JsonDocument.Parse("false").RootElement;
                config["randomSpawns"] = JsonDocument.Parse("true").RootElement;
            }

            // Marksman difficulty edits run only when the advanced config exists and its
            // MarksmanDifficultyChanges flag is true.
            var advCfg = _configStore.AdvancedConfig;
            if (advCfg != null && MoarJson.GetBool(advCfg.RootElement, "MarksmanDifficultyChanges", false))
            {
                ApplyMarksmanChanges(botsObj!);
            }

            // The order is required. UpdateSpawnLocations stores the per-map player spawn that
            // GetZonesForType sorts from. SetEscapeTimeOverrides settles EscapeTimeLimit, and may
            // turn startingPmcs off, before any wave builder reads either. Boss waves are set
            // first, which establishes the list that the later builders add to.
            UpdateSpawnLocations(locationList!, config);
            SetEscapeTimeOverrides(locationList!, config);
            BuildBossWaves(config, locationList!);

            _logger.Info("MOAR: Boss waves built");

            // Zombie waves are appended after the boss waves, so they stay at the end when PMC and
            // scav waves are later prepended. The zombie event state is reset with the configured
            // wave quantity before they are built.
            if (GetConfigBool(config, "zombiesEnabled") && botsObj != null)
            {
                _zombieService.ResetCurrentEvents(true, GetConfigDouble(config, "zombieWaveQuantity"));
                BuildZombieWaves(config, locationList!, botsObj);
                _logger.Info("MOAR: Zombie waves built");
            }

            // PMC waves go in front of the boss and zombie waves. Scav and marksman waves are
            // prepended after that, so a map's list ends up as snipers, scavs, USEC, BEAR, bosses,
            // then zombies.
            BuildPmcWaves(config, locationList!);
            _logger.Info("MOAR: PMC waves built");

            BuildScavMarksmanWaves(config, locationList!, botConfig!);
            _logger.Info("MOAR: Scav/Marksman waves built");

            // The flag is read again here because it may have been switched off above when
            // starting PMCs are on.
            if (GetConfigBool(config, "spawnSmoothing"))
            {
                EnforceSmoothing(locationList!);
                _logger.Info("MOAR: Smoothing applied");
            }

            // Writes each non-null location back into the locations object, trying the SPT
            // property name first and falling back to the plain map name when that set fails.
            for (int i = 0; i < MoarConstants.OriginalMapList.Length && i < locationList.Count; i++)
            {
                if (locationList[i] == null) continue;
                var mapName = MoarConstants.OriginalMapList[i];
                var sptName = MoarConstants.SptPropertyNames.TryGetValue(mapName, out var spt) ? spt : mapName;
                if (!MoarReflection.TrySetPropertyValue(locationsObj!, sptName, locationList[i]!))
                    MoarReflection.TrySetPropertyValue(locationsObj!, mapName, locationList[i]!);
            }

            // Summary counts for the log. mapsWithWaves counts every map that has a base object,
            // including maps whose boss list ended up empty. Only maps with at least one wave get
            // their own line.
            var totalWaves = 0; var mapsWithWaves = 0;
            for (int i = 0; i < MoarConstants.OriginalMapList.Length && i < locationList.Count; i++)
            {
                if (locationList[i] == null) continue;
                var loc = locationList[i]!; var baseObj = MoarReflection.GetPropertyValue(loc, "Base", "base");
                if (baseObj == null) continue;
                var waves = MoarReflection.GetListProperty(baseObj, "BossLocationSpawn", "bossLocationSpawn");
                var cnt = waves?.Count ?? 0; totalWaves += cnt; mapsWithWaves++;
                if (cnt > 0) _logger.Info($"MOAR: {MoarConstants.OriginalMapList[i]} = {cnt} boss waves");
            }
            _logger.Info($"MOAR: BuildWaves complete — {totalWaves} total waves across {mapsWithWaves} maps");
        }
        catch (Exception ex)
        {
            _logger.Error($"MOAR: Error building waves: {ex.Message}\n{ex.StackTrace}");
        }
    }

    /// <summary>
    /// Records the type of the first element of the first map whose boss list is non-empty. If that
    /// first element is null, the search moves on to the next map. It returns at once when the type
    /// is already known, and the field stays null when no map has a wave.
    /// </summary>
    private void CacheBossLocationType(List<object?> locationList)
    {
        if (_cachedBossLocationType != null) return;
        foreach (var location in locationList)
        {
            var baseObj = GetBase(location);
            if (baseObj == null) continue;
            var waves = MoarReflection.GetListProperty(baseObj, "BossLocationSpawn", "bossLocationSpawn");
            if (waves == null || waves.Count == 0) continue;
            _cachedBossLocationType = waves[0]?.GetType();
            if (_cachedBossLocationType != null)
            {
                _logger.Info($"MOAR: Cached BossLocationType = {_cachedBossLocationType.FullName}");
                return;
            }
        }
    }

    /// <summary>
    /// Creates an empty wave of the cached type through its parameterless constructor. If nothing
    /// is cached yet, it scans every database location for a non-empty boss list, caches the type
    /// of that list's first element and uses it. It returns null when no location has a wave to
    /// learn from.
    /// </summary>
    private object? CreateBossLocationSpawn()
    {
        if (_cachedBossLocationType != null)
            return Activator.CreateInstance(_cachedBossLocationType);
        var tables = _databaseServer.GetTables();
        var locationsObj = MoarReflection.GetPropertyValue(tables, "Locations", "locations");
        if (locationsObj == null) return null;
        foreach (var (_, locObj) in MoarReflection.EnumerateDictionary(locationsObj))
        {
            if (locObj == null) continue;
            var baseObj = MoarReflection.GetPropertyValue(locObj, "Base", "base");
            if (baseObj == null) continue;
            var waves = MoarReflection.GetListProperty(baseObj, "BossLocationSpawn", "bossLocationSpawn");
            if (waves == null || waves.Count == 0) continue;
            _cachedBossLocationType = waves[0]?.GetType();
            if (_cachedBossLocationType != null)
                return Activator.CreateInstance(_cachedBossLocationType);
        }
        return null;
    }

    /// <summary>
    /// Turns a wave dictionary from the spawn utilities into a typed wave object. Null values are
    /// skipped, so those properties keep the type's defaults. Some keys need conversion: SpawnMode
    /// lists become sets, Supports becomes a typed list, and integer BossChance and Time become
    /// doubles. Four keys are renamed to their SPT property names and all other keys are set as
    /// named. The fixed values set after the loop replace any same-named entries from the
    /// dictionary. The method returns null, after a warning, when no wave type can be found.
    /// </summary>
    private object? DictToWaveObject(Dictionary<string, object?> waveDict)
    {
        object? obj = CreateBossLocationSpawn();
        if (obj == null)
        {
            _logger.Warning("MOAR: Cannot create boss location spawn object");
            return null;
        }
        foreach (var (propName, value) in waveDict)
        {
            if (value == null) continue;
            // A SpawnMode value of any type other than List<string> is not converted here and
            // falls through to the plain setter below.
            if (propName == "SpawnMode" && value is List<string> modeList)
            {
                MoarReflection.TrySetPropertyValue(obj, propName, new HashSet<string>(modeList));
                continue;
            }
            // Only a non-empty List<Dictionary<string, object>> builds support entries. An empty
            // list or a value of any other type results in an empty list of the property's own
            // type, so Supports is set to an empty list rather than to the raw value.
            if (propName == "Supports")
            {
                if (value is List<Dictionary<string, object>> supportDicts && supportDicts.Count > 0)
                {
                    var supportList = BuildSupportList(obj, supportDicts);
                    MoarReflection.TrySetPropertyValue(obj, propName, supportList);
                }
                else
                {
                    var emptyList = CreateEmptySupportList(obj);
                    if (emptyList != null) MoarReflection.TrySetPropertyValue(obj, propName, emptyList);
                }
                continue;
            }
            // Only a boxed int is widened to double. A value that is already a double reaches the
            // generic setter unchanged.
            if (propName == "BossChance" && value is int chance)
            {
                MoarReflection.TrySetPropertyValue(obj, propName, (double)chance);
                continue;
            }
            if (propName == "Time" && value is int time)
            {
                MoarReflection.TrySetPropertyValue(obj, propName, (double)time);
                continue;
            }
            var sptPropMap = new Dictionary<string, string>
            {
                ["BossDifficult"] = "BossDifficulty",
                ["BossEscortDifficult"] = "BossEscortDifficulty",
                ["BossPlayer"] = "IsBossPlayer",
                ["RandomTimeSpawn"] = "IsRandomTimeSpawn"
            };
            var finalPropName = sptPropMap.TryGetValue(propName, out var mapped) ? mapped : propName;
            MoarReflection.TrySetPropertyValue(obj, finalPropName, value);
        }
        // Each built wave gets a fresh GUID as SptId, so no two generated waves share an id, and
        // its map display, delay and karma fields are fixed for every generated wave.
        MoarReflection.TrySetPropertyValue(obj, "SptId", Guid.NewGuid().ToString());
        MoarReflection.TrySetPropertyValue(obj, "ShowOnTarkovMap", false);
        MoarReflection.TrySetPropertyValue(obj, "ShowOnTarkovMapPvE", false);
        MoarReflection.TrySetPropertyValue(obj, "Delay", 0.0);
        MoarReflection.TrySetPropertyValue(obj, "DependKarma", false);
        MoarReflection.TrySetPropertyValue(obj, "DependKarmaPVE", false);
        return obj;
    }

    /// <summary>
    /// Builds a list of the wave's own Supports property type, with elements of its first generic
    /// argument, or of object for a non-generic list type. Each dictionary becomes one element; its
    /// keys are set as properties, and BossEscortDifficult is renamed to BossEscortDifficulty. It
    /// returns null when the wave type has no Supports property.
    /// </summary>
    private IList? BuildSupportList(object wave, List<Dictionary<string, object>> supportDicts)
    {
        var supportsProp = wave.GetType().GetProperty("Supports",
            BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        if (supportsProp == null) return null;
        var listType = supportsProp.PropertyType;
        var list = MoarReflection.CreateListInstance(listType);
        var elementType = listType.IsGenericType ? listType.GetGenericArguments().FirstOrDefault() ?? typeof(object) : typeof(object);
        foreach (var dict in supportDicts)
        {
            var item = Activator.CreateInstance(elementType);
            if (item == null) continue;
            foreach (var (key, value) in dict)
            {
                string propName = key switch
                {
                    "BossEscortDifficult" => "BossEscortDifficulty",
                    _ => key
                };
                MoarReflection.TrySetPropertyValue(item, propName, value);
            }
            list.Add(item);
        }
        return list;
    }

    /// <summary>
    /// Gives an empty list of the exact Supports property type, or null when the wave type has no
    /// such property.
    /// </summary>
    private IList? CreateEmptySupportList(object wave)
    {
        var supportsProp = wave.GetType().GetProperty("Supports",
            BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        if (supportsProp == null) return null;
        return MoarReflection.CreateListInstance(supportsProp.PropertyType);
    }

    /// <summary>
    /// Places new waves before the existing ones. Dictionaries that fail conversion are dropped.
    /// When the base has no boss list, an empty List&lt;object&gt; stands in, and its type then
    /// becomes the type of the stored list.
    /// </summary>
    private void PrependWavesToLocation(object baseObj, List<Dictionary<string, object>> dictWaves)
    {
        var existingList = MoarReflection.GetListProperty(baseObj, "BossLocationSpawn", "bossLocationSpawn") ?? new List<object>();
        var newWaves = dictWaves.Select(DictToWaveObject).Where(w => w != null).ToList();
        var combined = new List<object>();
        combined.AddRange(newWaves!);
        foreach (var existing in existingList) combined.Add(existing);
        SetBossLocationSpawn(baseObj, existingList, combined);
    }

    /// <summary>
    /// Same as PrependWavesToLocation except that the new waves follow the existing ones. Zombie
    /// waves use this method.
    /// </summary>
    private void AppendWavesToLocation(object baseObj, List<Dictionary<string, object>> dictWaves)
    {
        var existingList = MoarReflection.GetListProperty(baseObj, "BossLocationSpawn", "bossLocationSpawn") ?? new List<object>();
        var newWaves = dictWaves.Select(DictToWaveObject).Where(w => w != null).ToList();
        var combined = new List<object>();
        foreach (var existing in existingList) combined.Add(existing);
        combined.AddRange(newWaves!);
        SetBossLocationSpawn(baseObj, existingList, combined);
    }

    /// <summary>
    /// Copies the items into a new list of the original list's runtime type before storing it, so
    /// the property keeps its declared collection type. Passing an empty item list clears the map's
    /// waves.
    /// </summary>
    private void SetBossLocationSpawn(object baseObj, IList originalList, List<object> items)
    {
        var clonedList = MoarReflection.CloneList(items, originalList.GetType());
        MoarReflection.TrySetPropertyValue(baseObj, "BossLocationSpawn", clonedList);
    }

    /// <summary>
    /// Walks Types, then marksman, then its Difficulty dictionary. For every difficulty entry it
    /// writes fixed values into that entry's Core, Mind and Hearing sections. Any link missing
    /// along the path ends the method quietly, and a missing section is passed over for that entry.
    /// </summary>
    private void ApplyMarksmanChanges(object bots)
    {
        if (bots == null) return;
        var types = MoarReflection.GetPropertyValue(bots, "Types", "types");
        if (types == null) return;
        var marksman = MoarReflection.GetPropertyValue(types, "marksman");
        if (marksman == null) return;
        var difficulty = MoarReflection.GetPropertyValue(marksman, "Difficulty", "difficulty");
        if (difficulty == null) return;
        foreach (var (_, diffObj) in MoarReflection.EnumerateDictionary(difficulty))
        {
            if (diffObj == null) continue;
            var core = MoarReflection.GetPropertyValue(diffObj, "Core");
            if (core != null)
            {
                MoarReflection.TrySetPropertyValue(core, "VisibleAngle", 300);
                MoarReflection.TrySetPropertyValue(core, "VisibleDistance", 245);
                MoarReflection.TrySetPropertyValue(core, "ScatteringPerMeter", 0.1);
                MoarReflection.TrySetPropertyValue(core, "HearingSense", 2.85);
            }
            var mind = MoarReflection.GetPropertyValue(diffObj, "Mind");
            if (mind != null)
            {
                MoarReflection.TrySetPropertyValue(mind, "BULLET_FEEL_DIST", 360);
                MoarReflection.TrySetPropertyValue(mind, "CHANCE_FUCK_YOU_ON_CONTACT_100", 10);
            }
            var hearing = MoarReflection.GetPropertyValue(diffObj, "Hearing");
            if (hearing != null)
            {
                MoarReflection.TrySetPropertyValue(hearing, "CHANCE_TO_HEAR_SIMPLE_SOUND_0_1", 0.7);
                MoarReflection.TrySetPropertyValue(hearing, "DISPERSION_COEF", 3.6);
                MoarReflection.TrySetPropertyValue(hearing, "CLOSE_DIST", 10);
                MoarReflection.TrySetPropertyValue(hearing, "FAR_DIST", 30);
            }
        }
    }

    /// <summary>
    /// For each map with spawn data in IndexedMapSpawns, picks one random player spawn and sorts
    /// all of that map's points around it. It keeps the first SpawnpointAreaTarget player points of
    /// that order (20 unless the advanced config says otherwise), setting each kept point's
    /// collider radius to 1, and keeps every non-player point. Example: 50 player points with the
    /// default target keeps 20 of them and drops 30. The result replaces SpawnPointParams with the
    /// player points first.
    /// </summary>
    private void UpdateSpawnLocations(List<object?> locationList, Dictionary<string, JsonElement> config)
    {
        for (int i = 0; i < locationList.Count; i++)
        {
            var mapSpawns = _globalValues.IndexedMapSpawns.GetValueOrDefault(i);
            // Maps with no spawn data or no player-type point keep their current SpawnPointParams
            // and get no stored player spawn.
            if (mapSpawns == null || mapSpawns.Count == 0) continue;
            var playerSpawns = mapSpawns.Where(p => SpawnZoneUtils.GetSpawnType(p, _globalValues.SpawnPointTypes) == "player").ToList();
            if (playerSpawns.Count == 0) continue;
            var randomPlayerSpawn = SpawnUtils.GetRandomInArray(playerSpawns);
            // Kept per map: GetZonesForType later sorts this map's bot zones by distance from it.
            _globalValues.PlayerSpawn[i] = randomPlayerSpawn;
            var (pX, pY, pZ) = SpawnZoneUtils.GetPositionFromSpawnPoint(randomPlayerSpawn);
            var sortedPoints = SpawnZoneUtils.GetSortedSpawnPointList(mapSpawns.ToList(), pX, pY, pZ);
            var advConfig = _configStore.AdvancedConfig;
            var spawnAreaTarget = advConfig != null ? MoarJson.GetInt(advConfig.RootElement, "SpawnpointAreaTarget", 20) : 20;
            var playerPointsToKeep = new List<object>();
            foreach (var p in sortedPoints)
            {
                if (playerPointsToKeep.Count >= spawnAreaTarget) break;
                if (SpawnZoneUtils.GetSpawnType(p, _globalValues.SpawnPointTypes) == "player")
                {
                    var cp = MoarReflection.GetPropertyValue(p, "ColliderParams");
                    if (cp != null)
                    {
                        var props = MoarReflection.GetPropertyValue(cp, "_props");
                        if (props != null) MoarReflection.TrySetPropertyValue(props, "Radius", 1);
                    }
                    playerPointsToKeep.Add(p);
                }
            }
            var nonPlayerPoints = sortedPoints.Where(p => SpawnZoneUtils.GetSpawnType(p, _globalValues.SpawnPointTypes) != "player").ToList();
            var combined = new List<object>();
            combined.AddRange(playerPointsToKeep);
            combined.AddRange(nonPlayerPoints);
            var location = locationList[i];
            var baseObj = GetBase(location);
            if (baseObj != null)
                MoarReflection.TrySetPropertyValue(baseObj, "SpawnPointParams", combined);
        }
    }

    /// <summary>
    /// Applies escape-time rules only to maps that have a section in the map config. Both the cap
    /// and the checks below use the limit read before any change, and the ratio uses integer
    /// division. Example with a default of 40: a limit of 240 gives 6, which is above 5, so it is
    /// capped to 200. A limit of 239 gives 5 and is left alone.
    /// </summary>
    private void SetEscapeTimeOverrides(List<object?> locationList, Dictionary<string, JsonElement> config)
    {
        var mapConfig = _configStore.MapConfig;
        if (mapConfig == null) return;
        for (int i = 0; i < locationList.Count; i++)
        {
            if (i >= MoarConstants.ConfigLocations.Length) break;
            var mapLocation = MoarConstants.ConfigLocations[i];
            var location = locationList[i];
            var baseObj = GetBase(location);
            if (baseObj == null) continue;
            var escapeTime = Convert.ToInt32(MoarReflection.GetPropertyValue(baseObj, "EscapeTimeLimit") ?? 40);
            var escapeDef = MoarConstants.DefaultEscapeTimes.GetValueOrDefault(mapLocation, 40);
            if (MoarJson.TryGetPropertyCaseInsensitive(mapConfig.RootElement, mapLocation, out var mapSection))
            {
                var escapeTimeOverride = MoarJson.GetInt(mapSection, "EscapeTimeLimitOverride", 0);
                var maxCap = 5;
                if (escapeTimeOverride == 0 && escapeTime / escapeDef > maxCap)
                {
                    var newEscape = escapeDef * maxCap;
                    _logger.Warning($"[MOAR] EscapeTimeLimit too high on {mapLocation}: {escapeTime} => {newEscape}");
                    MoarReflection.TrySetPropertyValue(baseObj, "EscapeTimeLimit", newEscape);
                }
                // A positive override that differs from the current limit replaces the normal,
                // coop and PvE limits. An override of 0 means no override and allows the cap above
                // instead.
                if (escapeTimeOverride > 0 && escapeTime != escapeTimeOverride)
                {
                    Console.WriteLine($"[MOAR] Set {mapLocation} EscapeTimeLimit to {escapeTimeOverride} from {escapeTime}");
                    MoarReflection.TrySetPropertyValue(baseObj, "EscapeTimeLimit", escapeTimeOverride);
                    MoarReflection.TrySetPropertyValue(baseObj, "EscapeTimeLimitCoop", escapeTimeOverride);
                    MoarReflection.TrySetPropertyValue(baseObj, "EscapeTimeLimitPVE", escapeTimeOverride);
                }
                // With starting PMCs on, a limit whose integer ratio to the default exceeds 2
                // turns them off in the shared config. Example with a default of 40: 120 gives 3
                // and turns them off, while 119 gives 2 and keeps them. BuildPmcWaves reads the
                // changed value later.
                if (GetConfigBool(config, "startingPmcs") && escapeTime / escapeDef > 2)
                {
                    _logger.Warning("[MOAR] EscapeTimeLimit >2x — disabling startingPmcs for performance.");
                    config["startingPmcs"] = JsonDocument.Parse("false").RootElement;
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds each map's boss list. With disableBosses set, every list is emptied and all later
    /// boss steps are skipped. Otherwise the steps run in this order: drop bosses in
    /// BossesToRemoveFromPool, optionally apply performance fields, add raider and rogue support
    /// waves, then apply per-map overrides, open zones and chance buff, and finally roll the
    /// chances.
    /// </summary>
    private void BuildBossWaves(Dictionary<string, JsonElement> config, List<object?> locationList)
    {
        var disableBosses = GetConfigBool(config, "disableBosses");
        var bossOpenZones = GetConfigBool(config, "bossOpenZones");
        var mainBossChanceBuff = GetConfigDouble(config, "mainBossChanceBuff");
        var randomRaiderGroup = GetConfigBool(config, "randomRaiderGroup");
        var raiderChance = GetConfigInt(config, "randomRaiderGroupChance");
        var randomRogueGroup = GetConfigBool(config, "randomRogueGroup");
        var rogueChance = GetConfigInt(config, "randomRogueGroupChance");
        var advCfg = _configStore.AdvancedConfig;
        var bossPerfImprove = advCfg != null && MoarJson.GetBool(advCfg.RootElement, "EnableBossPerformanceImprovements", false);

        // The main boss list without bossKnight is the set that open zones and the chance buff
        // apply to.
        var bossList = MoarConstants.MainBossNameList.Where(n => n != "bossKnight").ToList();

        var allBosses = new Dictionary<string, object?>();
        for (int i = 0; i < locationList.Count; i++)
        {
            var location = locationList[i];
            var baseObj = GetBase(location);
            if (baseObj == null) continue;
            var waves = MoarReflection.GetListProperty(baseObj, "BossLocationSpawn");
            if (waves == null) continue;
            foreach (var wave in waves)
            {
                // Records the first wave seen for each boss name across all maps, before any
                // filtering.
                var name = MoarReflection.GetPropertyValue(wave, "BossName")?.ToString() ?? "";
                if (!string.IsNullOrEmpty(name) && !allBosses.ContainsKey(name))
                    allBosses[name] = wave;
            }
            if (disableBosses)
            {
                SetBossLocationSpawn(baseObj, waves, new List<object>());
            }
            else
            {
                var filteredList = new List<object>();
                foreach (var wave in waves)
                {
                    var name = MoarReflection.GetPropertyValue(wave, "BossName")?.ToString() ?? "";
                    if (!MoarConstants.BossesToRemoveFromPool.Contains(name))
                        filteredList.Add(wave);
                }
                // Performance fields are applied only to waves with a chance of at least 1 whose
                // boss name is in BossPerformanceHash. For bossPartisan the Time field is instead
                // set to a random whole number from 0 up to but not including 50 times the map's
                // escape limit; with a limit of 40 that is 0 to 1999.
                if (bossPerfImprove)
                {
                    foreach (var wave in filteredList)
                    {
                        var name = MoarReflection.GetPropertyValue(wave, "BossName")?.ToString() ?? "";
                        var chance = Convert.ToInt32(MoarReflection.GetPropertyValue(wave, "BossChance") ?? 0);
                        if (chance < 1) continue;
                        if (!MoarConstants.BossPerformanceHash.TryGetValue(name, out var fields)) continue;
                        foreach (var (k, v) in fields)
                        {
                            if (name == "bossPartisan" && k == "Time")
                            {
                                var escape = Convert.ToInt32(MoarReflection.GetPropertyValue(baseObj, "EscapeTimeLimit") ?? 40);
                                MoarReflection.TrySetPropertyValue(wave, k, Random.Shared.Next(50 * escape));
                            }
                            else
                            {
                                MoarReflection.TrySetPropertyValue(wave, k, v);
                            }
                        }
                    }
                }
                // The escape limit is read after SetEscapeTimeOverrides, so the support waves
                // scale with the final value. Raider and rogue group waves are added only when
                // their flag is on, use their own configured chance, and go after the surviving
                // boss waves.
                var escapeTime = Convert.ToInt32(MoarReflection.GetPropertyValue(baseObj, "EscapeTimeLimit") ?? 40);
                var supportWaves = new List<Dictionary<string, object>>();
                if (randomRaiderGroup)
                    supportWaves.Add(SpawnUtils.BuildBossBasedWave(raiderChance, "1,2,2,2,3", "pmcBot", "pmcBot", "", escapeTime));
                if (randomRogueGroup)
                    supportWaves.Add(SpawnUtils.BuildBossBasedWave(rogueChance, "1,2,2,2,3", "exUsec", "exUsec", "", escapeTime));
                foreach (var dict in supportWaves)
                {
                    var obj = DictToWaveObject(dict);
                    if (obj != null) filteredList.Add(obj);
                }
                SetBossLocationSpawn(baseObj, waves, filteredList);
            }
        }

        if (!disableBosses)
        {
            ApplyBossConfigOverrides(locationList, allBosses);
            if (bossOpenZones || mainBossChanceBuff > 0)
                ApplyBossOpenZonesAndBuff(locationList, bossList, bossOpenZones, mainBossChanceBuff);
            CullBossesByChance(locationList);
        }
    }

    /// <summary>
    /// Applies per-map boss chances from the boss config. Each map section must be a JSON object,
    /// and a boss name is matched case-insensitively to a numeric entry. Every wave of that boss on
    /// the map whose chance differs is set to the configured value and logged, with a header
    /// printed before the first change and a footer printed only if something changed.
    /// </summary>
    private void ApplyBossConfigOverrides(List<object?> locationList, Dictionary<string, object?> allBosses)
    {
        var bossConfig = _configStore.BossConfig;
        if (bossConfig == null) return;
        bool any = false;
        for (int i = 0; i < locationList.Count && i < MoarConstants.ConfigLocations.Length; i++)
        {
            var mapLocation = MoarConstants.ConfigLocations[i];
            var location = locationList[i];
            var baseObj = GetBase(location);
            if (baseObj == null) continue;
            if (!MoarJson.TryGetPropertyCaseInsensitive(bossConfig.RootElement, mapLocation, out var mapSection) ||
                mapSection.ValueKind != JsonValueKind.Object) continue;
            var waves = MoarReflection.GetListProperty(baseObj, "BossLocationSpawn");
            if (waves == null) continue;
            foreach (var wave in waves)
            {
                var bossName = MoarReflection.GetPropertyValue(wave, "BossName")?.ToString() ?? "";
                if (string.IsNullOrEmpty(bossName)) continue;
                if (MoarJson.TryGetPropertyCaseInsensitive(mapSection, bossName, out var bossOverride) &&
                    bossOverride.ValueKind == JsonValueKind.Number)
                {
                    var val = bossOverride.GetInt32();
                    var origChance = Convert.ToInt32(MoarReflection.GetPropertyValue(wave, "BossChance") ?? 0);
                    if (origChance != val)
                    {
                        if (!any) Console.WriteLine("\n[MOAR] --- Adjusting boss spawn rates from bossConfig.json ---");
                        any = true;
                        Console.WriteLine($"[MOAR] {mapLocation} {bossName}: {origChance} => {val}");
                        MoarReflection.TrySetPropertyValue(wave, "BossChance", val);
                    }
                }
            }
        }
        if (any) Console.WriteLine("[MOAR] --- Boss adjustments complete ---\n");
    }

    /// <summary>
    /// Touches only waves whose BossName is in the given main boss list. Open zones clear BossZone
    /// to an empty string. The buff applies only to a positive chance, is rounded and is capped at
    /// 100. Example: 35 with a buff of 20 becomes 55, and 90 with the same buff becomes 100. A wave
    /// at 0 keeps 0.
    /// </summary>
    private void ApplyBossOpenZonesAndBuff(List<object?> locationList, List<string> bossList, bool bossOpenZones, double mainBossChanceBuff)
    {
        foreach (var location in locationList)
        {
            var baseObj = GetBase(location);
            if (baseObj == null) continue;
            var waves = MoarReflection.GetListProperty(baseObj, "BossLocationSpawn");
            if (waves == null) continue;
            foreach (var wave in waves)
            {
                var name = MoarReflection.GetPropertyValue(wave, "BossName")?.ToString() ?? "";
                if (!bossList.Contains(name)) continue;
                if (bossOpenZones)
                    MoarReflection.TrySetPropertyValue(wave, "BossZone", "");
                var chance = Convert.ToInt32(MoarReflection.GetPropertyValue(wave, "BossChance") ?? 0);
                if (chance > 0 && mainBossChanceBuff > 0)
                {
                    var newChance = (int)Math.Min(100, Math.Round(chance + mainBossChanceBuff));
                    MoarReflection.TrySetPropertyValue(wave, "BossChance", newChance);
                }
            }
        }
    }

    /// <summary>
    /// Decides each eligible boss at build time. A chance of 1 to 99, with no TriggerId and a name
    /// outside BossesToSkipChanceCull, survives with probability chance/100 and is then set to 100.
    /// Otherwise it is zeroed with ForceSpawn and IgnoreMaxBots cleared. Example: chance 30 with a
    /// roll of 0.5 gives 0.3 &lt; 0.5, so it is culled; a roll of 0.2 keeps it at 100. Afterwards
    /// every wave below 1 is removed, including waves that started at 0, and the others are kept.
    /// </summary>
    private void CullBossesByChance(List<object?> locationList)
    {
        foreach (var location in locationList)
        {
            var baseObj = GetBase(location);
            if (baseObj == null) continue;
            var waves = MoarReflection.GetListProperty(baseObj, "BossLocationSpawn");
            if (waves == null) continue;
            foreach (var wave in waves)
            {
                var name = MoarReflection.GetPropertyValue(wave, "BossName")?.ToString() ?? "";
                // Convert.ToInt32 rounds a fractional chance, so 0.4 becomes 0 and that wave is
                // removed in the filter below.
                var chance = Convert.ToInt32(MoarReflection.GetPropertyValue(wave, "BossChance") ?? 0);
                var triggerId = MoarReflection.GetPropertyValue(wave, "TriggerId")?.ToString() ?? "";
                if (chance >= 1 && string.IsNullOrEmpty(triggerId) && !MoarConstants.BossesToSkipChanceCull.Contains(name) && chance < 100)
                {
                    if (chance / 100.0 < Random.Shared.NextDouble())
                    {
                        MoarReflection.TrySetPropertyValue(wave, "BossChance", 0);
                        MoarReflection.TrySetPropertyValue(wave, "ForceSpawn", false);
                        MoarReflection.TrySetPropertyValue(wave, "IgnoreMaxBots", false);
                    }
                    else
                    {
                        MoarReflection.TrySetPropertyValue(wave, "BossChance", 100);
                    }
                }
            }
            var filtered = new List<object>();
            foreach (var wave in waves)
                if (Convert.ToInt32(MoarReflection.GetPropertyValue(wave, "BossChance") ?? 0) >= 1)
                    filtered.Add(wave);
            SetBossLocationSpawn(baseObj, waves, filtered);
        }
    }

    /// <summary>
    /// Builds PMC waves per map. The wave count comes from the map section (default 5) and is
    /// scaled by the quantity setting and by the escape scale. The escape scale is the rounded
    /// ratio of the current limit to the map default, using banker's rounding: 60 over 40 is 1.5,
    /// which rounds to 2, and 100 over 40 is 2.5, which also rounds to 2. Every map's hostility
    /// settings are reset to the default first.
    /// </summary>
    private void BuildPmcWaves(Dictionary<string, JsonElement> config, List<object?> locationList)
    {
        var pmcWaveQuantity = GetConfigDouble(config, "pmcWaveQuantity");
        var pmcMaxGroupSize = GetConfigInt(config, "pmcMaxGroupSize");
        var pmcGroupChance = GetConfigDouble(config, "pmcGroupChance");
        var pmcDifficulty = GetConfigDouble(config, "pmcDifficulty");
        var pmcWaveDistribution = GetConfigDouble(config, "pmcWaveDistribution");
        var startingPmcs = GetConfigBool(config, "startingPmcs");
        var randomSpawns = GetConfigBool(config, "randomSpawns");
        var debug = GetConfigBool(config, "debug");

        for (int i = 0; i < locationList.Count; i++)
        {
            if (i >= MoarConstants.ConfigLocations.Length) break;
            var mapLocation = MoarConstants.ConfigLocations[i];
            var location = locationList[i];
            var baseObj = GetBase(location);
            if (baseObj == null) continue;

            var botMod = MoarReflection.GetPropertyValue(baseObj, "BotLocationModifier");
            if (botMod != null)
                MoarReflection.TrySetPropertyValue(botMod, "AdditionalHostilitySettings", MoarConstants.DefaultHostility);

            var mapSection = GetMapConfig(mapLocation);
            var pmcWaveCount = MoarJson.GetInt(mapSection, "pmcWaveCount", 5);
            var initialSpawnDelay = MoarJson.GetInt(mapSection, "initialSpawnDelay");
            var pmcHotZones = GetStringArray(mapSection, "pmcHotZones");
            var escapeDef = MoarConstants.DefaultEscapeTimes.GetValueOrDefault(mapLocation, 40);
            var escapeTime = Convert.ToInt32(MoarReflection.GetPropertyValue(baseObj, "EscapeTimeLimit") ?? escapeDef);
            var escapeScale = (int)Math.Round((double)escapeTime / escapeDef);

            // Labs zones are repeated ten times. Random spawns shuffle the list before it is
            // doubled, so the doubled copies repeat one shuffled order. Doubling continues until
            // there are at least as many zones as PMCs; an empty list becomes a single empty zone
            // name.
            var availableZones = GetZonesForType(i, "pmc", randomSpawns);
            if (mapLocation == "laboratory")
                availableZones = Enumerable.Repeat(availableZones, 10).SelectMany(z => z).ToList();
            if (randomSpawns) availableZones = SpawnUtils.Shuffle(availableZones);

            // Example: 5 waves at quantity 1.5 and scale 1 gives 7.5, which rounds to 8. Each hot
            // zone then adds one more PMC, but only when the count is positive.
            var numPmcs = (int)Math.Round(pmcWaveCount * pmcWaveQuantity * escapeScale);
            if (pmcHotZones.Count > 0 && numPmcs > 0) numPmcs += pmcHotZones.Count;
            while (numPmcs > availableZones.Count && availableZones.Count > 0)
                availableZones = availableZones.Concat(availableZones).ToList();
            if (availableZones.Count == 0) availableZones = new List<string> { "" };
            if (debug) Console.WriteLine($"[MOAR] {mapLocation} PMC count: {numPmcs}");

            // halfPmcs rounds up, so an odd total gives each side one extra: 7 becomes 4 USEC and
            // 4 BEAR. Zones alternate by index, so for zones A, B, C and D USEC gets A and C and
            // BEAR gets B and D. totalDuration is the escape limit times 60, so 40 gives 2400.
            var totalDuration = escapeTime * 60;
            var halfPmcs = (int)Math.Round(numPmcs % 2 == 0 ? numPmcs / 2.0 : (numPmcs + 1.0) / 2);
            var zonesUSEC = availableZones.Where((_, idx) => idx % 2 == 0).ToList();
            var zonesBEAR = availableZones.Where((_, idx) => idx % 2 != 0).ToList();

            // With starting PMCs on, USEC waves are spread over 20% of the duration and BEAR waves
            // over 10%; with a total of 2400 that is 480 and 240. Otherwise both sides span the
            // full duration. The group size passed is one less than pmcMaxGroupSize, and each
            // side's start delay gets 0 to 9 added at random.
            var usec = SpawnUtils.BuildBotWaves(halfPmcs, startingPmcs ? (int)Math.Round(0.2 * totalDuration) : totalDuration,
                pmcMaxGroupSize - 1, pmcGroupChance, zonesUSEC, pmcDifficulty, "pmcUSEC",
                false, pmcWaveDistribution, initialSpawnDelay + Random.Shared.Next(10));
            var bear = SpawnUtils.BuildBotWaves(halfPmcs, startingPmcs ? (int)Math.Round(0.1 * totalDuration) : totalDuration,
                pmcMaxGroupSize - 1, pmcGroupChance, zonesBEAR, pmcDifficulty, "pmcBEAR",
                false, pmcWaveDistribution, initialSpawnDelay + Random.Shared.Next(10));
            var pmcWaves = usec.Concat(bear).ToList();

            // Each hot zone overwrites BossZone on one randomly picked PMC wave. The same wave can
            // be picked twice, in which case the later zone wins.
            foreach (var hz in pmcHotZones)
            {
                if (pmcWaves.Count > 0)
                {
                    var chosenIdx = Random.Shared.Next(pmcWaves.Count);
                    pmcWaves[chosenIdx]["BossZone"] = hz;
                }
            }

            PrependWavesToLocation(baseObj, pmcWaves);
        }
    }

    /// <summary>
    /// Per map, it turns off the built-in wave settings, empties the old waves list, raises BotStop
    /// to at least the escape limit times 60, and applies bot caps. It then prepends sniper waves
    /// followed by scav waves. The caps come from a positive per-map override or else the global
    /// value, and are written only when positive. The bot cap is also stored in the bot config
    /// under the OriginalMapList name.
    /// </summary>
    private void BuildScavMarksmanWaves(Dictionary<string, JsonElement> config, List<object?> locationList, object botConfig)
    {
        var botCap = GetConfigInt(config, "maxBotCap");
        var scavWaveQuantity = GetConfigDouble(config, "scavWaveQuantity");
        var scavWaveDistribution = GetConfigDouble(config, "scavWaveDistribution");
        var sniperMaxGroupSize = GetConfigInt(config, "sniperMaxGroupSize");
        var maxBotPerZone = GetConfigInt(config, "maxBotPerZone");
        var scavMaxGroupSize = GetConfigInt(config, "scavMaxGroupSize");
        var scavDifficulty = GetConfigDouble(config, "scavDifficulty");
        var sniperGroupChance = GetConfigDouble(config, "sniperGroupChance");
        var scavGroupChance = GetConfigDouble(config, "scavGroupChance");
        var randomSpawns = GetConfigBool(config, "randomSpawns");
        var debug = GetConfigBool(config, "debug");

        for (int i = 0; i < locationList.Count; i++)
        {
            if (i >= MoarConstants.ConfigLocations.Length) break;
            var mapLocation = MoarConstants.ConfigLocations[i];
            var location = locationList[i];
            var baseObj = GetBase(location);
            if (baseObj == null) continue;

            MoarReflection.TrySetPropertyValue(baseObj, "waves", new List<object>());
            MoarReflection.TrySetPropertyValue(baseObj, "NewSpawn", false);
            MoarReflection.TrySetPropertyValue(baseObj, "OcculsionCullingEnabled", true);
            MoarReflection.TrySetPropertyValue(baseObj, "OfflineNewSpawn", false);
            MoarReflection.TrySetPropertyValue(baseObj, "OfflineOldSpawn", true);
            MoarReflection.TrySetPropertyValue(baseObj, "OldSpawn", true);
            MoarReflection.TrySetPropertyValue(baseObj, "BotSpawnCountStep", 0);

            var nonWaveGroupScenario = MoarReflection.GetPropertyValue(baseObj, "NonWaveGroupScenario");
            if (nonWaveGroupScenario != null) MoarReflection.TrySetPropertyValue(nonWaveGroupScenario, "Enabled", false);
            MoarReflection.TrySetPropertyValue(baseObj, "BotStartPlayer", 0);

            var escapeAdjusted = Convert.ToInt32(MoarReflection.GetPropertyValue(baseObj, "EscapeTimeLimit") ?? 40);
            var botStop = Convert.ToInt32(MoarReflection.GetPropertyValue(baseObj, "BotStop") ?? 0);
            if (botStop < escapeAdjusted * 60)
                MoarReflection.TrySetPropertyValue(baseObj, "BotStop", escapeAdjusted * 60);

            var mapSection = GetMapConfig(mapLocation);
            var maxBotCapOverride = MoarJson.GetInt(mapSection, "maxBotCapOverride");
            var maxBotPerZoneOverride = MoarJson.GetInt(mapSection, "maxBotPerZoneOverride");
            var sniperQuantity = MoarJson.GetInt(mapSection, "sniperQuantity", 1);
            var scavWaveCount = MoarJson.GetInt(mapSection, "scavWaveCount", 5);
            var initialSpawnDelay = MoarJson.GetInt(mapSection, "initialSpawnDelay");
            var scavHotZones = GetStringArray(mapSection, "scavHotZones");

            var finalBotCap = maxBotCapOverride > 0 ? maxBotCapOverride : botCap;
            if (finalBotCap > 0)
            {
                MoarReflection.TrySetPropertyValue(baseObj, "BotMax", finalBotCap);
                MoarReflection.TrySetPropertyValue(baseObj, "BotMaxPvE", finalBotCap);
                MoarReflection.TrySetPropertyValue(baseObj, "BotMaxPlayer", finalBotCap);
                if (botConfig != null)
                {
                    var botCaps = MoarReflection.GetPropertyValue(botConfig, "MaxBotCap", "maxBotCap");
                    if (botCaps != null && i < MoarConstants.OriginalMapList.Length)
                        MoarReflection.TrySetNestedPropertyValue(botCaps, MoarConstants.OriginalMapList[i], finalBotCap);
                }
            }

            var finalMaxBotPerZone = maxBotPerZoneOverride > 0 ? maxBotPerZoneOverride : maxBotPerZone;
            if (finalMaxBotPerZone > 0) MoarReflection.TrySetPropertyValue(baseObj, "MaxBotPerZone", finalMaxBotPerZone);

            var escapeDef = MoarConstants.DefaultEscapeTimes.GetValueOrDefault(mapLocation, 40);
            var escapeScale = (int)Math.Round((double)escapeAdjusted / escapeDef);
            var totalDur = escapeAdjusted * 60;

            // The scav count is computed like the PMC count, but here random spawns shuffle after
            // the zone list is doubled, so the copies are not in the same order.
            var availableAssaultZones = GetZonesForType(i, "scav", randomSpawns);
            var numAssault = (int)Math.Round(scavWaveCount * scavWaveQuantity * escapeScale);
            if (scavHotZones.Count > 0 && numAssault > 0) numAssault += scavHotZones.Count;
            while (numAssault > availableAssaultZones.Count && availableAssaultZones.Count > 0) availableAssaultZones = availableAssaultZones.Concat(availableAssaultZones).ToList();
            if (availableAssaultZones.Count == 0) availableAssaultZones = new List<string> { "" };
            if (randomSpawns) availableAssaultZones = SpawnUtils.Shuffle(availableAssaultZones);

            // Sniper zones are never randomized, and the sniper count is capped at the number of
            // sniper zones, so a map with no sniper-type points gets no sniper waves. The other
            // arguments are fixed values rather than config settings.
            var sniperZones = GetZonesForType(i, "sniper", false);
            var sniperWaves = SpawnUtils.BuildBotWaves(Math.Min(sniperQuantity, sniperZones.Count),
                totalDur, sniperMaxGroupSize, sniperGroupChance,
                sniperZones, 0.8, "marksman", true, 0.3, 25);
            var scavWaves = SpawnUtils.BuildBotWaves(numAssault, totalDur, scavMaxGroupSize,
                scavGroupChance, availableAssaultZones, scavDifficulty, "assault",
                false, scavWaveDistribution, initialSpawnDelay + Random.Shared.Next(10));

            // Hot zones are assigned to random scav waves the same way as for PMCs: a later pick
            // can overwrite an earlier one on the same wave.
            foreach (var hz in scavHotZones)
            {
                if (scavWaves.Count > 0)
                {
                    var chosenIdx = Random.Shared.Next(scavWaves.Count);
                    scavWaves[chosenIdx]["BossZone"] = hz;
                }
            }

            if (debug) Console.WriteLine($"[MOAR] {mapLocation} Scavs: {numAssault}, Snipers: {sniperWaves.Count}");

            var allScavMarksman = sniperWaves.Concat(scavWaves).ToList();
            PrependWavesToLocation(baseObj, allScavMarksman);
        }
    }

    /// <summary>
    /// Sets the min and max of every named body part for each zombie bot type from the health
    /// percentage. Then, for each map with a non-zero zombieWaveCount in its map section, it builds
    /// zombie waves scaled like the PMC count over the escape limit times 60 and appends them to
    /// the map's boss list. A missing type, health block or body part is passed over.
    /// </summary>
    private void BuildZombieWaves(Dictionary<string, JsonElement> config, List<object?> locationList, object bots)
    {
        var debug = GetConfigBool(config, "debug");
        var zombieWaveDistribution = GetConfigDouble(config, "zombieWaveDistribution");
        var zombieWaveQuantity = GetConfigDouble(config, "zombieWaveQuantity");
        var zombieHealth = GetConfigDouble(config, "zombieHealth");
        var healthLimits = SpawnUtils.GetHealthBodyPartsByPercentage(zombieHealth);

        var types = MoarReflection.GetPropertyValue(bots, "Types", "types");
        if (types != null)
        {
            foreach (var zombieType in MoarConstants.ZombieTypes)
            {
                var botType = MoarReflection.GetPropertyValue(types, zombieType);
                if (botType == null) continue;
                var health = MoarReflection.GetPropertyValue(botType, "health");
                if (health == null) continue;
                var bodyParts = MoarReflection.GetListProperty(health, "BodyParts");
                if (bodyParts == null) continue;
                foreach (var bp in bodyParts)
                {
                    foreach (var (partName, limits) in healthLimits)
                    {
                        var partObj = MoarReflection.GetPropertyValue(bp, partName);
                        if (partObj == null) continue;
                        MoarReflection.TrySetPropertyValue(partObj, "min", limits["min"]);
                        MoarReflection.TrySetPropertyValue(partObj, "max", limits["max"]);
                    }
                }
            }
        }

        for (int i = 0; i < locationList.Count; i++)
        {
            if (i >= MoarConstants.ConfigLocations.Length) break;
            var mapLocation = MoarConstants.ConfigLocations[i];
            var location = locationList[i];
            var baseObj = GetBase(location);
            if (baseObj == null) continue;

            var mapSection = GetMapConfig(mapLocation);
            var numWaves = MoarJson.GetInt(mapSection, "zombieWaveCount");
            if (numWaves == 0) continue;

            var escapeDef = MoarConstants.DefaultEscapeTimes.GetValueOrDefault(mapLocation, 40);
            var escapeTime = Convert.ToInt32(MoarReflection.GetPropertyValue(baseObj, "EscapeTimeLimit") ?? escapeDef);
            var escapeScale = (int)Math.Round((double)escapeTime / escapeDef);
            var zombieQty = (int)Math.Round(numWaves * zombieWaveQuantity * escapeScale);
            var zombieWaves = SpawnUtils.BuildZombie(zombieQty, escapeTime * 60, zombieWaveDistribution, 9999);
            if (debug) Console.WriteLine($"[MOAR] {mapLocation} generated {zombieWaves.Count} Zombies");

            AppendWavesToLocation(baseObj, zombieWaves);
        }
    }

    /// <summary>
    /// Spreads the non-boss waves (names in NotBossSpawnTypes) over time and leaves the others
    /// untouched; the rebuilt list puts bosses first. The start is the earliest Time, raised to at
    /// least 15. The spacing factor avg is round((max - min) / count) * 2 * smoothingDistribution
    /// (default 1.0). The gap after the wave at index j is round(avg * (j + 1) / count), and any
    /// gap below 10 becomes 5. Maps without non-boss waves are skipped.
    /// </summary>
    private void EnforceSmoothing(List<object?> locationList)
    {
        for (int i = 0; i < locationList.Count; i++)
        {
            var location = locationList[i];
            var baseObj = GetBase(location);
            if (baseObj == null) continue;
            var waves = MoarReflection.GetListProperty(baseObj, "BossLocationSpawn");
            if (waves == null || waves.Count == 0) continue;

            var bosses = new List<object>();
            var others = new List<object>();
            foreach (var wave in waves)
            {
                var name = MoarReflection.GetPropertyValue(wave, "BossName")?.ToString() ?? "";
                if (MoarConstants.NotBossSpawnTypes.Contains(name))
                    others.Add(wave);
                else
                    bosses.Add(wave);
            }

            if (others.Count == 0) continue;

            var min = int.MaxValue;
            var max = int.MinValue;
            foreach (var o in others)
            {
                var t = Convert.ToInt32(MoarReflection.GetPropertyValue(o, "Time") ?? 0);
                min = Math.Min(t, min);
                max = Math.Max(t, max);
            }
            if (min < 15) min = 15;

            others = others.OrderBy(nb => Convert.ToInt32(MoarReflection.GetPropertyValue(nb, "Time") ?? 0)).ToList();

            var configSectionForScaling = i < MoarConstants.ConfigLocations.Length
                ? GetMapConfig(MoarConstants.ConfigLocations[i])
                : default;
            var scale = MoarJson.GetDouble(configSectionForScaling, "smoothingDistribution", 1.0);

            // Example: 10 waves with times from 0 to 600 give min 15 and round(58.5) = 58 by
            // banker's rounding, so avg is 116. Times become 15, 27, 50, 85 and so on, with gaps
            // that grow. If every time is 0, max is below the raised min, avg is negative, and
            // each gap falls back to 5: three such waves get times 15, 20 and 25.
            var avg = others.Count > 0 ? ((int)Math.Round((double)(max - min) / others.Count)) * 2 * scale : 0;

            var position = min;
            for (int j = 0; j < others.Count; j++)
            {
                var p = (j + 1d) / others.Count;
                MoarReflection.TrySetPropertyValue(others[j], "Time", (int)position);

                var add = (int)Math.Round(avg * p);

                if (add < 10) add = 5;

                position += add;
            }

            var combined = new List<object>();
            combined.AddRange(bosses);
            combined.AddRange(others);
            SetBossLocationSpawn(baseObj, waves, combined);
        }
    }

    /// <summary>
    /// Returns bot zone names for one spawn type, ordered from the points sorted around the map's
    /// stored player spawn, or around the origin when none was stored. PMC sorting passes 0.05 and
    /// other types pass 0, and the result is then loosely shuffled with 3. A map with no spawn data
    /// yields a single empty zone name. If no point matches the type, the list is empty.
    /// </summary>
    private List<string> GetZonesForType(int mapIndex, string type, bool randomize)
    {
        var mapSpawns = _globalValues.IndexedMapSpawns.GetValueOrDefault(mapIndex);
        if (mapSpawns == null) return new List<string> { "" };

        var playerSpawn = _globalValues.PlayerSpawn.GetValueOrDefault(mapIndex);
        double pX = 0, pY = 0, pZ = 0;
        if (playerSpawn != null)
        {
            (pX, pY, pZ) = SpawnZoneUtils.GetPositionFromSpawnPoint(playerSpawn);
        }

        var filtered = mapSpawns.Where(p => SpawnZoneUtils.GetSpawnType(p, _globalValues.SpawnPointTypes) == type).ToList();
        var sorted = SpawnZoneUtils.GetSortedSpawnPointList(filtered, pX, pY, pZ, type == "pmc" ? 0.05 : 0);
        var zones = sorted.Select(SpawnZoneUtils.GetBotZoneName).ToList();

        SpawnUtils.LooselyShuffle(zones, 3);

        return zones;
    }

    /// <summary>
    /// Returns the map's section from the map config, matched case-insensitively, or
    /// default(JsonElement), whose ValueKind is Undefined, when the config or the section is
    /// absent.
    /// </summary>
    private JsonElement GetMapConfig(string map)
    {
        var config = _configStore.MapConfig;
        if (config == null) return default;
        MoarJson.TryGetPropertyCaseInsensitive(config.RootElement, map, out var el);
        return el;
    }

    /// <summary>
    /// Returns an empty list unless the element is an object whose named property is a JSON array.
    /// Null array items become empty strings.
    /// </summary>
    private List<string> GetStringArray(JsonElement element, string property)
    {
        if (element.ValueKind != JsonValueKind.Object) return new List<string>();
        if (!MoarJson.TryGetPropertyCaseInsensitive(element, property, out var arr)) return new List<string>();
        if (arr.ValueKind != JsonValueKind.Array) return new List<string>();
        return arr.EnumerateArray().Select(e => e.GetString() ?? "").ToList();
    }

    private static object? GetBase(object? location) =>
        MoarReflection.GetPropertyValue(location!, "Base", "base");

    /// <summary>
    /// Deep-copies the location's base by a System.Text.Json round trip to its runtime type. Only
    /// what that serializer writes and reads survives the copy, and a location without a base gives
    /// null.
    /// </summary>
    private static object? CloneBase(object location)
    {
        var baseObj = GetBase(location);
        if (baseObj == null) return null;
        var json = JsonSerializer.Serialize(baseObj);
        return JsonSerializer.Deserialize(json, baseObj.GetType());
    }

    /// <summary>
    /// Resets only spawn points, boss waves, open zones and the three escape limits. All other base
    /// properties keep whatever the previous build left, and a null value in the snapshot leaves
    /// the live property unchanged.
    /// </summary>
    private static void RestoreBase(object? location, object clonedBase)
    {
        if (clonedBase == null) return;
        var baseObj = GetBase(location!);
        if (baseObj == null) return;
        var propertiesToRestore = new[] {
            "SpawnPointParams", "BossLocationSpawn", "OpenZones",
            "EscapeTimeLimit", "EscapeTimeLimitCoop", "EscapeTimeLimitPVE"
        };
        foreach (var propName in propertiesToRestore)
        {
            var clonedValue = MoarReflection.GetPropertyValue(clonedBase, propName);
            if (clonedValue == null) continue;
            // A fresh copy is put back, so the build edits it and the snapshot stays as it was.
            var copy = JsonSerializer.Deserialize(JsonSerializer.Serialize(clonedValue), clonedValue.GetType());
            MoarReflection.TrySetPropertyValue(baseObj, propName, copy);
        }
    }

    /// <summary>
    /// True only for a JSON true value. A missing key, false, or a string such as "true" all give
    /// false.
    /// </summary>
    private static bool GetConfigBool(Dictionary<string, JsonElement> config, string key) =>
        config.TryGetValue(key, out var val) && val.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Returns the default (0) unless the value is a JSON number, which is then read as a 32-bit
    /// integer.
    /// </summary>
    private static int GetConfigInt(Dictionary<string, JsonElement> config, string key, int def = 0) =>
        config.TryGetValue(key, out var val) && val.ValueKind == JsonValueKind.Number ? val.GetInt32() : def;

    /// <summary>
    /// Returns the default (0) unless the value is a JSON number, which is then read as a double.
    /// </summary>
    private static double GetConfigDouble(Dictionary<string, JsonElement> config, string key, double def = 0) =>
        config.TryGetValue(key, out var val) && val.ValueKind == JsonValueKind.Number ? val.GetDouble() : def;
}
