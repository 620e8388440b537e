// Stand-in for the game server's library: only the members the mod reads and writes, not the real
// server's models. Types follow what the mod writes (MoarReflection.ConvertValue), and every
// property has a public get/set so that a System.Text.Json round trip keeps it.
using System.Text.Json.Serialization;
using SPTarkov.Server.Core.Models.Eft.Common;

namespace SPTarkov.Server.Core.Models.Spt.Server
{
    public class DatabaseTables
    {
        public Locations Locations { get; set; } = new();
        public Bots Bots { get; set; } = new();
    }
}

namespace SPTarkov.Server.Core.Models.Eft.Common
{
    /// <summary>
    /// One property per map; a map missing from the data stays null.
    /// </summary>
    public class Locations
    {
        public Location? Bigmap { get; set; }
        public Location? Factory4Day { get; set; }
        public Location? Factory4Night { get; set; }
        public Location? Interchange { get; set; }
        public Location? Laboratory { get; set; }
        public Location? Lighthouse { get; set; }
        public Location? RezervBase { get; set; }
        public Location? Shoreline { get; set; }
        public Location? TarkovStreets { get; set; }
        public Location? Woods { get; set; }
        public Location? Sandbox { get; set; }
        public Location? SandboxHigh { get; set; }
        public Location? Labyrinth { get; set; }
    }

    public class Location
    {
        public LocationBase Base { get; set; } = new();
    }

    public class LocationBase
    {
        public List<SpawnPointParam> SpawnPointParams { get; set; } = [];
        public List<BossLocationSpawn> BossLocationSpawn { get; set; } = [];
        public string OpenZones { get; set; } = "";
        public int EscapeTimeLimit { get; set; }
        public int EscapeTimeLimitCoop { get; set; }
        public int EscapeTimeLimitPVE { get; set; }
        public BotLocationModifier BotLocationModifier { get; set; } = new();
        public List<object> Waves { get; set; } = [];
        public bool NewSpawn { get; set; }
        public bool OcculsionCullingEnabled { get; set; }
        public bool OfflineNewSpawn { get; set; }
        public bool OfflineOldSpawn { get; set; }
        public bool OldSpawn { get; set; }
        public int BotSpawnCountStep { get; set; }
        public NonWaveGroupScenario NonWaveGroupScenario { get; set; } = new();
        public int BotStartPlayer { get; set; }
        public int BotStop { get; set; }
        public int BotMax { get; set; }
        public int BotMaxPvE { get; set; }
        public int BotMaxPlayer { get; set; }
        public int MaxBotPerZone { get; set; }
    }

    public class BotLocationModifier
    {
        /// <summary>
        /// The mod hands it an array of plain dictionaries.
        /// </summary>
        public object[]? AdditionalHostilitySettings { get; set; }
    }

    public class NonWaveGroupScenario
    {
        public bool Enabled { get; set; }
    }

    public class SpawnPointParam
    {
        public string Id { get; set; } = "";
        public XYZ Position { get; set; } = new();
        public XYZ Rotation { get; set; } = new();
        public string BotZoneName { get; set; } = "";
        public List<string> Categories { get; set; } = [];
        public List<string> Sides { get; set; } = [];
        public string Infiltration { get; set; } = "";
        public int DelayToCanSpawnSec { get; set; }
        public int CorePointId { get; set; }
        public ColliderParams ColliderParams { get; set; } = new();
    }

    public class XYZ
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    public class ColliderParams
    {
        [JsonPropertyName("_props")]
        public ColliderProps Props { get; set; } = new();
    }

    public class ColliderProps
    {
        public double Radius { get; set; }
    }

    /// <summary>
    /// A wave: a boss, or a bot group that the mod builds as one.
    /// </summary>
    public class BossLocationSpawn
    {
        public double BossChance { get; set; }
        public string BossDifficulty { get; set; } = "";
        public string BossEscortAmount { get; set; } = "";
        public string BossEscortDifficulty { get; set; } = "";
        public string BossEscortType { get; set; } = "";
        public string BossName { get; set; } = "";
        public bool IsBossPlayer { get; set; }
        public string BossZone { get; set; } = "";
        public double Delay { get; set; }
        public bool ForceSpawn { get; set; }
        public bool IgnoreMaxBots { get; set; }
        public bool IsRandomTimeSpawn { get; set; }
        public double Time { get; set; }
        public List<BossSupport>? Supports { get; set; }
        public string TriggerId { get; set; } = "";
        public string TriggerName { get; set; } = "";
        public HashSet<string> SpawnMode { get; set; } = [];
        public string? SptId { get; set; }
        public bool ShowOnTarkovMap { get; set; }
        public bool ShowOnTarkovMapPvE { get; set; }
        public bool DependKarma { get; set; }
        public bool DependKarmaPVE { get; set; }
    }

    public class BossSupport
    {
        public string BossEscortType { get; set; } = "";
        public List<string> BossEscortDifficulty { get; set; } = [];
        public string BossEscortAmount { get; set; } = "";
    }

    public class Bots
    {
        /// <summary>
        /// By role name, in lower case.
        /// </summary>
        public Dictionary<string, BotType> Types { get; set; } = new();
    }

    public class BotType
    {
        /// <summary>
        /// By difficulty name.
        /// </summary>
        public Dictionary<string, DifficultyCategories> Difficulty { get; set; } = new();
        public BotHealth Health { get; set; } = new();
    }

    public class DifficultyCategories
    {
        public BotCore Core { get; set; } = new();
        public BotMind Mind { get; set; } = new();
        public BotHearing Hearing { get; set; } = new();
    }

    public class BotCore
    {
        public double VisibleAngle { get; set; }
        public double VisibleDistance { get; set; }
        public double ScatteringPerMeter { get; set; }
        public double HearingSense { get; set; }
    }

    public class BotMind
    {
        public double BULLET_FEEL_DIST { get; set; }
        public double CHANCE_FUCK_YOU_ON_CONTACT_100 { get; set; }
    }

    public class BotHearing
    {
        public double CHANCE_TO_HEAR_SIMPLE_SOUND_0_1 { get; set; }
        public double DISPERSION_COEF { get; set; }
        public double CLOSE_DIST { get; set; }
        public double FAR_DIST { get; set; }
    }

    public class BotHealth
    {
        public List<BodyPartsSetting> BodyParts { get; set; } = [];
    }

    public class BodyPartsSetting
    {
        public MinMax Head { get; set; } = new();
        public MinMax Chest { get; set; } = new();
        public MinMax Stomach { get; set; } = new();
        public MinMax LeftArm { get; set; } = new();
        public MinMax RightArm { get; set; } = new();
        public MinMax LeftLeg { get; set; } = new();
        public MinMax RightLeg { get; set; } = new();
    }

    public class MinMax
    {
        public double Min { get; set; }
        public double Max { get; set; }
    }
}
