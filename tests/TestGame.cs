// Starts the stand-in game with the plug-in for one test, as the example host does: the loader
// reads the test's .cfg and wakes the plug-in, then the world is built and frames run.
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using HeimLifeTweaks;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class TestGame
{
    /// <summary>
    /// Ends the last test's world (its scene objects and patches; time runs on, as in one game
    /// session) and starts a new one with the given .cfg text.
    /// </summary>
    internal static Player Start(string cfg = "")
    {
        foreach (GameObject root in Object.FindObjectsOfType<GameObject>().Where(g => g.transform.parent == null))
            Object.DestroyImmediate(root);
        new Harmony(HeimLifeTweaksPlugin.PluginGuid).UnpatchAll(HeimLifeTweaksPlugin.PluginGuid);
        string folder = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, HeimLifeTweaksPlugin.PluginGuid + ".cfg"), cfg);
        Chainloader.LoadPlugins(typeof(HeimLifeTweaksPlugin).Assembly.Location);
        UnityEngine.Random.InitState(1);
        Player player = StandInWorld.Create();
        Run(3f);
        return player;
    }

    internal static void Run(float seconds)
    {
        for (float t = 0f; t < seconds; t += 0.5f) PlayerLoop.RunFrame(0.5f);
    }

    internal static ItemDrop.ItemData Item(string prefab, int count)
    {
        ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = count;
        return item;
    }

    /// <summary>Gives the player items outside the hotbar row.</summary>
    internal static void Give(Player player, string prefab, int count)
    {
        Assert.True(player.GetInventory().AddItem(Item(prefab, count), count, player.GetInventory().GetAllItems().Count, 1));
    }

    internal static Container Chest(float x, float z, string prefab = null, int count = 0)
    {
        Container chest = Place("piece_chest_wood", x, z).GetComponent<Container>();
        if (prefab != null) Assert.True(chest.GetInventory().AddItem(Item(prefab, count)));
        return chest;
    }

    internal static GameObject Place(string prefab, float x, float z)
    {
        return Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(x, 0f, z), Quaternion.identity);
    }

    internal static int Count(Inventory inventory, string prefab)
    {
        return inventory.GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);
    }
}
