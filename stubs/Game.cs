// Stand-in for the game's own types (the game's main assembly), declared in the global namespace as
// the game declares them: characters and the player, inventories and items, chests, build pieces,
// crafting, fires, the network view / ZDO layer and the world's zone and spawn systems. Single
// player: this client owns every object. A plain stand-in: no AI, no UI, no real networking.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public static class StringExtensionMethods
{
    /// <summary>A hash of the characters that is the same in every run, unlike string.GetHashCode.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in text) hash = (hash * 33) ^ c;
            return hash;
        }
    }
}

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public static class Heightmap
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16 }
}

public static class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public int m_quality = 1;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone() { return (ItemData)MemberwiseClone(); }
    }

    [Serializable]
    public class SharedData
    {
        public string m_name = "";
        public int m_maxStackSize = 1;
        public Sprite[] m_icons = new Sprite[0];
        public PieceTable m_buildPieces;
    }
}

/// <summary>A width × height grid of item stacks.</summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width;
    private readonly int m_height;
    public Action m_onChanged;

    public Inventory(string name, int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    private static bool Matches(ItemDrop.ItemData item, string name, int quality)
    {
        return item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality);
    }

    private static bool CanStack(ItemDrop.ItemData stack, ItemDrop.ItemData item)
    {
        return stack.m_shared.m_name == item.m_shared.m_name && stack.m_quality == item.m_quality;
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        return m_inventory.Where(item => Matches(item, name, quality)).Sum(item => item.m_stack);
    }

    public bool HaveItem(string name, bool matchWorldLevel = true)
    {
        return m_inventory.Any(item => item.m_shared.m_name == name);
    }

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        return m_inventory.FirstOrDefault(item => (isPrefabName ? item.m_dropPrefab.name == name : item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality));
    }

    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }

    /// <summary>
    /// Adds the whole stack or nothing: stacks of the same item are topped up first, the rest goes
    /// to new stacks in the first free slots, row by row. The inventory keeps its own copies.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int max = item.m_shared.m_maxStackSize;
        int room = m_inventory.Where(stack => CanStack(stack, item)).Sum(stack => Math.Max(0, max - stack.m_stack));
        if (room + FreeSlots().Count * max < item.m_stack) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in m_inventory.Where(stack => CanStack(stack, item)))
        {
            int add = Math.Min(left, Math.Max(0, max - stack.m_stack));
            stack.m_stack += add;
            left -= add;
        }
        foreach (Vector2i slot in FreeSlots())
        {
            if (left <= 0) break;
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = Math.Min(left, max);
            copy.m_gridPos = slot;
            m_inventory.Add(copy);
            left -= copy.m_stack;
        }
        Changed();
        return true;
    }

    /// <summary>Puts the amount into slot (x, y), whole or not at all.</summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height || amount <= 0) return false;
        ItemDrop.ItemData at = m_inventory.FirstOrDefault(stack => stack.m_gridPos.x == x && stack.m_gridPos.y == y);
        int max = item.m_shared.m_maxStackSize;
        if (at == null && amount <= max)
        {
            at = item.Clone();
            at.m_stack = amount;
            at.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(at);
        }
        else if (at != null && CanStack(at, item) && at.m_stack + amount <= max) at.m_stack += amount;
        else return false;
        Changed();
        return true;
    }

    private List<Vector2i> FreeSlots()
    {
        List<Vector2i> free = new List<Vector2i>();
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (!m_inventory.Any(item => item.m_gridPos.x == x && item.m_gridPos.y == y)) free.Add(new Vector2i(x, y));
        return free;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (!Matches(item, name, itemQuality)) continue;
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public void Changed()
    {
        if (m_onChanged != null) m_onChanged();
    }

    /// <summary>"prefab,stack,quality,x,y" per stack, ';' between stacks.</summary>
    internal string Save()
    {
        return string.Join(";", m_inventory.Select(item => string.Join(",", item.m_dropPrefab.name, item.m_stack, item.m_quality, item.m_gridPos.x, item.m_gridPos.y)));
    }

    internal void Load(string data)
    {
        m_inventory.Clear();
        foreach (string entry in data.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = entry.Split(',');
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(parts[0]).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = int.Parse(parts[1], CultureInfo.InvariantCulture);
            item.m_quality = int.Parse(parts[2], CultureInfo.InvariantCulture);
            item.m_gridPos = new Vector2i(int.Parse(parts[3], CultureInfo.InvariantCulture), int.Parse(parts[4], CultureInfo.InvariantCulture));
            m_inventory.Add(item);
        }
    }
}

public class Character : MonoBehaviour
{
    public string m_name = "";
    private int m_level = 1;
    protected ZNetView m_nview;

    /// <summary>Level and tameness live on the ZDO, so a creature keeps them when the world loads again.</summary>
    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_level = m_nview.GetZDO().GetInt("level", 1);
    }

    public int GetLevel() { return m_level; }

    public void SetLevel(int level)
    {
        m_level = level;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("level", level);
    }

    public void SetTamed(bool tamed)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("tamed", tamed ? 1 : 0);
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);

    public Inventory GetInventory() { return m_inventory; }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public PieceTable m_buildPieces;
    public bool m_noPlacementCost;
    public List<Food> m_foods = new List<Food>();

    public class Food
    {
        public ItemDrop.ItemData m_item;
    }

    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    /// <summary>The last message shown on the player's screen.</summary>
    public string LastMessage { get; private set; }

    public long GetPlayerID() { return GetInstanceID(); }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        LastMessage = msg;
        Console.WriteLine("[" + type + "] " + msg);
    }

    private bool HaveAll(Piece.Requirement[] requirements, int qualityLevel, int amount)
    {
        foreach (Piece.Requirement requirement in requirements)
            if (requirement.m_resItem != null && m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.GetAmount(qualityLevel) * amount)
                return false;
        return true;
    }

    /// <summary>
    /// The mode is ignored in this stub: every mode checks the inventory against the piece's base
    /// cost. In the game the mode changes what is checked.
    /// </summary>
    public bool HaveRequirements(Piece piece, RequirementMode mode) { return HaveAll(piece.m_resources, 0, 1); }

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        return HaveAll(recipe.m_resources, qualityLevel, amount);
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement requirement in requirements)
            if (requirement.m_resItem != null)
                m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.GetAmount(qualityLevel) * multiplier, itemQuality);
    }

    /// <summary>The build action: checks the cost, places the piece as a networked object and pays.</summary>
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot)
    {
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "Missing requirements for " + piece.m_name);
            return false;
        }
        GameObject placed = Object.Instantiate(piece.gameObject, pos, rot);
        Piece placedPiece = placed.GetComponent<Piece>();
        if (placedPiece != null) placedPiece.SetCreator(GetPlayerID());
        ConsumeResources(piece.m_resources, 0);
        return true;
    }
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Chest";
    public int m_width = 5;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    private Inventory m_inventory;
    private ZNetView m_nview;
    private bool m_inUse;

    /// <summary>Makes the chest's own inventory, loaded from its ZDO, and saves it on every change.</summary>
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_width, m_height);
        if (m_nview != null && m_nview.IsValid()) m_inventory.Load(m_nview.GetZDO().GetString("items", ""));
        m_inventory.m_onChanged = Save;
    }

    public Inventory GetInventory() { return m_inventory; }
    public bool IsInUse() { return m_inUse; }
    public void SetInUse(bool inUse) { m_inUse = inUse; }

    /// <summary>A private chest opens only for the player who built it.</summary>
    public bool CheckAccess(long playerID)
    {
        if (m_privacy != PrivacySetting.Private) return true;
        Piece piece = GetComponent<Piece>();
        return piece != null && piece.GetCreator() == playerID;
    }

    public void Save()
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("items", m_inventory.Save());
    }
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, Building, Furniture }

    public string m_name = "";
    public string m_description = "";
    public PieceCategory m_category = PieceCategory.Building;
    public Requirement[] m_resources = new Requirement[0];
    public Sprite m_icon;

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        /// <summary>The base amount at quality 1 or less (building), else the amount per level for that upgrade.</summary>
        public int GetAmount(int qualityLevel)
        {
            return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
        }
    }

    public void SetCreator(long uid)
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid()) view.GetZDO().Set("creator", uid);
    }

    public long GetCreator()
    {
        ZNetView view = GetComponent<ZNetView>();
        return view != null && view.IsValid() ? view.GetZDO().GetLong("creator", 0L) : 0L;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public int m_selectedPiece = -1;

    public Piece GetSelectedPiece()
    {
        return m_selectedPiece >= 0 && m_selectedPiece < m_pieces.Count ? m_pieces[m_selectedPiece].GetComponent<Piece>() : null;
    }
}

public class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Recipe m_selectedRecipe;
    public int m_craftAmount = 1;

    private void Awake() { instance = this; }

    /// <summary>Crafts the selected recipe m_craftAmount times when the player has what it takes.</summary>
    public void DoCrafting(Player player)
    {
        Recipe recipe = m_selectedRecipe;
        if (recipe == null || player == null) return;
        if (!player.HaveRequirements(recipe, false, 1, m_craftAmount))
        {
            player.Message(MessageHud.MessageType.Center, "Missing requirements for " + recipe.m_item.name);
            return;
        }
        ItemDrop.ItemData crafted = recipe.m_item.m_itemData.Clone();
        crafted.m_stack = recipe.m_amount * m_craftAmount;
        if (!player.GetInventory().AddItem(crafted))
        {
            player.Message(MessageHud.MessageType.Center, "Inventory full");
            return;
        }
        player.ConsumeResources(recipe.m_resources, 1, -1, m_craftAmount);
        player.Message(MessageHud.MessageType.Center, "Crafted " + recipe.m_item.name + " x" + crafted.m_stack);
    }

    /// <summary>The requirement display: what the player has against what one requirement needs.</summary>
    public static string SetupRequirement(Piece.Requirement req, Player player, int quality, int craftMultiplier = 1)
    {
        int have = player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name);
        return req.m_resItem.name + " " + have + "/" + req.GetAmount(quality) * craftMultiplier;
    }
}

public class Fireplace : MonoBehaviour
{
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public float GetFuel() { return m_nview.GetZDO().GetFloat("fuel", 0f); }

    /// <summary>Adds one fuel item from the user's inventory.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        if (GetFuel() > m_maxFuel - 1f)
        {
            user.Message(MessageHud.MessageType.Center, "The fire is full");
            return false;
        }
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (!user.GetInventory().HaveItem(fuel))
        {
            user.Message(MessageHud.MessageType.Center, "You have no " + m_fuelItem.name);
            return false;
        }
        user.GetInventory().RemoveItem(fuel, 1);
        m_nview.GetZDO().Set("fuel", GetFuel() + 1f);
        user.Message(MessageHud.MessageType.Center, "Added " + m_fuelItem.name + " to the fire");
        return true;
    }
}

public class WearNTear : MonoBehaviour { }

/// <summary>A networked object's saved state: its prefab, where it stands, and keyed values.</summary>
public class ZDO
{
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    internal string m_prefab = "";
    internal Vector3 m_position;
    internal Quaternion m_rotation = Quaternion.identity;
    internal bool m_persistent;

    public void Set(string name, string value) { m_values[name] = value; }
    public void Set(string name, int value) { m_values[name] = value; }
    public void Set(string name, long value) { m_values[name] = value; }
    public void Set(string name, float value) { m_values[name] = value; }
    public string GetString(string name, string defaultValue = "") { return Get(name, defaultValue); }
    public int GetInt(string name, int defaultValue = 0) { return Get(name, defaultValue); }
    public long GetLong(string name, long defaultValue = 0L) { return Get(name, defaultValue); }
    public float GetFloat(string name, float defaultValue = 0f) { return Get(name, defaultValue); }

    private T Get<T>(string name, T defaultValue)
    {
        object value;
        return m_values.TryGetValue(name, out value) && value is T ? (T)value : defaultValue;
    }
}

public class ZNetView : MonoBehaviour
{
    /// <summary>While set, a waking view makes no ZDO and stays unregistered (a template or a visual copy).</summary>
    public static bool m_forceDisableInit;
    internal static ZDO m_initZDO;
    public bool m_persistent = true;
    private ZDO m_zdo;

    private void Awake()
    {
        if (m_forceDisableInit) return;
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else
        {
            string prefab = gameObject.name;
            int clone = prefab.IndexOf('(');
            m_zdo = new ZDO { m_prefab = clone < 0 ? prefab : prefab.Substring(0, clone), m_position = transform.position, m_rotation = transform.rotation };
        }
        m_zdo.m_persistent = m_persistent;
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    public bool IsValid() { return m_zdo != null; }
    public ZDO GetZDO() { return m_zdo; }
    public bool IsOwner() { return IsValid(); }
    public string GetPrefabName() { return m_zdo == null ? "" : m_zdo.m_prefab; }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name)
    {
        GameObject prefab;
        return m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out prefab) ? prefab : null;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) { m_instances[zdo] = view; }

    /// <summary>Destroys a networked object together with its ZDO, so it does not come back.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null) m_instances.Remove(view.GetZDO());
        Object.DestroyImmediate(go);
    }

    /// <summary>
    /// Loading the world again: every networked object is destroyed and made anew from its saved
    /// ZDO (prefab, position, rotation, values). ZDOs of non-persistent views are not saved.
    /// </summary>
    public void LoadWorld()
    {
        List<ZDO> saved = m_instances.Keys.Where(zdo => zdo.m_persistent).ToList();
        foreach (ZNetView view in m_instances.Values)
            if (view != null) Object.DestroyImmediate(view.gameObject);
        m_instances.Clear();
        foreach (ZDO zdo in saved)
        {
            GameObject prefab = GetPrefab(zdo.m_prefab);
            if (prefab == null) continue;
            ZNetView.m_initZDO = zdo;
            Object.Instantiate(prefab, zdo.m_position, zdo.m_rotation);
            ZNetView.m_initZDO = null;
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() { instance = this; }

    public GameObject GetItemPrefab(string name) { return m_items.FirstOrDefault(item => item != null && item.name == name); }
}

/// <summary>Flat ground at height 0 everywhere, above the water level.</summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = -1f;

    private void Awake() { instance = this; }

    /// <summary>
    /// Returns 0 for every point in this stub, whatever p is, where the game samples the terrain
    /// height at p.
    /// </summary>
    public float GetGroundHeight(Vector3 p) { return 0f; }
}

public class SpawnSystem : MonoBehaviour
{
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();

    [Serializable]
    public class SpawnData
    {
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
    }
}

[Serializable]
public class SpawnSystemList
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}
