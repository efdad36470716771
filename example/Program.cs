// The example host: does the game's part for the plug-in. It loads the plug-in as BepInEx does,
// builds the stand-in world, runs frames, and turns each typed line into the player's action.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Holds the session between commands: the one player made at start and the build piece chosen by
/// select. Every command except wait is followed by one second of frames (two frames of 0.5 s), so
/// the plug-in's per-frame work runs before the next line is read.
/// </summary>
public static class Program
{
    /// <summary>
    /// Length of one simulated frame, so Frames(1f) runs two frames and Frames(2f) runs four.
    /// </summary>
    private const float FrameSeconds = 0.5f;
    /// <summary>
    /// The keys are the only command words Main passes to Run. Dictionary's default comparer makes
    /// them case-sensitive, so "Give" is rejected. The values are printed as the command list at
    /// start and again after a bad argument. A key with no case in Run's switch would do nothing
    /// but advance a second.
    /// </summary>
    private static readonly Dictionary<string, string> Usage = new Dictionary<string, string>
    {
        { "give", "give ITEM COUNT [X Y]" }, { "chest", "chest X Z" }, { "put", "put N ITEM COUNT" },
        { "fire", "fire X Z" }, { "select", "select PIECE" }, { "build", "build X Z" },
        { "recipe", "recipe ITEM [AMOUNT]" }, { "craft", "craft" }, { "need", "need" }, { "key", "key KEY" },
        { "fuel", "fuel" }, { "move", "move X Z" }, { "wait", "wait SECONDS" }, { "reload", "reload" },
        { "inv", "inv" }, { "chests", "chests" }, { "pieces", "pieces" }, { "animals", "animals" },
    };
    /// <summary>
    /// Set once from StandInWorld.Create and used by every command.
    /// </summary>
    private static Player _player;
    /// <summary>
    /// Chosen by select and cleared by recipe. build then refuses, and need reports the recipe
    /// instead of a piece.
    /// </summary>
    private static Piece _piece;

    public static void Main()
    {
        Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "HeimLifeTweaks.dll"));
        _player = StandInWorld.Create();
        // One second of frames runs before the prompt, so start-up per-frame work is done before
        // the first command.
        Frames(1f);
        Console.WriteLine("Ready. Commands: " + string.Join(", ", Usage.Values));
        string line;
        // Reads until end of input, where ReadLine gives null, so a piped script ends the program
        // when it runs out.
        while ((line = Console.ReadLine()) != null)
        {
            // Empty entries are dropped, so repeated spaces are harmless. A blank line gives no
            // words and is skipped.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            if (!Usage.ContainsKey(words[0])) { Console.WriteLine("error: unknown command '" + words[0] + "'"); continue; }
            // A missing argument shows up as IndexOutOfRangeException from a[n], and a bad number
            // as FormatException. Unknown names (item, recipe, piece, chest number, key) raise
            // ArgumentException, whose message is printed ahead of the usage. Any other exception
            // is not caught here and leaves Main.
            try { Run(words); }
            catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is ArgumentException)
            {
                Console.WriteLine("error: " + (ex is ArgumentException ? ex.Message + "; " : "") + "usage: " + Usage[words[0]]);
            }
        }
    }

    private static void Run(string[] a)
    {
        Inventory inventory = _player.GetInventory();
        switch (a[0])
        {
            case "give":
                // Clone copies the template's item data, so setting m_stack does not change the
                // ObjectDB prefab.
                ItemDrop.ItemData item = Item(a[1]).Clone();
                item.m_stack = Int(a[2]);
                // With X and Y the amount must fit one slot: the slot must be empty, or hold the
                // same item and quality, and the total must stay within the item's max stack.
                // Without them the stack may spread over several slots. Either way it is added
                // whole or not at all.
                bool added = a.Length >= 5 ? inventory.AddItem(item, item.m_stack, Int(a[3]), Int(a[4])) : inventory.AddItem(item);
                Console.WriteLine(added ? "gave " + a[2] + " " + a[1] : "error: no room for that in the inventory");
                break;
            case "chest":
                // The number printed counts the enabled chests after this one is made, and is the
                // index that put and chests use.
                Object.Instantiate(Prefab("piece_chest_wood"), At(a[1], a[2]), Quaternion.identity);
                Console.WriteLine("chest " + Chests().Count);
                break;
            case "put":
                int number = Int(a[1]);
                List<Container> open = Chests();
                // Chests are numbered from 1, as chests lists them.
                if (number < 1 || number > open.Count) throw new ArgumentException("no chest " + number);
                ItemDrop.ItemData stack = Item(a[2]).Clone();
                stack.m_stack = Int(a[3]);
                Console.WriteLine(open[number - 1].GetInventory().AddItem(stack) ? "put " + a[3] + " " + a[2] + " into chest " + number : "error: the chest has no room");
                break;
            case "fire":
                Object.Instantiate(Prefab("fire_pit"), At(a[1], a[2]), Quaternion.identity);
                Console.WriteLine("fire at " + At(a[1], a[2]));
                break;
            case "select":
                PieceTable table = _player.m_buildPieces;
                // The match is case-insensitive on the prefab name. No match gives -1, which
                // GetSelectedPiece turns into null, and that raises the error below.
                table.m_selectedPiece = table.m_pieces.FindIndex(piece => piece.name.Equals(a[1], StringComparison.OrdinalIgnoreCase));
                _piece = table.GetSelectedPiece();
                if (_piece == null) throw new ArgumentException("no piece '" + a[1] + "' (see pieces)");
                Console.WriteLine("selected " + _piece.name + " (" + _piece.m_name + "), cost " + Cost(_piece.m_resources));
                break;
            case "build":
                if (_piece == null) throw new ArgumentException("select a piece first");
                // PlacePiece is false also when a patch placed the piece in the game's stead.
                int before = Object.FindObjectsOfType<ZNetView>().Length;
                _player.PlacePiece(_piece, At(a[1], a[2]), Quaternion.identity);
                Console.WriteLine(Object.FindObjectsOfType<ZNetView>().Length > before ? "placed " + _piece.name : "nothing placed");
                break;
            case "recipe":
                // The recipe is found by its item's prefab name, taking the first match
                // case-insensitively.
                Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_item.name.Equals(a[1], StringComparison.OrdinalIgnoreCase));
                if (recipe == null) throw new ArgumentException("no recipe for '" + a[1] + "'");
                InventoryGui.instance.m_selectedRecipe = recipe;
                InventoryGui.instance.m_craftAmount = a.Length > 2 ? Int(a[2]) : 1;
                // Clearing the piece makes need show this recipe, and makes build require a new
                // select.
                _piece = null;
                Console.WriteLine("recipe " + recipe.m_item.name + " x" + InventoryGui.instance.m_craftAmount + ", cost " + Cost(recipe.m_resources));
                break;
            case "craft":
                // DoCrafting reports its own outcome through the player's message.
                InventoryGui.instance.DoCrafting(_player);
                break;
            case "need":
                Recipe selected = InventoryGui.instance.m_selectedRecipe;
                if (_piece == null && selected == null) throw new ArgumentException("select a piece or a recipe first");
                // A piece is costed at quality 0 and a recipe at quality 1, and both give each
                // requirement's base amount. A recipe then multiplies by the craft amount. For
                // example, m_amount 2 with recipe X 3 prints have/6.
                foreach (Piece.Requirement requirement in _piece != null ? _piece.m_resources : selected.m_resources)
                    Console.WriteLine(_piece != null ? InventoryGui.SetupRequirement(requirement, _player, 0) : InventoryGui.SetupRequirement(requirement, _player, 1, InventoryGui.instance.m_craftAmount));
                break;
            case "key":
                // The parse ignores case. An unknown key name throws ArgumentException, which Main
                // reports with the usage.
                Input.PressKey(Enum.Parse<KeyCode>(a[1], true));
                break;
            case "fuel":
                // Picks the fire nearest the player by squared distance, so move changes which
                // fire is fed.
                Fireplace fire = Object.FindObjectsOfType<Fireplace>().OrderBy(f => (f.transform.position - _player.transform.position).sqrMagnitude).FirstOrDefault();
                if (fire == null) throw new ArgumentException("no fire (see fire X Z)");
                // Each fuel command tries to add one fuel item. The fire's own message says why
                // when it cannot.
                fire.Interact(_player, false, false);
                Console.WriteLine("fire fuel " + fire.GetFuel().ToString(CultureInfo.InvariantCulture) + "/" + fire.m_maxFuel.ToString(CultureInfo.InvariantCulture));
                break;
            case "move":
                _player.transform.position = At(a[1], a[2]);
                Console.WriteLine("player at " + _player.transform.position);
                break;
            case "wait":
                // Runs whole frames covering the time: wait 1.2 runs three frames, 1.5 s. The
                // method returns rather than breaks, so no extra second follows the wait.
                Frames(float.Parse(a[1], CultureInfo.InvariantCulture));
                Console.WriteLine("time " + Time.time.ToString("F1", CultureInfo.InvariantCulture));
                return;
            case "reload":
                ZNetScene.instance.LoadWorld();
                Console.WriteLine("world loaded again");
                break;
            case "inv":
                Console.WriteLine("player: " + Items(inventory));
                break;
            case "chests":
                List<Container> chests = Chests();
                for (int i = 0; i < chests.Count; i++)
                    Console.WriteLine("chest " + (i + 1) + " at " + chests[i].transform.position + ": " + Items(chests[i].GetInventory()));
                break;
            case "pieces":
                foreach (GameObject piece in _player.m_buildPieces.m_pieces)
                    Console.WriteLine(piece.name + " (" + piece.GetComponent<Piece>().m_name + "): " + Cost(piece.GetComponent<Piece>().m_resources));
                break;
            case "animals":
                // Every Character that is not the Player counts as an animal.
                Character[] animals = Object.FindObjectsOfType<Character>().Where(c => !(c is Player)).ToArray();
                foreach (Character animal in animals)
                    Console.WriteLine(animal.GetComponent<ZNetView>().GetPrefabName() + " level " + animal.GetLevel() + " at " + animal.transform.position);
                Console.WriteLine(animals.Length + " animals");
                break;
        }
        Frames(1f);
    }

    private static void Frames(float seconds)
    {
        // The 0.001 margin keeps float rounding from adding a frame. With seconds 1, t takes 0 and
        // 0.5 and stops at 1.0, giving two frames. Zero or negative seconds run none.
        for (float t = 0f; t < seconds - 0.001f; t += FrameSeconds) PlayerLoop.RunFrame(FrameSeconds);
    }

    private static int Int(string text) { return int.Parse(text, CultureInfo.InvariantCulture); }

    private static Vector3 At(string x, string z)
    {
        // Y is the ground height sampled at the origin and used for every X and Z. The invariant
        // culture means decimals take a dot, as in 1.5.
        return new Vector3(float.Parse(x, CultureInfo.InvariantCulture), ZoneSystem.instance.GetGroundHeight(Vector3.zero), float.Parse(z, CultureInfo.InvariantCulture));
    }

    private static ItemDrop.ItemData Item(string name)
    {
        // Returns the prefab's own item data, not a copy, so callers Clone before changing it.
        GameObject prefab = ObjectDB.instance.m_items.FirstOrDefault(i => i.name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (prefab == null) throw new ArgumentException("no item '" + name + "'");
        return prefab.GetComponent<ItemDrop>().m_itemData;
    }

    private static GameObject Prefab(string name) { return ZNetScene.instance.GetPrefab(name); }

    /// <summary>Open chests in the order they were made; a hunting marker's disabled chest is left out.</summary>
    private static List<Container> Chests()
    {
        // Rebuilt on every call, so a chest's number is its position in this list at that moment.
        return Object.FindObjectsOfType<Container>().Where(c => c.enabled).OrderBy(c => c.GetInstanceID()).ToList();
    }

    private static string Items(Inventory inventory)
    {
        List<ItemDrop.ItemData> items = inventory.GetAllItems();
        // Each stack is shown by its drop prefab's name, so every stack must have m_dropPrefab
        // set.
        return items.Count == 0 ? "empty" : string.Join(", ", items.Select(i => i.m_dropPrefab.name + " x" + i.m_stack + " [" + i.m_gridPos.x + "," + i.m_gridPos.y + "]"));
    }

    private static string Cost(Piece.Requirement[] requirements)
    {
        // Uses the prefab name of each resource item. An empty requirement array gives an empty
        // string.
        return string.Join(" + ", requirements.Select(r => r.m_amount + " " + r.m_resItem.name));
    }
}
