/*
 * Tests the nearby-storage feature in a started test game. Each test spawns chests at set
 * distances, runs the game for a second, then places a wood wall, crafts a torch or reads the
 * wall's requirement text. The wall costs 2 Wood, so the chest and inventory counts before and
 * after each action show which stock was counted and which was spent. The config text passed to
 * TestGame.Start switches options per test.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class NearbyStorageTests
{
    private static Piece Wall { get { return ZNetScene.instance.GetPrefab("wood_wall").GetComponent<Piece>(); } }

    /// <summary>
    /// Counts placed walls by the "(Clone)" suffix Unity gives instantiated objects, so the prefab
    /// itself is not counted.
    /// </summary>
    private static int Walls { get { return Object.FindObjectsOfType<Piece>().Count(p => p.name == "wood_wall(Clone)"); } }

    /// <summary>
    /// Formats the wall's first requirement as "name have/need", for example "Wood 14/2".
    /// </summary>
    private static string WallDisplay(Player player) { return InventoryGui.SetupRequirement(Wall.m_resources[0], player, 0); }

    private static bool Craft(Player player, string item)
    {
        InventoryGui.instance.m_selectedRecipe = ObjectDB.instance.m_recipes.First(r => r.m_item.name == item);
        InventoryGui.instance.m_craftAmount = 1;
        InventoryGui.instance.DoCrafting(player);
        // Success means exactly one of the item is now carried, which assumes the player held none
        // before.
        return TestGame.Count(player.GetInventory(), item) == 1;
    }

    [Fact]
    public void BuildingTakesWoodFromTheNearerChest()
    {
        Player player = TestGame.Start();
        Container near = TestGame.Chest(3f, 0f, "Wood", 3);
        Container far = TestGame.Chest(10f, 0f, "Wood", 10);
        // Runs the game for a second first, so the chests just spawned are in place before any
        // action.
        TestGame.Run(1f);

        Assert.True(player.PlacePiece(Wall, new Vector3(2f, 0f, 2f), Quaternion.identity));
        Assert.Equal(1, Walls);
        // The 2 Wood come only from the chest at 3 units, which drops from 3 to 1, while the one
        // at 10 keeps all 10.
        Assert.Equal(1, TestGame.Count(near.GetInventory(), "Wood"));
        Assert.Equal(10, TestGame.Count(far.GetInventory(), "Wood"));
    }

    [Fact]
    public void CraftingATorchTakesResinFromAChest()
    {
        Player player = TestGame.Start();
        TestGame.Give(player, "Wood", 1);
        Container chest = TestGame.Chest(3f, 0f, "Resin", 5);
        TestGame.Run(1f);

        Assert.True(Craft(player, "Torch"));
        // The torch uses the player's 1 Wood and 2 Resin from the chest, leaving 5 - 2 = 3.
        Assert.Equal(3, TestGame.Count(chest.GetInventory(), "Resin"));
        Assert.Equal(0, TestGame.Count(player.GetInventory(), "Wood") + TestGame.Count(player.GetInventory(), "Resin"));
    }

    [Theory]
    [InlineData("", "Wood 14/2")]
    [InlineData("[NearbyStorage]\nShowHaveNeedCounts = false", "Wood 1/2")]
    public void RequirementDisplayCountsChestStockWhenShown(string cfg, string shown)
    {
        Player player = TestGame.Start(cfg);
        TestGame.Give(player, "Wood", 1);
        TestGame.Chest(3f, 0f, "Wood", 3);
        TestGame.Chest(10f, 0f, "Wood", 10);
        TestGame.Run(1f);

        Assert.Equal(shown, WallDisplay(player));
    }

    [Fact]
    public void ThePlayersOwnStockGoesFirst()
    {
        Player player = TestGame.Start();
        TestGame.Give(player, "Wood", 1);
        Container near = TestGame.Chest(3f, 0f, "Wood", 3);
        TestGame.Run(1f);

        Assert.True(player.PlacePiece(Wall, new Vector3(2f, 0f, 2f), Quaternion.identity));
        Assert.Equal(0, TestGame.Count(player.GetInventory(), "Wood"));
        // Carried Wood is spent first, so the chest gives only the second unit: the player goes
        // from 1 to 0 and the chest from 3 to 2.
        Assert.Equal(2, TestGame.Count(near.GetInventory(), "Wood"));
    }

    [Theory]
    [InlineData("beyond radius")]
    [InlineData("in use")]
    [InlineData("private")]
    [InlineData("too little")]
    public void ChestsOutOfReachOrShortAreNeitherCountedNorUsed(string case_)
    {
        Player player = TestGame.Start();
        // Each case changes one condition: 21 units away, held open, created by another player ID,
        // or holding 1 Wood instead of 10.
        Container chest = TestGame.Chest(case_ == "beyond radius" ? 21f : 3f, 0f, "Wood", case_ == "too little" ? 1 : 10);
        if (case_ == "in use") chest.SetInUse(true);
        if (case_ == "private")
        {
            chest.m_privacy = Container.PrivacySetting.Private;
            chest.GetComponent<Piece>().SetCreator(player.GetPlayerID() + 1);
        }
        TestGame.Run(1f);
        int stock = TestGame.Count(chest.GetInventory(), "Wood");

        Assert.False(player.PlacePiece(Wall, new Vector3(2f, 0f, 2f), Quaternion.identity));
        Assert.Equal(0, Walls);
        Assert.Equal(stock, TestGame.Count(chest.GetInventory(), "Wood"));
        // A chest that is too short still appears in the count, but placement fails and takes
        // nothing from it.
        Assert.Equal(case_ == "too little" ? "Wood 1/2" : "Wood 0/2", WallDisplay(player));
    }

    [Fact]
    public void BuildFromChestsOffLeavesCraftingFromChests()
    {
        Player player = TestGame.Start("[NearbyStorage]\nBuildFromChests = false");
        Container chest = TestGame.Chest(3f, 0f, "Wood", 10);
        TestGame.Chest(4f, 0f, "Resin", 2);
        TestGame.Run(1f);

        Assert.False(player.PlacePiece(Wall, new Vector3(2f, 0f, 2f), Quaternion.identity));
        Assert.Equal(10, TestGame.Count(chest.GetInventory(), "Wood"));
        Assert.True(Craft(player, "Torch"));
        // Building is refused, yet the torch still takes 1 Wood from the chest (10 to 9) and its
        // Resin from the second chest.
        Assert.Equal(9, TestGame.Count(chest.GetInventory(), "Wood"));
    }

    [Theory]
    [InlineData("[General]\nEnabled = false")]
    [InlineData("[NearbyStorage]\nEnabled = false")]
    public void SwitchedOffTheGameUsesTheInventoryOnly(string cfg)
    {
        Player player = TestGame.Start(cfg);
        TestGame.Give(player, "Wood", 1);
        TestGame.Chest(3f, 0f, "Wood", 10);
        TestGame.Chest(4f, 0f, "Resin", 2);
        TestGame.Run(1f);

        // Either Enabled switch limits the display to the carried 1 Wood and makes both actions
        // fail, so the Wood is kept.
        Assert.Equal("Wood 1/2", WallDisplay(player));
        Assert.False(player.PlacePiece(Wall, new Vector3(2f, 0f, 2f), Quaternion.identity));
        Assert.False(Craft(player, "Torch"));
        Assert.Equal(1, TestGame.Count(player.GetInventory(), "Wood"));
    }
}
