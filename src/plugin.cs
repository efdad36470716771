/*
 * Lets the local player's building, crafting, requirement display, fireplace fuelling and a sort
 * key use containers within a configured radius. Harmony prefixes raise thread-static depth
 * counters while the game checks, places, crafts or draws requirements, and finalizers lower them
 * again. The CountItems postfix reads those counters and replaces the player's count with a total
 * over the player and nearby chests. The ConsumeResources prefix replaces the game's removal with
 * one that takes from the player first and then from chests, nearest first. Containers are
 * gathered by a postfix on Container.Awake, and the nearby list and counts are cached briefly and
 * cleared whenever a chest changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace HeimLifeTweaks
{
    /// <summary>
    /// BepInEx entry point. Awake binds every setting and then installs the patches, and Update
    /// drives the per-frame work.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class HeimLifeTweaksPlugin : BaseUnityPlugin
    {
        internal const string PluginGuid = "HeimLifeTweaks";
        internal const string PluginName = "HeimLifeTweaks";
        internal const string PluginVersion = "1.0.0";

        /// <summary>
        /// Set in Awake. NearbyStorage.Active returns false while this is null.
        /// </summary>
        internal static HeimLifeTweaksPlugin Instance;
        internal static ConfigEntry<bool> MasterEnabled;
        internal static ConfigEntry<bool> NearbyStorageEnabled;
        internal static ConfigEntry<bool> BuildFromChestsEnabled;
        internal static ConfigEntry<bool> CraftFromChestsEnabled;
        internal static ConfigEntry<bool> ShowHaveNeedCounts;
        internal static ConfigEntry<float> StorageRadius;
        internal static ConfigEntry<bool> AutoSortEnabled;
        internal static ConfigEntry<KeyCode> AutoSortKey;
        internal static ConfigEntry<bool> HuntingGroundsEnabled;
        internal static ConfigEntry<float> HuntingSpawnInterval;
        internal static ConfigEntry<float> HuntingPlayerRange;
        internal static ConfigEntry<float> HuntingSpawnRadius;
        internal static ConfigEntry<int> HuntingDeerCap;
        internal static ConfigEntry<int> HuntingBoarCap;
        internal static ConfigEntry<int> HuntingNeckCap;
        internal static ConfigEntry<int> HuntingOtherCap;

        /// <summary>
        /// Every ConfigEntry field is bound here. The patches and Update read .Value on these
        /// fields, so they must be bound before any patched method runs.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            MasterEnabled = Config.Bind("General", "Enabled", true, "Turns every feature of the mod on or off.");
            NearbyStorageEnabled = Config.Bind("NearbyStorage", "Enabled", true, "Use chests near the player.");
            BuildFromChestsEnabled = Config.Bind("NearbyStorage", "BuildFromChests", true, "Building counts and takes materials from nearby chests.");
            CraftFromChestsEnabled = Config.Bind("NearbyStorage", "CraftFromChests", true, "Crafting counts and takes materials from nearby chests.");
            ShowHaveNeedCounts = Config.Bind("NearbyStorage", "ShowHaveNeedCounts", true, "The requirement display counts nearby chests.");
            StorageRadius = Config.Bind("NearbyStorage", "Radius", 20f, "How far chests are reached, in metres.");
            AutoSortEnabled = Config.Bind("NearbyStorage", "AutoSort", true, "The auto sort key moves items into nearby chests that already hold them.");
            AutoSortKey = Config.Bind("NearbyStorage", "AutoSortKey", KeyCode.F6, "The auto sort key.");
            HuntingGroundsEnabled = Config.Bind("HuntingGrounds", "Enabled", true, "Adds the hunting ground spawner pieces to the hammer.");
            HuntingSpawnInterval = Config.Bind("HuntingGrounds", "SpawnInterval", 60f, "Seconds between spawns of one marker (at least 5).");
            HuntingPlayerRange = Config.Bind("HuntingGrounds", "PlayerRange", 80f, "A marker spawns only while the player is this close.");
            HuntingSpawnRadius = Config.Bind("HuntingGrounds", "SpawnRadius", 25f, "Animals spawn and are counted within this radius of the marker.");
            HuntingDeerCap = Config.Bind("HuntingGrounds", "DeerCap", 6, "Most deer near one marker.");
            HuntingBoarCap = Config.Bind("HuntingGrounds", "BoarCap", 6, "Most boar near one marker.");
            HuntingNeckCap = Config.Bind("HuntingGrounds", "NeckCap", 4, "Most necks near one marker.");
            HuntingOtherCap = Config.Bind("HuntingGrounds", "OtherCap", 3, "Most creatures of any other species near one marker.");
            // Patching comes last, so no patched game method can reach an unbound entry.
            new Harmony(PluginGuid).PatchAll();
        }

        /// <summary>
        /// Runs every frame. The sort key fires only on the frame it goes down, and AutoSort itself
        /// checks the enable flags and a null player.
        /// </summary>
        private void Update()
        {
            HuntingGrounds.EnsureRegistered();
            HuntingGrounds.Tick();
            if (Input.GetKeyDown(AutoSortKey.Value)) NearbyStorage.AutoSort(Player.m_localPlayer);
        }
    }

    /// <summary>
    /// Shared state and helpers for chest access. Every method here works on the local player and
    /// the containers registered from Container.Awake.
    /// </summary>
    internal static class NearbyStorage
    {
        /// <summary>
        /// Filled by the Container.Awake postfix. Destroyed containers can remain here until the
        /// next registration removes them.
        /// </summary>
        internal static readonly HashSet<Container> RegisteredContainers = new HashSet<Container>();
        /// <summary>
        /// The last nearby-container result, with the centre, radius and time it was built for. A
        /// time of -999 and a radius of -1 make the first lookup miss, since Time.time starts at
        /// zero.
        /// </summary>
        private static List<Container> _cachedNearbyContainers = new List<Container>();
        private static Vector3 _cachedNearbyCenter = Vector3.zero;
        private static float _cachedNearbyRadius = -1f;
        private static float _cachedNearbyTime = -999f;
        private const float NearbyCacheSeconds = 0.5f;
        private const float CountCacheSeconds = 0.2f;

        private sealed class CountCacheEntry
        {
            internal int Count;
            internal float Time;
        }

        /// <summary>
        /// Keyed by "name|quality|flag". Each entry holds a total that is reused for
        /// CountCacheSeconds.
        /// </summary>
        private static readonly Dictionary<string, CountCacheEntry> CountCache = new Dictionary<string, CountCacheEntry>();
        /// <summary>
        /// Each counter is incremented by a prefix and decremented in a finalizer. Nested or
        /// recursive calls stack, and values above zero mean the context is active on this thread.
        /// </summary>
        [ThreadStatic] internal static int BuildCheckDepth;
        [ThreadStatic] internal static int CraftCheckDepth;
        [ThreadStatic] internal static int BuildActionDepth;
        [ThreadStatic] internal static int CraftActionDepth;
        [ThreadStatic] internal static int RequirementUiDepth;
        /// <summary>
        /// Raised while CountRaw calls the game's CountItems. This makes the CountItems postfix
        /// return early instead of recursing into CountAvailable.
        /// </summary>
        [ThreadStatic] internal static int SuppressNearbyCountDepth;
        /// <summary>
        /// Resolved at most once. The flag is set before the lookup, so a failed lookup is not
        /// retried.
        /// </summary>
        private static MethodInfo _extraSlotsIsItemInSlot;
        private static bool _extraSlotsApiResolved;

        internal static bool Active
        {
            get { return HeimLifeTweaksPlugin.Instance != null && HeimLifeTweaksPlugin.MasterEnabled.Value && HeimLifeTweaksPlugin.NearbyStorageEnabled.Value; }
        }

        /// <summary>
        /// Example: during a PlacePiece call with BuildFromChests on, the build term is true.
        /// During SetupRequirement alone, counts include chests only when ShowHaveNeedCounts is on
        /// and at least one of the build or craft options is on.
        /// </summary>
        internal static bool ShouldAddNearbyCounts
        {
            get
            {
                if (!Active || SuppressNearbyCountDepth > 0) return false;
                bool build = HeimLifeTweaksPlugin.BuildFromChestsEnabled.Value && (BuildCheckDepth > 0 || BuildActionDepth > 0);
                bool craft = HeimLifeTweaksPlugin.CraftFromChestsEnabled.Value && (CraftCheckDepth > 0 || CraftActionDepth > 0);
                bool ui = HeimLifeTweaksPlugin.ShowHaveNeedCounts.Value && RequirementUiDepth > 0 && (HeimLifeTweaksPlugin.BuildFromChestsEnabled.Value || HeimLifeTweaksPlugin.CraftFromChestsEnabled.Value);
                return build || craft || ui;
            }
        }

        /// <summary>
        /// A build action takes precedence over a craft action. Outside both, any ConsumeResources
        /// call is redirected whenever either option is on.
        /// </summary>
        internal static bool ShouldConsumeNearby
        {
            get
            {
                if (!Active) return false;
                if (BuildActionDepth > 0) return HeimLifeTweaksPlugin.BuildFromChestsEnabled.Value;
                if (CraftActionDepth > 0) return HeimLifeTweaksPlugin.CraftFromChestsEnabled.Value;
                return HeimLifeTweaksPlugin.BuildFromChestsEnabled.Value || HeimLifeTweaksPlugin.CraftFromChestsEnabled.Value;
            }
        }

        /// <summary>
        /// Resets both caches, so a chest that has just loaded appears in the next lookup instead
        /// of after the cache expires.
        /// </summary>
        internal static void RegisterContainer(Container container)
        {
            if (container == null) return;
            // Destroyed containers compare equal to null; they are dropped here so the set does
            // not grow with every zone that loads and unloads.
            RegisteredContainers.RemoveWhere((Container registered) => registered == null);
            RegisteredContainers.Add(container);
            _cachedNearbyTime = -999f;
            CountCache.Clear();
        }

        internal static void InvalidateCounts()
        {
            CountCache.Clear();
        }

        /// <summary>
        /// Returns chests within StorageRadius that have an inventory, are not in use and pass the
        /// access check, sorted nearest first. The list returned is the cached instance, shared by
        /// all callers until the next rebuild.
        /// </summary>
        internal static List<Container> GetNearbyContainers(Vector3 center)
        {
            // When disabled, a new empty list is returned and the cache is left alone.
            if (!Active) return new List<Container>();
            float radius = HeimLifeTweaksPlugin.StorageRadius.Value;
            float now = Time.time;
            // The cache is reused within 0.5 s if the radius is unchanged and the centre moved at
            // most 2 m. Example: 0.3 s later, 1.5 m away gives a squared distance of 2.25, which
            // is at most 4, so the cached list is returned.
            bool cacheValid = now - _cachedNearbyTime <= NearbyCacheSeconds && Mathf.Abs(_cachedNearbyRadius - radius) < 0.01f && (center - _cachedNearbyCenter).sqrMagnitude <= 4f;
            if (cacheValid) return _cachedNearbyContainers;

            List<Container> result = new List<Container>();
            float radiusSq = radius * radius;
            foreach (Container container in RegisteredContainers)
            {
                if (container == null || container.transform == null) continue;
                Vector3 delta = container.transform.position - center;
                if (delta.sqrMagnitude > radiusSq) continue;
                Inventory inventory = null;
                // A container whose GetInventory throws is skipped like one with no inventory.
                try { inventory = container.GetInventory(); } catch { }
                if (inventory == null) continue;
                // A container in use is skipped. If IsInUse throws, the catch falls through and
                // the container is still considered.
                try { if (container.IsInUse()) continue; } catch { }
                if (!HasContainerAccess(container)) continue;
                result.Add(container);
            }
            // Nearest-first order sets which chest is drained first in Consume and the pull
            // methods.
            result.Sort((Container a, Container b) =>
            {
                float da = a == null ? float.MaxValue : (a.transform.position - center).sqrMagnitude;
                float db = b == null ? float.MaxValue : (b.transform.position - center).sqrMagnitude;
                return da.CompareTo(db);
            });
            _cachedNearbyContainers = result;
            _cachedNearbyCenter = center;
            _cachedNearbyRadius = radius;
            _cachedNearbyTime = now;
            return _cachedNearbyContainers;
        }

        /// <summary>
        /// Looks up a CheckAccess(long) method on the container's runtime type by reflection on
        /// every call. If the method is absent or the call throws, access is granted.
        /// </summary>
        internal static bool HasContainerAccess(Container container)
        {
            Player player = Player.m_localPlayer;
            if (container == null || player == null) return false;
            try
            {
                MethodInfo checkAccess = AccessTools.Method(container.GetType(), "CheckAccess", new Type[] { typeof(long) });
                if (checkAccess != null) return Convert.ToBoolean(checkAccess.Invoke(container, new object[] { player.GetPlayerID() }));
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Counts one inventory with the game's CountItems while suppressing the nearby-count
        /// postfix. If the exact query throws, it retries at any quality with world-level matching.
        /// The finally block runs after that retry as well, and clamps the counter at zero.
        /// </summary>
        internal static int CountRaw(Inventory inventory, string name, int quality, bool matchWorldLevel)
        {
            if (inventory == null || string.IsNullOrEmpty(name)) return 0;
            try
            {
                SuppressNearbyCountDepth++;
                return inventory.CountItems(name, quality, matchWorldLevel);
            }
            catch
            {
                try { return inventory.CountItems(name, -1, true); } catch { return 0; }
            }
            finally { SuppressNearbyCountDepth = Mathf.Max(0, SuppressNearbyCountDepth - 1); }
        }

        /// <summary>
        /// Total of the player's inventory plus every nearby chest, cached for 0.2 s. Example: name
        /// "X", quality 2, matchWorldLevel true gives the key "X|2|1". With 2 in the player's
        /// inventory and 5 in chests, 7 is cached and returned.
        /// </summary>
        internal static int CountAvailable(Player player, string name, int quality, bool matchWorldLevel)
        {
            if (player == null || string.IsNullOrEmpty(name)) return 0;
            string key = name + "|" + quality.ToString() + "|" + (matchWorldLevel ? "1" : "0");
            CountCacheEntry cached;
            if (CountCache.TryGetValue(key, out cached) && Time.time - cached.Time <= CountCacheSeconds) return cached.Count;

            // The player's own inventory goes through CountRaw, so the postfix does not add the
            // chests a second time.
            int total = CountRaw(player.GetInventory(), name, quality, matchWorldLevel);
            List<Container> containers = GetNearbyContainers(player.transform.position);
            for (int i = 0; i < containers.Count; i++)
            {
                Inventory inventory = null;
                try { inventory = containers[i].GetInventory(); } catch { }
                total += CountRaw(inventory, name, quality, matchWorldLevel);
            }

            CountCache[key] = new CountCacheEntry { Count = total, Time = Time.time };
            return total;
        }

        /// <summary>
        /// Matches any quality. The player's own inventory is not checked here.
        /// </summary>
        internal static bool AnyNearbyHas(Player player, string name)
        {
            if (player == null) return false;
            List<Container> containers = GetNearbyContainers(player.transform.position);
            for (int i = 0; i < containers.Count; i++)
            {
                Inventory inventory = null;
                try { inventory = containers[i].GetInventory(); } catch { }
                if (CountRaw(inventory, name, -1, true) > 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Removes up to amount, limited to what the inventory holds. Null or non-positive amount
        /// returns true because there is nothing to do. An empty inventory returns false. Example:
        /// 3 held and 5 asked removes 3 and returns true, so callers limit the amount first.
        /// </summary>
        internal static bool RemoveItems(Inventory inventory, string name, int amount, int quality, bool matchWorldLevel)
        {
            if (inventory == null || amount <= 0) return true;
            int available = CountRaw(inventory, name, quality, matchWorldLevel);
            int remove = Math.Min(available, amount);
            if (remove <= 0) return false;
            try
            {
                // Prefers the four-argument RemoveItem found by reflection. If that is absent or
                // throws, it falls back to removing by name at any quality.
                MethodInfo method = AccessTools.Method(typeof(Inventory), "RemoveItem", new Type[] { typeof(string), typeof(int), typeof(int), typeof(bool) });
                if (method != null)
                {
                    method.Invoke(inventory, new object[] { name, remove, quality, matchWorldLevel });
                    return true;
                }
            }
            catch { }
            try { inventory.RemoveItem(name, remove, -1, true); return true; }
            catch { }
            return false;
        }

        /// <summary>
        /// Invokes a Save method on the container's runtime type if one exists. The count cache is
        /// cleared even when Save is absent or fails.
        /// </summary>
        internal static void SaveContainer(Container container)
        {
            if (container == null) return;
            try
            {
                MethodInfo save = AccessTools.Method(container.GetType(), "Save");
                if (save != null) save.Invoke(container, null);
            }
            catch { }
            InvalidateCounts();
        }

        /// <summary>
        /// For each requirement, need is the amount at qualityLevel times multiplier, with a
        /// multiplier of at least 1. It takes from the player's inventory first, then from chests
        /// nearest first. It returns false at the first requirement that cannot be covered.
        /// Example: need 10, player holds 4, chest A holds 3 and chest B holds 5. That takes 4,
        /// then 3 from A, then 3 from B.
        /// </summary>
        internal static bool Consume(Player player, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
        {
            if (player == null || requirements == null) return false;
            Inventory playerInventory = player.GetInventory();
            List<Container> containers = GetNearbyContainers(player.transform.position);

            for (int i = 0; i < requirements.Length; i++)
            {
                Piece.Requirement requirement = requirements[i];
                if (requirement == null || requirement.m_resItem == null) continue;
                int need = requirement.GetAmount(qualityLevel) * Mathf.Max(1, multiplier);
                if (need <= 0) continue;
                string itemName = requirement.m_resItem.m_itemData.m_shared.m_name;

                int fromPlayer = Math.Min(need, CountRaw(playerInventory, itemName, itemQuality, true));
                if (fromPlayer > 0) { RemoveItems(playerInventory, itemName, fromPlayer, itemQuality, true); need -= fromPlayer; }

                // A chest is saved only after a successful removal.
                for (int c = 0; c < containers.Count && need > 0; c++)
                {
                    Container container = containers[c];
                    Inventory inventory = null;
                    try { inventory = container.GetInventory(); } catch { }
                    int available = CountRaw(inventory, itemName, itemQuality, true);
                    int take = Math.Min(need, available);
                    if (take > 0 && RemoveItems(inventory, itemName, take, itemQuality, true))
                    {
                        need -= take;
                        SaveContainer(container);
                    }
                }

                if (need > 0) return false;
            }
            return true;
        }

        /// <summary>
        /// Runs before the game's own crafting. For each ingredient of the selected recipe it moves
        /// just the shortfall from chests into the player's inventory, so the game finds everything
        /// there. It reads the private fields m_selectedRecipe and m_craftAmount by reflection.
        /// </summary>
        internal static void PullMissingCraftRequirementsToPlayer(InventoryGui gui)
        {
            if (!Active || !HeimLifeTweaksPlugin.CraftFromChestsEnabled.Value) return;
            Player player = Player.m_localPlayer;
            if (player == null || gui == null) return;

            Recipe recipe = null;
            try
            {
                FieldInfo selected = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
                if (selected != null) recipe = selected.GetValue(gui) as Recipe;
            }
            catch { }
            if (recipe == null || recipe.m_resources == null) return;

            // Requirement amounts are read at quality level 1 and multiplied by the craft amount,
            // which is at least 1.
            int quality = 1;
            int amount = 1;
            try
            {
                FieldInfo amountField = AccessTools.Field(typeof(InventoryGui), "m_craftAmount");
                if (amountField != null)
                {
                    object value = amountField.GetValue(gui);
                    if (value != null) amount = Mathf.Max(1, Convert.ToInt32(value));
                }
            }
            catch { amount = 1; }

            Inventory playerInventory = player.GetInventory();
            if (playerInventory == null) return;
            List<Container> containers = GetNearbyContainers(player.transform.position);

            for (int r = 0; r < recipe.m_resources.Length; r++)
            {
                Piece.Requirement requirement = recipe.m_resources[r];
                if (requirement == null || requirement.m_resItem == null || requirement.m_resItem.m_itemData == null) continue;
                int need = 0;
                // If GetAmount throws, the raw m_amount times the craft amount is used. If that
                // also fails, the requirement is skipped.
                try { need = requirement.GetAmount(quality) * amount; }
                catch
                {
                    try { need = requirement.m_amount * amount; }
                    catch { need = 0; }
                }
                if (need <= 0) continue;
                string itemName = requirement.m_resItem.m_itemData.m_shared.m_name;
                int have = CountRaw(playerInventory, itemName, -1, true);
                // Example: need 5 and player holds 2, so 3 are missing. With chest A holding 1 and
                // chest B holding 4, 1 comes from A and 2 from B.
                int missing = Mathf.Max(0, need - have);
                if (missing <= 0) continue;

                for (int c = 0; c < containers.Count && missing > 0; c++)
                {
                    Container container = containers[c];
                    if (container == null) continue;
                    Inventory inventory = null;
                    try { inventory = container.GetInventory(); } catch { }
                    if (inventory == null) continue;
                    int available = CountRaw(inventory, itemName, -1, true);
                    int take = Mathf.Min(missing, available);
                    if (take <= 0) continue;

                    // The added stack is a clone of the requirement's own item data with its stack
                    // set to take, not the chest's stack object.
                    ItemDrop.ItemData template = requirement.m_resItem.m_itemData.Clone();
                    template.m_stack = take;
                    // Items leave the chest before the player receives them. On refusal, the same
                    // clone is returned to that chest and missing stays unchanged.
                    bool removedFromChest = RemoveItems(inventory, itemName, take, -1, true);
                    if (removedFromChest)
                    {
                        bool added = false;
                        try { added = playerInventory.AddItem(template); }
                        catch { }
                        if (!added)
                        {
                            // Put it back if Valheim refused because the player inventory is full.
                            try { inventory.AddItem(template); }
                            catch { }
                            SaveContainer(container);
                        }
                        else
                        {
                            missing -= take;
                            SaveContainer(container);
                        }
                    }
                }
            }
            // Clears counts once more, so the game's next CountItems sees the moved items.
            InvalidateCounts();
        }

        /// <summary>
        /// Asks an optional API type, found by assembly-qualified name, whether the item sits in
        /// one of its special slots. If that assembly is not loaded, or the call throws or returns
        /// a non-bool, the answer is false.
        /// </summary>
        private static bool IsInExtraSlotsSpecialSlot(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            try
            {
                if (!_extraSlotsApiResolved)
                {
                    _extraSlotsApiResolved = true;
                    Type api = Type.GetType("ExtraSlots.API, ExtraSlots", false);
                    if (api != null)
                        _extraSlotsIsItemInSlot = api.GetMethod("IsItemInSlot", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(ItemDrop.ItemData) }, null);
                }
                if (_extraSlotsIsItemInSlot == null) return false;
                object value = _extraSlotsIsItemInSlot.Invoke(null, new object[] { item });
                return value is bool && (bool)value;
            }
            catch { return false; }
        }

        /// <summary>
        /// An item stays with the player if it is null, or lies in grid row 0. It also stays if the
        /// optional special-slot API claims it, or if its m_equipped field is true. Finally, it
        /// stays if any ItemData field of an entry in m_foods, or of the player object itself,
        /// refers to this exact instance.
        /// </summary>
        internal static bool IsProtectedFromAutoSort(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null) return true;

            try { if (item.m_gridPos.y == 0) return true; } catch { }
            if (IsInExtraSlotsSpecialSlot(item)) return true;

            try
            {
                FieldInfo equipped = AccessTools.Field(item.GetType(), "m_equipped");
                if (equipped != null && equipped.FieldType == typeof(bool) && Convert.ToBoolean(equipped.GetValue(item))) return true;
            }
            catch { }

            try
            {
                FieldInfo foodField = AccessTools.Field(typeof(Player), "m_foods");
                object foods = foodField == null ? null : foodField.GetValue(player);
                System.Collections.IEnumerable enumerable = foods as System.Collections.IEnumerable;
                if (enumerable != null)
                {
                    foreach (object food in enumerable)
                    {
                        if (food == null) continue;
                        // Food entries are scanned by field type, and any ItemData-typed field
                        // that holds this exact instance protects the item.
                        FieldInfo[] fields = food.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                        for (int i = 0; i < fields.Length; i++)
                        {
                            FieldInfo field = fields[i];
                            if (!typeof(ItemDrop.ItemData).IsAssignableFrom(field.FieldType)) continue;
                            object value = null;
                            try { value = field.GetValue(food); } catch { }
                            if (ReferenceEquals(value, item)) return true;
                        }
                    }
                }
            }
            catch { }

            try
            {
                // The walk goes up through the base types because GetFields does not return
                // private fields declared on base classes.
                for (Type type = player.GetType(); type != null; type = type.BaseType)
                {
                    FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                    for (int i = 0; i < fields.Length; i++)
                    {
                        FieldInfo field = fields[i];
                        if (!typeof(ItemDrop.ItemData).IsAssignableFrom(field.FieldType)) continue;
                        object value = null;
                        try { value = field.GetValue(player); } catch { }
                        if (ReferenceEquals(value, item)) return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Adds a one-unit clone, so the source item keeps its identity and the caller lowers its
        /// stack. If the direct AddItem throws, the method is retried by reflection. A non-bool
        /// return type from that call counts as success.
        /// </summary>
        private static bool TryAddOne(Inventory inventory, ItemDrop.ItemData source)
        {
            if (inventory == null || source == null) return false;
            ItemDrop.ItemData clone = null;
            try
            {
                clone = source.Clone();
                clone.m_stack = 1;
            }
            catch { return false; }

            try
            {
                return inventory.AddItem(clone);
            }
            catch
            {
                try
                {
                    MethodInfo method = AccessTools.Method(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData) });
                    if (method == null) return false;
                    object result = method.Invoke(inventory, new object[] { clone });
                    return method.ReturnType == typeof(bool) ? Convert.ToBoolean(result) : true;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Moves items from the player into nearby chests that already hold something of the same
        /// name, at any quality. Protected items are skipped. Units move one at a time into the
        /// first matching chest that accepts one.
        /// </summary>
        internal static void AutoSort(Player player)
        {
            if (!Active || !HeimLifeTweaksPlugin.AutoSortEnabled.Value || player == null) return;
            Inventory playerInventory = player.GetInventory();
            if (playerInventory == null) return;
            List<Container> containers = GetNearbyContainers(player.transform.position);
            if (containers.Count == 0)
            {
                try { player.Message(MessageHud.MessageType.Center, "Auto Sort: no nearby containers", 0, null); } catch { }
                return;
            }

            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
            // A snapshot, so removing emptied items from the inventory does not disturb the loop.
            // If GetAllItems throws, nothing is done and no message is shown.
            try { items.AddRange(playerInventory.GetAllItems()); }
            catch { return; }
            int moved = 0;

            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item == null || item.m_stack <= 0 || IsProtectedFromAutoSort(player, item)) continue;
                string name = (item.m_shared == null) ? null : item.m_shared.m_name;
                if (string.IsNullOrEmpty(name)) continue;

                // Matches are found once per item, before any units move, and keep nearest-first
                // order.
                List<Container> matches = new List<Container>();
                for (int c = 0; c < containers.Count; c++)
                {
                    Inventory inv = null;
                    try { inv = containers[c].GetInventory(); } catch { }
                    if (CountRaw(inv, name, -1, true) > 0) matches.Add(containers[c]);
                }
                if (matches.Count == 0) continue;

                // Example: a stack of 30, where match A has room for 10 and match B for 25. Units
                // go to A until it refuses, then to B, which takes the remaining 20. The stack
                // reaches 0 and the item is removed.
                while (item.m_stack > 0)
                {
                    bool addedOne = false;
                    for (int m = 0; m < matches.Count; m++)
                    {
                        Inventory inv = null;
                        try { inv = matches[m].GetInventory(); } catch { }
                        if (TryAddOne(inv, item))
                        {
                            item.m_stack -= 1;
                            moved++;
                            addedOne = true;
                            // Every unit saves its chest, which also clears the count cache.
                            SaveContainer(matches[m]);
                            break;
                        }
                    }
                    // Stops when no match accepts a unit. The rest of the stack stays with the
                    // player at its reduced size.
                    if (!addedOne) break;
                }
                if (item.m_stack <= 0)
                {
                    try { playerInventory.RemoveItem(item); }
                    catch { }
                }
            }

            try
            {
                // Calls Changed by reflection after direct stack edits, when the method exists.
                MethodInfo changed = AccessTools.Method(typeof(Inventory), "Changed");
                if (changed != null) changed.Invoke(playerInventory, null);
            }
            catch { }
            InvalidateCounts();
            // The message reports units moved, not stacks.
            try { player.Message(MessageHud.MessageType.Center, moved > 0 ? "Auto Sort: moved " + moved + " item" + (moved == 1 ? "" : "s") : "Auto Sort: nothing matched nearby chests", 0, null); }
            catch { }
        }

        /// <summary>
        /// Takes one unit from the nearest chest that has it and gives it to the player. It returns
        /// true only if the player's inventory accepts it.
        /// </summary>
        internal static bool PullOneToPlayer(Player player, string name, Vector3 center)
        {
            if (player == null || string.IsNullOrEmpty(name)) return false;
            Inventory playerInventory = player.GetInventory();
            if (playerInventory == null) return false;
            ItemDrop.ItemData unit = FindAndTakeOne(player, name, center);
            if (unit == null) return false;
            bool added = false;
            try { added = playerInventory.AddItem(unit); }
            catch
            {
                try
                {
                    MethodInfo method = AccessTools.Method(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData) });
                    if (method != null)
                    {
                        object ok = method.Invoke(playerInventory, new object[] { unit });
                        added = method.ReturnType == typeof(bool) ? Convert.ToBoolean(ok) : true;
                    }
                }
                catch { }
            }
            // Counts are cleared, because chest and player contents both changed.
            if (added) { InvalidateCounts(); return true; }

            // If the player inventory is full, put the item back where it came
            // from rather than silently deleting/consuming it.
            List<Container> containers = GetNearbyContainers(center);
            // The unit goes into the first nearby container, in nearest-first order, that accepts
            // it. The method returns false either way.
            for (int i = 0; i < containers.Count; i++)
            {
                Inventory inv = null;
                try { inv = containers[i].GetInventory(); } catch { }
                if (inv == null) continue;
                try
                {
                    if (inv.AddItem(unit)) { SaveContainer(containers[i]); return false; }
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Returns a one-unit clone of the first matching stack found, nearest chest first, and
        /// removes one unit of that name at any quality from the same chest. Null means no chest
        /// had it or removal failed.
        /// </summary>
        internal static ItemDrop.ItemData FindAndTakeOne(Player player, string name, Vector3 center)
        {
            if (player == null || string.IsNullOrEmpty(name)) return null;
            List<Container> containers = GetNearbyContainers(center);
            for (int i = 0; i < containers.Count; i++)
            {
                Container container = containers[i];
                Inventory inventory = null;
                try { inventory = container.GetInventory(); } catch { }
                ItemDrop.ItemData item = null;
                // A null inventory makes GetItem throw. The catch leaves item null, and that chest
                // is skipped.
                try { item = inventory.GetItem(name, -1, false); } catch { }
                if (item == null) continue;

                ItemDrop.ItemData unit = null;
                try { unit = item.Clone(); unit.m_stack = 1; } catch { }
                if (RemoveItems(inventory, name, 1, -1, true))
                {
                    SaveContainer(container);
                    return unit;
                }
            }
            return null;
        }
    }

    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class NearbyStorageContainerRegistryPatch
    {
        /// <summary>
        /// Every container that wakes is registered, whether or not it is ever near the player.
        /// </summary>
        private static void Postfix(Container __instance)
        {
            // Destroyed Unity objects compare equal to null. They are skipped in
            // GetNearbyContainers and dropped from the set at the next registration.
            if (__instance != null) NearbyStorage.RegisterContainer(__instance);
        }
    }

    /// <summary>
    /// Marks placement requirement checks as build context. The finalizer runs even when the
    /// patched method throws, and returning the same exception rethrows it unchanged.
    /// </summary>
    [HarmonyPatch]
    internal static class NearbyStorageBuildCheckContextPatch
    {
        private static void Prefix()
        {
            NearbyStorage.BuildCheckDepth++;
        }

        private static Exception Finalizer(Exception __exception)
        {
            NearbyStorage.BuildCheckDepth = Mathf.Max(0, NearbyStorage.BuildCheckDepth - 1);
            return __exception;
        }

        /// <summary>
        /// Selects every Player.HaveRequirements overload whose first parameter is a Piece. Any
        /// other overloads are left unpatched.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            MethodInfo[] methods = typeof(Player).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            for (int i = 0; i < methods.Length; i++)
            {
                if (methods[i].Name != "HaveRequirements") continue;
                ParameterInfo[] parameters = methods[i].GetParameters();
                if (parameters.Length > 0 && parameters[0].ParameterType == typeof(Piece))
                    yield return methods[i];
            }
        }
    }

    /// <summary>
    /// During PlacePiece, CountItems includes chests and ConsumeResources is routed to Consume
    /// under the build option.
    /// </summary>
    [HarmonyPatch(typeof(Player), "PlacePiece")]
    internal static class NearbyStorageBuildActionContextPatch
    {
        private static void Prefix()
        {
            NearbyStorage.BuildActionDepth++;
        }

        private static Exception Finalizer(Exception __exception)
        {
            NearbyStorage.BuildActionDepth = Mathf.Max(0, NearbyStorage.BuildActionDepth - 1);
            return __exception;
        }
    }

    /// <summary>
    /// Marks recipe requirement checks as craft context. The counter is lowered in a finalizer, the
    /// same way as for build checks.
    /// </summary>
    [HarmonyPatch]
    internal static class NearbyStorageCraftCheckContextPatch
    {
        private static void Prefix()
        {
            NearbyStorage.CraftCheckDepth++;
        }

        private static Exception Finalizer(Exception __exception)
        {
            NearbyStorage.CraftCheckDepth = Mathf.Max(0, NearbyStorage.CraftCheckDepth - 1);
            return __exception;
        }

        /// <summary>
        /// Patches every HaveRequirements overload whose first parameter is a Recipe.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            MethodInfo[] methods = typeof(Player).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            for (int i = 0; i < methods.Length; i++)
            {
                if (methods[i].Name != "HaveRequirements") continue;
                ParameterInfo[] parameters = methods[i].GetParameters();
                if (parameters.Length > 0 && parameters[0].ParameterType == typeof(Recipe))
                    yield return methods[i];
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class NearbyStorageCraftActionContextPatch
    {
        /// <summary>
        /// Moves what the selected recipe lacks from nearby chests into the player's inventory
        /// before the game checks and consumes it.
        /// </summary>
        private static void Prefix(InventoryGui __instance)
        {
            NearbyStorage.CraftActionDepth++;
            // The craft depth is raised first and stays raised for all of DoCrafting. So after the
            // pull, the game's checks count chests and its consumption goes through Consume under
            // the craft option.
            NearbyStorage.PullMissingCraftRequirementsToPlayer(__instance);
        }

        private static Exception Finalizer(Exception __exception)
        {
            NearbyStorage.CraftActionDepth = Mathf.Max(0, NearbyStorage.CraftActionDepth - 1);
            return __exception;
        }
    }

    /// <summary>
    /// Marks the requirement display as UI context, so the counts shown include chests when
    /// ShowHaveNeedCounts allows it.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
    internal static class NearbyStorageRequirementUiContextPatch
    {
        private static void Prefix()
        {
            NearbyStorage.RequirementUiDepth++;
        }

        private static Exception Finalizer(Exception __exception)
        {
            NearbyStorage.RequirementUiDepth = Mathf.Max(0, NearbyStorage.RequirementUiDepth - 1);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Inventory), "CountItems")]
    internal static class NearbyStorageCountItemsPatch
    {
        /// <summary>
        /// In a build, craft or display context, the local player's count includes nearby chests.
        /// </summary>
        private static void Postfix(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result)
        {
            if (!NearbyStorage.ShouldAddNearbyCounts) return;
            Player player = Player.m_localPlayer;
            // Only the local player's own inventory gets the combined total. Chest inventories and
            // other inventories keep the game's result.
            if (player == null || player.GetInventory() != __instance) return;
            // The game's result is discarded and recounted. Example: 2 held and 5 in chests gives
            // 7.
            __result = NearbyStorage.CountAvailable(player, name, quality, matchWorldLevel);
        }
    }

    [HarmonyPatch(typeof(Player), "ConsumeResources")]
    internal static class NearbyStorageConsumeResourcesPatch
    {
        /// <summary>
        /// Takes the requirements from the player and then nearby chests instead of the game's own
        /// consumption, which is skipped.
        /// </summary>
        private static bool Prefix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
        {
            // Returning false skips the game's ConsumeResources. The bool from Consume is not used
            // here.
            if (!NearbyStorage.ShouldConsumeNearby) return true;
            NearbyStorage.Consume(__instance, requirements, qualityLevel, itemQuality, multiplier);
            return false;
        }
    }

    [HarmonyPatch(typeof(Fireplace), "Interact")]
    internal static class NearbyStorageFireplaceFuelPatch
    {
        /// <summary>
        /// A player without the fuel item gets one unit from a nearby chest, which the game's
        /// Interact then puts into the fire as usual. A full fire takes none, so nothing is pulled.
        /// </summary>
        private static void Prefix(Fireplace __instance, Humanoid user)
        {
            Player player = user as Player;
            if (player == null || __instance.m_fuelItem == null) return;
            // Nothing is pulled when the fuel is within one unit of full. Example: max 10 and fuel
            // 9.5 gives 9.5 > 9, so the method returns.
            if (__instance.GetFuel() > __instance.m_maxFuel - 1f) return;
            string fuel = __instance.m_fuelItem.m_itemData.m_shared.m_name;
            // A unit is pulled only if the player has none and a chest has some. When the feature
            // is off, AnyNearbyHas sees an empty list, so nothing is pulled.
            if (player.GetInventory().HaveItem(fuel) || !NearbyStorage.AnyNearbyHas(player, fuel)) return;
            // Chests are searched around the fireplace, not the player, so the nearest chest to
            // the fire supplies the unit.
            NearbyStorage.PullOneToPlayer(player, fuel, __instance.transform.position);
        }
    }
}
