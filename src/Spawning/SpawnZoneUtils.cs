using System.Text.Json;

namespace Moar.Server.Spawning;

/// <summary>
/// Spawn point helpers: distances, sorting, closest zone lookup and culling of nearby points.
/// </summary>
public static class SpawnZoneUtils
{
    public static double GetDistance(double x, double y, double z, double mX, double mY, double mZ)
    {
        var dx = Math.Abs(x - mX);
        var dy = Math.Abs(y - mY);
        var dz = Math.Abs(z - mZ);

        return Math.Sqrt(dx * dx + dz * dz + dy * dy);
    }

    /// <summary>
    /// Return spawn points sorted by distance to the target position.
    /// If cull > 0 the nearest `cull` fraction are removed.
    /// </summary>
    public static List<object> GetSortedSpawnPointList(
        List<object> spawnPoints,
        double mX,
        double mY,
        double mZ,
        double cull = 0)
    {
        // OrderBy is stable, so points at equal distance keep their input order.
        var sorted = spawnPoints
            .Select(p => new
            {
                Point = p,
                Distance = GetDistanceFromSpawnPoint(p, mX, mY, mZ),
            })
            .OrderBy(x => x.Distance)
            .Select(x => x.Point)
            .ToList();

        if (cull > 0)
        {
            // The cut count is truncated: 10 points with cull 0.25 drops the 2 nearest, and a cull
            // of 1 or more leaves none.
            var cullCount = (int)(sorted.Count * cull);
            sorted = sorted.Skip(cullCount).ToList();
        }

        return sorted;
    }

    public static double GetDistanceFromSpawnPoint(object point, double mX, double mY, double mZ)
    {
        var (x, y, z) = GetPositionFromSpawnPoint(point);
        return GetDistance(x, y, z, mX, mY, mZ);
    }

    public static (double x, double y, double z) GetPositionFromSpawnPoint(object point)
    {
        // A point without Position reads as the origin, and each missing coordinate reads as 0.
        var position = MoarReflection.GetPropertyValue(point, "Position");
        if (position == null)
        {
            return (0, 0, 0);
        }

        var x = Convert.ToDouble(MoarReflection.GetPropertyValue(position, "x") ?? 0);
        var y = Convert.ToDouble(MoarReflection.GetPropertyValue(position, "y") ?? 0);
        var z = Convert.ToDouble(MoarReflection.GetPropertyValue(position, "z") ?? 0);

        return (x, y, z);
    }

    public static string GetBotZoneName(object point)
    {
        var result = MoarReflection.GetPropertyValue(point, "BotZoneName");
        return result?.ToString() ?? "";
    }

    public static string GetSpawnType(object point, Dictionary<string, string>? spawnPointTypes = null)
    {
        // Type from the map keyed by Id first, then the point's own type property.

        if (spawnPointTypes != null)
        {
            var sId = GetSpawnId(point);
            if (!string.IsNullOrEmpty(sId) && spawnPointTypes.TryGetValue(sId, out var fromMap))
            {
                return fromMap;
            }
        }

        var type = MoarReflection.GetPropertyValue(point, "type");
        return type?.ToString() ?? "";
    }

    public static string GetSpawnId(object point)
    {
        var id = MoarReflection.GetPropertyValue(point, "Id");
        return id?.ToString() ?? "";
    }

    /// <summary>
    /// Returns the zone of the nearest point that has a non-empty zone name, or an empty string
    /// when no point has one.
    /// </summary>
    public static string GetClosestZone(List<object> spawnPoints, double x, double y, double z)
    {
        if (spawnPoints.Count == 0)
        {
            return "";
        }

        // Checking for any zone first skips the sort when no result is possible.
        var hasZone = spawnPoints.Any(p => !string.IsNullOrEmpty(GetBotZoneName(p)));
        if (!hasZone)
        {
            return "";
        }

        var searchList = GetSortedSpawnPointList(spawnPoints, x, y, z);
        var zoneName = searchList
            .Select(GetBotZoneName)
            .FirstOrDefault(zone => !string.IsNullOrEmpty(zone));

        return zoneName ?? "";
    }

    /// <summary>
    /// Flags crowded points instead of removing them. A flagged point gets a very long spawn delay
    /// and a changed CorePointId but stays in the list.
    /// </summary>
    public static List<object> CleanClosest(List<object> spawnPoints, int mapIndex, double mapCullingNearPointValue)
    {
        var retiredIds = new HashSet<string>();
        var newSpawnPoints = new List<object>();
        foreach (var point in spawnPoints)
        {
            var (px, py, pz) = GetPositionFromSpawnPoint(point);
            var id = GetSpawnId(point);

            // Another point counts only if its Id differs, it is not already flagged, and its
            // distance is strictly between 0 and the culling value. With A and B 10 apart and a
            // value of 20, A is flagged first, then B ignores A and stays usable.
            var isClose = spawnPoints.Any(other =>
            {
                var otherId = GetSpawnId(other);
                if (otherId == id || retiredIds.Contains(otherId))
                {
                    return false;
                }

                var (ox, oy, oz) = GetPositionFromSpawnPoint(other);
                var d = GetDistance(px, py, pz, ox, oy, oz);
                return mapCullingNearPointValue > d && d > 0;
            });

            if (isClose)
            {
                retiredIds.Add(id);
                MoarReflection.TrySetPropertyValue(point, "DelayToCanSpawnSec", 9999999);
                MoarReflection.TrySetPropertyValue(point, "CorePointId", 99999);
            }

            newSpawnPoints.Add(point);
        }

        // Remove points with empty Categories
        var filtered = newSpawnPoints
            .Where(p =>
            {
                var categories = MoarReflection.GetPropertyValue(p, "Categories");
                // Only a Categories value that is an empty collection removes a point; a missing
                // or non-collection value keeps it.
                if (categories is System.Collections.ICollection coll)
                {
                    return coll.Count > 0;
                }

                return true;
            })
            .ToList();

        return filtered;
    }

    public static string UuidV4() => Guid.NewGuid().ToString();

    /// <summary>
    /// Angle in [0, 360).
    /// </summary>
    public static double Random360() => Random.Shared.NextDouble() * 360.0;

    /// <summary>
    /// Remove custom bot spawn coordinates for the map that lie within the configured culling distance
    /// of the existing spawn points or too close to each other.
    /// Returns the remaining coordinates of the target map.
    /// </summary>
    public static List<JsonElement> RemoveClosestSpawnsFromCustomBots(
        JsonDocument? customBots,
        List<object> existingSpawns,
        string map,
        string mapConfigKey,
        MoarConfigStore configStore)
    {
        // An absent or non-object document, or a map entry that is missing or not an array, yields
        // an empty list; the map key is matched case-insensitively.
        if (customBots is null || customBots.RootElement.ValueKind != JsonValueKind.Object)
        {
            return new List<JsonElement>();
        }

        if (!MoarJson.TryGetPropertyCaseInsensitive(customBots.RootElement, map, out var mapSection)
            || mapSection.ValueKind != JsonValueKind.Array)
        {
            return new List<JsonElement>();
        }

        var mapConfigDoc = configStore.MapConfig;
        // The culling distance is the mean of three per-map values, each defaulting to 50, so 30,
        // 60 and 90 give 60. Without the map's section the distance stays 50.
        var cullingValue = 50.0;
        if (mapConfigDoc != null && MoarJson.TryGetPropertyCaseInsensitive(mapConfigDoc.RootElement, mapConfigKey, out var mapConfigSection))
        {
            var cullingPlayer = MoarJson.GetDouble(mapConfigSection, "mapCullingNearPointValuePlayer", 50.0);
            var cullingPmc = MoarJson.GetDouble(mapConfigSection, "mapCullingNearPointValuePmc", 50.0);
            var cullingScav = MoarJson.GetDouble(mapConfigSection, "mapCullingNearPointValueScav", 50.0);
            cullingValue = (cullingPlayer + cullingPmc + cullingScav) / 3.0;
        }

        var original = new List<JsonElement>();
        foreach (var coord in mapSection.EnumerateArray())
        {
            original.Add(coord);
        }

        // remove spawns close to existing spawns
        var newSpawnList = original.Where(coordEntry =>
        {
            var cx = MoarJson.GetDouble(coordEntry, "x");
            var cy = MoarJson.GetDouble(coordEntry, "y");
            var cz = MoarJson.GetDouble(coordEntry, "z");
            return !existingSpawns.Any(sp =>
            {
                var (sx, sy, sz) = GetPositionFromSpawnPoint(sp);
                var d = GetDistance(cx, cy, cz, sx, sy, sz);
                // The test is strictly less than the distance, and unlike the later pass a zero
                // distance also culls, so a coordinate on top of an existing spawn is dropped.
                return cullingValue > d;
            });
        }).ToList();

        // remove spawns too close to each other
        var culledIds = new HashSet<string>();
        var keptSpawns = new List<JsonElement>();

        foreach (var coordEntry in newSpawnList)
        {
            var cx = MoarJson.GetDouble(coordEntry, "x");
            var cy = MoarJson.GetDouble(coordEntry, "y");
            var cz = MoarJson.GetDouble(coordEntry, "z");
            // The concatenated coordinate text serves as the identity for tracking culled entries.
            var id = $"{cx}{cy}{cz}";

            var stillHasTooClose = newSpawnList.Any(other =>
            {
                var ox = MoarJson.GetDouble(other, "x");
                var oy = MoarJson.GetDouble(other, "y");
                var oz = MoarJson.GetDouble(other, "z");
                var otherId = $"{ox}{oy}{oz}";
                if (culledIds.Contains(otherId))
                {
                    return false;
                }

                var d = GetDistance(cx, cy, cz, ox, oy, oz);
                // Uses 1.3 times the culling distance, so 60 becomes 78. As in CleanClosest, the
                // earlier entry of a close pair is culled and the later one kept, and identical
                // coordinates never cull each other.
                return cullingValue * 1.3 > d && d > 0;
            });

            if (stillHasTooClose)
            {
                culledIds.Add(id);
            }
            else
            {
                keptSpawns.Add(coordEntry);
            }
        }

        // Logs the map with the original count, the kept count and the number culled.
        Console.WriteLine($"{map} {original.Count} > {keptSpawns.Count} culled {original.Count - keptSpawns.Count} spawns");

        return keptSpawns;
    }
}
