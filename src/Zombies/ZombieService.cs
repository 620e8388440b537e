/*
 * Builds one zombie seasonal event definition and writes it into the server's seasonal event
 * config through reflection. BaseZombieSettings produces the nested dictionary, and both
 * ResetCurrentEvents and SetUpZombies replace the config's event list with a one-element list
 * built from it. SetUpZombies also empties the zombie event gear and rewrites the zombie hostility
 * entries. Both public instance methods log and swallow any exception, so a failure partway
 * through leaves the changes made before it in place.
 */
using SPTarkov.DI.Annotations;
using SPTarkov.Server.Core.Models.Spt.Config;
using SPTarkov.Server.Core.Models.Utils;
using SPTarkov.Server.Core.Servers;

namespace Moar.Server.Zombies;

/// <summary>
/// Service for managing zombie events
/// </summary>
[Injectable]
public class ZombieService(
    ISptLogger<ZombieService> logger,
    ConfigServer configServer)
{
    private readonly ISptLogger<ZombieService> _logger = logger;
    private readonly ConfigServer _configServer = configServer;

    /// <summary>
    /// Generates the base zombie event settings dictionary with the specified enabled state and
    /// infection quantity across all maps.
    /// </summary>
    public static Dictionary<string, object> BaseZombieSettings(bool enabled, int count)
    {
        // A count of -1 gives each map its own independent random amount from 0 to 100 inclusive,
        // because Next(101) excludes 101. Any other count is used unchanged for all ten maps; for
        // example, 40 gives 40 everywhere.
        var mapInfectionAmounts = new Dictionary<string, int>
        {
            ["Interchange"] = count == -1 ? Random.Shared.Next(101) : count,
            ["Lighthouse"] = count == -1 ? Random.Shared.Next(101) : count,
            ["RezervBase"] = count == -1 ? Random.Shared.Next(101) : count,
            ["Sandbox"] = count == -1 ? Random.Shared.Next(101) : count,
            ["Shoreline"] = count == -1 ? Random.Shared.Next(101) : count,
            ["TarkovStreets"] = count == -1 ? Random.Shared.Next(101) : count,
            ["Woods"] = count == -1 ? Random.Shared.Next(101) : count,
            ["bigmap"] = count == -1 ? Random.Shared.Next(101) : count,
            ["factory4"] = count == -1 ? Random.Shared.Next(101) : count,
            ["laboratory"] = count == -1 ? Random.Shared.Next(101) : count,
        };

        // The outer "enabled" flag carries the caller's argument, while the inner zombieSettings
        // "enabled" is always true. The outer flag therefore decides whether the event is active.
        return new Dictionary<string, object>
        {
            ["enabled"] = enabled,
            ["name"] = "zombies",
            ["type"] = "Zombies",
            ["startDay"] = "1",
            ["startMonth"] = "1",
            ["endDay"] = "31",
            ["endMonth"] = "12",
            ["settings"] = new Dictionary<string, object>
            {
                ["enableSummoning"] = false,
                ["removeEntryRequirement"] = Array.Empty<string>(),
                ["replaceBotHostility"] = true,
                ["zombieSettings"] = new Dictionary<string, object>
                {
                    ["enabled"] = true,
                    ["mapInfectionAmount"] = mapInfectionAmounts,
                    ["disableBosses"] = Array.Empty<string>(),
                    ["disableWaves"] = Array.Empty<string>(),
                },
            },
        };
    }

    /// <summary>
    /// Resets all active zombie events to the base settings with the configured infection level.
    /// </summary>
    public void ResetCurrentEvents(bool enabled, double zombieWaveQuantity, bool random = false)
    {
        try
        {
            var seasonalEventConfig = _configServer.GetConfig<SeasonalEventConfig>();
            if (seasonalEventConfig == null)
                return;

            // When random is set, -1 selects per-map random amounts in BaseZombieSettings.
            // Otherwise the quantity is read as a fraction and scaled to a percentage: 0.456
            // becomes 45.6, which rounds to 46. Anything above 1.0 is clamped to 100.
            var count = random ? -1 : (int)Math.Round(zombieWaveQuantity * 100);
            if (count > 100)
                count = 100;

            // The new single-event list replaces any existing events rather than being appended to
            // them.
            var events = new List<object> { BaseZombieSettings(enabled, count) };
            // The same list is set under both property spellings, so it reaches the config
            // whichever spelling the type uses.
            MoarReflection.TrySetPropertyValue(seasonalEventConfig, "Events", events);
            MoarReflection.TrySetPropertyValue(seasonalEventConfig, "events", events);
        }
        catch (Exception ex)
        {
            _logger.Error("MOAR: Error resetting events: " + ex.Message);
        }
    }

    /// <summary>
    /// Configures zombie event settings, bot hostility, and event gear availability on the server.
    /// </summary>
    public void SetUpZombies()
    {
        try
        {
            var seasonalEventConfig = _configServer.GetConfig<SeasonalEventConfig>();
            if (seasonalEventConfig == null)
                return;

            // Setup installs the event disabled, with a fixed amount of 100 on every map.
            // ResetCurrentEvents can replace this list with the chosen enabled state and amount.
            var events = new List<object> { BaseZombieSettings(false, 100) };
            MoarReflection.TrySetPropertyValue(seasonalEventConfig, "Events", events);
            MoarReflection.TrySetPropertyValue(seasonalEventConfig, "events", events);

            // Remove gear from all zombies
            var eventGear = MoarReflection.GetPropertyValue(seasonalEventConfig, "EventGear", "eventGear");
            if (eventGear != null)
            {
                // Replacing the zombie gear with an empty dictionary leaves zombies with no event
                // gear entries.
                MoarReflection.TrySetNestedPropertyValue(eventGear, "zombies", new Dictionary<string, object>());
            }

            var hostilitySettingsForEvent = MoarReflection.GetPropertyValue(
                seasonalEventConfig, "HostilitySettingsForEvent", "hostilitySettingsForEvent"
            );
            if (hostilitySettingsForEvent != null)
            {
                var zombieSettings = MoarReflection.GetPropertyValue(hostilitySettingsForEvent, "zombies");
                if (zombieSettings != null)
                {
                    var settingsList = MoarReflection.GetListProperty(zombieSettings, "default");
                    if (settingsList != null)
                    {
                        var zombiesToAdd = new List<object>();
                        foreach (var setting in settingsList)
                        {
                            // A missing BotRole becomes an empty string, so that entry counts as
                            // non-PMC and is rewritten.
                            var botRole = MoarReflection.GetPropertyValue(setting, "BotRole")?.ToString() ?? "";
                            // PMC entries are skipped here and are never added to zombiesToAdd. As
                            // a result, they drop out of the rebuilt "default" list.
                            if (botRole == "pmcBEAR" || botRole == "pmcUSEC")
                                continue;

                            // Each remaining role treats the listed bots as enemies and the
                            // neutral list as neutral. It is also set neutral to scav players and
                            // hostile to both PMC player factions.
                            MoarReflection.TrySetPropertyValue(setting, "AlwaysEnemies", MoarConstants.ZombieAlwaysEnemies);
                            MoarReflection.TrySetPropertyValue(setting, "AlwaysNeutral", MoarConstants.ZombieAlwaysNeutralBots);
                            MoarReflection.TrySetPropertyValue(setting, "SavagePlayerBehaviour", "Neutral");
                            MoarReflection.TrySetPropertyValue(setting, "BearPlayerBehaviour", "AlwaysEnemies");
                            MoarReflection.TrySetPropertyValue(setting, "UsecPlayerBehaviour", "AlwaysEnemies");
                            zombiesToAdd.Add(setting);
                        }

                        // The original list is passed along with the filtered items, and the
                        // result replaces "default". This is why the PMC entries removed above do
                        // not come back.
                        MoarReflection.TrySetPropertyValue(zombieSettings, "default",
                            MoarReflection.CreateListInstance(settingsList, zombiesToAdd));
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Error("MOAR: Error setting up zombies: " + ex.Message);
        }
    }
}
