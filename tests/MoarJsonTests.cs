/*
 * Checks MoarJson's dotted-path readers. Path parts match keys whatever their case, and a numeric
 * string is read as a number. A missing key, a fractional number read as an int, or text that is
 * not a number or bool each give 0 or false.
 */
using System.Text.Json;
using Moar.Server;

namespace Moar.Server.Tests;

public class MoarJsonTests
{
    private static JsonElement Parse(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public void ReadersFallBackToTheirDefaultsWhenAValueIsMissingOrOfTheWrongKind()
    {
        var root = Parse("""{"map": {"Count": 3, "ratio": "0.5", "on": true, "half": 2.5, "text": "yes"}}""");

        Assert.Equal(3, MoarJson.GetInt(root, "MAP.count"));
        Assert.Equal(0.5, MoarJson.GetDouble(root, "map.ratio"));
        Assert.True(MoarJson.GetBool(root, "map.on"));

        Assert.Equal(0, MoarJson.GetInt(root, "map.missing"));
        Assert.Equal(0, MoarJson.GetInt(root, "map.half"));
        Assert.Equal(0d, MoarJson.GetDouble(root, "map.text"));
        Assert.False(MoarJson.GetBool(root, "map.text"));
        // A default JsonElement, which has no document behind it, also gives 0.
        Assert.Equal(0d, MoarJson.GetDouble(default, "x"));
    }
}
