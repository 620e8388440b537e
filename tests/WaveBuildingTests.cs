/*
 * Starts the server with the mod and checks the boss and bot waves it builds for each map under
 * default settings, overrides sent through the route, or config files edited before the start. An
 * override rebuilds the waves on the running server, so a test reads the maps only after awaiting
 * it. Table edits passed to Start happen before the load, so the build sees them. Helpers pick
 * waves by role name and dig into the seasonal event config, which is held as nested dictionaries.
 */
using SPTarkov.Server.Core.Models.Eft.Common;
using SPTarkov.Server.Core.Models.Spt.Config;
using SPTarkov.Server.Core.Servers;

namespace Moar.Server.Tests;

/// <summary>
/// The wave building in its config branches, through the overrides route or a changed config file.
/// </summary>
public class WaveBuildingTests
{
    /// <summary>
    /// Holds the same array as the constant, not a copy, so a role counts as infected exactly when
    /// that list names it.
    /// </summary>
    private static readonly string[] InfectedRoles = MoarConstants.ZombieTypesCaps;

    /// <summary>
    /// Matches the role name exactly and returns a new list, empty when the map has no such wave.
    /// </summary>
    private static List<BossLocationSpawn> Waves(LocationBase map, string name) =>
        map.BossLocationSpawn.Where(w => w.BossName == name).ToList();

    /// <summary>
    /// The event entry is a loose dictionary; this casts it and reads one key, throwing when the
    /// key is missing or the value is not a dictionary of that shape.
    /// </summary>
    private static Dictionary<string, object> Settings(object seasonalEvent, string name) =>
        (Dictionary<string, object>)((Dictionary<string, object>)seasonalEvent)[name];

    [Fact]
    public async Task InfectedSetByOverrideSwitchOnTheEventAtTheConfiguredInfectionAndAddWaves()
    {
        using var server = await TestServer.Start();

        // The anonymous object goes as JSON under overrides, and the call returns only after the
        // route has answered OK.
        await server.Override(new { zombiesEnabled = true, zombieWaveQuantity = 0.5 });

        var seasonalEvent = Assert.Single(server.Get<ConfigServer>().GetConfig<SeasonalEventConfig>().Events);
        Assert.Equal(true, ((Dictionary<string, object>)seasonalEvent)["enabled"]);
        // A wave quantity of 0.5 must show as an infection of 50 on every map, the quantity as a
        // percent.
        var infection = (Dictionary<string, int>)Settings(Settings(seasonalEvent, "settings"), "zombieSettings")["mapInfectionAmount"];
        Assert.All(infection.Values, amount => Assert.Equal(50, amount));
        foreach (var map in new[] { server.Locations.Bigmap!, server.Locations.Factory4Day!, server.Locations.Sandbox! })
            Assert.Contains(map.Base.BossLocationSpawn, w => InfectedRoles.Contains(w.BossName));
    }

    [Fact]
    public async Task EveryBuildStartsFromTheSnapshotOfTheDataWhichStaysAsItWas()
    {
        using var server = await TestServer.Start();

        // The override and the four raid-end calls run against the same data; the snapshot read
        // afterwards must still hold the original four waves with their chances and zones,
        // untouched by the buff of 10 or the opened zones.
        await server.Override(new { bossOpenZones = true, mainBossChanceBuff = 10 });
        for (var i = 0; i < 4; i++)
            await server.Call(MoarRoutes.ClientMatchLocalEnd);

        var snapshot = (LocationBase)server.Get<MoarGlobalValues>().LocationsBase[0];
        Assert.Equal(
            [("bossBully", 35d, "ZoneDormitory"), ("bossKnight", 30d, "ZoneScavBase"), ("pmcBot", 50d, "ZoneDormitory"), ("assault", 100d, "ZoneCustoms")],
            snapshot.BossLocationSpawn.Select(w => (w.BossName, w.BossChance, w.BossZone)));
        // None of the snapshot's waves may appear in the map's live list.
        Assert.DoesNotContain(server.Locations.Bigmap!.Base.BossLocationSpawn, snapshot.BossLocationSpawn.Contains);
    }

    [Fact]
    public async Task BossesAreRolledToAllOrNothingButTriggeredAndSkipListedWavesKeepTheirChance()
    {
        using var server = await TestServer.Start();

        var bigmap = server.Locations.Bigmap!.Base;
        // Against the snapshot's 35 and 30, the default build leaves these bosses at 100, while
        // pmcBot keeps the 50 it had.
        Assert.All(Waves(bigmap, "bossBully").Concat(Waves(bigmap, "bossKnight")), w => Assert.Equal(100, w.BossChance));
        Assert.Equal(50, Assert.Single(Waves(bigmap, "pmcBot")).BossChance);
        Assert.DoesNotContain(bigmap.BossLocationSpawn, w => w.BossName == "assault" && w.Time == -1);
        Assert.Equal(100, Assert.Single(Waves(server.Locations.Factory4Day!.Base, "bossTagilla")).BossChance);
        Assert.Equal(20, Assert.Single(Waves(server.Locations.Sandbox!.Base, "sectantPriest")).BossChance);
    }

    [Fact]
    public async Task DisabledBossesLeaveOnlyTheBuiltWaves()
    {
        using var server = await TestServer.Start();

        // With bosses off, every wave left must be one of the four roles the build makes itself.
        await server.Override(new { disableBosses = true });

        Assert.All(server.Locations.Bigmap!.Base.BossLocationSpawn,
            w => Assert.Contains(w.BossName, new[] { "pmcUSEC", "pmcBEAR", "assault", "marksman" }));
    }

    [Fact]
    public async Task OpenZonesAndTheChanceBuffReachTheMainBossesButNotTheKnight()
    {
        using var server = await TestServer.Start();

        await server.Override(new { bossOpenZones = true, mainBossChanceBuff = 100 });

        var bully = Assert.Single(Waves(server.Locations.Bigmap!.Base, "bossBully"));
        // From a snapshot chance of 35, a buff of 100 must end at exactly 100, and the empty zone
        // is the opened one.
        Assert.Equal(("", 100d), (bully.BossZone, bully.BossChance));
        Assert.Equal("", Assert.Single(Waves(server.Locations.Sandbox!.Base, "bossKolontay")).BossZone);
        // The knight and the raiders keep the zones they had in the snapshot, so the buff and the
        // opening skip them.
        Assert.All(Waves(server.Locations.Bigmap.Base, "bossKnight"), w => Assert.Equal("ZoneScavBase", w.BossZone));
        Assert.Equal("ZoneDormitory", Assert.Single(Waves(server.Locations.Bigmap.Base, "pmcBot")).BossZone);
    }

    [Fact]
    public async Task RaiderAndRogueGroupsAreAddedToEveryMapAtTheirChance()
    {
        using var server = await TestServer.Start();

        // A chance of 100 against 0 makes both outcomes certain: one raider wave on factory and no
        // rogue wave.
        await server.Override(new { randomRaiderGroup = true, randomRaiderGroupChance = 100, randomRogueGroup = true, randomRogueGroupChance = 0 });

        var raiders = Waves(server.Locations.Factory4Day!.Base, "pmcBot");
        Assert.Equal(("1,2,2,2,3", 100d), (Assert.Single(raiders).BossEscortAmount, raiders[0].BossChance));
        Assert.Empty(Waves(server.Locations.Factory4Day.Base, "exUsec"));
    }

    [Fact]
    public async Task PmcWavesSplitTheCountBetweenTheFactionsWithTheDefaultHostility()
    {
        using var server = await TestServer.Start();

        await server.Override(new { pmcWaveQuantity = 1, pmcGroupChance = 0 });

        var bigmap = server.Locations.Bigmap!.Base;
        // pmcWaveCount 4 for a raid of the default length: two waves of one for each faction.
        Assert.Equal(2, Waves(bigmap, "pmcUSEC").Count);
        Assert.All(Waves(bigmap, "pmcBEAR"), w => Assert.Equal(["pve"], w.SpawnMode));
        Assert.Equal(2, Waves(bigmap, "pmcBEAR").Count);
        // Same compares references, so the map must hold the shared hostility object itself, not
        // an equal copy.
        Assert.Same(MoarConstants.DefaultHostility, bigmap.BotLocationModifier.AdditionalHostilitySettings);
        var pmcConfig = server.Get<ConfigServer>().GetConfig<PmcConfig>();
        // The stock PMC waves are to be dropped and the custom lists emptied, leaving only the
        // waves the mod builds.
        Assert.True(pmcConfig.RemoveExistingPmcWaves);
        Assert.All(pmcConfig.CustomPmcWaves.Values, Assert.Empty);
    }

    [Fact]
    public async Task HotZonesAddAWaveEachAndTakeOneWavesZone()
    {
        using var map = new ConfigFile("mapConfig.json", node =>
        {
            node["customs"]!["pmcHotZones"] = new System.Text.Json.Nodes.JsonArray("HotPmc");
            node["customs"]!["scavHotZones"] = new System.Text.Json.Nodes.JsonArray("HotScav");
        });
        using var server = await TestServer.Start();

        await server.Override(new { pmcWaveQuantity = 1, pmcGroupChance = 0, scavWaveQuantity = 1, scavGroupChance = 0 });

        var bigmap = server.Locations.Bigmap!.Base;
        // Without hot zones, the same quantities give four PMC waves and six assault waves in the
        // neighbouring tests; one hot zone each lifts them to six and seven here.
        Assert.Equal(6, Waves(bigmap, "pmcUSEC").Count + Waves(bigmap, "pmcBEAR").Count);
        Assert.Contains(bigmap.BossLocationSpawn, w => w.BossName.StartsWith("pmc") && w.BossZone == "HotPmc");
        Assert.Equal(7, Waves(bigmap, "assault").Count);
        Assert.Contains(Waves(bigmap, "assault"), w => w.BossZone == "HotScav");
    }

    [Fact]
    public async Task StartingPmcsSpawnInTheFirstPartOfTheRaid()
    {
        using var server = await TestServer.Start();

        await server.Override(new { startingPmcs = true, pmcGroupChance = 0 });

        // A raid of 40 minutes: USEC within its first 20%, BEAR within its first 10%.
        Assert.All(Waves(server.Locations.Bigmap!.Base, "pmcUSEC"), w => Assert.InRange(w.Time, 0, 480));
        Assert.All(Waves(server.Locations.Bigmap.Base, "pmcBEAR"), w => Assert.InRange(w.Time, 0, 240));
    }

    [Fact]
    public async Task ScavAndMarksmanWavesGoFirstAndTheMapSpawnsBotsForTheWholeRaid()
    {
        using var server = await TestServer.Start();

        await server.Override(new { scavWaveQuantity = 1, scavGroupChance = 0 });

        var bigmap = server.Locations.Bigmap!.Base;
        // Index 0 of the whole list must be the marksman, so these waves go in front of any boss
        // wave.
        var marksman = bigmap.BossLocationSpawn[0];
        Assert.Equal(("marksman", "ZoneSnipeTower", true), (marksman.BossName, marksman.BossZone, marksman.ForceSpawn));
        Assert.Single(Waves(bigmap, "marksman"));
        Assert.Equal(6, Waves(bigmap, "assault").Count);
        // 2400 seconds matches a raid of 40 minutes, so bots may spawn until its end.
        Assert.Equal(40 * 60, bigmap.BotStop);
        Assert.Equal((false, true, 0, false, 0), (bigmap.NewSpawn, bigmap.OldSpawn, bigmap.BotSpawnCountStep, bigmap.NonWaveGroupScenario.Enabled, bigmap.BotStartPlayer));
    }

    [Fact]
    public async Task BotCapsComeFromTheMapsOverrideElseTheGlobalCap()
    {
        using var map = new ConfigFile("mapConfig.json", node =>
        {
            node["customs"]!["maxBotCapOverride"] = 9;
            node["customs"]!["maxBotPerZoneOverride"] = 2;
        });
        using var server = await TestServer.Start();

        await server.Override(new { maxBotCap = 22, maxBotPerZone = 4 });

        var bigmap = server.Locations.Bigmap!.Base;
        var factory = server.Locations.Factory4Day!.Base;
        // The customs entry of the map config applies to bigmap, and its cap of 9 wins over the
        // global 22 in all three bigmap caps.
        Assert.Equal((9, 9, 9, 2), (bigmap.BotMax, bigmap.BotMaxPvE, bigmap.BotMaxPlayer, bigmap.MaxBotPerZone));
        // Factory has no override, so it falls back to the global 22 and 4.
        Assert.Equal((22, 4), (factory.BotMax, factory.MaxBotPerZone));
        var caps = server.Get<ConfigServer>().GetConfig<BotConfig>().MaxBotCap;
        // The bot config's cap dictionary is keyed by location id and must agree with each map's
        // own cap.
        Assert.Equal((9, 22), (caps["bigmap"], caps["factory4_day"]));
    }

    [Fact]
    public async Task InfectedEnabledAtStartGetTheirHostilityHealthAndNoEventGear()
    {
        // Set in the config file rather than by override, so the infected are on from the load.
        using var config = new ConfigFile("config.json", node =>
        {
            node["zombiesEnabled"] = true;
            node["zombieHealth"] = 2;
        });
        using var server = await TestServer.Start();

        var seasonal = server.Get<ConfigServer>().GetConfig<SeasonalEventConfig>();
        var setting = Assert.Single(seasonal.HostilitySettingsForEvent["zombies"]["default"]);
        Assert.Equal(("assault", "Neutral"), (setting.BotRole, setting.SavagePlayerBehaviour));
        Assert.Equal(MoarConstants.ZombieAlwaysEnemies, setting.AlwaysEnemies);
        Assert.Empty((Dictionary<string, object>)seasonal.EventGear["zombies"]);
        var health = Assert.Single(server.Get<DatabaseServer>().GetTables().Bots.Types["infectedassault"].Health.BodyParts);
        Assert.Equal((70d, 70d, 200d), (health.Head.Min, health.Head.Max, health.Chest.Max));
        Assert.Contains(server.Locations.Sandbox!.Base.BossLocationSpawn, w => InfectedRoles.Contains(w.BossName));
    }

    [Fact]
    public async Task SmoothingPutsBossesFirstAndSpreadsTheOtherWavesFromFifteenSeconds()
    {
        using var server = await TestServer.Start();

        await server.Override(new { spawnSmoothing = true });

        var waves = server.Locations.Bigmap!.Base.BossLocationSpawn;
        // SkipWhile drops the leading boss waves up to the first non-boss one. The checks below
        // fail if a boss appears after it, if the first one starts before 15 seconds, or if any
        // time is not strictly above the one before. With no non-boss wave at all, others[0]
        // throws.
        var others = waves.SkipWhile(w => !MoarConstants.NotBossSpawnTypes.Contains(w.BossName)).ToList();
        Assert.All(others, w => Assert.Contains(w.BossName, MoarConstants.NotBossSpawnTypes));
        Assert.True(others[0].Time >= 15);
        Assert.All(others.Zip(others.Skip(1)), pair => Assert.True(pair.Second.Time > pair.First.Time));
    }

    [Fact]
    public async Task AnEscapeTimeOfSixTimesTheDefaultOrMoreIsCappedAndAnOverrideIsSet()
    {
        using var map = new ConfigFile("mapConfig.json", node => node["gzLow"]!["EscapeTimeLimitOverride"] = 50);
        using var server = await TestServer.Start(tables => tables.Locations.Bigmap!.Base.EscapeTimeLimit = 240);

        // 240 minutes is six times the 40 of the default raid, and the limit lands on 200, five
        // times it.
        Assert.Equal(200, server.Locations.Bigmap!.Base.EscapeTimeLimit);
        var sandbox = server.Locations.Sandbox!.Base;
        // The gzLow entry's override of 50 goes to sandbox in all three limits.
        Assert.Equal((50, 50, 50), (sandbox.EscapeTimeLimit, sandbox.EscapeTimeLimitCoop, sandbox.EscapeTimeLimitPVE));
    }

    [Fact]
    public async Task LongRaidsTurnStartingPmcsOffAndShortOnesGetNoBotWaves()
    {
        // The tables change before the load, so the build sees bigmap at 120 minutes, three times
        // the default, and factory at 9.
        using var server = await TestServer.Start(tables =>
        {
            tables.Locations.Bigmap!.Base.EscapeTimeLimit = 120;
            tables.Locations.Factory4Day!.Base.EscapeTimeLimit = 9;
        });

        await server.Override(new { startingPmcs = true, pmcGroupChance = 0 });

        // Three times the default: the BEAR waves spread over the whole raid, not its first 10%.
        Assert.Contains(Waves(server.Locations.Bigmap!.Base, "pmcBEAR"), w => w.Time > 0.1 * 120 * 60);
        // At 9 minutes factory gets no PMC or assault wave, even with starting PMCs on.
        Assert.DoesNotContain(server.Locations.Factory4Day!.Base.BossLocationSpawn, w => w.BossName is "pmcUSEC" or "pmcBEAR" or "assault");
    }

    [Fact]
    public async Task MarksmanDifficultyChangesApplyToEveryDifficultyOnlyWhenSet()
    {
        // The first server ends with its block, before the config file changes, so it sees the
        // setting off and easy keeps its angle of 160.
        using (var server = await TestServer.Start())
            Assert.Equal(160, server.Get<DatabaseServer>().GetTables().Bots.Types["marksman"].Difficulty["easy"].Core.VisibleAngle);

        using var advanced = new ConfigFile("advancedConfig.json", node => node["MarksmanDifficultyChanges"] = true);
        using (var server = await TestServer.Start())
        {
            // With the setting on, every difficulty, not only easy, must carry the same values.
            Assert.All(server.Get<DatabaseServer>().GetTables().Bots.Types["marksman"].Difficulty.Values, difficulty =>
            {
                Assert.Equal((300d, 245d, 0.1, 2.85), (difficulty.Core.VisibleAngle, difficulty.Core.VisibleDistance, difficulty.Core.ScatteringPerMeter, difficulty.Core.HearingSense));
                Assert.Equal((360d, 10d), (difficulty.Mind.BULLET_FEEL_DIST, difficulty.Mind.CHANCE_FUCK_YOU_ON_CONTACT_100));
                Assert.Equal((0.7, 3.6, 10d, 30d), (difficulty.Hearing.CHANCE_TO_HEAR_SIMPLE_SOUND_0_1, difficulty.Hearing.DISPERSION_COEF, difficulty.Hearing.CLOSE_DIST, difficulty.Hearing.FAR_DIST));
            });
        }
    }

    [Fact]
    public async Task BossPerformanceImprovementsSetTheFixedValuesOfWavesThatCanSpawn()
    {
        using var advanced = new ConfigFile("advancedConfig.json", node => node["EnableBossPerformanceImprovements"] = true);
        using var server = await TestServer.Start();

        await server.Override(new { mainBossChanceBuff = 100 });

        Assert.Equal("2,3", Assert.Single(Waves(server.Locations.Bigmap!.Base, "bossBully")).BossEscortAmount);
        var partisan = Assert.Single(Waves(server.Locations.Sandbox!.Base, "bossPartisan"));
        Assert.Equal(("", "", false), (partisan.TriggerId, partisan.TriggerName, partisan.IsRandomTimeSpawn));
        // With its trigger cleared and random time off, the partisan's time must lie between 0 and
        // 50 times 35.
        Assert.InRange(partisan.Time, 0, 50 * 35);
    }
}
