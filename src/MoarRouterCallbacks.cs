/*
 * Handles the mod's HTTP routes by reading or changing the state in MoarGlobalValues and
 * MoarConfigStore, and answers with plain text or JSON. Every handler completes synchronously
 * through a ValueTask<string>. Handlers that change what the waves depend on (match end, a new
 * override set, a new forced preset) call MoarSpawnService.BuildWaves afterwards. Failures are
 * logged and answered with "Error" rather than thrown to the router.
 */
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Moar.Server.Spawning;
using SPTarkov.DI.Annotations;
using SPTarkov.Server.Core.Models.Common;
using SPTarkov.Server.Core.Models.Eft.Common;
using SPTarkov.Server.Core.Models.Utils;

namespace Moar.Server;

[Injectable(InjectionType.Singleton, null, int.MaxValue)]
public class MoarRouterCallbacks
{
    private readonly ISptLogger<MoarRouterCallbacks> _logger;
    private readonly MoarSpawnService _spawnService;
    private readonly MoarPresetService _presetService;
    private readonly MoarGlobalValues _globalValues;
    private readonly MoarConfigStore _configStore;

    public MoarRouterCallbacks(
        ISptLogger<MoarRouterCallbacks> logger,
        MoarSpawnService spawnService,
        MoarPresetService presetService,
        MoarGlobalValues globalValues,
        MoarConfigStore configStore
    )
    {
        _logger = logger;
        _spawnService = spawnService;
        _presetService = presetService;
        _globalValues = globalValues;
        _configStore = configStore;
    }

    public ValueTask<string> HandleClientMatchLocalEnd(
        string url,
        EmptyRequestData info,
        MongoId sessionId,
        string output
    )
    {
        // The output the router already built is returned untouched; this handler only adds a wave
        // rebuild after the match ends.
        _spawnService.BuildWaves();
        _logger.Info("MOAR: /client/match/local/end — waves rebuilt");

        return new ValueTask<string>(output);
    }

    public ValueTask<string> HandleAddBotSpawn(
        string url,
        AddSpawnRequest info,
        MongoId sessionId,
        string output
    )
    {
        try
        {
            var map = info.Map.ToLowerInvariant();
            var pos = info.Position;
            // The saved point is lifted by 0.5 on Y, so a position at Y = 10 is stored as 10.5.
            // Deletion compares against the raw position, without this offset.
            pos.Y += 0.5;
            // The file name is the type plus "Spawns", so type "pmc" writes to "pmcSpawns".
            _configStore.AddSpawnToFile(info.Type + "Spawns", map, pos);
            System.Console.WriteLine("[MOAR] Added 1 " + info.Type + " spawn to " + map);
        }
        catch (System.Exception ex)
        {
            _logger.Error("MOAR: Error adding bot spawn: " + ex.Message);
            return new ValueTask<string>("Error");
        }

        return new ValueTask<string>("success");
    }

    public ValueTask<string> HandleDeleteBotSpawn(
        string url,
        AddSpawnRequest info,
        MongoId sessionId,
        string output
    )
    {
        try
        {
            var map = info.Map.ToLowerInvariant();
            // Only these four types map to a spawn document. Any other type, or one whose document
            // is not loaded, answers "no spawns file".
            var spawnsDoc = info.Type switch
            {
                "player" => _configStore.PlayerSpawns,
                "pmc" => _configStore.PmcSpawns,
                "scav" => _configStore.ScavSpawns,
                "sniper" => _configStore.SniperSpawns,
                _ => null,
            };

            if (spawnsDoc == null)
            {
                return new ValueTask<string>("no spawns file");
            }

            if (
                !MoarJson.TryGetPropertyCaseInsensitive(
                    spawnsDoc.RootElement,
                    map,
                    out var arr
                ) || arr.ValueKind != JsonValueKind.Array
            )
            {
                System.Console.WriteLine("[MOAR] No spawns on " + map);
                return new ValueTask<string>("no spawns");
            }

            // Finds the spawn closest to the request position by the value
            // SpawnZoneUtils.GetDistance returns. A missing coordinate counts as 0, and the strict
            // comparison keeps the first of equally close points.
            var bestIdx = -1;
            var bestDist = double.MaxValue;
            var idx = 0;
            foreach (var el in arr.EnumerateArray())
            {
                var x = MoarJson.GetDouble(el, "x", 0);
                var y = MoarJson.GetDouble(el, "y", 0);
                var z = MoarJson.GetDouble(el, "z", 0);
                var d = SpawnZoneUtils.GetDistance(
                    x,
                    y,
                    z,
                    info.Position.X,
                    info.Position.Y,
                    info.Position.Z
                );
                if (d < bestDist)
                {
                    bestDist = d;
                    bestIdx = idx;
                }

                idx++;
            }

            // bestIdx stays -1 when the array is empty, and then nothing is deleted. The index
            // counts positions in the loaded array.
            if (bestIdx >= 0)
            {
                _configStore.DeleteSpawnFromFile(info.Type + "Spawns", map, bestIdx);
                System.Console.WriteLine("[MOAR] Removed 1 " + info.Type + " spawn from " + map);
            }
            else
            {
                System.Console.WriteLine("[MOAR] No nearest spawn on " + map);
            }
        }
        catch (System.Exception ex)
        {
            _logger.Error("MOAR: Error deleting bot spawn: " + ex.Message);
            return new ValueTask<string>("Error");
        }

        return new ValueTask<string>("success");
    }

    public ValueTask<string> HandleGetCurrentPreset(
        string url,
        EmptyRequestData info,
        MongoId sessionId,
        string output
    )
    {
        // Reports the selection mode, not the rolled preset; a null forced preset reads as
        // "random".
        return new ValueTask<string>(_globalValues.ForcedPreset ?? "random");
    }

    public ValueTask<string> HandleAnnouncePreset(
        string url,
        EmptyRequestData info,
        MongoId sessionId,
        string output
    )
    {
        // In random mode the answer is the name last rolled by MoarPresetService. A forced preset
        // is returned as stored, including "custom", and CurrentPreset is used when nothing is
        // forced.
        if (_globalValues.ForcedPreset?.ToLowerInvariant() == "random")
            return new ValueTask<string>(_globalValues.CurrentPreset);

        return new ValueTask<string>(_globalValues.ForcedPreset ?? _globalValues.CurrentPreset);
    }

    public ValueTask<string> HandleGetDefaultConfig(
        string url,
        EmptyRequestData info,
        MongoId sessionId,
        string output
    )
    {
        // Returns the base config without presets or overrides, or an empty JSON object when there
        // is none.
        var json = _globalValues.BaseConfig.HasValue
            ? _globalValues.BaseConfig.Value.GetRawText()
            : "{}";
        return new ValueTask<string>(json);
    }

    public ValueTask<string> HandleGetServerConfigWithOverrides(
        string url,
        EmptyRequestData info,
        MongoId sessionId,
        string output
    )
    {
        // Unlike GetMergedConfig, this leaves out the preset layer and has no fallback to the
        // config document. Keys compare case-sensitively here, so an override "foo" sits beside a
        // base "Foo".
        var merged = new System.Collections.Generic.Dictionary<string, JsonElement>();
        if (
            _globalValues.BaseConfig.HasValue
            && _globalValues.BaseConfig.Value.ValueKind == JsonValueKind.Object
        )
        {
            foreach (var prop in _globalValues.BaseConfig.Value.EnumerateObject())
                merged[prop.Name] = prop.Value.Clone();
        }

        foreach (var kv in _globalValues.OverrideConfig)
            merged[kv.Key] = kv.Value;

        var json = JsonSerializer.Serialize(merged);
        return new ValueTask<string>(json);
    }

    public ValueTask<string> HandleGetPresets(
        string url,
        EmptyRequestData info,
        MongoId sessionId,
        string output
    )
    {
        var presets = _presetService.GetPresetList();
        // The display title travels under "key" and the raw preset value under "value", wrapped as
        // {"presets": [...]}.
        var payload = presets.Select(p => new { key = p.Title, value = p.Value }).ToList();
        var json = JsonSerializer.Serialize(new { presets = payload });
        return new ValueTask<string>(json);
    }

    public ValueTask<string> HandleSetOverrideConfig(
        string url,
        SetOverrideConfigRequest info,
        MongoId sessionId,
        string output
    )
    {
        try
        {
            if (info.Overrides != null)
            {
                // The whole override dictionary is replaced, not merged. A request without
                // Overrides changes nothing, skips the rebuild and still answers "Success".
                _globalValues.OverrideConfig = info.Overrides;
                _spawnService.BuildWaves();
            }
        }
        catch (System.Exception ex)
        {
            _logger.Error("MOAR: Error setting override config: " + ex.Message);
            return new ValueTask<string>("Error");
        }

        return new ValueTask<string>("Success");
    }

    public ValueTask<string> HandleSetPreset(
        string url,
        SetPresetRequest info,
        MongoId sessionId,
        string output
    )
    {
        try
        {
            // The forced preset is stored before the rebuild so BuildWaves sees it. If the rebuild
            // throws, the new value stays set but the answer is "Error".
            _globalValues.ForcedPreset = info.Preset;
            _spawnService.BuildWaves();
            // A null preset is shown as "Random"; "one-bet" would be shown as "One Bet".
            var title = MoarPresetService.KebabToTitle(info.Preset ?? "Random");
            return new ValueTask<string>("Current Preset: " + title);
        }
        catch (System.Exception ex)
        {
            _logger.Error("MOAR: Error setting preset: " + ex.Message);
        }

        return new ValueTask<string>("Error");
    }
}
