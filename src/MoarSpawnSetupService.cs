/*
 * Rebuilds the spawn point list of every map in the server database. For each map in
 * OriginalMapList it reads the location's SpawnPointParams, shuffles a copy, and sorts it into
 * boss, sniper, player and scav groups. It then adds custom points from the config documents,
 * culls points that are too close together, and normalizes radius, zone, categories and sides. The
 * combined list and a recomputed OpenZones string are written back to the location. The loop index
 * i selects the config key and is passed to the culling helper, so OriginalMapList and
 * ConfigLocations must stay in the same order. Results are also shared through MoarGlobalValues:
 * an id-to-type map in SpawnPointTypes and the per-map lists in IndexedMapSpawns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.Json;
using Moar.Server.Spawning;
using SPTarkov.DI.Annotations;
using SPTarkov.Server.Core.Models.Spt.Server;
using SPTarkov.Server.Core.Models.Utils;
using SPTarkov.Server.Core.Servers;
using SPTarkov.Server.Core.Utils;

namespace Moar.Server;

/// <summary>
/// Scoped, so each resolution gets its own instance, but all state it writes lives in the injected
/// MoarGlobalValues.
/// </summary>
[Injectable(InjectionType.Scoped)]
public class MoarSpawnSetupService
{
    private readonly ISptLogger<MoarSpawnSetupService> _logger;
    private readonly DatabaseServer _databaseServer;
    private readonly MoarConfigStore _configStore;
    private readonly MoarGlobalValues _globalValues;

    public MoarSpawnSetupService(
        ISptLogger<MoarSpawnSetupService> logger,
        DatabaseServer databaseServer,
        MoarConfigStore configStore,
        MoarGlobalValues globalValues)
    {
        _logger = logger;
        _databaseServer = databaseServer;
        _configStore = configStore;
        _globalValues = globalValues;
    }

    /// <summary>
    /// The order inside each map matters: scavs are normalized before PMCs because
    /// NormalizePmcSpawns takes each PMC zone from the nearest scav point.
    /// </summary>
    public void SetupSpawns()
    {
        var tables = _databaseServer.GetTables();
        var locationsObj = MoarReflection.GetPropertyValue(tables, "Locations", "locations");
        if (locationsObj == null)
        {
            _logger.Error("MOAR: Cannot setup spawns - locations not found");
            return;
        }

        // Keyed by map index, and only published to IndexedMapSpawns after the loop ends, so a
        // skipped map simply has no entry.
        var indexedMapSpawns = new Dictionary<int, List<object>>();
        // Cleared first so ids from an earlier run cannot keep a stale type.
        _globalValues.SpawnPointTypes.Clear();

        var mapConfig = _configStore.MapConfig;
        var advanced = _configStore.AdvancedConfig;
        // The per-map count log is printed only when the advanced config exists and its
        // showMapCullingDebug flag is set.
        var enableCullingLog = advanced != null && MoarJson.GetBool(advanced.RootElement, "showMapCullingDebug");

        for (var i = 0; i < MoarConstants.OriginalMapList.Length; i++)
        {
            var mapKey = MoarConstants.OriginalMapList[i];
            // When ConfigLocations is shorter than the map list, the map key itself is used as the
            // config key.
            var configMapKey = i < MoarConstants.ConfigLocations.Length
                ? MoarConstants.ConfigLocations[i]
                : mapKey;
            // SptPropertyNames supplies a second property name to try on the locations object when
            // the map key differs from it.
            var sptProperty = MoarConstants.SptPropertyNames.TryGetValue(mapKey, out var mapped)
                ? mapped
                : mapKey;

            // Maps that have no location, no base or no spawn list are skipped and get no entry in
            // indexedMapSpawns.
            var location = MoarReflection.GetPropertyValue(locationsObj, mapKey, sptProperty);
            if (location == null)
            {
                continue;
            }

            var baseObj = MoarReflection.GetPropertyValue(location, "Base", "base");
            if (baseObj == null)
            {
                continue;
            }

            var spawnPointParams = MoarReflection.GetListProperty(baseObj, "SpawnPointParams");
            if (spawnPointParams == null)
            {
                continue;
            }

            var existingZones = new HashSet<string>();
            foreach (var point in spawnPointParams)
            {
                var zone = MoarReflection.GetPropertyValue(point, "BotZoneName")?.ToString();
                if (!string.IsNullOrEmpty(zone))
                {
                    existingZones.Add(zone);
                }
            }

            // This first OpenZones value comes from the untouched points and is overwritten at the
            // end of the loop with the zones of the rebuilt list.
            MoarReflection.TrySetPropertyValue(baseObj, "OpenZones", string.Join(",", existingZones));

            var originalBoss = new List<object>();
            var originalPlayer = new List<object>();
            var originalSnipe = new List<object>();
            var originalScav = new List<object>();

            // Ground Zero is recognised only by "sandbox" in the map key; its points later get
            // fixed zone names.
            var isGZ = mapKey.Contains("sandbox");
            var sptClone = new List<object>();
            foreach (var p in spawnPointParams)
            {
                sptClone.Add(p);
            }

            // Shuffling a copy randomizes group order, and with it which point
            // AddCustomSpawnPoints later uses as its template (existing[0]).
            SpawnUtils.Shuffle(sptClone);

            foreach (var point in sptClone)
            {
                var categories = GetCategories(point);
                var zone = MoarReflection.GetPropertyValue(point, "BotZoneName")?.ToString() ?? "";
                var infiltration = MoarReflection.GetPropertyValue(point, "Infiltration")?.ToString() ?? "";
                var delay = Convert.ToInt32(MoarReflection.GetPropertyValue(point, "DelayToCanSpawnSec") ?? 0);

                // The checks are ordered, and the first match wins. For example, a point with
                // Infiltration set and a 45 s delay on a map other than lighthouse becomes a
                // sniper, not a player. On lighthouse the delay alone never makes a point a
                // sniper.
                if (categories.Contains("Boss") || MoarConstants.BossZoneNames.Contains(zone))
                {
                    originalBoss.Add(point);
                }
                else if (zone.ToLowerInvariant().Contains("snipe")
                         || (mapKey != "lighthouse" && delay > 40))
                {
                    originalSnipe.Add(point);
                }
                else if (!string.IsNullOrEmpty(infiltration) || categories.Contains("Coop"))
                {
                    originalPlayer.Add(point);
                }
                else
                {
                    originalScav.Add(point);
                }
            }

            if (isGZ)
            {
                for (var s = 0; s < originalSnipe.Count; s++)
                {
                    // The first two sniper points each get a random one of the two zones; from the
                    // third on, the zone alternates by index: s=2 gets ZoneSandSnipeCenter, s=3
                    // gets ZoneSandSnipeCenter2.
                    var snipeZone = s < 2
                        ? (System.Random.Shared.NextDouble() > 0.5 ? "ZoneSandSnipeCenter" : "ZoneSandSnipeCenter2")
                        : new[] { "ZoneSandSnipeCenter", "ZoneSandSnipeCenter2" }[s % 2];
                    MoarReflection.TrySetPropertyValue(originalSnipe[s], "BotZoneName", snipeZone);
                }
            }

            // mapCfg stays a default JsonElement (Undefined kind) when there is no map config or
            // no matching key, since the TryGet result is ignored.
            var mapCfg = default(JsonElement);
            if (mapConfig != null)
            {
                MoarJson.TryGetPropertyCaseInsensitive(mapConfig.RootElement, configMapKey, out mapCfg);
            }

            var playerCullingValue = MoarJson.GetDouble(mapCfg, "mapCullingNearPointValuePlayer", 50);
            var scavCullingValue = MoarJson.GetDouble(mapCfg, "mapCullingNearPointValueScav", 50);
            var pmcCullingValue = MoarJson.GetDouble(mapCfg, "mapCullingNearPointValuePmc", 50);
            var spawnRadiusLimit = MoarJson.GetDouble(mapCfg, "spawnRadiusLimit", 60);

            // Player points are culled only on maps not listed in MapsToExcludeFromPlayerCulling.
            var allPlayer = BuildCustomPlayerSpawnPoints(originalPlayer, mapKey);
            if (!MoarConstants.MapsToExcludeFromPlayerCulling.Contains(mapKey))
            {
                allPlayer = SpawnZoneUtils.CleanClosest(allPlayer, i, playerCullingValue);
            }

            var allScav = AddCustomSpawnPoints(_configStore.ScavSpawns, originalScav, mapKey);
            allScav = SpawnZoneUtils.CleanClosest(allScav, i, scavCullingValue);
            allScav = NormalizeScavSpawns(allScav, isGZ, spawnRadiusLimit);

            // This list also starts from originalPlayer, so the same point ids can reach both the
            // PMC and the player lists. It holds copies, so the PMC normalization below leaves the
            // player points as they were.
            var pmcCopies = originalPlayer.Select(p => JsonSerializer.Deserialize(JsonSerializer.Serialize(p), p.GetType())!).ToList();
            var allPmc = AddCustomSpawnPoints(_configStore.PmcSpawns, pmcCopies, mapKey);
            allPmc = SpawnZoneUtils.CleanClosest(allPmc, i, pmcCullingValue);
            allPmc = NormalizePmcSpawns(allPmc, allScav, isGZ, spawnRadiusLimit);

            // Sniper points get custom additions but no culling or normalization.
            var allSnipe = AddCustomSpawnPoints(_configStore.SniperSpawns, originalSnipe, mapKey);
            var combinedSorted = new List<object>();

            // The list is built in the order snipers, bosses, scavs, PMCs, players. PMC copies
            // keep the Ids of the player points, so SetType writes those Ids twice and the later
            // "player" value wins.
            var spawnTypes = _globalValues.SpawnPointTypes;
            foreach (var p in allSnipe)
            {
                SetType(p, "sniper", spawnTypes);
                combinedSorted.Add(p);
            }

            foreach (var p in originalBoss)
            {
                SetType(p, "boss", spawnTypes);
                combinedSorted.Add(p);
            }

            foreach (var p in allScav)
            {
                SetType(p, "scav", spawnTypes);
                combinedSorted.Add(p);
            }

            foreach (var p in allPmc)
            {
                SetType(p, "pmc", spawnTypes);
                combinedSorted.Add(p);
            }

            foreach (var p in allPlayer)
            {
                SetType(p, "player", spawnTypes);
                combinedSorted.Add(p);
            }

            indexedMapSpawns[i] = combinedSorted;

            if (enableCullingLog)
            {
                Console.WriteLine(
                    $"[MOAR] {mapKey}: snipers={allSnipe.Count}, " +
                    $"bosses={originalBoss.Count}, scavs={allScav.Count}, " +
                    $"pmcs={allPmc.Count}, players={allPlayer.Count}");
            }

            MoarReflection.SetListProperty(baseObj, "SpawnPointParams", combinedSorted);

            // Zone names can change during the rebuild (sandbox snipers, scavs and PMCs), so
            // OpenZones is recomputed from the final list.
            var finalZones = new HashSet<string>();
            foreach (var p in combinedSorted)
            {
                var zone = MoarReflection.GetPropertyValue(p, "BotZoneName")?.ToString() ?? "";
                if (!string.IsNullOrEmpty(zone))
                {
                    finalZones.Add(zone);
                }
            }

            MoarReflection.TrySetPropertyValue(baseObj, "OpenZones", string.Join(",", finalZones));
        }

        _globalValues.IndexedMapSpawns = indexedMapSpawns;
        _logger.Info("MOAR: Spawn setup complete");
    }

    /// <summary>
    /// Matching is case-insensitive, and null items become "". A missing or non-list Categories
    /// value gives an empty set, which makes the normalizers skip the point.
    /// </summary>
    private static HashSet<string> GetCategories(object point)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var categories = MoarReflection.GetPropertyValue(point, "Categories");
        if (categories is IList list)
        {
            foreach (var item in list)
            {
                result.Add(item?.ToString() ?? "");
            }
        }

        return result;
    }

    /// <summary>
    /// Points without an Id are placed in the list but not recorded in the type map. A repeated Id
    /// takes the type of the last call.
    /// </summary>
    private static void SetType(object point, string type, Dictionary<string, string> spawnPointTypes)
    {
        var id = SpawnZoneUtils.GetSpawnId(point);
        if (!string.IsNullOrEmpty(id))
        {
            spawnPointTypes[id] = type;
        }
    }

    /// <summary>
    /// Copies the player points into a new list and appends custom points from the PlayerSpawns
    /// document.
    /// </summary>
    private List<object> BuildCustomPlayerSpawnPoints(List<object> playerSpawns, string map)
    {
        var result = new List<object>();
        foreach (var spawn in playerSpawns)
        {
            result.Add(spawn);
        }

        return AddCustomSpawnPoints(_configStore.PlayerSpawns, result, map);
    }

    /// <summary>
    /// Returns the input unchanged when there is no document or no array for the map. Otherwise,
    /// custom positions not removed by RemoveClosestSpawnsFromCustomBots are turned into new
    /// points. Each new point is a JSON round-trip clone of existing[0] with a new position, a new
    /// UUID Id and a random Y rotation.
    /// </summary>
    private List<object> AddCustomSpawnPoints(JsonDocument? spawnDoc, List<object> existing, string map)
    {
        if (spawnDoc == null)
        {
            return existing;
        }

        if (!MoarJson.TryGetPropertyCaseInsensitive(spawnDoc.RootElement, map, out var mapSpawns)
            || mapSpawns.ValueKind != JsonValueKind.Array)
        {
            return existing;
        }

        var customSpawns = SpawnZoneUtils.RemoveClosestSpawnsFromCustomBots(spawnDoc, existing, map, map, _configStore);

        var newSpawns = new List<object>(existing);
        // Without an existing point there is no typed template, so no custom points are added for
        // this group.
        if (existing.Count == 0)
        {
            return newSpawns;
        }

        // Use an existing typed instance as the template for new points.
        var template = existing[0];
        foreach (var custom in customSpawns)
        {
            var x = MoarJson.GetDouble(custom, "x");
            var y = MoarJson.GetDouble(custom, "y");
            var z = MoarJson.GetDouble(custom, "z");

            // The try covers each point on its own, so one failed clone is logged and skipped
            // while the rest are still added.
            try
            {
                // Clone the template via JSON roundtrip, preserving its concrete type
                var templateJson = JsonSerializer.Serialize(template);
                var newPoint = JsonSerializer.Deserialize(templateJson, template.GetType());
                if (newPoint == null)
                {
                    continue;
                }

                // Set the position
                var position = MoarReflection.GetPropertyValue(newPoint, "Position");
                if (position != null)
                {
                    MoarReflection.TrySetPropertyValue(position, "x", x);
                    MoarReflection.TrySetPropertyValue(position, "y", y);
                    MoarReflection.TrySetPropertyValue(position, "z", z);
                }

                // Set unique ID and Rotation
                MoarReflection.TrySetPropertyValue(newPoint, "Id", SpawnZoneUtils.UuidV4());
                var rotation = MoarReflection.GetPropertyValue(newPoint, "Rotation");
                if (rotation != null)
                {
                    MoarReflection.TrySetPropertyValue(rotation, "y", SpawnZoneUtils.Random360());
                }

                newSpawns.Add(newPoint);
            }
            catch (Exception ex)
            {
                _logger.Warning($"MOAR: Failed to create custom spawn point: {ex.Message}");
            }
        }

        return newSpawns;
    }

    /// <summary>
    /// Changes the points in place and returns the same list. The collider radius is raised to at
    /// least the limit: with a limit of 60, a radius of 20 becomes 60, while 80 stays 80. Each
    /// point with categories is then set to Bot, Savage and CorePointId 1, and on sandbox its zone
    /// becomes ZoneSandbox.
    /// </summary>
    private static List<object> NormalizeScavSpawns(List<object> spawns, bool isGZ, double limit)
    {
        foreach (var spawn in spawns)
        {
            var categories = GetCategories(spawn);
            if (categories.Count == 0)
            {
                continue;
            }

            var collider = MoarReflection.GetPropertyValue(spawn, "ColliderParams");
            if (collider != null)
            {
                var props = MoarReflection.GetPropertyValue(collider, "_props");
                if (props != null)
                {
                    var radius = Convert.ToDouble(MoarReflection.GetPropertyValue(props, "Radius") ?? 0);
                    if (radius < limit)
                    {
                        MoarReflection.TrySetPropertyValue(props, "Radius", limit);
                    }
                }
            }

            if (isGZ)
            {
                MoarReflection.TrySetPropertyValue(spawn, "BotZoneName", "ZoneSandbox");
            }

            SetCategoryAndSides(
                spawn,
                new List<string> { "Bot" },
                new List<string> { "Savage" },
                1);
        }

        return spawns;
    }

    /// <summary>
    /// Uses the same radius rule as the scav pass. Each PMC point then takes the zone of the
    /// closest scav point (ZoneSandbox on sandbox), the categories Coop plus Group or Opposite at
    /// about even odds, side Pmc and CorePointId 0.
    /// </summary>
    private static List<object> NormalizePmcSpawns(
        List<object> spawns,
        List<object> scavSpawns,
        bool isGZ,
        double limit)
    {
        foreach (var spawn in spawns)
        {
            var categories = GetCategories(spawn);
            if (categories.Count == 0)
            {
                continue;
            }

            var collider = MoarReflection.GetPropertyValue(spawn, "ColliderParams");
            if (collider != null)
            {
                var props = MoarReflection.GetPropertyValue(collider, "_props");
                if (props != null)
                {
                    var radius = Convert.ToDouble(MoarReflection.GetPropertyValue(props, "Radius") ?? 0);
                    if (radius < limit)
                    {
                        MoarReflection.TrySetPropertyValue(props, "Radius", limit);
                    }
                }
            }

            string botZone;
            if (isGZ)
            {
                botZone = "ZoneSandbox";
            }
            else
            {
                // scavSpawns has already been culled and normalized, so the zone comes from the
                // final scav set.
                var (pmcX, pmcY, pmcZ) = SpawnZoneUtils.GetPositionFromSpawnPoint(spawn);
                botZone = SpawnZoneUtils.GetClosestZone(scavSpawns, pmcX, pmcY, pmcZ);
            }

            MoarReflection.TrySetPropertyValue(spawn, "BotZoneName", botZone);

            var categoriesOut = new List<string> { "Coop", System.Random.Shared.NextDouble() > 0.5 ? "Group" : "Opposite" };
            SetCategoryAndSides(
                spawn,
                categoriesOut,
                new List<string> { "Pmc" },
                0);
        }

        return spawns;
    }

    /// <summary>
    /// Replaces the point's Categories and Sides with the new lists rather than adding to them.
    /// </summary>
    private static void SetCategoryAndSides(object point, List<string> categories, List<string> sides, int corePointId)
    {
        MoarReflection.TrySetPropertyValue(point, "Categories", categories);
        MoarReflection.TrySetPropertyValue(point, "Sides", sides);
        MoarReflection.TrySetPropertyValue(point, "CorePointId", corePointId);
    }
}
