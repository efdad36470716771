/*
 * Tests for two features: pressing F6 moves carried items into nearby chests that already hold the
 * same item, and using a fire when the player carries no wood takes the wood from a nearby chest.
 * Each test starts a fresh game with TestGame, sets up chests and pieces at known distances from
 * the player at the origin, and runs one second before acting. It then checks item counts in the
 * chests and the player's inventory, and the last message shown to the player.
 */
using UnityEngine;
using Xunit;

public class AutoSortAndFuelTests
{
    /// <summary>
    /// PressKey only queues the key, so it reads as down in the frame after; the Run call is what
    /// produces that frame.
    /// </summary>
    private static void PressF6()
    {
        Input.PressKey(KeyCode.F6);
        TestGame.Run(1f);
    }

    [Fact]
    public void F6MovesWoodIntoTheChestThatHoldsWood()
    {
        Player player = TestGame.Start();
        TestGame.Give(player, "Wood", 7);
        // The stone chest is nearer (2 m) than the wood chest (3 m), so this checks that the
        // matching chest wins over the closer one: 1 + 7 = 8 wood ends up in it.
        Container wood = TestGame.Chest(3f, 0f, "Wood", 1);
        Container stone = TestGame.Chest(2f, 0f, "Stone", 1);
        TestGame.Run(1f);

        PressF6();
        Assert.Equal(8, TestGame.Count(wood.GetInventory(), "Wood"));
        Assert.Equal(0, TestGame.Count(stone.GetInventory(), "Wood"));
        Assert.Empty(player.GetInventory().GetAllItems());
        Assert.Equal("Auto Sort: moved 7 items", player.LastMessage);
    }

    [Fact]
    public void HotbarEquippedAndEatenItemsStayWithThePlayer()
    {
        Player player = TestGame.Start();
        Inventory inventory = player.GetInventory();
        // Each of the three stacks is kept for its own reason: the stack at 0, 0 stands for the
        // hotbar, the second is equipped and the third is listed as eaten food, so all 2 + 3 + 4 =
        // 9 wood must stay.
        inventory.AddItem(TestGame.Item("Wood", 2), 2, 0, 0);
        inventory.AddItem(TestGame.Item("Wood", 3), 3, 0, 1);
        inventory.AddItem(TestGame.Item("Wood", 4), 4, 1, 1);
        inventory.GetAllItems()[1].m_equipped = true;
        player.m_foods.Add(new Player.Food { m_item = inventory.GetAllItems()[2] });
        TestGame.Chest(3f, 0f, "Wood", 1);
        TestGame.Run(1f);

        PressF6();
        Assert.Equal(9, TestGame.Count(inventory, "Wood"));
        Assert.Equal("Auto Sort: nothing matched nearby chests", player.LastMessage);
    }

    [Fact]
    public void NearestMatchingChestFirstAndWhatFitsNowhereStays()
    {
        Player player = TestGame.Start();
        TestGame.Give(player, "Wood", 10);
        // 450 stone is nine full stacks of 50, there to leave the chest no room for a new wood
        // stack, so only the 45-wood stack can take more.
        Container near = TestGame.Chest(3f, 0f, "Stone", 450);
        Assert.True(near.GetInventory().AddItem(TestGame.Item("Wood", 45)));
        Container empty = TestGame.Chest(4f, 0f);
        Container far = TestGame.Chest(6f, 0f, "Stone", 450);
        Assert.True(far.GetInventory().AddItem(TestGame.Item("Wood", 48)));
        TestGame.Run(1f);

        // Ten wood splits as 5 into the near chest (45 to 50), then 2 into the far one (48 to 50),
        // and 3 stay with the player; the empty chest at 4 m holds no wood, so it gets nothing
        // although it is closer than the far one.
        PressF6();
        Assert.Equal(50, TestGame.Count(near.GetInventory(), "Wood"));
        Assert.Equal(50, TestGame.Count(far.GetInventory(), "Wood"));
        Assert.Empty(empty.GetInventory().GetAllItems());
        Assert.Equal(3, TestGame.Count(player.GetInventory(), "Wood"));
    }

    [Theory]
    [InlineData("", 30f, "Auto Sort: no nearby containers")]
    [InlineData("[NearbyStorage]\nAutoSort = false", 3f, null)]
    public void NoChestInReachOrAutoSortOffMovesNothing(string cfg, float chestX, string message)
    {
        Player player = TestGame.Start(cfg);
        TestGame.Give(player, "Wood", 5);
        Container chest = TestGame.Chest(chestX, 0f, "Wood", 1);
        TestGame.Run(1f);

        PressF6();
        Assert.Equal(1, TestGame.Count(chest.GetInventory(), "Wood"));
        Assert.Equal(5, TestGame.Count(player.GetInventory(), "Wood"));
        Assert.Equal(message, player.LastMessage);
    }

    [Fact]
    public void UsingAFireWithoutWoodTakesOneFromAChest()
    {
        Player player = TestGame.Start();
        Container chest = TestGame.Chest(3f, 0f, "Wood", 4);
        Fireplace fire = TestGame.Place("fire_pit", 2f, 0f).GetComponent<Fireplace>();
        TestGame.Run(1f);

        // The player carries no wood, so the single unit of fuel must come from the chest, which
        // drops from 4 to 3.
        Assert.True(fire.Interact(player, false, false));
        Assert.Equal(1f, fire.GetFuel());
        Assert.Equal(3, TestGame.Count(chest.GetInventory(), "Wood"));
        Assert.Empty(player.GetInventory().GetAllItems());
    }

    [Theory]
    [InlineData("own fuel", 2, 1, 4, "Added Wood to the fire")]
    [InlineData("no fuel anywhere", 0, 0, 0, "You have no Wood")]
    [InlineData("inventory full", 0, 0, 4, "You have no Wood")]
    [InlineData("fire full", 0, 0, 4, "The fire is full")]
    public void FireFuelRules(string case_, int carried, int added, int inChest, string message)
    {
        Player player = TestGame.Start();
        if (carried > 0) TestGame.Give(player, "Wood", carried);
        // 32 stacks of 50 stone fill the player's inventory, and the expected result is that the
        // chest's wood is left alone and the no-wood message is shown.
        if (case_ == "inventory full") Assert.True(player.GetInventory().AddItem(TestGame.Item("Stone", 32 * 50)));
        Container chest = TestGame.Chest(3f, 0f, inChest > 0 ? "Wood" : null, inChest);
        Fireplace fire = TestGame.Place("fire_pit", 2f, 0f).GetComponent<Fireplace>();
        float before = case_ == "fire full" ? fire.m_maxFuel : 0f;
        // The fuel level is written straight into the fire's ZDO, so "fire full" starts at
        // m_maxFuel and the other cases start at 0.
        fire.GetComponent<ZNetView>().GetZDO().Set("fuel", before);
        TestGame.Run(1f);

        // Interact is expected to return true only when a unit of wood went in; in the full, empty
        // and blocked cases the fuel stays at its start value.
        Assert.Equal(added > 0, fire.Interact(player, false, false));
        Assert.Equal(before + added, fire.GetFuel());
        Assert.Equal(inChest, TestGame.Count(chest.GetInventory(), "Wood"));
        Assert.Equal(carried - added, TestGame.Count(player.GetInventory(), "Wood"));
        Assert.Equal(message, player.LastMessage);
    }
}
