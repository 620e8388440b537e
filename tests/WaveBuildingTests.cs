using SPTarkov.Server.Core.Models.Eft.Common;
using SPTarkov.Server.Core.Models.Spt.Config;
using SPTarkov.Server.Core.Servers;

namespace Moar.Server.Tests;

/// <summary>
/// The wave building in its config branches, through the overrides route or a changed config file.
/// </summary>
public class WaveBuildingTests
{
    private static readonly string[] InfectedRoles = MoarConstants.ZombieTypesCaps;

    private static List<BossLocationSpawn> Waves(LocationBase map, string name) =>
        map.BossLocationSpawn.Where(w => w.BossName == name).ToList();

    private static Dictionary<string, object> Settings(object seasonalEvent, string name) =>
        (Dictionary<string, object>)((Dictionary<string, object>)seasonalEvent)[name];

    [Fact]
    public async Task InfectedSetByOverrideSwitchOnTheEventAtTheConfiguredInfectionAndAddWaves()
    {
        using var server = await TestServer.Start();

        await server.Override(new { zombiesEnabled = true, zombieWaveQuantity = 0.5 });

        var seasonalEvent = Assert.Single(server.Get<ConfigServer>().GetConfig<SeasonalEventConfig>().Events);
        Assert.Equal(true, ((Dictionary<string, object>)seasonalEvent)["enabled"]);
        var infection = (Dictionary<string, int>)Settings(Settings(seasonalEvent, "settings"), "zombieSettings")["mapInfectionAmount"];
        Assert.All(infection.Values, amount => Assert.Equal(50, amount));
        foreach (var map in new[] { server.Locations.Bigmap!, server.Locations.Factory4Day!, server.Locations.Sandbox! })
            Assert.Contains(map.Base.BossLocationSpawn, w => InfectedRoles.Contains(w.BossName));
    }

    [Fact]
    public async Task EveryBuildStartsFromTheSnapshotOfTheDataWhichStaysAsItWas()
    {
        using var server = await TestServer.Start();

        await server.Override(new { bossOpenZones = true, mainBossChanceBuff = 10 });
        for (var i = 0; i < 4; i++)
            await server.Call(MoarRoutes.ClientMatchLocalEnd);

        var snapshot = (LocationBase)server.Get<MoarGlobalValues>().LocationsBase[0];
        Assert.Equal(
            [("bossBully", 35d, "ZoneDormitory"), ("bossKnight", 30d, "ZoneScavBase"), ("pmcBot", 50d, "ZoneDormitory"), ("assault", 100d, "ZoneCustoms")],
            snapshot.BossLocationSpawn.Select(w => (w.BossName, w.BossChance, w.BossZone)));
        Assert.DoesNotContain(server.Locations.Bigmap!.Base.BossLocationSpawn, snapshot.BossLocationSpawn.Contains);
    }
}
