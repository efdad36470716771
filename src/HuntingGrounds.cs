/*
 * Adds hunting-ground spawner pieces to the hammer's build table and keeps wild creature
 * populations topped up around placed markers. Spawner templates are inactive clones of the wooden
 * chest prefab with their Container, WearNTear and ZNetView removed, a barrel and trophy visual
 * added, and a cost of one trophy plus 10 wood and 10 stone; EnsureRegistered rebuilds them and
 * re-adds them to the hammer at most every 2 seconds. A placed spawner becomes an ordinary
 * networked chest whose ZDO holds the species under "HeimHuntingSpecies", re-skinned by
 * ConfigurePlacedMarker and tracked in Markers. Tick purges dead markers, sweeps the scene for
 * stamped chests every 5 seconds, and spawns animals near markers this client owns while the local
 * player is within range and the count is below the species cap. Besides Deer, Boar and Neck,
 * species are taken from Leech, Ghost and fields found by reflection on scene SpawnSystem objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HeimLifeTweaks
{
    /// <summary>Marks a placed chest as a hunting ground marker for one species.</summary>
    public class HuntingGroundSpawner : MonoBehaviour
    {
        /// <summary>
        /// Written by ConfigurePlacedMarker; spawning reads the species from the marker's ZDO
        /// through ReadMarkerSpecies, not from this field.
        /// </summary>
        internal string Species;
    }

    /// <summary>
    /// All state here is static and shared by every caller; the only per-thread values are the
    /// pending-placement fields marked ThreadStatic.
    /// </summary>
    internal static class HuntingGrounds
    {
        /// <summary>
        /// Template names for the three built-in spawners; EnsureNetworkPrefabs maps each to its
        /// species in SpeciesByTemplateName so GetSpeciesForPiece resolves pieces by name.
        /// </summary>
        internal const string DeerSpawnerPrefabName = "heim_hunting_deer_spawner";
        internal const string BoarSpawnerPrefabName = "heim_hunting_boar_spawner";
        internal const string NeckSpawnerPrefabName = "heim_hunting_neck_spawner";

        /// <summary>
        /// Cached built-in templates. They stay null until EnsureNetworkPrefabs creates them, and
        /// Unity's null check also treats a destroyed template as null, which makes
        /// EnsureNetworkPrefabs build it again.
        /// </summary>
        private static GameObject _deerSpawnerPrefab;
        private static GameObject _boarSpawnerPrefab;
        private static GameObject _neckSpawnerPrefab;
        /// <summary>
        /// Unscaled time before which DiscoverBiomeSpawnerDefinitions does nothing; it advances by
        /// 10 seconds per run.
        /// </summary>
        private static float _nextMobDiscovery;
        /// <summary>
        /// True once EnsureHammerPieces has added every template to the hammer's table; cleared
        /// whenever a new template is created so the next pass adds it.
        /// </summary>
        private static bool _hammerRegistered;
        /// <summary>
        /// Unscaled-time throttle for EnsureRegistered, advanced by 2 seconds before each pass.
        /// </summary>
        private static float _nextRegisterAttempt;
        /// <summary>
        /// Game time of the next full-scene marker sweep in Tick, advanced by 5 seconds per sweep.
        /// </summary>
        private static float _nextMarkerSweep;

        /// <summary>
        /// ThreadStatic gives each thread its own copy, so pending-placement data set by
        /// BeginPlacement is only seen on that thread; on other threads these fields read as null,
        /// false or zero.
        /// </summary>
        [ThreadStatic] private static string _pendingPlacementSpecies;
        [ThreadStatic] private static string _pendingTemplateOriginalName;
        [ThreadStatic] private static GameObject _pendingTemplate;
        [ThreadStatic] private static GameObject _pendingGhost;
        [ThreadStatic] private static Vector3 _pendingPlacementPosition;
        [ThreadStatic] private static bool _hasPendingPlacementPosition;

        /// <summary>
        /// Per-marker spawn timer and species, kept alive only while its ZNetView exists.
        /// </summary>
        private sealed class MarkerState
        {
            internal ZNetView View;
            internal string Species;
            /// <summary>
            /// Compared with Time.time, so the timer follows scaled game time and stops while time
            /// scale is zero.
            /// </summary>
            internal float NextSpawn;
        }

        /// <summary>
        /// Describes one species found at runtime and the spawner template built for it.
        /// </summary>
        private sealed class MobSpawnerDefinition
        {
            internal string Species;
            internal string Biome;
            internal string DisplayName;
            internal string TrophyPrefab;
            /// <summary>
            /// The inactive spawner clone added to the hammer; RegisterMobDefinition stores the
            /// definition only if this is non-null.
            /// </summary>
            internal GameObject Template;
        }

        /// <summary>
        /// Keyed by creature prefab name, ignoring case; Deer, Boar and Neck are never added
        /// because RegisterMobDefinition returns early for them.
        /// </summary>
        private static readonly Dictionary<string, MobSpawnerDefinition> MobDefinitions = new Dictionary<string, MobSpawnerDefinition>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Maps a template's GameObject name to its species, for example
        /// "heim_hunting_deer_spawner" to "Deer"; GetSpeciesForPiece looks here before its
        /// display-name fallback.
        /// </summary>
        private static readonly Dictionary<string, string> SpeciesByTemplateName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One entry per discovered species template; entries are only appended, and
        /// EnsureHammerPieces checks and adds each one.
        /// </summary>
        private static readonly List<GameObject> BiomeSpawnerPrefabs = new List<GameObject>();

        /// <summary>
        /// Keyed by the ZNetView's Unity instance ID, so registering the same view twice updates
        /// one entry.
        /// </summary>
        private static readonly Dictionary<int, MarkerState> Markers = new Dictionary<int, MarkerState>();

        /// <summary>
        /// Scratch list reused by Tick because entries cannot be removed from Markers while it is
        /// being enumerated.
        /// </summary>
        private static readonly List<int> DeadMarkerIds = new List<int>();

        /// <summary>
        /// Never returns null: "" means nothing is pending on the current thread.
        /// </summary>
        internal static string PendingPlacementSpecies
        {
            get { return _pendingPlacementSpecies ?? ""; }
        }

        /// <summary>
        /// All three must hold: the plugin instance exists, the master switch is on and the
        /// hunting-grounds switch is on; most public entry points return early otherwise.
        /// </summary>
        internal static bool Active
        {
            get
            {
                return HeimLifeTweaksPlugin.Instance != null
                    && HeimLifeTweaksPlugin.MasterEnabled.Value
                    && HeimLifeTweaksPlugin.HuntingGroundsEnabled.Value;
            }
        }

        /// <summary>
        /// The next attempt time is set before any work, so a pass that throws still waits 2
        /// seconds before retrying; unscaled time keeps retries going while the game is paused.
        /// </summary>
        internal static void EnsureRegistered()
        {
            if (!Active) return;
            if (Time.unscaledTime < _nextRegisterAttempt) return;
            _nextRegisterAttempt = Time.unscaledTime + 2.0f;

            // Templates must exist first: EnsureHammerPieces does nothing unless all three
            // built-in templates are non-null.
            EnsureNetworkPrefabs();
            EnsureHammerPieces();
        }

        /// <summary>
        /// Re-registering an existing view keeps its timer and only replaces the species; a new
        /// entry waits a random 1 to 3 seconds, so markers found in the same sweep do not all spawn
        /// on the same frame.
        /// </summary>
        internal static void RegisterMarker(ZNetView view, string species)
        {
            if (view == null || string.IsNullOrEmpty(species)) return;

            int id = view.GetInstanceID();
            MarkerState state;
            if (!Markers.TryGetValue(id, out state))
            {
                state = new MarkerState();
                state.View = view;
                state.NextSpawn = Time.time + UnityEngine.Random.Range(1.0f, 3.0f);
                Markers[id] = state;
            }
            state.Species = species;
        }

        /// <summary>
        /// Runs three phases in order: drop markers whose view is gone, periodically rediscover
        /// stamped chests, then spawn for due markers. Spawning needs a local player; without one
        /// Tick only maintains the registry.
        /// </summary>
        internal static void Tick()
        {
            if (!Active) return;

            DeadMarkerIds.Clear();
            foreach (KeyValuePair<int, MarkerState> pair in Markers)
            {
                MarkerState state = pair.Value;
                // Unity's overloaded null check also matches destroyed objects, so markers whose
                // chest was removed or unloaded are dropped here.
                if (state == null || state.View == null || state.View.gameObject == null)
                    DeadMarkerIds.Add(pair.Key);
            }
            for (int i = 0; i < DeadMarkerIds.Count; i++)
                Markers.Remove(DeadMarkerIds[i]);

            // The ZDO is the only place the species survives, so this sweep registers and re-skins
            // stamped chests that were not placed through this client, such as ones loaded with
            // the world. Any exception ends the sweep early until the next 5-second window.
            if (Time.time >= _nextMarkerSweep)
            {
                _nextMarkerSweep = Time.time + 5.0f;
                try
                {
                    foreach (ZNetView view in UnityEngine.Object.FindObjectsOfType<ZNetView>())
                    {
                        if (view == null || !view.IsValid()) continue;
                        string species = ReadMarkerSpecies(view.gameObject);
                        if (string.IsNullOrEmpty(species)) continue;
                        RegisterMarker(view, species);
                        ConfigurePlacedMarker(view.gameObject, species);
                    }
                }
                catch { }
            }

            Player player = Player.m_localPlayer;
            if (player == null) return;

            foreach (KeyValuePair<int, MarkerState> pair in Markers)
            {
                MarkerState state = pair.Value;
                if (state == null || state.View == null || state.View.gameObject == null || string.IsNullOrEmpty(state.Species)) continue;
                // The timer advances before the ownership, range and cap checks, so a marker that
                // fails them waits a full interval. The interval is clamped to at least 5 seconds:
                // a configured 2 gives 5, a configured 30 gives 30.
                if (Time.time < state.NextSpawn) continue;
                state.NextSpawn = Time.time + Mathf.Max(5.0f, HeimLifeTweaksPlugin.HuntingSpawnInterval.Value);

                GameObject marker = state.View.gameObject;
                // Only the ZDO owner spawns, so several clients standing near one marker do not
                // each add animals.
                if (!IsOwner(marker)) continue;

                float range = HeimLifeTweaksPlugin.HuntingPlayerRange.Value;
                // Compares squared distances to avoid a square root: a range of 40 means skipping
                // when the squared distance exceeds 1600.
                if ((player.transform.position - marker.transform.position).sqrMagnitude > range * range) continue;

                float radius = HeimLifeTweaksPlugin.HuntingSpawnRadius.Value;
                // At most one animal is added per marker per interval. With a cap of 4 and 4
                // matching creatures already within the radius, nothing spawns; with 3, one more
                // is attempted.
                int cap = GetPopulationCap(state.Species);
                int current = CountNearbySpecies(marker.transform.position, radius, state.Species);
                if (current >= cap) continue;

                // Up to 8 attempts, each sampling up to 12 points in TryFindSpawnPoint, so at most
                // 96 candidates; the loop stops at the first animal that actually spawns.
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    Vector3 point;
                    if (TryFindSpawnPoint(marker.transform.position, radius, out point) && SpawnAnimal(state.Species, point) != null)
                        break;
                }
            }
        }

        /// <summary>
        /// Stamps a chest that the game's own placement created at a known position: the nearest
        /// valid ZNetView whose prefab name contains "chest" within 2 metres (squared distance 4).
        /// Unlike CompletePendingPlacement it does not require a Piece component.
        /// </summary>
        internal static void FinalizeNativePlacement(string species, Vector3 position)
        {
            if (string.IsNullOrEmpty(species)) return;

            ZNetView best = null;
            float bestDistance = float.MaxValue;
            try
            {
                foreach (ZNetView view in UnityEngine.Object.FindObjectsOfType<ZNetView>())
                {
                    if (view == null || view.gameObject == null || !view.IsValid()) continue;
                    GameObject gameObject = view.gameObject;
                    string name = GetPrefabName(gameObject);
                    if (name.IndexOf("chest", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    float distance = (gameObject.transform.position - position).sqrMagnitude;
                    // Squared distances: a chest at 1.5 m (2.25) beats one at 1.9 m (3.61), and
                    // one at 2.1 m (4.41) is ignored. Any chest prefab qualifies, so a nearby
                    // ordinary chest can be picked if it is nearer.
                    if (distance > 4.0f || distance >= bestDistance) continue;
                    bestDistance = distance;
                    best = view;
                }
            }
            catch { }

            if (best == null)
            {
                Debug.LogWarning("HeimLifeTweaks Hunting Grounds: vanilla placement completed but marker could not be found.");
                return;
            }

            try
            {
                ZDO zdo = best.GetZDO();
                if (zdo == null)
                {
                    Debug.LogWarning("HeimLifeTweaks Hunting Grounds: placed marker has no ZDO.");
                    return;
                }
                // This key is shared with ReadMarkerSpecies, TryDirectPlace,
                // CompletePendingPlacement and TryStampPendingPlacement; every stamping path must
                // write the same string.
                zdo.Set("HeimHuntingSpecies", species);
                ConfigurePlacedMarker(best.gameObject, species);
                RegisterMarker(best, species);
                Debug.Log("HeimLifeTweaks Hunting Grounds: finalized " + species + " marker at " + best.gameObject.transform.position + ".");
            }
            catch (Exception ex)
            {
                Debug.LogWarning("HeimLifeTweaks Hunting Grounds: failed finalizing native marker: " + ex.Message);
            }
        }

        /// <summary>
        /// Order matters: resources are checked before the chest is spawned and consumed only after
        /// the species is stamped, so each failure path returns false with the inventory untouched
        /// and the spawned chest destroyed. cheated skips both the check and the consumption.
        /// </summary>
        internal static bool TryDirectPlace(Player player, Piece piece, Vector3 position, Quaternion rotation, bool cheated)
        {
            if (!Active || player == null || piece == null) return false;

            string species = GetSpeciesForPiece(piece);
            if (string.IsNullOrEmpty(species)) return false;

            if (!cheated && !HasSpawnerResources(player, species))
            {
                Debug.LogWarning("HeimLifeTweaks Hunting Grounds: missing resources for " + species + " spawner.");
                return false;
            }

            // The marker is a stock wooden chest, not the spawner template: CreateSpawnerPrefab
            // removed the template's ZNetView, and the chest's ZDO is where the species is kept.
            GameObject marker = SpawnNativeMarker(position, rotation);
            if (marker == null)
            {
                Debug.LogWarning("HeimLifeTweaks Hunting Grounds: failed to directly place native marker.");
                return false;
            }

            ZNetView view = marker.GetComponent<ZNetView>();
            // An invalid view has no ZDO to stamp, so the chest is removed through
            // ZNetScene.Destroy rather than left behind without a species.
            if (view == null || !view.IsValid())
            {
                Debug.LogWarning("HeimLifeTweaks Hunting Grounds: direct marker has no valid ZNetView.");
                try
                {
                    if (ZNetScene.instance != null) ZNetScene.instance.Destroy(marker);
                }
                catch { }
                return false;
            }

            try
            {
                ZDO zdo = view.GetZDO();
                if (zdo == null) throw new Exception("No ZDO on placed marker.");
                zdo.Set("HeimHuntingSpecies", species);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("HeimLifeTweaks Hunting Grounds: failed to stamp direct marker: " + ex.Message);
                try
                {
                    if (ZNetScene.instance != null) ZNetScene.instance.Destroy(marker);
                }
                catch { }
                return false;
            }

            // Registering right away starts the spawn timer without waiting for the next 5-second
            // sweep.
            if (!cheated) ConsumeSpawnerResources(player, species);
            ConfigurePlacedMarker(marker, species);
            RegisterMarker(view, species);
            Debug.Log("HeimLifeTweaks Hunting Grounds: directly placed " + species + " marker at " + marker.transform.position + ".");
            return true;
        }

        /// <summary>
        /// First looks up ZNetScene.Instantiate(string, Vector3, Quaternion) by reflection and
        /// spawns "piece_chest_wood" by name; if that method is missing, throws or returns nothing,
        /// it instantiates the "piece_chest_wood" prefab, or "piece_chest" if that is absent.
        /// Returns null when every route fails.
        /// </summary>
        private static GameObject SpawnNativeMarker(Vector3 position, Quaternion rotation)
        {
            if (ZNetScene.instance == null) return null;

            GameObject spawned = null;
            try
            {
                MethodInfo instantiate = AccessTools.Method(typeof(ZNetScene), "Instantiate", new Type[] { typeof(string), typeof(Vector3), typeof(Quaternion) });
                if (instantiate != null)
                    spawned = instantiate.Invoke(ZNetScene.instance, new object[] { "piece_chest_wood", position, rotation }) as GameObject;
            }
            catch { }
            if (spawned != null) return spawned;

            try
            {
                GameObject prefab = ZNetScene.instance.GetPrefab("piece_chest_wood");
                if (prefab == null) prefab = ZNetScene.instance.GetPrefab("piece_chest");
                if (prefab != null)
                    spawned = UnityEngine.Object.Instantiate(prefab, position, rotation);
            }
            catch { }
            return spawned;
        }

        /// <summary>
        /// Mirrors the costs ConfigurePiece sets: 10 wood, 10 stone and one trophy. A set
        /// m_noPlacementCost flag, read by reflection, passes at once. Items are counted by shared
        /// name; when the species has no resolvable trophy, wood and stone alone suffice.
        /// </summary>
        private static bool HasSpawnerResources(Player player, string species)
        {
            if (player == null) return false;

            try
            {
                FieldInfo noCost = AccessTools.Field(typeof(Player), "m_noPlacementCost");
                if (noCost != null && Convert.ToBoolean(noCost.GetValue(player))) return true;
            }
            catch { }

            Inventory inventory = player.GetInventory();
            if (inventory == null) return false;
            if (inventory.CountItems("$item_wood", -1, true) < 10 || inventory.CountItems("$item_stone", -1, true) < 10) return false;

            string trophy = GetTrophySharedName(species);
            if (!string.IsNullOrEmpty(trophy)) return inventory.CountItems(trophy, -1, true) >= 1;
            return true;
        }

        /// <summary>
        /// Takes the same amounts HasSpawnerResources checked, without checking RemoveItem's
        /// results, so it is meant to run only after that check passed. The no-cost flag skips
        /// removal entirely.
        /// </summary>
        private static void ConsumeSpawnerResources(Player player, string species)
        {
            if (player == null) return;

            try
            {
                FieldInfo noCost = AccessTools.Field(typeof(Player), "m_noPlacementCost");
                if (noCost != null && Convert.ToBoolean(noCost.GetValue(player))) return;
            }
            catch { }

            Inventory inventory = player.GetInventory();
            if (inventory == null) return;

            inventory.RemoveItem("$item_wood", 10, -1, true);
            inventory.RemoveItem("$item_stone", 10, -1, true);
            string trophy = GetTrophySharedName(species);
            if (!string.IsNullOrEmpty(trophy)) inventory.RemoveItem(trophy, 1, -1, true);
        }

        /// <summary>
        /// Clears any earlier pending state first, so even a false return leaves nothing stale. On
        /// success the template and the ghost are renamed "piece_chest_wood", the template's old
        /// name is kept for EndPlacement, and the ghost's position is recorded for
        /// CompletePendingPlacement to search around.
        /// </summary>
        internal static bool BeginPlacement(Player player)
        {
            EndPlacement();
            if (!Active || player == null) return false;

            Piece piece = GetSelectedBuildPiece(player);
            if (piece == null) return false;

            string species = GetSpeciesForPiece(piece);
            if (string.IsNullOrEmpty(species)) return false;

            _pendingPlacementSpecies = species;
            _pendingTemplate = piece.gameObject;
            if (_pendingTemplate != null)
            {
                _pendingTemplateOriginalName = _pendingTemplate.name;
                _pendingTemplate.name = "piece_chest_wood";
            }

            _pendingGhost = FindPlacementGhost(player);
            if (_pendingGhost != null)
            {
                _pendingPlacementPosition = _pendingGhost.transform.position;
                _hasPendingPlacementPosition = true;
                _pendingGhost.name = "piece_chest_wood";
            }
            return true;
        }

        /// <summary>
        /// Must follow every successful BeginPlacement: the template is a shared prefab, and while
        /// it carries the chest's name, SpeciesByTemplateName cannot match it and
        /// GetSpeciesForPiece can only match through its display-name fallback. Only the template's
        /// name is restored here; the ghost reference is just dropped.
        /// </summary>
        internal static void EndPlacement()
        {
            try
            {
                if (_pendingTemplate != null && !string.IsNullOrEmpty(_pendingTemplateOriginalName))
                    _pendingTemplate.name = _pendingTemplateOriginalName;
            }
            catch { }

            _pendingPlacementSpecies = "";
            _pendingTemplateOriginalName = "";
            _pendingTemplate = null;
            _pendingGhost = null;
            _pendingPlacementPosition = Vector3.zero;
            _hasPendingPlacementPosition = false;
        }

        /// <summary>
        /// Scans every instance field of Player for a PieceTable value and calls its
        /// GetSelectedPiece by reflection; the first table whose result is a GameObject with a
        /// Piece, or a Piece itself, wins. Returns null on no match or any exception.
        /// </summary>
        private static Piece GetSelectedBuildPiece(Player player)
        {
            if (player == null) return null;
            try
            {
                FieldInfo[] fields = typeof(Player).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                for (int i = 0; i < fields.Length; i++)
                {
                    if (!typeof(PieceTable).IsAssignableFrom(fields[i].FieldType)) continue;
                    PieceTable table = fields[i].GetValue(player) as PieceTable;
                    if (table == null) continue;
                    MethodInfo getSelected = AccessTools.Method(table.GetType(), "GetSelectedPiece");
                    if (getSelected == null) continue;

                    object selected = getSelected.Invoke(table, null);
                    GameObject selectedObject = selected as GameObject;
                    if (selectedObject != null) return selectedObject.GetComponent<Piece>();
                    Piece selectedPiece = selected as Piece;
                    if (selectedPiece != null) return selectedPiece;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Returns the first non-null GameObject field on Player whose name contains "ghost",
        /// ignoring case.
        /// </summary>
        private static GameObject FindPlacementGhost(Player player)
        {
            if (player == null) return null;
            try
            {
                foreach (FieldInfo field in typeof(Player).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (field.FieldType != typeof(GameObject)) continue;
                    string name = field.Name ?? "";
                    if (name.IndexOf("ghost", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    GameObject ghost = field.GetValue(player) as GameObject;
                    if (ghost != null) return ghost;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Needs both a pending species and a recorded ghost position. Picks the nearest valid
        /// ZNetView with a Piece component and "chest" in its prefab name within 3 metres (squared
        /// distance 9) and stamps it; it leaves the pending state for EndPlacement to clear.
        /// </summary>
        internal static bool CompletePendingPlacement()
        {
            if (string.IsNullOrEmpty(PendingPlacementSpecies) || !_hasPendingPlacementPosition) return false;

            ZNetView best = null;
            float bestDistance = float.MaxValue;
            try
            {
                foreach (ZNetView view in UnityEngine.Object.FindObjectsOfType<ZNetView>())
                {
                    if (view == null || view.gameObject == null || !view.IsValid()) continue;
                    GameObject gameObject = view.gameObject;
                    if (gameObject.GetComponent<Piece>() == null) continue;
                    string name = GetPrefabName(gameObject);
                    if (name.IndexOf("chest", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    float distance = (gameObject.transform.position - _pendingPlacementPosition).sqrMagnitude;
                    if (distance > 9.0f || distance >= bestDistance) continue;
                    bestDistance = distance;
                    best = view;
                }
            }
            catch { }

            if (best == null)
            {
                Debug.LogWarning("HeimLifeTweaks Hunting Grounds: placed native marker was not found after PlacePiece.");
                return false;
            }

            try
            {
                ZDO zdo = best.GetZDO();
                if (zdo == null) return false;
                zdo.Set("HeimHuntingSpecies", PendingPlacementSpecies);
                ConfigurePlacedMarker(best.gameObject, PendingPlacementSpecies);
                RegisterMarker(best, PendingPlacementSpecies);
                Debug.Log("HeimLifeTweaks Hunting Grounds: registered " + PendingPlacementSpecies + " marker at " + best.gameObject.transform.position + ".");
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("HeimLifeTweaks Hunting Grounds: failed to finalize placed marker: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Stamps one given view instead of searching: it must carry a Piece, have "chest" in its
        /// prefab name and have a valid ZDO while a species is pending on this thread. Returns
        /// false on any failure, including exceptions.
        /// </summary>
        internal static bool TryStampPendingPlacement(ZNetView view)
        {
            if (view == null || string.IsNullOrEmpty(PendingPlacementSpecies)) return false;

            GameObject gameObject = view.gameObject;
            if (gameObject == null || gameObject.GetComponent<Piece>() == null) return false;

            string name = GetPrefabName(gameObject);
            if (name.IndexOf("chest", StringComparison.OrdinalIgnoreCase) < 0) return false;

            try
            {
                if (!view.IsValid()) return false;
                ZDO zdo = view.GetZDO();
                if (zdo == null) return false;
                zdo.Set("HeimHuntingSpecies", PendingPlacementSpecies);
                ConfigurePlacedMarker(gameObject, PendingPlacementSpecies);
                RegisterMarker(view, PendingPlacementSpecies);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Looks up the GameObject's name first, then falls back to the piece's display name:
        /// "[Meadows] Deer Spawner" contains "Deer Spawner" and gives "Deer". The fallback covers
        /// only the three built-ins, so discovered species resolve only by template name. "" means
        /// not a spawner, which lets the PlacePiece prefix leave the game's placement alone.
        /// </summary>
        internal static string GetSpeciesForPiece(Piece piece)
        {
            if (piece == null || piece.gameObject == null) return "";

            string name = piece.gameObject.name ?? "";
            string species;
            if (SpeciesByTemplateName.TryGetValue(name, out species)) return species;

            string display = piece.m_name ?? "";
            if (display.IndexOf("Deer Spawner", StringComparison.OrdinalIgnoreCase) >= 0) return "Deer";
            if (display.IndexOf("Boar Spawner", StringComparison.OrdinalIgnoreCase) >= 0) return "Boar";
            if (display.IndexOf("Neck Spawner", StringComparison.OrdinalIgnoreCase) >= 0) return "Neck";
            return "";
        }

        /// <summary>
        /// Replaces each non-letter, non-digit character with '_', trims underscores from both ends
        /// and lowercases: "Black Forest" gives "black_forest", "BlackForest" gives "blackforest".
        /// Null or empty input gives "mob"; input made only of symbols gives "".
        /// </summary>
        private static string SanitizeSpawnerName(string value)
        {
            if (string.IsNullOrEmpty(value)) return "mob";
            char[] chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (!char.IsLetterOrDigit(chars[i])) chars[i] = '_';
            }
            return new string(chars).Trim('_').ToLowerInvariant();
        }

        /// <summary>
        /// Adds Leech and Ghost with fixed biomes regardless of what SpawnSystem discovery finds;
        /// if either is already defined, RegisterMobDefinition only fills in a missing biome.
        /// </summary>
        private static void EnsureExplicitSpecialMobSpawners()
        {
            if (ZNetScene.instance == null) return;

            TryRegisterExplicitMob("Leech", "Swamp");
            TryRegisterExplicitMob("Ghost", "BlackForest");
        }

        /// <summary>
        /// Accepts the prefab only if it has a Character component that is not a Player.
        /// </summary>
        private static void TryRegisterExplicitMob(string prefabName, string biome)
        {
            if (string.IsNullOrEmpty(prefabName) || string.IsNullOrEmpty(biome) || ZNetScene.instance == null)
                return;

            GameObject creaturePrefab = null;
            try { creaturePrefab = ZNetScene.instance.GetPrefab(prefabName); } catch { }
            if (creaturePrefab == null) return;

            Character character = creaturePrefab.GetComponent<Character>();
            if (character == null || character is Player) return;

            RegisterMobDefinition(creaturePrefab, biome);
        }

        /// <summary>
        /// The throttle is advanced before the scene check, so even without a ZNetScene it waits 10
        /// seconds before trying again. Only SpawnSystem objects present in the loaded scene are
        /// inspected.
        /// </summary>
        private static void DiscoverBiomeSpawnerDefinitions()
        {
            if (Time.unscaledTime < _nextMobDiscovery) return;
            _nextMobDiscovery = Time.unscaledTime + 10.0f;

            if (ZNetScene.instance == null) return;

            try
            {
                SpawnSystem[] systems = UnityEngine.Object.FindObjectsOfType<SpawnSystem>();
                if (systems == null || systems.Length == 0) return;

                for (int i = 0; i < systems.Length; i++)
                {
                    SpawnSystem system = systems[i];
                    if (system == null) continue;
                    ExtractSpawnDefinitionsFromObject(system, 0);
                }
            }
            catch { }
        }

        /// <summary>
        /// Reflection walk of a spawn-data object. On each object it takes the first GameObject
        /// field with "prefab" in its name and the first non-null field with "biome" in its name,
        /// as text, and registers the prefab if it is a non-player Character. It then recurses into
        /// enumerable fields, skipping strings, GameObjects, Components, primitives and enums.
        /// Depth 0 to 3 is visited, four levels in all.
        /// </summary>
        private static void ExtractSpawnDefinitionsFromObject(object root, int depth)
        {
            if (root == null || depth > 3) return;

            Type type = root.GetType();
            GameObject prefab = null;
            string biome = "";

            try
            {
                FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                for (int i = 0; i < fields.Length; i++)
                {
                    FieldInfo field = fields[i];
                    object value = null;
                    try { value = field.GetValue(root); } catch { }
                    if (value == null) continue;

                    string fieldName = (field.Name ?? "").ToLowerInvariant();
                    if (prefab == null && value is GameObject && fieldName.IndexOf("prefab") >= 0)
                        prefab = value as GameObject;
                    if (string.IsNullOrEmpty(biome) && fieldName.IndexOf("biome") >= 0)
                        biome = value.ToString();
                }

                if (prefab != null && !string.IsNullOrEmpty(biome))
                {
                    Character character = prefab.GetComponent<Character>();
                    if (character != null && !(character is Player))
                        RegisterMobDefinition(prefab, biome);
                }

                for (int i = 0; i < fields.Length; i++)
                {
                    object value = null;
                    try { value = fields[i].GetValue(root); } catch { }
                    if (value == null || value is string || value is GameObject || value is Component) continue;
                    if (value.GetType().IsPrimitive || value.GetType().IsEnum) continue;

                    IEnumerable list = value as IEnumerable;
                    if (list == null) continue;
                    int count = 0;
                    // count is incremented after each item and the loop breaks once it passes 512,
                    // so at most 513 items of one collection are visited.
                    foreach (object item in list)
                    {
                        ExtractSpawnDefinitionsFromObject(item, depth + 1);
                        count++;
                        if (count > 512) break;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Species is the creature prefab name. Player and the three built-ins are skipped. An
        /// existing definition only gains a biome if it had none, so the first biome seen is kept.
        /// If no template can be built, nothing is stored and a later pass tries again.
        /// </summary>
        private static void RegisterMobDefinition(GameObject creaturePrefab, string biome)
        {
            if (creaturePrefab == null) return;

            string species = creaturePrefab.name ?? "";
            if (string.IsNullOrEmpty(species) || string.Equals(species, "Player", StringComparison.OrdinalIgnoreCase)) return;
            if (string.Equals(species, "Deer", StringComparison.OrdinalIgnoreCase)
                || string.Equals(species, "Boar", StringComparison.OrdinalIgnoreCase)
                || string.Equals(species, "Neck", StringComparison.OrdinalIgnoreCase))
                return;

            MobSpawnerDefinition existing;
            if (MobDefinitions.TryGetValue(species, out existing))
            {
                if (existing != null && string.IsNullOrEmpty(existing.Biome)) existing.Biome = biome;
                return;
            }

            string displayName = GetMobDisplayName(creaturePrefab);
            string trophyPrefab = FindTrophyPrefabForSpecies(species, displayName);
            MobSpawnerDefinition definition = new MobSpawnerDefinition
            {
                Species = species,
                Biome = string.IsNullOrEmpty(biome) ? "Unknown" : biome,
                DisplayName = displayName,
                TrophyPrefab = trophyPrefab
            };

            // For prefab "Leech" in biome "Swamp" this gives "heim_hunting_swamp_leech_spawner"
            // and the piece name "[Swamp] <display name> Spawner".
            string prefabName = "heim_hunting_" + SanitizeSpawnerName(definition.Biome) + "_" + SanitizeSpawnerName(species) + "_spawner";
            string pieceName = "[" + definition.Biome + "] " + definition.DisplayName + " Spawner";
            definition.Template = CreateSpawnerPrefab(prefabName, species, trophyPrefab, pieceName,
                "Maintains a " + definition.DisplayName + " population. Biome: " + definition.Biome + ".");
            if (definition.Template == null) return;

            MobDefinitions[species] = definition;
            SpeciesByTemplateName[definition.Template.name] = species;
            BiomeSpawnerPrefabs.Add(definition.Template);
            // Clearing the flag makes the next EnsureHammerPieces pass add the new template to the
            // hammer.
            _hammerRegistered = false;
        }

        /// <summary>
        /// Reads m_name by reflection from the runtime Character type, falling back to Character
        /// itself, and strips any leading '$'. Without a usable name it returns the prefab name
        /// with underscores as spaces, so "Greydwarf_Elite" gives "Greydwarf Elite"; a null prefab
        /// gives "Mob".
        /// </summary>
        private static string GetMobDisplayName(GameObject prefab)
        {
            string fallback = prefab == null ? "Mob" : (prefab.name ?? "Mob");
            try
            {
                Character character = prefab.GetComponent<Character>();
                if (character != null)
                {
                    FieldInfo nameField = AccessTools.Field(character.GetType(), "m_name");
                    if (nameField == null) nameField = AccessTools.Field(typeof(Character), "m_name");
                    string name = nameField == null ? "" : nameField.GetValue(character) as string;
                    if (!string.IsNullOrEmpty(name)) return name.TrimStart('$');
                }
            }
            catch { }
            return fallback.Replace("_", " ");
        }

        /// <summary>
        /// Tries exact names first, "Trophy" plus the species without underscores and "Trophy" plus
        /// the display name without spaces, hyphens or apostrophes, each needing an ItemDrop.
        /// Otherwise it scans ObjectDB.m_items for "Trophy" items with a loose match. Returns ""
        /// when nothing matches or ObjectDB is missing.
        /// </summary>
        private static string FindTrophyPrefabForSpecies(string species, string displayName)
        {
            if (ObjectDB.instance == null) return "";

            List<string> candidates = new List<string>();
            candidates.Add("Trophy" + species.Replace("_", ""));
            if (!string.IsNullOrEmpty(displayName))
                candidates.Add("Trophy" + displayName.Replace(" ", "").Replace("-", "").Replace("'", ""));

            for (int i = 0; i < candidates.Count; i++)
            {
                try
                {
                    GameObject item = ObjectDB.instance.GetItemPrefab(candidates[i]);
                    if (item != null && item.GetComponent<ItemDrop>() != null) return candidates[i];
                }
                catch { }
            }

            try
            {
                FieldInfo itemsField = AccessTools.Field(typeof(ObjectDB), "m_items");
                List<GameObject> items = itemsField == null ? null : itemsField.GetValue(ObjectDB.instance) as List<GameObject>;
                if (items != null)
                {
                    string key = SanitizeSpawnerName(species).Replace("_", "");
                    for (int i = 0; i < items.Count; i++)
                    {
                        GameObject item = items[i];
                        if (item == null || item.GetComponent<ItemDrop>() == null) continue;
                        string name = item.name ?? "";
                        if (name.IndexOf("Trophy", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        string itemKey = SanitizeSpawnerName(name).Replace("_", "");
                        // Species "Greydwarf_Elite" gives key "greydwarfelite"; item
                        // "TrophyGreydwarf" gives "trophygreydwarf", which does not contain the
                        // key, but the key contains "greydwarf", so it matches. The first matching
                        // item in list order wins.
                        if (itemKey.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0
                            || key.IndexOf(itemKey.Replace("trophy", ""), StringComparison.OrdinalIgnoreCase) >= 0)
                            return name;
                    }
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Prefers the first hammer piece whose prefab or display name contains "barrel", then the
        /// first ZNetScene prefab with "barrel" in its name; null if neither exists. Nothing is
        /// cached, so each AddBarrelVisual repeats the search.
        /// </summary>
        private static GameObject FindBarrelVisualPrefab()
        {
            try
            {
                if (ObjectDB.instance != null)
                {
                    GameObject hammer = ObjectDB.instance.GetItemPrefab("Hammer");
                    ItemDrop hammerDrop = hammer == null ? null : hammer.GetComponent<ItemDrop>();
                    PieceTable pieces = hammerDrop == null || hammerDrop.m_itemData == null || hammerDrop.m_itemData.m_shared == null ? null : hammerDrop.m_itemData.m_shared.m_buildPieces;
                    if (pieces != null && pieces.m_pieces != null)
                    {
                        for (int i = 0; i < pieces.m_pieces.Count; i++)
                        {
                            GameObject piece = pieces.m_pieces[i];
                            if (piece == null) continue;
                            string name = piece.name ?? "";
                            Piece p = piece.GetComponent<Piece>();
                            string display = p == null ? "" : (p.m_name ?? "");
                            if (name.IndexOf("barrel", StringComparison.OrdinalIgnoreCase) >= 0 || display.IndexOf("barrel", StringComparison.OrdinalIgnoreCase) >= 0)
                                return piece;
                        }
                    }
                }
            }
            catch { }

            try
            {
                FieldInfo prefabsField = AccessTools.Field(typeof(ZNetScene), "m_prefabs");
                List<GameObject> all = prefabsField == null || ZNetScene.instance == null ? null : prefabsField.GetValue(ZNetScene.instance) as List<GameObject>;
                if (all != null)
                {
                    for (int i = 0; i < all.Count; i++)
                    {
                        GameObject prefab = all[i];
                        if (prefab == null) continue;
                        string name = prefab.name ?? "";
                        if (name.IndexOf("barrel", StringComparison.OrdinalIgnoreCase) >= 0)
                            return prefab;
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Does nothing if a child named "HeimHuntingBarrelVisual" already exists, so repeated
        /// calls on a template or marker add one barrel. The copy is parented at the root's origin,
        /// stripped down to transforms, mesh filters and renderers, so it has no colliders or
        /// scripts, and moved to the "piece" layer when that layer exists.
        /// </summary>
        private static void AddBarrelVisual(GameObject root)
        {
            if (root == null) return;
            if (root.transform.Find("HeimHuntingBarrelVisual") != null) return;

            GameObject source = FindBarrelVisualPrefab();
            if (source == null) return;

            // The flag is raised only for this one Instantiate and lowered right after, so later
            // instantiations run normally.
            ZNetView.m_forceDisableInit = true;
            GameObject visual = UnityEngine.Object.Instantiate(source);
            ZNetView.m_forceDisableInit = false;
            visual.name = "HeimHuntingBarrelVisual";
            visual.transform.SetParent(root.transform, false);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            visual.transform.localScale = Vector3.one;

            Component[] components = visual.GetComponentsInChildren<Component>(true);
            for (int i = components.Length - 1; i >= 0; i--)
            {
                Component component = components[i];
                if (component == null) continue;
                if (component is Transform) continue;
                if (component is MeshFilter) continue;
                if (component is MeshRenderer) continue;
                if (component is SkinnedMeshRenderer) continue;
                if (component is Renderer) continue;
                UnityEngine.Object.DestroyImmediate(component);
            }

            Renderer[] renderers = visual.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
                if (renderers[i] != null) renderers[i].enabled = true;

            int layer = LayerMask.NameToLayer("piece");
            if (layer >= 0)
                foreach (Transform child in visual.GetComponentsInChildren<Transform>(true))
                    child.gameObject.layer = layer;
        }

        /// <summary>
        /// Destroys every MonoBehaviour in the hierarchy, including inactive ones, whose runtime
        /// type's simple name equals typeName exactly; namespace-qualified names never match.
        /// </summary>
        private static void RemoveComponentByName(GameObject root, string typeName)
        {
            if (root == null || string.IsNullOrEmpty(typeName)) return;
            MonoBehaviour[] behaviours = root.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour behaviour = behaviours[i];
                if (behaviour == null) continue;
                if (behaviour.GetType().Name == typeName)
                    UnityEngine.Object.DestroyImmediate(behaviour);
            }
        }

        /// <summary>
        /// Does nothing if a child for this trophy already exists. The trophy is looked up as an
        /// ObjectDB item first, then as a ZNetScene prefab; the copy sits 1.05 units above the
        /// root, turned 180 degrees and scaled to 0.65, with the same component stripping and layer
        /// change as the barrel.
        /// </summary>
        private static void AddTrophyVisual(GameObject root, string trophyPrefabName)
        {
            if (root == null || ZNetScene.instance == null) return;

            // Remove any trophy visual for a different species from a copied spawner.
            string[] knownTrophyNames = new string[] { "TrophyDeer", "TrophyBoar", "TrophyNeck" };
            // Only the three built-in trophy names are checked here, so a trophy visual for any
            // other species is not removed by this loop.
            for (int i = 0; i < knownTrophyNames.Length; i++)
            {
                if (knownTrophyNames[i] == trophyPrefabName) continue;
                Transform other = root.transform.Find(knownTrophyNames[i] + "_HuntingGroundVisual");
                if (other != null) UnityEngine.Object.DestroyImmediate(other.gameObject);
            }

            if (root.transform.Find(trophyPrefabName + "_HuntingGroundVisual") != null) return;

            GameObject trophyPrefab = null;
            try
            {
                if (ObjectDB.instance != null) trophyPrefab = ObjectDB.instance.GetItemPrefab(trophyPrefabName);
            }
            catch { }

            if (trophyPrefab == null)
            {
                try { trophyPrefab = ZNetScene.instance.GetPrefab(trophyPrefabName); } catch { }
            }
            if (trophyPrefab == null) return;

            ZNetView.m_forceDisableInit = true;
            GameObject visual = UnityEngine.Object.Instantiate(trophyPrefab);
            ZNetView.m_forceDisableInit = false;
            visual.name = trophyPrefabName + "_HuntingGroundVisual";
            visual.transform.SetParent(root.transform, false);
            visual.transform.localPosition = new Vector3(0.0f, 1.05f, 0.0f);
            visual.transform.localRotation = Quaternion.Euler(0.0f, 180.0f, 0.0f);
            visual.transform.localScale = Vector3.one * 0.65f;

            Component[] components = visual.GetComponentsInChildren<Component>(true);
            for (int i = components.Length - 1; i >= 0; i--)
            {
                Component component = components[i];
                if (component == null) continue;
                if (component is Transform) continue;
                if (component is MeshFilter) continue;
                if (component is MeshRenderer) continue;
                if (component is SkinnedMeshRenderer) continue;
                if (component is Renderer) continue;
                UnityEngine.Object.DestroyImmediate(component);
            }

            Transform[] children = visual.GetComponentsInChildren<Transform>(true);
            int layer = LayerMask.NameToLayer("piece");
            if (layer >= 0)
                for (int i = 0; i < children.Length; i++)
                    children[i].gameObject.layer = layer;
        }

        /// <summary>
        /// Safe to call repeatedly, which the 5-second sweep does for every marker: each step
        /// checks for existing children first. It attaches HuntingGroundSpawner, adds missing
        /// barrel and trophy visuals, disables the Container behaviour, then hides every other
        /// renderer so only the barrel and trophy show.
        /// </summary>
        internal static void ConfigurePlacedMarker(GameObject root, string species)
        {
            if (root == null || string.IsNullOrEmpty(species)) return;

            HuntingGroundSpawner spawner = root.GetComponent<HuntingGroundSpawner>();
            if (spawner == null) spawner = root.AddComponent<HuntingGroundSpawner>();
            spawner.Species = species;

            Container container = root.GetComponent<Container>();
            Transform existingBarrel = root.transform.Find("HeimHuntingBarrelVisual");
            if (existingBarrel == null)
            {
                AddBarrelVisual(root);
                existingBarrel = root.transform.Find("HeimHuntingBarrelVisual");
            }

            string trophyName = GetTrophyPrefabForSpecies(species);
            Transform existingTrophy = null;
            if (!string.IsNullOrEmpty(trophyName))
            {
                existingTrophy = root.transform.Find(trophyName + "_HuntingGroundVisual");
                if (existingTrophy == null)
                {
                    AddTrophyVisual(root, trophyName);
                    existingTrophy = root.transform.Find(trophyName + "_HuntingGroundVisual");
                }
            }

            if (container != null)
                container.enabled = false;

            // The chest's own renderers are hidden only when a barrel exists, so a marker whose
            // barrel could not be built still shows as a chest instead of disappearing.
            if (existingBarrel != null)
            {
                Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer renderer = renderers[i];
                    if (renderer == null) continue;
                    if (existingBarrel != null && renderer.transform.IsChildOf(existingBarrel)) continue;
                    if (existingTrophy != null && renderer.transform.IsChildOf(existingTrophy)) continue;
                    renderer.enabled = false;
                }
            }
        }

        /// <summary>
        /// Returns "" for a missing or invalid ZNetView, a missing ZDO, an unset key or any
        /// exception, so callers only need an empty-string check.
        /// </summary>
        internal static string ReadMarkerSpecies(GameObject root)
        {
            if (root == null) return "";
            try
            {
                ZNetView view = root.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) return "";
                ZDO zdo = view.GetZDO();
                if (zdo == null) return "";
                return zdo.GetString("HeimHuntingSpecies", "");
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Marks the ZNetView persistent, removes other entries with the same name from
        /// ZNetScene.m_prefabs, adds this one, stores it in m_namedPrefabs under the stable hash of
        /// its name, then deactivates it. Failures are logged, not thrown.
        /// </summary>
        private static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (prefab == null || ZNetScene.instance == null) return;
            try
            {
                ZNetView view = prefab.GetComponent<ZNetView>();
                if (view != null)
                {
                    FieldInfo persistent = AccessTools.Field(typeof(ZNetView), "m_persistent");
                    if (persistent != null) persistent.SetValue(view, true);
                }

                FieldInfo prefabsField = AccessTools.Field(typeof(ZNetScene), "m_prefabs");
                List<GameObject> prefabs = prefabsField == null ? null : prefabsField.GetValue(ZNetScene.instance) as List<GameObject>;
                if (prefabs != null)
                {
                    // Iterates backwards so RemoveAt does not shift entries not yet visited.
                    for (int i = prefabs.Count - 1; i >= 0; i--)
                    {
                        GameObject existing = prefabs[i];
                        if (existing != null && existing != prefab && existing.name == prefab.name)
                            prefabs.RemoveAt(i);
                    }
                    if (!prefabs.Contains(prefab)) prefabs.Add(prefab);
                }

                FieldInfo namedField = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
                Dictionary<int, GameObject> named = namedField == null ? null : namedField.GetValue(ZNetScene.instance) as Dictionary<int, GameObject>;
                if (named != null)
                {
                    int hash = StringExtensionMethods.GetStableHashCode(prefab.name);
                    named[hash] = prefab;
                }

                prefab.SetActive(false);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("HeimLifeTweaks Hunting Grounds prefab registration failed: " + ex.Message);
            }
        }

        /// <summary>
        /// When already registered, it only checks the current hammer table for every template and
        /// returns if all are present; a missing table or piece clears the flag and falls through
        /// to add them again. It needs all three built-in templates before doing anything else.
        /// </summary>
        private static void EnsureHammerPieces()
        {
            if (ObjectDB.instance == null) return;

            if (_hammerRegistered)
            {
                GameObject registeredHammer = ObjectDB.instance.GetItemPrefab("Hammer");
                ItemDrop registeredDrop = registeredHammer == null ? null : registeredHammer.GetComponent<ItemDrop>();
                PieceTable registeredTable = registeredDrop == null || registeredDrop.m_itemData == null || registeredDrop.m_itemData.m_shared == null ? null : registeredDrop.m_itemData.m_shared.m_buildPieces;
                bool hasDeer = registeredTable != null && _deerSpawnerPrefab != null && registeredTable.m_pieces.Contains(_deerSpawnerPrefab);
                bool hasBoar = registeredTable != null && _boarSpawnerPrefab != null && registeredTable.m_pieces.Contains(_boarSpawnerPrefab);
                bool hasNeck = registeredTable != null && _neckSpawnerPrefab != null && registeredTable.m_pieces.Contains(_neckSpawnerPrefab);
                // Stays true when the table is missing, but a missing table already makes hasDeer
                // false, so registration still runs.
                bool hasBiomePieces = true;
                if (registeredTable != null)
                {
                    for (int i = 0; i < BiomeSpawnerPrefabs.Count; i++)
                    {
                        GameObject biomePrefab = BiomeSpawnerPrefabs[i];
                        if (biomePrefab != null && !registeredTable.m_pieces.Contains(biomePrefab))
                        {
                            hasBiomePieces = false;
                            break;
                        }
                    }
                }
                if (hasDeer && hasBoar && hasNeck && hasBiomePieces) return;
                _hammerRegistered = false;
            }

            if (_deerSpawnerPrefab == null || _boarSpawnerPrefab == null || _neckSpawnerPrefab == null) return;

            GameObject hammer = null;
            try { hammer = ObjectDB.instance.GetItemPrefab("Hammer"); } catch { }
            if (hammer == null) return;

            ItemDrop hammerDrop = hammer.GetComponent<ItemDrop>();
            if (hammerDrop == null || hammerDrop.m_itemData == null || hammerDrop.m_itemData.m_shared == null || hammerDrop.m_itemData.m_shared.m_buildPieces == null)
                return;

            // Visuals and costs are reapplied on every registration pass; AddBarrelVisual and
            // AddTrophyVisual skip existing children, and ConfigurePiece overwrites the cost.
            AddBarrelVisual(_deerSpawnerPrefab);
            AddTrophyVisual(_deerSpawnerPrefab, "TrophyDeer");
            AddBarrelVisual(_boarSpawnerPrefab);
            AddTrophyVisual(_boarSpawnerPrefab, "TrophyBoar");
            AddBarrelVisual(_neckSpawnerPrefab);
            AddTrophyVisual(_neckSpawnerPrefab, "TrophyNeck");
            ConfigurePiece(_deerSpawnerPrefab, "TrophyDeer");
            ConfigurePiece(_boarSpawnerPrefab, "TrophyBoar");
            ConfigurePiece(_neckSpawnerPrefab, "TrophyNeck");

            PieceTable table = hammerDrop.m_itemData.m_shared.m_buildPieces;
            if (!table.m_pieces.Contains(_deerSpawnerPrefab)) table.m_pieces.Add(_deerSpawnerPrefab);
            if (!table.m_pieces.Contains(_boarSpawnerPrefab)) table.m_pieces.Add(_boarSpawnerPrefab);
            if (!table.m_pieces.Contains(_neckSpawnerPrefab)) table.m_pieces.Add(_neckSpawnerPrefab);

            for (int i = 0; i < BiomeSpawnerPrefabs.Count; i++)
            {
                GameObject biomePrefab = BiomeSpawnerPrefabs[i];
                string species;
                // Only templates with a species mapping are configured; any other entry is
                // skipped.
                if (biomePrefab == null || !SpeciesByTemplateName.TryGetValue(biomePrefab.name, out species)) continue;

                string trophyName = GetTrophyPrefabForSpecies(species);
                AddBarrelVisual(biomePrefab);
                if (!string.IsNullOrEmpty(trophyName)) AddTrophyVisual(biomePrefab, trophyName);
                ConfigurePiece(biomePrefab, trophyName);
                if (!table.m_pieces.Contains(biomePrefab)) table.m_pieces.Add(biomePrefab);
            }

            _hammerRegistered = true;
        }

        /// <summary>
        /// Sets the cost to one trophy (only if the trophy resolves), 10 wood and 10 stone, and
        /// uses the trophy's first icon as the piece icon. If wood or stone cannot be found, the
        /// piece keeps whatever cost it had.
        /// </summary>
        private static void ConfigurePiece(GameObject prefab, string trophyPrefabName)
        {
            if (prefab == null || ObjectDB.instance == null) return;

            Piece piece = prefab.GetComponent<Piece>();
            if (piece == null) return;

            GameObject trophyPrefab = string.IsNullOrEmpty(trophyPrefabName) ? null : ObjectDB.instance.GetItemPrefab(trophyPrefabName);
            GameObject woodPrefab = ObjectDB.instance.GetItemPrefab("Wood");
            GameObject stonePrefab = ObjectDB.instance.GetItemPrefab("Stone");
            ItemDrop trophy = trophyPrefab == null ? null : trophyPrefab.GetComponent<ItemDrop>();
            ItemDrop wood = woodPrefab == null ? null : woodPrefab.GetComponent<ItemDrop>();
            ItemDrop stone = stonePrefab == null ? null : stonePrefab.GetComponent<ItemDrop>();
            if (wood == null || stone == null) return;

            List<Piece.Requirement> requirements = new List<Piece.Requirement>();
            if (trophy != null) requirements.Add(MakeRequirement(trophy, 1));
            requirements.Add(MakeRequirement(wood, 10));
            requirements.Add(MakeRequirement(stone, 10));
            piece.m_resources = requirements.ToArray();

            if (trophy != null)
            {
                try
                {
                    if (trophy.m_itemData != null && trophy.m_itemData.m_shared != null && trophy.m_itemData.m_shared.m_icons != null && trophy.m_itemData.m_shared.m_icons.Length > 0)
                        piece.m_icon = trophy.m_itemData.m_shared.m_icons[0];
                }
                catch { }
            }
        }

        /// <summary>
        /// A flat amount with no extra per level; m_recover is set to true on every requirement.
        /// </summary>
        private static Piece.Requirement MakeRequirement(ItemDrop item, int amount)
        {
            return new Piece.Requirement
            {
                m_resItem = item,
                m_amount = amount,
                m_amountPerLevel = 0,
                m_recover = true
            };
        }

        /// <summary>
        /// The five fixed names take precedence; other species use the trophy found when their
        /// definition was built, or "" if none was found.
        /// </summary>
        private static string GetTrophyPrefabForSpecies(string species)
        {
            if (string.Equals(species, "Deer", StringComparison.OrdinalIgnoreCase)) return "TrophyDeer";
            if (string.Equals(species, "Boar", StringComparison.OrdinalIgnoreCase)) return "TrophyBoar";
            if (string.Equals(species, "Neck", StringComparison.OrdinalIgnoreCase)) return "TrophyNeck";
            if (string.Equals(species, "Leech", StringComparison.OrdinalIgnoreCase)) return "TrophyLeech";
            if (string.Equals(species, "Ghost", StringComparison.OrdinalIgnoreCase)) return "TrophyGhost";
            MobSpawnerDefinition definition;
            if (MobDefinitions.TryGetValue(species, out definition) && definition != null) return definition.TrophyPrefab ?? "";
            return "";
        }

        /// <summary>
        /// Inventory counts and removes items by their shared name, not their prefab name, so the
        /// trophy prefab is resolved to m_shared.m_name. "" makes HasSpawnerResources skip the
        /// trophy check.
        /// </summary>
        private static string GetTrophySharedName(string species)
        {
            string trophyName = GetTrophyPrefabForSpecies(species);
            if (string.IsNullOrEmpty(trophyName) || ObjectDB.instance == null) return "";
            try
            {
                GameObject trophyPrefab = ObjectDB.instance.GetItemPrefab(trophyName);
                ItemDrop drop = trophyPrefab == null ? null : trophyPrefab.GetComponent<ItemDrop>();
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
                    return drop.m_itemData.m_shared.m_name ?? "";
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Creates each missing built-in template and clears _hammerRegistered so it gets added to
        /// the hammer. The name-to-species mappings are rewritten on every call, then the fixed
        /// extras and throttled discovery run.
        /// </summary>
        internal static void EnsureNetworkPrefabs()
        {
            if (!Active || ZNetScene.instance == null) return;

            if (_deerSpawnerPrefab == null)
            {
                _hammerRegistered = false;
                _deerSpawnerPrefab = CreateSpawnerPrefab(DeerSpawnerPrefabName, "Deer", "TrophyDeer",
                    "[Meadows] Deer Spawner",
                    "Maintains a wild deer population for a hunting ground.");
            }

            if (_boarSpawnerPrefab == null)
            {
                _hammerRegistered = false;
                _boarSpawnerPrefab = CreateSpawnerPrefab(BoarSpawnerPrefabName, "Boar", "TrophyBoar",
                    "[Meadows] Boar Spawner",
                    "Maintains a wild boar population for a hunting ground.");
            }

            if (_neckSpawnerPrefab == null)
            {
                _hammerRegistered = false;
                _neckSpawnerPrefab = CreateSpawnerPrefab(NeckSpawnerPrefabName, "Neck", "TrophyNeck",
                    "[Meadows] Neck Spawner",
                    "Maintains a wild neck population for a hunting ground.");
            }

            if (_deerSpawnerPrefab != null)
                SpeciesByTemplateName[_deerSpawnerPrefab.name] = "Deer";
            if (_boarSpawnerPrefab != null)
                SpeciesByTemplateName[_boarSpawnerPrefab.name] = "Boar";
            if (_neckSpawnerPrefab != null)
                SpeciesByTemplateName[_neckSpawnerPrefab.name] = "Neck";

            EnsureExplicitSpecialMobSpawners();
            DiscoverBiomeSpawnerDefinitions();
        }

        /// <summary>
        /// Returns null if neither chest prefab exists. The clone is renamed, deactivated and
        /// stripped of Container, WearNTear and ZNetView with DestroyImmediate so they are gone
        /// before the template is used. Its Piece is kept or added and given the name, description
        /// and Misc category. The template is an inactive object in the loaded scene.
        /// </summary>
        private static GameObject CreateSpawnerPrefab(string prefabName, string species, string trophyPrefabName, string displayName, string description)
        {
            if (ZNetScene.instance == null) return null;

            GameObject source = null;
            string[] sources = new string[] { "piece_chest_wood", "piece_chest" };
            for (int i = 0; i < sources.Length && source == null; i++)
            {
                try { source = ZNetScene.instance.GetPrefab(sources[i]); } catch { }
            }
            if (source == null) return null;

            ZNetView.m_forceDisableInit = true;
            GameObject prefab = UnityEngine.Object.Instantiate(source);
            ZNetView.m_forceDisableInit = false;
            prefab.name = prefabName;
            prefab.SetActive(false);

            Container container = prefab.GetComponent<Container>();
            if (container != null) UnityEngine.Object.DestroyImmediate(container);
            WearNTear wear = prefab.GetComponent<WearNTear>();
            if (wear != null) UnityEngine.Object.DestroyImmediate(wear);
            ZNetView copiedNetView = prefab.GetComponent<ZNetView>();
            if (copiedNetView != null) UnityEngine.Object.DestroyImmediate(copiedNetView);
            Piece piece = prefab.GetComponent<Piece>();
            if (piece == null) piece = prefab.AddComponent<Piece>();
            piece.m_name = displayName;
            piece.m_description = description;
            piece.m_category = Piece.PieceCategory.Misc;
            AddBarrelVisual(prefab);

            if (!string.IsNullOrEmpty(trophyPrefabName)) AddTrophyVisual(prefab, trophyPrefabName);
            return prefab;
        }

        /// <summary>
        /// Only Deer, Neck and Boar have their own cap; Leech, Ghost and every discovered species
        /// share HuntingOtherCap.
        /// </summary>
        internal static int GetPopulationCap(string species)
        {
            if (string.Equals(species, "Deer", StringComparison.OrdinalIgnoreCase)) return HeimLifeTweaksPlugin.HuntingDeerCap.Value;
            if (string.Equals(species, "Neck", StringComparison.OrdinalIgnoreCase)) return HeimLifeTweaksPlugin.HuntingNeckCap.Value;
            if (string.Equals(species, "Boar", StringComparison.OrdinalIgnoreCase)) return HeimLifeTweaksPlugin.HuntingBoarCap.Value;
            return HeimLifeTweaksPlugin.HuntingOtherCap.Value;
        }

        /// <summary>
        /// Uses ZNetView.GetPrefabName by reflection when the object has a view; otherwise the
        /// object name with "(Clone)" removed, so "Deer(Clone)" gives "Deer". CountNearbySpecies
        /// compares this with the species name.
        /// </summary>
        internal static string GetPrefabName(GameObject gameObject)
        {
            if (gameObject == null) return "";
            try
            {
                ZNetView view = gameObject.GetComponent<ZNetView>();
                if (view != null)
                {
                    MethodInfo method = AccessTools.Method(typeof(ZNetView), "GetPrefabName");
                    if (method != null)
                    {
                        object value = method.Invoke(view, null);
                        if (value != null) return value.ToString();
                    }
                }
            }
            catch { }
            return (gameObject.name ?? "").Replace("(Clone)", "").Trim();
        }

        /// <summary>
        /// Objects without a ZNetView count as owned; an invalid view counts as not owned; if the
        /// reflection lookups fail or throw, it falls back to true.
        /// </summary>
        internal static bool IsOwner(GameObject gameObject)
        {
            if (gameObject == null) return false;
            try
            {
                ZNetView view = gameObject.GetComponent<ZNetView>();
                if (view == null) return true;
                MethodInfo isValid = AccessTools.Method(typeof(ZNetView), "IsValid");
                if (isValid != null && !Convert.ToBoolean(isValid.Invoke(view, null))) return false;
                MethodInfo isOwner = AccessTools.Method(typeof(ZNetView), "IsOwner");
                if (isOwner != null) return Convert.ToBoolean(isOwner.Invoke(view, null));
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Queries all layers and includes trigger colliders. The HashSet counts each creature once
        /// even if several of its colliders fall in the sphere. Every non-player character of that
        /// prefab within the radius counts, whether or not a marker spawned it.
        /// </summary>
        internal static int CountNearbySpecies(Vector3 center, float radius, string species)
        {
            int count = 0;
            Collider[] colliders = Physics.OverlapSphere(center, radius, ~0, QueryTriggerInteraction.Collide);
            HashSet<Character> seen = new HashSet<Character>();
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider collider = colliders[i];
                if (collider == null) continue;
                Character character = collider.GetComponentInParent<Character>();
                if (character == null || character is Player) continue;
                if (!seen.Add(character)) continue;
                string name = GetPrefabName(character.gameObject);
                if (string.Equals(name, species, StringComparison.OrdinalIgnoreCase)) count++;
            }
            return count;
        }

        /// <summary>
        /// Samples up to 12 points on a ring between 5 metres and the radius, clamped to 5 to 50: a
        /// radius of 3 always gives exactly 5 metres, and a radius of 80 gives at most 50 while
        /// CountNearbySpecies still counts over 80. A failed ground lookup skips that sample. On
        /// failure, point is left at the center.
        /// </summary>
        internal static bool TryFindSpawnPoint(Vector3 center, float radius, out Vector3 point)
        {
            point = center;
            float maxRadius = Mathf.Clamp(radius, 5.0f, 50.0f);
            for (int i = 0; i < 12; i++)
            {
                float angle = UnityEngine.Random.Range(0.0f, Mathf.PI * 2.0f);
                float distance = UnityEngine.Random.Range(5.0f, maxRadius);
                Vector3 candidate = center + new Vector3(Mathf.Cos(angle) * distance, 0.0f, Mathf.Sin(angle) * distance);
                try
                {
                    if (ZoneSystem.instance != null)
                        candidate.y = ZoneSystem.instance.GetGroundHeight(candidate);
                }
                catch { continue; }
                if (IsSpawnPointClear(candidate))
                {
                    // Raising the point by 0.1 units keeps the spawned animal just above the
                    // ground height that was sampled.
                    point = candidate + Vector3.up * 0.1f;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Rejects a point if any non-trigger collider within 1.25 units of a spot 0.75 above it
        /// belongs to a character or a building piece, or if the point lies less than 0.2 above the
        /// water level. Without a ZoneSystem the water level is taken as -10000, so the water check
        /// always passes.
        /// </summary>
        private static bool IsSpawnPointClear(Vector3 point)
        {
            Collider[] colliders = Physics.OverlapSphere(point + Vector3.up * 0.75f, 1.25f, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider collider = colliders[i];
                if (collider == null) continue;
                if (collider.GetComponentInParent<Character>() != null) return false;
                if (collider.GetComponentInParent<Piece>() != null) return false;
            }
            try
            {
                float water = ZoneSystem.instance == null ? -10000.0f : ZoneSystem.instance.m_waterLevel;
                if (point.y < water + 0.2f) return false;
            }
            catch { }
            return true;
        }

        /// <summary>
        /// The species string is used directly as the prefab name, first through
        /// ZNetScene.Instantiate by reflection, then by plain Instantiate of the looked-up prefab,
        /// each with a random rotation around the vertical axis. Returns null if both fail;
        /// otherwise the animal is levelled and set untamed.
        /// </summary>
        internal static GameObject SpawnAnimal(string species, Vector3 point)
        {
            if (ZNetScene.instance == null || string.IsNullOrEmpty(species)) return null;
            GameObject spawned = null;
            try
            {
                MethodInfo instantiate = AccessTools.Method(typeof(ZNetScene), "Instantiate", new Type[] { typeof(string), typeof(Vector3), typeof(Quaternion) });
                if (instantiate != null)
                    spawned = instantiate.Invoke(ZNetScene.instance, new object[] { species, point, Quaternion.Euler(0.0f, UnityEngine.Random.Range(0.0f, 360.0f), 0.0f) }) as GameObject;
            }
            catch { }
            if (spawned == null)
            {
                try
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(species);
                    if (prefab != null)
                        spawned = UnityEngine.Object.Instantiate(prefab, point, Quaternion.Euler(0.0f, UnityEngine.Random.Range(0.0f, 360.0f), 0.0f));
                }
                catch { }
            }
            if (spawned == null) return null;
            ConfigureAnimal(spawned);
            return spawned;
        }

        /// <summary>
        /// One roll picks the level: below 0.02 gives 3 (2%), below 0.12 gives 2 (10%), anything
        /// else gives 1 (88%); a roll of 0.05 gives level 2. SetLevel and SetTamed are found by
        /// reflection on the runtime type and skipped if missing or if they throw.
        /// </summary>
        private static void ConfigureAnimal(GameObject animal)
        {
            if (animal == null) return;
            Character character = animal.GetComponent<Character>();
            if (character != null)
            {
                int level = 1;
                float roll = UnityEngine.Random.value;
                if (roll < 0.02f) level = 3;
                else if (roll < 0.12f) level = 2;

                try
                {
                    MethodInfo setLevel = AccessTools.Method(character.GetType(), "SetLevel", new Type[] { typeof(int) });
                    if (setLevel != null) setLevel.Invoke(character, new object[] { level });
                }
                catch { }

                try
                {
                    MethodInfo setTamed = AccessTools.Method(character.GetType(), "SetTamed", new Type[] { typeof(bool) });
                    if (setTamed != null) setTamed.Invoke(character, new object[] { false });
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// Prefix on Player.PlacePiece; it leaves the game's method alone for every piece that is not a
    /// spawner.
    /// </summary>
    [HarmonyPatch(typeof(Player), "PlacePiece")]
    internal static class HuntingGroundsPlacePiecePatch
    {
        /// <summary>
        /// Places a spawner piece as a stamped marker chest and never lets the game place it, even
        /// when TryDirectPlace refuses: the game would count chest stock, place the bare template and
        /// take the cost. Runs before the build-action context is raised, so the spawner's cost is
        /// checked against the player's own inventory, the only place ConsumeSpawnerResources takes it from.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Player __instance, Piece piece, Vector3 pos, Quaternion rot)
        {
            // "" means not a spawner, so the game's own placement runs unchanged.
            if (string.IsNullOrEmpty(HuntingGrounds.GetSpeciesForPiece(piece))) return true;
            // The result is ignored, and cheated is always false here, but HasSpawnerResources and
            // ConsumeSpawnerResources still honour the player's no-placement-cost flag themselves.
            HuntingGrounds.TryDirectPlace(__instance, piece, pos, rot, false);
            // Returning false skips the game's PlacePiece whether or not the marker was placed.
            return false;
        }
    }
}
