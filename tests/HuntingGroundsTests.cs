/*
 * Tests for hunting-ground spawners: build pieces added to the hammer that cost a trophy plus wood
 * and stone, and that, once placed, turn into a wooden chest marked with a species and then spawn
 * that creature around it. PlaceDeerMarker gives the player exactly the deer cost and places the
 * piece at MarkerAt, and most tests then run the game for some seconds and count the spawned
 * animals. The settings come from config text passed to TestGame.Start, and the tests cover spawn
 * radius, cap, minimum interval, player range, water, reload and switching the feature off.
 */
using System.Linq;
using HeimLifeTweaks;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class HuntingGroundsTests
{
    private static readonly Vector3 MarkerAt = new Vector3(10f, 0f, 10f);

    /// <summary>
    /// All Characters found in the scene except the player, which here means the spawned creatures;
    /// prefabs are assets, so FindObjectsOfType never returns them.
    /// </summary>
    private static Character[] Animals { get { return Object.FindObjectsOfType<Character>().Where(c => !(c is Player)).ToArray(); } }

    private static string Cost(GameObject piece)
    {
        // Gives text such as "1 TrophyDeer + 10 Wood + 10 Stone"; r.m_resItem.name is the name of
        // the item's prefab object, because a component's name is its GameObject's name.
        return string.Join(" + ", piece.GetComponent<Piece>().m_resources.Select(r => r.m_amount + " " + r.m_resItem.name));
    }

    /// <summary>The player, with the Deer spawner's cost, places one at MarkerAt.</summary>
    private static Player PlaceDeerMarker(string cfg)
    {
        Player player = TestGame.Start(cfg);
        TestGame.Give(player, "TrophyDeer", 1);
        TestGame.Give(player, "Wood", 10);
        TestGame.Give(player, "Stone", 10);
        GameObject spawner = player.m_buildPieces.m_pieces.First(p => p.name == HuntingGrounds.DeerSpawnerPrefabName);
        player.PlacePiece(spawner.GetComponent<Piece>(), MarkerAt, Quaternion.identity);
        return player;
    }

    [Fact]
    public void HammerHoldsTheSpawnerPiecesWithTheirCosts()
    {
        Player player = TestGame.Start();
        string[] pieces = player.m_buildPieces.m_pieces.Where(p => p.name.StartsWith("heim_hunting_")).Select(p => p.name + ": " + Cost(p)).ToArray();

        // The ghost spawner lists no trophy cost, and StandInWorld defines no ghost trophy item;
        // the order of this array is part of what is checked.
        Assert.Equal(new[]
        {
            "heim_hunting_deer_spawner: 1 TrophyDeer + 10 Wood + 10 Stone",
            "heim_hunting_boar_spawner: 1 TrophyBoar + 10 Wood + 10 Stone",
            "heim_hunting_neck_spawner: 1 TrophyNeck + 10 Wood + 10 Stone",
            "heim_hunting_swamp_leech_spawner: 1 TrophyLeech + 10 Wood + 10 Stone",
            "heim_hunting_blackforest_ghost_spawner: 10 Wood + 10 Stone",
            "heim_hunting_blackforest_greydwarf_spawner: 1 TrophyGreydwarf + 10 Wood + 10 Stone",
        }, pieces);
    }

    [Fact]
    public void PlacingADeerSpawnerStampsANewChestAndTakesTheCost()
    {
        Player player = PlaceDeerMarker("");

        HuntingGroundSpawner marker = Object.FindObjectsOfType<HuntingGroundSpawner>().Single();
        Assert.Equal("Deer", marker.GetComponent<ZNetView>().GetZDO().GetString("HeimHuntingSpecies"));
        // The placed marker is an instance of the plain chest prefab rather than of the spawner
        // piece, and the species is kept in its ZDO under HeimHuntingSpecies.
        Assert.Equal("piece_chest_wood", marker.GetComponent<ZNetView>().GetPrefabName());
        Assert.False(marker.GetComponent<Container>().enabled);
        Assert.NotNull(marker.transform.Find("HeimHuntingBarrelVisual"));
        Assert.NotNull(marker.transform.Find("TrophyDeer_HuntingGroundVisual"));
        // The cost taken is exactly what PlaceDeerMarker gave (one trophy, 10 wood, 10 stone), so
        // nothing may be left over.
        Assert.Empty(player.GetInventory().GetAllItems());
    }

    [Fact]
    public void MarkerSpawnsDeerWithinSpawnRadiusUpToDeerCap()
    {
        PlaceDeerMarker("[HuntingGrounds]\nSpawnInterval = 5\nDeerCap = 3\nSpawnRadius = 12");
        // Sixty seconds at one spawn per 5 s allows up to 12 spawns, so only DeerCap = 3 can
        // explain exactly three deer.
        TestGame.Run(60f);

        Assert.Equal(3, Animals.Length);
        Assert.All(Animals, deer => Assert.Equal("Deer", deer.GetComponent<ZNetView>().GetPrefabName()));
        // Every deer has to lie between about 5 m and the 12 m SpawnRadius from the marker; the
        // extra 0.1 m on each side allows for float rounding.
        Assert.All(Animals, deer => Assert.InRange((deer.transform.position - MarkerAt).magnitude, 4.9f, 12.1f));
    }

    [Fact]
    public void AfterAReloadTheMarkerIsFoundAgainAndKeepsSpawning()
    {
        PlaceDeerMarker("[HuntingGrounds]\nSpawnInterval = 5\nDeerCap = 4");
        TestGame.Run(7f);
        int before = Animals.Length;
        // The reload has to find the marker again from its ZDO species and keep spawning it, with
        // the chest's Container still switched off, until the total reaches DeerCap = 4.
        ZNetScene.instance.LoadWorld();
        TestGame.Run(40f);

        HuntingGroundSpawner marker = Object.FindObjectsOfType<HuntingGroundSpawner>().Single();
        Assert.Equal("Deer", marker.Species);
        Assert.False(marker.GetComponent<Container>().enabled);
        // Seven seconds at a 5 s interval allows one or two spawns, depending on whether the first
        // comes at once.
        Assert.InRange(before, 1, 2);
        Assert.Equal(4, Animals.Length);
    }

    [Theory]
    [InlineData("trophy nowhere")]
    [InlineData("trophy only in a nearby chest")]
    public void WithoutTheTrophyNothingIsPlacedAndNothingTaken(string case_)
    {
        Player player = TestGame.Start();
        Container chest = case_ == "trophy nowhere" ? null : TestGame.Chest(3f, 3f, "TrophyDeer", 1);
        TestGame.Give(player, "Wood", 10);
        TestGame.Give(player, "Stone", 10);
        GameObject spawner = player.m_buildPieces.m_pieces.First(p => p.name == HuntingGrounds.DeerSpawnerPrefabName);

        // Placement must fail when the trophy is only in a nearby chest, and the Container count
        // staying the same shows that no marker chest was created.
        Assert.False(player.PlacePiece(spawner.GetComponent<Piece>(), MarkerAt, Quaternion.identity));
        Assert.Empty(Object.FindObjectsOfType<HuntingGroundSpawner>());
        Assert.Equal(chest == null ? 0 : 1, Object.FindObjectsOfType<Container>().Length);
        Assert.Equal(10, TestGame.Count(player.GetInventory(), "Wood"));
        Assert.Equal(10, TestGame.Count(player.GetInventory(), "Stone"));
        if (chest != null) Assert.Equal(1, TestGame.Count(chest.GetInventory(), "TrophyDeer"));
    }

    [Theory]
    [InlineData("player beyond range")]
    [InlineData("ground under water")]
    public void NoSpawnFarFromThePlayerOrUnderWater(string case_)
    {
        Player player = PlaceDeerMarker("[HuntingGrounds]\nSpawnInterval = 5\nPlayerRange = 50");
        // At x = 70 the player is 60 m from the marker, beyond the 50 m PlayerRange; in the other
        // case the water level of 5 lies above ground height 0.
        if (case_ == "player beyond range") player.transform.position = new Vector3(70f, 0f, 10f);
        else ZoneSystem.instance.m_waterLevel = 5f;
        TestGame.Run(30f);

        Assert.Empty(Animals);
    }

    [Fact]
    public void AnIntervalBelowFiveSecondsActsAsFive()
    {
        PlaceDeerMarker("[HuntingGrounds]\nSpawnInterval = 1\nDeerCap = 20");
        TestGame.Run(20f);

        // The 1 s setting acts as 5 s, so 20 s gives three or four spawns rather than about
        // twenty; the cap of 20 is set high enough not to limit them.
        Assert.InRange(Animals.Length, 3, 4);
    }

    [Theory]
    [InlineData("[General]\nEnabled = false")]
    [InlineData("[HuntingGrounds]\nEnabled = false")]
    public void SwitchedOffNoPiecesAndNoSpawning(string cfg)
    {
        Player player = TestGame.Start(cfg);
        // A plain chest is given the species key by hand, so the test also checks that an existing
        // marker does not spawn while the feature is off.
        TestGame.Place("piece_chest_wood", 10f, 10f).GetComponent<ZNetView>().GetZDO().Set("HeimHuntingSpecies", "Deer");
        TestGame.Run(30f);

        Assert.DoesNotContain(player.m_buildPieces.m_pieces, p => p.name.StartsWith("heim_hunting_"));
        Assert.Empty(Animals);
    }
}
