/*
 * Reads values from JsonElement trees by dotted, case-insensitive paths and converts them to bool,
 * int, double or string. Each reader falls back to a default when the path is missing or the value
 * has the wrong kind. MergeConfigs flattens a base object and its overrides into one
 * case-insensitive dictionary of top-level values, and GetValue reads typed values back out of
 * such a dictionary.
 */
using System.Text.Json;

namespace Moar.Server;

public static class MoarJson
{
    /// <summary>
    /// Splits the path on dots and drops empty or whitespace segments, so "a..b" acts like "a.b"
    /// and an empty path returns root with true. Each segment must name an object property, and
    /// array indexes are not followed, so "list.0" fails.
    /// </summary>
    public static bool TryGetElement(JsonElement root, string path, out JsonElement element)
    {
        element = root;

        var parts = path.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var part in parts)
        {
            if (!TryGetPropertyCaseInsensitive(element, part, out var next))
            {
                return false;
            }

            element = next;
        }

        return true;
    }

    /// <summary>
    /// Only JSON true and false count, so a string "true" or a number returns defaultValue.
    /// </summary>
    public static bool GetBool(JsonElement root, string path, bool defaultValue = false)
    {
        if (!TryGetElement(root, path, out var element))
            return defaultValue;

        return element.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => defaultValue
        };
    }

    /// <summary>
    /// Accepts a number that fits in Int32 or a string holding one, such as 5 or "5", while 3.5 or
    /// 1e10 fall back to defaultValue.
    /// </summary>
    public static int GetInt(JsonElement root, string path, int defaultValue = 0)
    {
        if (!TryGetElement(root, path, out var element))
            return defaultValue;

        return element.ValueKind switch
        {
            JsonValueKind.Number when element.TryGetInt32(out var i) => i,
            JsonValueKind.String when int.TryParse(element.GetString(), out var i) => i,
            _ => defaultValue
        };
    }

    public static double GetDouble(JsonElement root, string path, double defaultValue = 0)
    {
        if (!TryGetElement(root, path, out var element))
            return defaultValue;

        return element.ValueKind switch
        {
            JsonValueKind.Number when element.TryGetDouble(out var d) => d,
            JsonValueKind.String when double.TryParse(element.GetString(), out var d) => d,
            _ => defaultValue
        };
    }

    /// <summary>
    /// A value that is not a string comes back as its JSON text, so 42 gives "42".
    /// </summary>
    public static string? GetString(JsonElement root, string path)
    {
        if (!TryGetElement(root, path, out var element))
            return null;

        return element.ValueKind == JsonValueKind.String ? element.GetString() : element.ToString();
    }

    public static JsonElement? GetElement(JsonElement root, string path)
        => TryGetElement(root, path, out var element) ? element : null;

    /// <summary>
    /// Scans properties in document order and returns the first case-insensitive match, so with
    /// keys "Foo" and "foo" the earlier one wins. Any element that is not an object returns false.
    /// </summary>
    public static bool TryGetPropertyCaseInsensitive(JsonElement element, string name, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in element.EnumerateObject())
            {
                if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = prop.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// The merge is shallow, so an override replaces the whole top-level value. A base of
    /// {"a":{"x":1,"y":2}} with an override of a={"x":5} leaves a as {"x":5}, with no y.
    /// </summary>
    public static Dictionary<string, JsonElement> MergeConfigs(JsonElement baseConfig, Dictionary<string, JsonElement>? overrides)
    {
        var merged = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);

        if (baseConfig.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in baseConfig.EnumerateObject())
            {
                merged[prop.Name] = prop.Value;
            }
        }

        if (overrides != null)
        {
            foreach (var (key, value) in overrides)
            {
                merged[key] = value;
            }
        }

        return merged;
    }

    /// <summary>
    /// For bool, any element other than JSON true gives false rather than defaultValue. A failed
    /// number check falls through to Deserialize, and a wrong kind throws; in both cases the catch
    /// returns defaultValue, so GetValue(config, "n", 0) on 3.5 returns 0.
    /// </summary>
    public static T GetValue<T>(Dictionary<string, JsonElement> config, string key, T defaultValue)
    {
        if (!config.TryGetValue(key, out var el))
            return defaultValue;

        try
        {
            if (typeof(T) == typeof(bool))
                return (T)(object)(el.ValueKind == JsonValueKind.True);

            if (typeof(T) == typeof(int) && el.TryGetInt32(out var i))
                return (T)(object)i;

            if (typeof(T) == typeof(double) && el.TryGetDouble(out var d))
                return (T)(object)d;

            if (typeof(T) == typeof(string))
                return (T)(object)(el.GetString() ?? defaultValue?.ToString() ?? string.Empty);

            return JsonSerializer.Deserialize<T>(el.GetRawText()) ?? defaultValue;
        }
        catch
        {
            return defaultValue;
        }
    }
}
