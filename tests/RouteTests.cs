using System.Text.Json;
using SPTarkov.DI.Annotations;
using SPTarkov.Server.Core.DI;
using SPTarkov.Server.Core.Models.Eft.Common;
using SPTarkov.Server.Core.Utils;

namespace Moar.Server.Tests;

/// <summary>
/// Stands for the game server's own end-of-match route, which answers before the mod's.
/// </summary>
[Injectable(InjectionType.Scoped)]
public class EndOfMatchRouter(JsonUtil jsonUtil) : StaticRouter(
    jsonUtil,
    [
        new RouteAction<EmptyRequestData>(
            MoarRoutes.ClientMatchLocalEnd,
            (url, info, sessionId, output) => new ValueTask<string>("end-of-match reply")),
    ]);

public class RouteTests
{
    private static List<string> WaveNames(LocationBase map) => map.BossLocationSpawn.Select(w => w.BossName).ToList();

    [Fact]
    public async Task StartBuildsTheWavesOfEveryMapThatTheClientReads()
    {
        using var server = await TestServer.Start();

        Assert.True(server.Get<MoarGlobalValues>().IsInitialized);
        // Reading the maps through /client/locations checks them as the serialized JSON a client
        // gets. Each of the three maps must hold waves for both PMC sides, for scavs and for
        // marksmen.
        var locations = JsonDocument.Parse(await server.Call("/client/locations")).RootElement;
        foreach (var map in new[] { "Bigmap", "Factory4Day", "Sandbox" })
        {
            var names = locations.GetProperty(map).GetProperty("Base").GetProperty("BossLocationSpawn")
                .EnumerateArray().Select(w => w.GetProperty("BossName").GetString()).ToList();
            Assert.Contains("pmcUSEC", names);
            Assert.Contains("pmcBEAR", names);
            Assert.Contains("assault", names);
            Assert.Contains("marksman", names);
        }
    }

    [Fact]
    public async Task MatchEndRebuildsTheWavesAndPassesTheReplyThrough()
    {
        using var server = await TestServer.Start(null, typeof(EndOfMatchRouter).Assembly);
        // Each build gives the waves it makes a new SptId.
        var before = server.Locations.Bigmap!.Base.BossLocationSpawn.Select(w => w.SptId).OfType<string>().ToList();

        Assert.Equal("end-of-match reply", await server.Call(MoarRoutes.ClientMatchLocalEnd));

        var after = server.Locations.Bigmap!.Base.BossLocationSpawn.Select(w => w.SptId).OfType<string>().ToList();
        // NotEmpty keeps the next check from passing on an empty list; an empty intersection then
        // shows that no wave kept an SptId from the start-up build.
        Assert.NotEmpty(after);
        Assert.Empty(after.Intersect(before));
    }

    [Fact]
    public async Task AddBotSpawnWritesThePointRoundedAndRaisedToTheTypesFile()
    {
        using var file = new ConfigFile("Spawns/pmcSpawns.json");
        using var server = await TestServer.Start();

        var reply = await server.Call(MoarRoutes.AddBotSpawn,
            new { map = "Bigmap", position = new { x = 10.456, y = 1, z = -3 }, type = "pmc" });

        Assert.Equal("success", reply);
        // Traced: x 10.456 is rounded to two places, giving 10.46; y 1 comes out as 1.5; z -3 is
        // kept; and the map name Bigmap is stored under the key bigmap.
        Assert.Equal("""{"bigmap":[{"x":10.46,"y":1.5,"z":-3}]}""", file.Read().ToJsonString());
        // The store's loaded copy of the pmc spawns also gains the point, not just the file on
        // disk.
        Assert.Equal(1, server.Get<MoarConfigStore>().PmcSpawns!.RootElement.GetProperty("bigmap").GetArrayLength());
    }

    [Fact]
    public async Task DeleteBotSpawnRemovesTheNearestPointOfTheMap()
    {
        using var file = new ConfigFile("Spawns/scavSpawns.json",
            node => node["bigmap"] = JsonNode("""[{"x":0,"y":0,"z":0},{"x":100,"y":0,"z":0},{"x":90,"y":0,"z":30}]"""));
        using var server = await TestServer.Start();

        var reply = await server.Call(MoarRoutes.DeleteBotSpawn,
            new { map = "bigmap", position = new { x = 95, y = 0, z = 5 }, type = "scav" });

        Assert.Equal("success", reply);
        // Distances from (95,0,5) are about 95.1 to the origin, 7.1 to (100,0,0) and 25.5 to
        // (90,0,30). So the middle point goes, and the other two keep their order.
        Assert.Equal("""{"bigmap":[{"x":0,"y":0,"z":0},{"x":90,"y":0,"z":30}]}""", file.Read().ToJsonString());
    }

    [Fact]
    public async Task DeleteBotSpawnSaysWhenThereIsNoFileForTheTypeOrNoPointOnTheMap()
    {
        using var server = await TestServer.Start();

        // Type Pmc finds no spawns file while pmc finds one, so the type is used with its case.
        // The pmc file holds no bigmap point here, which gives "no spawns".
        Assert.Equal("no spawns file", await server.Call(MoarRoutes.DeleteBotSpawn, new { map = "bigmap", type = "Pmc" }));
        Assert.Equal("no spawns", await server.Call(MoarRoutes.DeleteBotSpawn, new { map = "bigmap", type = "pmc" }));
    }

    [Fact]
    public async Task CurrentPresetIsRandomUntilOneIsSet()
    {
        using var server = await TestServer.Start();

        Assert.Equal("random", await server.Call(MoarRoutes.CurrentPreset));
    }

    [Fact]
    public async Task AnnouncePresetNamesThePresetDrawnForTheRaid()
    {
        using var server = await TestServer.Start();

        var announced = await server.Call(MoarRoutes.AnnouncePreset);

        // The draw lands on one of the two weighted presets, not on random, and is kept as
        // CurrentPreset.
        Assert.Contains(announced, new[] { "live-like", "more-bots" });
        Assert.Equal(server.Get<MoarGlobalValues>().CurrentPreset, announced);
    }

    [Fact]
    public async Task GetPresetsListsTheWeightedPresetsThenRandomAndCustom()
    {
        using var server = await TestServer.Start();

        // Each weighted preset is listed with its display name as key and its id as value,
        // followed by Random and Custom.
        Assert.Equal(
            """{"presets":[{"key":"Live Like","value":"live-like"},{"key":"More Bots","value":"more-bots"},{"key":"Random","value":"random"},{"key":"Custom","value":"custom"}]}""",
            await server.Call(MoarRoutes.GetPresets));
    }

    [Fact]
    public async Task SetPresetForcesThePresetAndRebuildsWithItsValues()
    {
        using var server = await TestServer.Start();

        // The reply names the preset by its display name. The next two calls show that a forced
        // preset is reported as current and is announced instead of a new draw.
        Assert.Equal("Current Preset: More Bots", await server.Call(MoarRoutes.SetPreset, new { Preset = "more-bots" }));

        Assert.Equal("more-bots", await server.Call(MoarRoutes.CurrentPreset));
        Assert.Equal("more-bots", await server.Call(MoarRoutes.AnnouncePreset));
        // The preset sets maxBotCap 30, over config.json's 25.
        Assert.Equal(30, server.Locations.Bigmap!.Base.BotMax);
    }

    [Fact]
    public async Task GetDefaultConfigIsConfigJson()
    {
        using var server = await TestServer.Start();
        var configJson = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "config", "config.json"));

        var reply = await server.Call(MoarRoutes.GetDefaultConfig);

        // GetRawText keeps the element's text as written, so the reply has to be config.json's own
        // text, not a re-serialized copy.
        Assert.Equal(JsonDocument.Parse(configJson).RootElement.GetRawText(), reply);
    }

    [Fact]
    public async Task GetServerConfigWithOverridesPutsTheUsersOverridesOverConfigJson()
    {
        using var server = await TestServer.Start();
        await server.Override(new { maxBotCap = 12 });

        var merged = JsonDocument.Parse(await server.Call(MoarRoutes.GetServerConfigWithOverrides)).RootElement;

        // The 12 comes from the override; scavDifficulty 0.4 is not overridden, so it comes
        // through from config.json.
        Assert.Equal(12, merged.GetProperty("maxBotCap").GetInt32());
        Assert.Equal(0.4, merged.GetProperty("scavDifficulty").GetDouble());
    }

    [Fact]
    public async Task SetOverrideConfigRebuildsTheWavesWithTheOverrides()
    {
        using var server = await TestServer.Start();

        Assert.Equal("Success", await server.Call(MoarRoutes.SetOverrideConfig, new { overrides = new { disableBosses = true } }));

        Assert.DoesNotContain("bossTagilla", WaveNames(server.Locations.Factory4Day!.Base));
        // No overrides object leaves the overrides as they were.
        Assert.Equal("Success", await server.Call(MoarRoutes.SetOverrideConfig, "{}"));
        Assert.True(server.Get<MoarGlobalValues>().OverrideConfig.ContainsKey("disableBosses"));
    }

    [Fact]
    public async Task ThePresetLiesOverConfigJsonAndTheOverridesOverThePresetWhileCustomHasNone()
    {
        using var server = await TestServer.Start();
        var presets = server.Get<MoarPresetService>();

        // The preset name is matched whatever its case, so MORE-BOTS selects more-bots.
        await server.Call(MoarRoutes.SetPreset, new { Preset = "MORE-BOTS" });
        await server.Override(new { scavWaveQuantity = 3 });
        var merged = presets.GetMergedConfig();
        // Layering traced: maxBotCap 30 comes from the preset over config.json's 25,
        // scavWaveQuantity 3 comes from the override over the preset, and pmcWaveQuantity 2 is
        // untouched by the overrides.
        Assert.Equal((30, 3, 2), (merged["maxBotCap"].GetInt32(), merged["scavWaveQuantity"].GetInt32(), merged["pmcWaveQuantity"].GetInt32()));

        await server.Call(MoarRoutes.SetPreset, new { Preset = "custom" });
        // Under custom, maxBotCap falls back to config.json's 25, so no preset values lie between
        // config.json and the overrides.
        Assert.Equal(25, presets.GetMergedConfig()["maxBotCap"].GetInt32());
    }

    /// <summary>
    /// Parses a JSON literal into a node for seeding a ConfigFile.
    /// </summary>
    private static System.Text.Json.Nodes.JsonNode JsonNode(string json) => System.Text.Json.Nodes.JsonNode.Parse(json)!;
}
