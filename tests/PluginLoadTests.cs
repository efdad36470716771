/*
 * Checks that a Radius line in the config reaches the plugin settings and that GetNearbyContainers
 * returns only registered chests within it: with radius 5, the chest at 3 is returned and the one
 * at 8 is not.
 */
using HeimLifeTweaks;
using Xunit;
using Object = UnityEngine.Object;

public class PluginLoadTests
{
    [Fact]
    public void LoaderAppliesTheCfgAndRegistersChestsPlacedAfterwards()
    {
        Player player = TestGame.Start("[NearbyStorage]\nRadius = 5\n");
        Container near = TestGame.Chest(3f, 0f);
        Container far = TestGame.Chest(8f, 0f);
        TestGame.Run(1f);

        Assert.Equal(5f, HeimLifeTweaksPlugin.StorageRadius.Value);
        Assert.True(HeimLifeTweaksPlugin.BuildFromChestsEnabled.Value);
        Assert.Contains(near, NearbyStorage.RegisteredContainers);
        Assert.Equal(new[] { near }, NearbyStorage.GetNearbyContainers(player.transform.position));

        Object.DestroyImmediate(far.gameObject);
        TestGame.Chest(-3f, 0f);
        Assert.DoesNotContain(far, NearbyStorage.RegisteredContainers);
    }
}
