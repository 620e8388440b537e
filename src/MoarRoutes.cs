/*
 * Holds the request path constants the server registers for the mod, so handlers and callers share
 * one string per route.
 */
namespace Moar.Server;

/// <summary>
/// Route paths used by the mod.
/// </summary>
public static class MoarRoutes
{
    /// <summary>
    /// Unlike the other routes, this one sits under /client rather than the /moar prefix.
    /// </summary>
    public const string ClientMatchLocalEnd = "/client/match/local/end";
    public const string AddBotSpawn = "/moar/addBotSpawn";
    public const string DeleteBotSpawn = "/moar/deleteBotSpawn";
    public const string CurrentPreset = "/moar/currentPreset";
    public const string AnnouncePreset = "/moar/announcePreset";
    public const string GetDefaultConfig = "/moar/getDefaultConfig";
    public const string GetServerConfigWithOverrides = "/moar/getServerConfigWithOverrides";
    public const string GetPresets = "/moar/getPresets";
    public const string SetOverrideConfig = "/moar/setOverrideConfig";
    public const string SetPreset = "/moar/setPreset";
}
