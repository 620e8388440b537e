/*
 * Checks that MoarReflection finds a property by its name whatever the case and writes a list of
 * objects into it. The property can be an ISet, a HashSet or an int array; a set keeps one copy of
 * the repeated "pve", and the double 3.0 becomes the int 3.
 */
namespace Moar.Server.Tests;

/// <summary>
/// The property writes that the wave and spawn building rest on.
/// </summary>
public class MoarReflectionTests
{
    private sealed class Target
    {
        public ISet<string> Modes { get; set; } = new HashSet<string>();
        public HashSet<string> Tags { get; set; } = [];
        public int[] Counts { get; set; } = [];
    }

    [Fact]
    public void ListsAreWrittenToSetAndArrayProperties()
    {
        var target = new Target();
        List<object?> items = ["regular", "pve", "pve"];

        Assert.True(MoarReflection.SetListProperty(target, "modes", items));
        Assert.True(MoarReflection.TrySetPropertyValue(target, "tags", items));
        Assert.True(MoarReflection.TrySetPropertyValue(target, "counts", new List<object?> { 2, 3.0 }));

        // Order() is needed because a set's order is not fixed.
        Assert.Equal(["pve", "regular"], target.Modes.Order());
        Assert.Equal(["pve", "regular"], target.Tags.Order());
        Assert.Equal([2, 3], target.Counts);
    }
}
