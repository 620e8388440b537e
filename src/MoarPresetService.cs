/*
 * Builds the effective mod configuration by layering three JSON sources: the base config, the
 * values of one preset, and the override values kept in MoarGlobalValues, where later layers
 * replace earlier keys. The preset is either the forced preset name or, when the mode is "random",
 * the result of a weighted draw over the weightings document. Either way the chosen name is
 * written back to MoarGlobalValues.CurrentPreset as a side effect. The service also lists presets
 * for display, and CheckPresetLogic logs mismatches between the weightings, presets and config
 * documents without changing any of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using SPTarkov.DI.Annotations;
using SPTarkov.Server.Core.Models.Utils;

namespace Moar.Server;

[Injectable(InjectionType.Singleton, null, int.MaxValue)]
public class MoarPresetService
{
    private readonly ISptLogger<MoarPresetService> _logger;
    private readonly MoarConfigStore _configStore;
    private readonly MoarGlobalValues _globalValues;

    public MoarPresetService(
        ISptLogger<MoarPresetService> logger,
        MoarConfigStore configStore,
        MoarGlobalValues globalValues
    )
    {
        _logger = logger;
        _configStore = configStore;
        _globalValues = globalValues;
    }

    /// <summary>
    /// Merge base config with current preset overrides.
    /// </summary>
    public Dictionary<string, JsonElement> GetMergedConfig()
    {
        // Prefers the base config held in MoarGlobalValues and falls back to the loaded config
        // document. With neither, the default JsonElement has ValueKind Undefined, so the object
        // check below skips it and only the preset and override layers are merged.
        var root = _globalValues.BaseConfig ?? _configStore.Config?.RootElement ?? default;
        // Keys compare case-insensitively, so a preset key "Foo" replaces a base key "foo" instead
        // of sitting beside it.
        var merged = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        if (root.ValueKind == JsonValueKind.Object)
        {
            foreach (var p in root.EnumerateObject())
                merged[p.Name] = p.Value.Clone();
        }

        // Each call resolves the preset again, so in random mode every call can draw a different
        // preset and overwrite CurrentPreset. Overrides are applied last and win over both base
        // and preset.
        var presetValues = GetPresetValues();
        foreach (var kv in presetValues)
            merged[kv.Key] = kv.Value;
        foreach (var kv in _globalValues.OverrideConfig)
            merged[kv.Key] = kv.Value;

        return merged;
    }

    /// <summary>
    /// Resolves preset by name (case-insensitive).
    /// </summary>
    public Dictionary<string, JsonElement> GetPresetValues()
    {
        // A null forced preset counts as "random". The lowered name is what gets stored in
        // CurrentPreset and looked up.
        var forced = _globalValues.ForcedPreset?.ToLowerInvariant() ?? "random";
        // Custom adds no preset layer and leaves CurrentPreset unchanged.
        if (forced == "custom")
        {
            return new Dictionary<string, JsonElement>();
        }
        if (forced != "random")
        {
            _globalValues.CurrentPreset = forced;
            return GetPresetByName(forced);
        }

        // With no usable weightings the draw yields an empty name, which is stored as
        // CurrentPreset as well.
        var selected = SelectWeightedRandomPreset();
        _globalValues.CurrentPreset = selected;
        return GetPresetByName(selected);
    }

    private Dictionary<string, JsonElement> GetPresetByName(string name)
    {
        var doc = _configStore.Presets;
        if (doc == null)
            return new Dictionary<string, JsonElement>();

        var root = doc.RootElement;
        if (
            MoarJson.TryGetPropertyCaseInsensitive(root, name, out var preset)
            && preset.ValueKind == JsonValueKind.Object
        )
        {
            // Values are cloned so the returned layer stays usable independently of the presets
            // document.
            var dict = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in preset.EnumerateObject())
                dict[p.Name] = p.Value.Clone();
            return dict;
        }
        // A missing name or a non-object entry gives an empty layer.
        return new Dictionary<string, JsonElement>();
    }

    private string SelectWeightedRandomPreset()
    {
        var doc = _configStore.PresetWeightings;
        if (doc == null)
            return string.Empty;

        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            return string.Empty;

        // Each name is added once per unit of weight, so weights {a: 2, b: 1} give [a, a, b] and a
        // is drawn with chance 2/3. Zero, negative or non-integer weights add nothing.
        var names = new List<string>();
        foreach (var p in root.EnumerateObject())
        {
            if (p.Value.TryGetInt32(out var w))
            {
                for (var i = 0; i < w; i++)
                    names.Add(p.Name);
            }
        }

        if (names.Count == 0)
            return string.Empty;

        return names[Random.Shared.Next(names.Count)];
    }

    public List<(string Title, string Value)> GetPresetList()
    {
        // Entries keep the weightings document's order, each paired as display title and raw key.
        // Random and Custom are always appended last, even when the document is absent.
        var result = new List<(string, string)>();
        var doc = _configStore.PresetWeightings;
        if (doc != null && doc.RootElement.ValueKind == JsonValueKind.Object)
        {
            foreach (var p in doc.RootElement.EnumerateObject())
                result.Add((KebabToTitle(p.Name), p.Name));
        }

        result.Add(("Random", "random"));
        result.Add(("Custom", "custom"));
        return result;
    }

    public void CheckPresetLogic()
    {
        var presets = _configStore.Presets;
        var weightings = _configStore.PresetWeightings;
        var config = _configStore.Config;
        // Validation needs all three documents; if any is missing it returns without logging.
        if (presets == null || weightings == null || config == null)
            return;

        var presetsRoot = presets.RootElement;
        var weightingsRoot = weightings.RootElement;
        var configRoot = config.RootElement;

        // First pass: every weighted name must have an entry in the presets document.
        if (weightingsRoot.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in weightingsRoot.EnumerateObject())
            {
                if (!MoarJson.TryGetPropertyCaseInsensitive(presetsRoot, prop.Name, out _))
                {
                    _logger.Error(
                        $"MOAR: No preset found in PresetWeightings.json for preset \"{prop.Name}\" in Presets.json"
                    );
                }
            }
        }

        // Second pass: every key inside each object-valued preset must exist in the config.
        // Non-object presets are skipped.
        if (presetsRoot.ValueKind == JsonValueKind.Object)
        {
            foreach (var preset in presetsRoot.EnumerateObject())
            {
                var presetObj = preset.Value;
                if (presetObj.ValueKind != JsonValueKind.Object)
                    continue;

                foreach (var key in presetObj.EnumerateObject())
                {
                    if (!MoarJson.TryGetPropertyCaseInsensitive(configRoot, key.Name, out _))
                    {
                        _logger.Error(
                            $"MOAR: No associated key found in config.json called \"{key.Name}\" for preset \"{preset.Name}\" in Presets.json"
                        );
                    }
                }
            }
        }
    }

    /// <summary>API value (kebab-case) to display title, e.g. "one-bet-2-0" → "One Bet 2 0".</summary>
    public static string KebabToTitle(string str)
    {
        // Each dash-separated word gets its first character upper-cased and keeps the rest, so
        // "quiet-raids" becomes "Quiet Raids". Empty segments, as in "a--b", stay empty and leave
        // a double space.
        return string.Join(
            " ",
            str.Split('-').Select(w => w.Length > 0 ? char.ToUpper(w[0]) + w[1..] : w)
        );
    }
}
