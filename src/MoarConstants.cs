/*
 * Holds fixed lookup data used across the mod: map lists in two naming schemes, sets of bot roles
 * and boss names, per-map defaults, boss setting values and two default hostility entries. Every
 * member is static readonly, so the references never change, but any code that reaches the arrays,
 * dictionaries and sets can still modify them. The HashSets and SptPropertyNames compare without
 * regard to case, while the plain arrays and the other dictionaries match exactly and are
 * case-sensitive.
 */
namespace Moar.Server;

public static class MoarConstants
{
    /// <summary>
    /// Both map arrays hold 13 entries that pair up by index. Index 0 is customs here and bigmap in
    /// OriginalMapList, and index 10 is gzLow here and sandbox there, so an entry added to one
    /// array belongs at the same position in the other.
    /// </summary>
    public static readonly string[] ConfigLocations =
    {
        "customs",
        "factoryDay",
        "factoryNight",
        "interchange",
        "laboratory",
        "lighthouse",
        "rezervbase",
        "shoreline",
        "tarkovstreets",
        "woods",
        "gzLow",
        "gzHigh",
        "labyrinth"
    };

    /// <summary>
    /// These exact strings are the keys of SptPropertyNames, and MapsToExcludeFromPlayerCulling
    /// draws its entries from them.
    /// </summary>
    public static readonly string[] OriginalMapList =
    {
        "bigmap",
        "factory4_day",
        "factory4_night",
        "interchange",
        "laboratory",
        "lighthouse",
        "rezervbase",
        "shoreline",
        "tarkovstreets",
        "woods",
        "sandbox",
        "sandbox_high",
        "labyrinth"
    };

    /// <summary>
    /// Has one key for each OriginalMapList entry, mapped to a PascalCase form. Lookups ignore
    /// case, so "BIGMAP" and "bigmap" both give "Bigmap".
    /// </summary>
    public static readonly Dictionary<string, string> SptPropertyNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["bigmap"] = "Bigmap",
        ["factory4_day"] = "Factory4Day",
        ["factory4_night"] = "Factory4Night",
        ["interchange"] = "Interchange",
        ["laboratory"] = "Laboratory",
        ["lighthouse"] = "Lighthouse",
        ["rezervbase"] = "RezervBase",
        ["shoreline"] = "Shoreline",
        ["tarkovstreets"] = "TarkovStreets",
        ["woods"] = "Woods",
        ["sandbox"] = "Sandbox",
        ["sandbox_high"] = "SandboxHigh",
        ["labyrinth"] = "Labyrinth"
    };

    /// <summary>
    /// Holds seven roles. It overlaps NotBossSpawnTypes, but this set includes infectedTagilla and
    /// leaves out marksman.
    /// </summary>
    public static readonly HashSet<string> BossesToRemoveFromPool = new(StringComparer.OrdinalIgnoreCase)
    {
        "assault",
        "pmcBEAR",
        "pmcUSEC",
        "infectedAssault",
        "infectedTagilla",
        "infectedLaborant",
        "infectedCivil"
    };

    /// <summary>
    /// Holds ten names. Because this is a plain array, any search over it is case-sensitive unless
    /// the caller supplies a comparer.
    /// </summary>
    public static readonly string[] MainBossNameList =
    {
        "bossKojaniy",
        "bossGluhar",
        "bossSanitar",
        "bossKilla",
        "bossTagilla",
        "bossKnight",
        "bossBoar",
        "bossKolontay",
        "bossPartisan",
        "bossBully"
    };

    /// <summary>
    /// Its keys are the ConfigLocations names spelled exactly, and it uses the default
    /// case-sensitive comparer, so "gzLow" is found but "gzlow" is not.
    /// </summary>
    public static readonly Dictionary<string, int> DefaultEscapeTimes = new()
    {
        ["customs"] = 40,
        ["factoryDay"] = 20,
        ["factoryNight"] = 25,
        ["interchange"] = 40,
        ["laboratory"] = 35,
        ["lighthouse"] = 40,
        ["rezervbase"] = 40,
        ["shoreline"] = 45,
        ["tarkovstreets"] = 50,
        ["woods"] = 40,
        ["gzLow"] = 35,
        ["gzHigh"] = 35,
        ["labyrinth"] = 40
    };

    /// <summary>
    /// The values are boxed objects of mixed type. BossChance and Time are ints, IsRandomTimeSpawn
    /// is a bool, and BossEscortAmount, wherever present, is a comma-separated string such as
    /// "1,2,2,2", so consumers must check the type of each value. Both dictionary levels are
    /// case-sensitive.
    /// </summary>
    public static readonly Dictionary<string, Dictionary<string, object>> BossPerformanceHash = new()
    {
        ["bossZryachiy"] = new()
        {
            ["BossChance"] = 50,
            ["BossEscortAmount"] = "0"
        },
        ["exUsec"] = new()
        {
            ["BossEscortAmount"] = "1",
            ["BossChance"] = 40
        },
        ["bossBully"] = new()
        {
            ["BossEscortAmount"] = "2,3"
        },
        ["bossBoar"] = new()
        {
            ["BossEscortAmount"] = "1,2,2,2"
        },
        ["bossBoarSniper"] = new()
        {
            ["BossEscortAmount"] = "1"
        },
        ["bossKojaniy"] = new()
        {
            ["BossEscortAmount"] = "1,2,2"
        },
        ["bossPartisan"] = new()
        {
            ["TriggerId"] = "",
            ["TriggerName"] = "",
            ["IsRandomTimeSpawn"] = false,
            ["Time"] = 120
        }
    };

    /// <summary>
    /// Holds the same four roles as ZombieTypesCaps in the same order, but all in lower case, so
    /// index i names the same role in either array.
    /// </summary>
    public static readonly string[] ZombieTypes =
    {
        "infectedassault",
        "infectedpmc",
        "infectedlaborant",
        "infectedcivil"
    };

    public static readonly string[] ZombieTypesCaps =
    {
        "infectedAssault",
        "infectedPmc",
        "infectedLaborant",
        "infectedCivil"
    };

    public static readonly HashSet<string> NotBossSpawnTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "infectedLaborant",
        "infectedAssault",
        "infectedCivil",
        "assault",
        "marksman",
        "pmcBEAR",
        "pmcUSEC"
    };

    /// <summary>
    /// Holds eleven zone names, which are matched without regard to case.
    /// </summary>
    public static readonly HashSet<string> BossZoneNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Zone_Blockpost",
        "Zone_RoofRocks",
        "Zone_RoofContainers",
        "Zone_RoofBeach",
        "Zone_TreatmentRocks",
        "Zone_TreatmentBeach",
        "Zone_Hellicopter",
        "Zone_Island",
        "BotZoneGate1",
        "BotZoneGate2",
        "BotZoneBasement"
    };

    public static readonly HashSet<string> BossesToSkipChanceCull = new(StringComparer.OrdinalIgnoreCase)
    {
        "sectantPriest",
        "pmcBot"
    };

    /// <summary>
    /// Its four entries use OriginalMapList naming, so a ConfigLocations name such as factoryDay
    /// will not match.
    /// </summary>
    public static readonly HashSet<string> MapsToExcludeFromPlayerCulling = new(StringComparer.OrdinalIgnoreCase)
    {
        "factory4_day",
        "factory4_night",
        "laboratory",
        "labyrinth"
    };

    /// <summary>
    /// The two entries differ only in BotRole and in which PMC role appears in AlwaysEnemies: the
    /// pmcBEAR entry lists pmcUSEC, and the pmcUSEC entry lists pmcBEAR, while every other field is
    /// identical. Each entry is a Dictionary&lt;string, object&gt; whose values are string arrays,
    /// ints or strings, so reading them needs casts.
    /// </summary>
    public static readonly object[] DefaultHostility =
    {
        new Dictionary<string, object>
        {
            ["AlwaysEnemies"] = new[]
            {
                "bossTest","followerTest","bossKilla","bossKojaniy","followerKojaniy","cursedAssault",
                "bossGluhar","followerGluharAssault","followerGluharSecurity","followerGluharScout","followerGluharSnipe",
                "followerSanitar","bossSanitar","test","assaultGroup","sectantWarrior","sectantPriest","bossTagilla",
                "followerTagilla","bossKnight","followerBigPipe","followerBirdEye","bossBoar","followerBoar","arenaFighter",
                "arenaFighterEvent","bossBoarSniper","crazyAssaultEvent","sectactPriestEvent","followerBoarClose1",
                "followerBoarClose2","bossKolontay","followerKolontayAssault","followerKolontaySecurity","bossPartisan",
                "spiritWinter","spiritSpring","peacemaker","skier","assault","marksman","pmcUSEC","exUsec","pmcBot","bossBully",
                "bossKillaAgro","bossTagillaAgro","tagillaHelperAgro","followerBully","sectantOni","sectantPredvestnik","sectantPrizrak"
            },
            ["AlwaysFriends"] = new[]{"bossZryachiy","followerZryachiy","peacefullZryachiyEvent","ravangeZryachiyEvent","gifter"},
            ["BearEnemyChance"] = 100,
            ["BearPlayerBehaviour"] = "AlwaysEnemies",
            ["BotRole"] = "pmcBEAR",
            ["ChancedEnemies"] = Array.Empty<string>(),
            ["Neutral"] = new[]{"shooterBTR"},
            ["SavagePlayerBehaviour"] = "AlwaysEnemies",
            ["UsecEnemyChance"] = 100,
            ["UsecPlayerBehaviour"] = "AlwaysEnemies",
            ["Warn"] = new[]{"sectactPriestEvent"}
        },
        new Dictionary<string, object>
        {
            ["AlwaysEnemies"] = new[]
            {
                "bossTest","followerTest","bossKilla","bossKojaniy","followerKojaniy","cursedAssault","bossGluhar",
                "followerGluharAssault","followerGluharSecurity","followerGluharScout","followerGluharSnipe",
                "followerSanitar","bossSanitar","test","assaultGroup","sectantWarrior","sectantPriest","bossTagilla",
                "followerTagilla","bossKnight","followerBigPipe","followerBirdEye","bossBoar","followerBoar","arenaFighter",
                "arenaFighterEvent","bossBoarSniper","crazyAssaultEvent","sectactPriestEvent","followerBoarClose1",
                "followerBoarClose2","bossKolontay","followerKolontayAssault","followerKolontaySecurity","bossPartisan",
                "spiritWinter","spiritSpring","peacemaker","skier","assault","marksman","pmcBEAR","exUsec","pmcBot","bossBully",
                "bossKillaAgro","bossTagillaAgro","tagillaHelperAgro","followerBully","sectantOni","sectantPredvestnik","sectantPrizrak"
            },
            ["AlwaysFriends"] = new[]{"bossZryachiy","followerZryachiy","peacefullZryachiyEvent","ravangeZryachiyEvent","gifter"},
            ["BearEnemyChance"] = 100,
            ["BearPlayerBehaviour"] = "AlwaysEnemies",
            ["BotRole"] = "pmcUSEC",
            ["ChancedEnemies"] = Array.Empty<string>(),
            ["Neutral"] = new[]{"shooterBTR"},
            ["SavagePlayerBehaviour"] = "AlwaysEnemies",
            ["UsecEnemyChance"] = 100,
            ["UsecPlayerBehaviour"] = "AlwaysEnemies",
            ["Warn"] = new[]{"sectactPriestEvent"}
        }
    };

    /// <summary>
    /// Contains no infected role and neither PMC role, since those appear in ZombieAlwaysEnemies,
    /// so the two arrays share no entry.
    /// </summary>
    public static readonly string[] ZombieAlwaysNeutralBots =
    {
        "marksman","assault","bossTest","bossBully","followerTest","bossKilla","bossKojaniy","followerKojaniy","pmcBot","cursedAssault",
        "bossGluhar","followerGluharAssault","followerGluharSecurity","followerGluharScout","followerGluharSnipe","followerSanitar",
        "bossSanitar","test","assaultGroup","sectantWarrior","sectantPriest","bossTagilla","followerTagilla","exUsec","gifter","bossKnight",
        "followerBigPipe","followerBirdEye","bossZryachiy","followerZryachiy","bossBoar","followerBoar","arenaFighter","arenaFighterEvent",
        "bossBoarSniper","crazyAssaultEvent","peacefullZryachiyEvent","sectactPriestEvent","ravangeZryachiyEvent","followerBoarClose1",
        "followerBoarClose2","bossKolontay","followerKolontayAssault","followerKolontaySecurity","shooterBTR","bossPartisan","spiritWinter",
        "spiritSpring","peacemaker","skier","bossKillaAgro","bossTagillaAgro","tagillaHelperAgro","followerBully","sectantOni",
        "sectantPredvestnik","sectantPrizrak"
    };

    /// <summary>
    /// Holds seven roles: four infected types, infectedTagilla and both PMC roles.
    /// </summary>
    public static readonly string[] ZombieAlwaysEnemies =
    {
        "infectedAssault","infectedPmc","infectedCivil","infectedLaborant","infectedTagilla","pmcBEAR","pmcUSEC"
    };
}
