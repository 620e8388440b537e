/*
 * Starts the server with the mod and checks the spawn points left on each map: role settings,
 * culling of near pairs, zone names, custom points from a config file, and the cut to a target
 * count of player points. Each test starts its own server. A test that edits a config file does so
 * before the start, and the file is put back when its using scope ends.
 */
using SPTarkov.Server.Core.Models.Eft.Common;

namespace Moar.Server.Tests;

/// <summary>
/// The spawn points that the mod rebuilds for each map at start.
/// </summary>
public class SpawnPointTests
{
    /// <summary>
    /// First throws when no point has the id. For an id held by two points, as with the copied
    /// player point below, it returns whichever comes first in the list.
    /// </summary>
    private static SpawnPointParam Point(LocationBase map, string id) => map.SpawnPointParams.First(p => p.Id == id);

    /// <summary>
    /// Only this exact delay counts as retired; any other value, however large, reads as an active
    /// point.
    /// </summary>
    private static bool Retired(SpawnPointParam point) => point.DelayToCanSpawnSec == 9999999;

    [Fact]
    public async Task PointsAreSortedByRoleCulledWhenCloseAndNormalized()
    {
        using var server = await TestServer.Start();

        var bigmap = server.Locations.Bigmap!.Base;
        // Of two points closer than the culling distance, the first one seen is retired.
        Assert.True(Retired(Point(bigmap, "bm-scav-4")) ^ Retired(Point(bigmap, "bm-scav-5")));
        // The exclusive or passes only when exactly one point of each pair is retired, so both
        // kept or both retired fails.
        Assert.True(Retired(Point(bigmap, "bm-player-3")) ^ Retired(Point(bigmap, "bm-player-4")));
        var scav = Point(bigmap, "bm-scav-2");
        Assert.Equal((60d, "Bot", "Savage"), (scav.ColliderParams.Props.Radius, scav.Categories.Single(), scav.Sides.Single()));
        var player = Point(bigmap, "bm-player-1");
        Assert.Equal(("Coop", "Pmc", 1d), (player.Categories[0], player.Sides.Single(), player.ColliderParams.Props.Radius));
        Assert.Equal("ZoneGasStation", player.BotZoneName);
        // The PMC point is a copy of the player point, which keeps its own zone.
        Assert.Equal(["ZoneCrossRoad", "ZoneGasStation"], bigmap.SpawnPointParams.Where(p => p.Id == "bm-player-1").Select(p => p.BotZoneName).Order());
        Assert.Equal((20d, "Boss"), (Point(bigmap, "bm-boss").ColliderParams.Props.Radius, Point(bigmap, "bm-boss").Categories.Single()));
        // Both sides become sets, so order and repeated zone names don't matter, but every point's
        // zone must be open and every open zone must hold a point.
        Assert.Equal(bigmap.SpawnPointParams.Select(p => p.BotZoneName).ToHashSet(), bigmap.OpenZones.Split(',').ToHashSet());
        var sandbox = server.Locations.Sandbox!.Base;
        Assert.All(new[] { "sb-snipe-1", "sb-snipe-2" }, id => Assert.StartsWith("ZoneSandSnipeCenter", Point(sandbox, id).BotZoneName));
        Assert.Equal(("ZoneSandbox", "ZoneSandbox"), (Point(sandbox, "sb-scav-1").BotZoneName, Point(sandbox, "sb-player-1").BotZoneName));
    }

    [Fact]
    public async Task CustomPointsAreAddedWhereNoOtherPointIsNear()
    {
        using var file = new ConfigFile("Spawns/scavSpawns.json",
            node => node["bigmap"] = System.Text.Json.Nodes.JsonNode.Parse("""[{"x":1000,"y":0,"z":1000},{"x":151,"y":0,"z":31}]"""));
        using var server = await TestServer.Start();

        var points = server.Locations.Bigmap!.Base.SpawnPointParams;
        var added = Assert.Single(points, p => p.Position.X == 1000 && p.Position.Z == 1000);
        Assert.True(Guid.TryParse(added.Id, out _));
        Assert.Equal(("Bot", 60d), (added.Categories.Single(), added.ColliderParams.Props.Radius));
        Assert.DoesNotContain(points, p => p.Position.X == 151);
    }

    [Fact]
    public async Task OnlyTheTargetNumberOfPlayerPointsNearestTheChosenOneAreKept()
    {
        using var advanced = new ConfigFile("advancedConfig.json", node => node["SpawnpointAreaTarget"] = 1);
        using var server = await TestServer.Start();

        var types = server.Get<MoarGlobalValues>().SpawnPointTypes;
        // Indexing the type map throws for any point id it lacks, so every point left on the map
        // must have a recorded type.
        Assert.Single(server.Locations.Factory4Day!.Base.SpawnPointParams, p => types[p.Id] == "player");
        Assert.Contains(server.Locations.Factory4Day.Base.SpawnPointParams, p => types[p.Id] == "sniper");
    }
}
