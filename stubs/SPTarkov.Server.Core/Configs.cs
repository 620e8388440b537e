// Stand-in for the game server's library: only the config members the mod reads and writes, not
// the real server's models. Types follow what the mod writes (MoarReflection.ConvertValue).
namespace SPTarkov.Server.Core.Models.Spt.Config;

public class LocationConfig
{
    public RogueLighthouseSpawnTimeSettings RogueLighthouseSpawnTimeSettings { get; set; } = new();
    public bool EnableBotTypeLimits { get; set; }
    public int FitLootIntoContainerAttempts { get; set; }
    public bool AddCustomBotWavesToMaps { get; set; }
    public CustomWaves CustomWaves { get; set; } = new();
}

public class RogueLighthouseSpawnTimeSettings
{
    public int WaitTimeSeconds { get; set; }
}

public class CustomWaves
{
    /// <summary>
    /// By map id.
    /// </summary>
    public Dictionary<string, object> Boss { get; set; } = new();
    public Dictionary<string, object> Normal { get; set; } = new();
}

public class BotConfig
{
    /// <summary>
    /// By map id.
    /// </summary>
    public Dictionary<string, int> MaxBotCap { get; set; } = new();
}

public class PmcConfig
{
    public bool RemoveExistingPmcWaves { get; set; }

    /// <summary>
    /// By map id.
    /// </summary>
    public Dictionary<string, List<object>> CustomPmcWaves { get; set; } = new();
}

public class SeasonalEventConfig
{
    public List<object> Events { get; set; } = [];

    /// <summary>
    /// By event name.
    /// </summary>
    public Dictionary<string, object> EventGear { get; set; } = new();

    /// <summary>
    /// By event name, then by setting name ("default").
    /// </summary>
    public Dictionary<string, Dictionary<string, List<AdditionalHostilitySettings>>> HostilitySettingsForEvent { get; set; } = new();
}

public class AdditionalHostilitySettings
{
    public string BotRole { get; set; } = "";
    public List<string> AlwaysEnemies { get; set; } = [];
    public List<string> AlwaysNeutral { get; set; } = [];
    public string SavagePlayerBehaviour { get; set; } = "";
    public string BearPlayerBehaviour { get; set; } = "";
    public string UsecPlayerBehaviour { get; set; } = "";
}
