/*
 * Turns the vanilla heal drone into EVTAVIA tier items and manages them in the item list, the
 * shop, spawns and the scene, all through static state. TryInject clones the heal drone once per
 * entry of Plugin.Tiers into _tierItems, whose index i matches tier i; every other member reads
 * that array, so nothing tier-related happens before the first injection. In the shop, tiers are
 * added to the potential items and capped at one. Empty shelf volumes are recorded and filled with
 * one spawned drone per tier, either at once or by a five-second watch, and extra copies are
 * culled. ConvertToHealer attaches the runtime and visual to any object resolved to a tier, and
 * reflection hooks NoItemSpawnLimit and R.A.M. when those are loaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace EVTAVIA.HealerDrone
{
    /// <summary>
    /// The EVTAVIA tier items, their shop shelves and prices, and the conversion of spawned drones
    /// into healers. Every member tolerates null and repeated calls, since callers run it every
    /// frame and from several patches.
    /// </summary>
    internal static class ShopRegistry
    {
        /// <summary>
        /// Matched exactly, by dictionary key in TryInject and by == against asset names in
        /// BindLivePrefabs.
        /// </summary>
        const string VanillaHealName = "Item Drone Heal";

        /// <summary>
        /// Each slot is filled once, by TryInject, and is never replaced afterwards.
        /// </summary>
        static readonly Item[] _tierItems = new Item[Plugin.Tiers.Length];
        /// <summary>
        /// Off-world templates, one per tier, created lazily by GetTemplate and cached for the rest
        /// of the session.
        /// </summary>
        static readonly GameObject[] _templates = new GameObject[Plugin.Tiers.Length];
        /// <summary>
        /// Set by TryInject and by BindLivePrefabs. A destroyed prefab is still caught by Alive
        /// wherever it is used.
        /// </summary>
        internal static GameObject VanillaPrefab;
        /// <summary>
        /// Built as "Items/" plus the heal drone's asset name, the same path form under which the
        /// heal drone prefab is registered.
        /// </summary>
        internal static string VanillaPhotonId;

        // This shop visit: the shelf volumes seen and the tiers already placed.
        static readonly List<ItemVolume> _volumes = new List<ItemVolume>();
        /// <summary>
        /// Keyed by asset name, not by Item reference.
        /// </summary>
        static readonly HashSet<string> _placed = new HashSet<string>();
        /// <summary>
        /// An armed watch expires at _watchUntil, a time in Time.unscaledTime, so time scale does
        /// not stretch it.
        /// </summary>
        static bool _watchArmed;
        static float _watchUntil;
        /// <summary>
        /// Keeps the injection log to a single line per session, although TryInject runs
        /// repeatedly.
        /// </summary>
        static bool _loggedInject;
        /// <summary>
        /// Set only after a hook succeeds, so a call made before NoItemSpawnLimit loads can be
        /// retried later.
        /// </summary>
        static bool _noItemSpawnLimitPatched;

        /// <summary>
        /// Does nothing while the option is off or missing, or when the dictionary has no non-null
        /// "Item Drone Heal". Tier items are cloned only on the first successful call, but each
        /// call puts them back into the dictionary if they are missing. A tier whose ItemName is X
        /// gets the asset name and key "Item X".
        /// </summary>
        internal static void TryInject(StatsManager stats)
        {
            if (Plugin.InjectShop == null || !Plugin.InjectShop.Value) return;
            if (stats == null || stats.itemDictionary == null) return;
            try
            {
                Item heal;
                if (!stats.itemDictionary.TryGetValue(VanillaHealName, out heal) || heal == null) return;
                // Keeps the previously seen prefab when this heal item has none.
                if (heal.prefab != null) VanillaPrefab = heal.prefab;
                VanillaPhotonId = "Items/" + heal.name;
                for (int i = 0; i < Plugin.Tiers.Length; i++)
                {
                    Tier tier = Plugin.Tiers[i];
                    if (_tierItems[i] == null)
                    {
                        // A copy of the heal drone with its own value range, so pricing a tier
                        // never moves the vanilla drone's range.
                        Item it = UnityEngine.Object.Instantiate(heal);
                        it.name = "Item " + tier.ItemName;
                        it.itemName = tier.ItemName;
                        if (heal.value != null) it.value = UnityEngine.Object.Instantiate(heal.value);
                        _tierItems[i] = it;
                    }
                    // Existing entries are left alone, so a key already present is never
                    // overwritten.
                    if (!stats.itemDictionary.ContainsKey(_tierItems[i].name))
                        stats.itemDictionary[_tierItems[i].name] = _tierItems[i];
                }
                if (!_loggedInject)
                {
                    _loggedInject = true;
                    Plugin.Log.LogInfo("EVTAVIA tiers injected into the item list (" + Plugin.Tiers.Length + " tiers).");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("EVTAVIA inject failed: " + e.Message); }
        }

        /// <summary>
        /// Compares both display and asset names of each tier item with both given names, ignoring
        /// case. The first tier in array order wins, and null or empty names never match.
        /// </summary>
        internal static Item FindEvtaviaItem(string itemName, string assetName)
        {
            foreach (Item it in _tierItems)
            {
                if (it == null) continue;
                if (Same(it.itemName, itemName) || Same(it.itemName, assetName)
                    || Same(it.name, itemName) || Same(it.name, assetName)) return it;
            }
            return null;
        }

        static bool Same(string a, string b)
        {
            // An empty or null a is never a match, even when b is empty too.
            return !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns -1 for a non-EVTAVIA item. Otherwise it returns the position of GetTier's result
        /// in Plugin.Tiers, found by Equals.
        /// </summary>
        static int TierIndex(Item item)
        {
            if (!Plugin.IsEvtaviaItem(item)) return -1;
            return Array.IndexOf(Plugin.Tiers, Plugin.GetTier(item));
        }

        /// <summary>
        /// Resolves the item from the object when the one passed in is not EVTAVIA, and stops if
        /// nothing resolves. PendingBind is set before AddComponent so the runtime's Awake can take
        /// the item from it. It is cleared in every case, so the next AddComponent cannot pick up a
        /// stale item.
        /// </summary>
        internal static void ConvertToHealer(GameObject go, Item item)
        {
            if (go == null) return;
            try
            {
                // The attributes may sit on an inactive child as well.
                ItemAttributes attrs = go.GetComponent<ItemAttributes>() ?? go.GetComponentInChildren<ItemAttributes>(true);
                if (!Plugin.IsEvtaviaItem(item)) item = ResolveItem(go, attrs);
                if (item == null) return;

                EvtaviaRuntime rt = go.GetComponent<EvtaviaRuntime>();
                if (rt != null)
                {
                    // Already a healer: keep it, and wake a copy that has left the off-world parking.
                    if (rt.boundItem == null) rt.boundItem = item;
                    // Templates parked at y -1000 stay disabled. A copy at y -500 or above is
                    // enabled. For example, a copy instantiated at y 1 wakes, and the template at
                    // -1000 does not.
                    if (!rt.enabled && go.transform.position.y >= -500f) rt.enabled = true;
                    return;
                }

                EvtaviaRuntime.PendingBind = item;
                rt = go.AddComponent<EvtaviaRuntime>();
                // Awake is deferred on an inactive object (and skipped off-world): bind directly.
                if (EvtaviaRuntime.PendingBind != null) { rt.boundItem = item; EvtaviaRuntime.PendingBind = null; }
                if (go.GetComponent<EvtaviaVisual>() == null) go.AddComponent<EvtaviaVisual>();
                // Rebinds the attributes to the tier item, so price and shop code see the tier
                // instead of the vanilla drone.
                if (attrs != null) attrs.item = item;
                Plugin.Log.LogInfo("EVTAVIA healer: " + item.itemName + " (" + go.name + ")");
            }
            catch (Exception e) { Plugin.Log.LogWarning("EVTAVIA convert failed: " + e.Message); }
        }

        /// <summary>
        /// Tries, in order: an EVTAVIA item already on the attributes, an exact name match, then a
        /// tier Name found inside the label plus the object name. Anything that looks EVTAVIA but
        /// matches no tier falls back to tier 0.
        /// </summary>
        static Item ResolveItem(GameObject go, ItemAttributes attrs)
        {
            Item held = attrs != null ? attrs.item : null;
            if (Plugin.IsEvtaviaItem(held)) return held;
            string attrName = attrs != null ? attrs.itemName : null;
            Item found = FindEvtaviaItem(attrName, go.name);
            if (found != null) return found;
            // A label such as "EVTAVIA MV-100  40/100HP" or a clone name: the tier tag decides.
            string names = attrName + " " + go.name;
            if (!Plugin.LooksLikeEvtaviaName(names)) return null;
            for (int i = 0; i < Plugin.Tiers.Length; i++)
                if (names.IndexOf(Plugin.Tiers[i].Name, StringComparison.OrdinalIgnoreCase) >= 0) return _tierItems[i];
            // Returns null if tier 0 has not been injected.
            return _tierItems[0];
        }

        internal static GameObject GetTemplate(Item item)
        {
            int i = TierIndex(item);
            if (i < 0 || _tierItems[i] == null) return null;
            if (_templates[i] != null) return _templates[i];
            // Prefers the vanilla prefab and falls back to the tier item's own prefab. Alive makes
            // a destroyed prefab count as missing.
            GameObject source = Alive(VanillaPrefab) ?? Alive(_tierItems[i].prefab);
            if (source == null) return null;
            try
            {
                // Parked off-world and inactive, so it never runs as a drone of its own.
                GameObject go = UnityEngine.Object.Instantiate(source, new Vector3(0f, -1000f, 0f), Quaternion.identity);
                go.SetActive(false);
                // Kept across scene loads, so the cache stays valid after a level change.
                UnityEngine.Object.DontDestroyOnLoad(go);
                ConvertToHealer(go, _tierItems[i]);
                _templates[i] = go;
                return go;
            }
            catch (Exception e) { Plugin.Log.LogWarning("EVTAVIA template failed: " + e.Message); return null; }
        }

        internal static bool IsTemplate(EvtaviaRuntime rt)
        {
            if (rt == null) return false;
            // Compares by reference against the cached templates only.
            return Array.IndexOf(_templates, rt.gameObject) >= 0;
        }

        internal static GameObject Alive(GameObject go)
        {
            // Unity's overloaded == reports destroyed objects as null, but ?? does not use that
            // overload. Converting to a real null here lets callers chain with ??.
            return go != null ? go : null;
        }

        internal static void SpawnInWorld(Item item)
        {
            if (item == null) return;
            try
            {
                // Without a local player, the spawn point is (0, 1, 0). With one, it is 1.5 m
                // ahead and 1 m up, facing the same way: a player at the origin facing +z gives
                // (0, 1, 1.5).
                Vector3 pos = Vector3.up;
                Quaternion rot = Quaternion.identity;
                PlayerAvatar player = PlayerAvatar.instance;
                if (player != null)
                {
                    pos = player.transform.position + player.transform.forward * 1.5f + Vector3.up;
                    rot = player.transform.rotation;
                }
                GameObject go = EvtaviaNet.Spawn(item, pos, rot);
                Plugin.Log.LogInfo(go != null
                    ? "EVTAVIA spawned " + item.itemName + " at " + pos
                    : "EVTAVIA spawn of " + item.itemName + " failed (no prefab).");
            }
            catch (Exception e) { Plugin.Log.LogWarning("EVTAVIA spawn failed: " + e.Message); }
        }

        internal static void AddToShop(ShopManager shop)
        {
            if (shop == null || shop.potentialItems == null) return;
            // Each injected tier is added once, however often this runs.
            foreach (Item it in _tierItems)
                if (it != null && !shop.potentialItems.Contains(it)) shop.potentialItems.Add(it);
        }

        internal static void NoteVolume(ItemVolume volume)
        {
            if (volume != null && !_volumes.Contains(volume)) _volumes.Add(volume);
        }

        internal static void SnapshotFrom(ShopManager shop)
        {
            if (shop == null || shop.itemVolumes == null) return;
            foreach (ItemVolume v in shop.itemVolumes) NoteVolume(v);
        }

        internal static void SnapshotVolumes()
        {
            SnapshotFrom(ShopManager.instance);
        }

        /// <summary>
        /// Runs only in the shop, only on the master, and only while some tier is unplaced. Each
        /// tier that is in potentialItems and not yet placed goes into the first volume with no
        /// itemAttributes, so shelves fill in the order they were noted. A failed spawn skips the
        /// tier without marking it, so the next call retries it. The tag only labels the log lines.
        /// </summary>
        internal static void TryForceShelfNow(string tag)
        {
            try
            {
                if (!SemiFunc.RunIsShop() || !EvtaviaNet.IsMaster() || AllPlaced()) return;
                ShopManager shop = ShopManager.instance;
                if (shop == null || shop.potentialItems == null) return;
                foreach (Item it in _tierItems)
                {
                    if (it == null || _placed.Contains(it.name) || !shop.potentialItems.Contains(it)) continue;
                    ItemVolume volume = _volumes.Find(v => v != null && v.itemAttributes == null);
                    // With no empty shelf left, the remaining tiers wait for a later call.
                    if (volume == null) return;
                    GameObject go = EvtaviaNet.Spawn(it, volume.transform.position, volume.transform.rotation);
                    if (go == null) continue;
                    go.transform.SetParent(volume.transform, true);
                    // Setting itemAttributes marks the volume as taken, so the next tier's Find
                    // skips it.
                    volume.itemAttributes = go.GetComponent<ItemAttributes>() ?? go.GetComponentInChildren<ItemAttributes>();
                    ApplyTierPrice(volume.itemAttributes, false);
                    NoteTierPlaced(it);
                    Plugin.Log.LogInfo("EVTAVIA shelf: " + it.itemName + " placed (" + tag + ").");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("EVTAVIA shelf (" + tag + "): " + e.Message); }
        }

        internal static void NoteTierPlaced(Item item)
        {
            if (item != null) _placed.Add(item.name);
        }

        static bool AllPlaced()
        {
            // Stays false when no tier item exists, so AllPlaced is false before injection and a
            // watch runs until its deadline.
            bool any = false;
            foreach (Item it in _tierItems)
            {
                if (it == null) continue;
                any = true;
                if (!_placed.Contains(it.name)) return false;
            }
            return any;
        }

        internal static void ArmShopPopulateWatch()
        {
            _watchArmed = true;
            // Armed at unscaled time 12.0, the watch retries on each TickShopPopulate until
            // everything is placed or the time passes 17.0.
            _watchUntil = Time.unscaledTime + 5f;
        }

        internal static void TickShopPopulate()
        {
            if (!_watchArmed) return;
            TryForceShelfNow("watch");
            if (AllPlaced() || Time.unscaledTime > _watchUntil) _watchArmed = false;
        }

        internal static void ResetShopWait()
        {
            // Clears the per-visit state, so the next shop starts with no shelves known and no
            // tiers placed.
            _watchArmed = false;
            _volumes.Clear();
            _placed.Clear();
        }

        /// <summary>
        /// In the shop, healers parented under an ItemVolume that are not templates are grouped by
        /// asset name. The first one found in each group is kept, and the rest are destroyed. A
        /// drone with a PhotonView is destroyed over the network when this client is master in a
        /// room; any other is destroyed locally.
        /// </summary>
        internal static void TickShopCull()
        {
            try
            {
                if (!SemiFunc.RunIsShop()) return;
                HashSet<string> kept = new HashSet<string>();
                foreach (EvtaviaRuntime rt in UnityEngine.Object.FindObjectsOfType<EvtaviaRuntime>())
                {
                    if (rt == null || rt.boundItem == null || IsTemplate(rt)) continue;
                    if (rt.GetComponentInParent<ItemVolume>() == null) continue;
                    if (kept.Add(rt.boundItem.name)) continue;
                    Plugin.Log.LogInfo("EVTAVIA shelf: extra " + rt.boundItem.itemName + " removed.");
                    if (rt.GetComponent<PhotonView>() != null && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
                        PhotonNetwork.Destroy(rt.gameObject);
                    else
                        UnityEngine.Object.Destroy(rt.gameObject);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("EVTAVIA shop cull: " + e.Message); }
        }

        internal static void ClampShopCaps(ShopManager shop)
        {
            try
            {
                foreach (Item it in _tierItems)
                {
                    if (it == null) continue;
                    // Caps every tier to one in the shop and one overall, whatever its template
                    // copied from the heal drone.
                    it.maxAmountInShop = 1;
                    it.maxAmount = 1;
                    it.maxPurchase = false;
                }
                if (shop == null) shop = ShopManager.instance;
                if (shop == null || shop.potentialItems == null) return;
                HashSet<string> seen = new HashSet<string>();
                // seen.Add succeeds only for the first entry of each asset name, so later EVTAVIA
                // duplicates are removed and null or vanilla entries are kept.
                shop.potentialItems.RemoveAll(it => it != null && Plugin.IsEvtaviaItem(it) && !seen.Add(it.name));
            }
            catch (Exception e) { Plugin.Log.LogWarning("EVTAVIA shop caps: " + e.Message); }
        }

        /// <summary>
        /// Searches every loaded assembly by full name, and ignores an assembly that throws during
        /// the lookup.
        /// </summary>
        static Type FindLoadedType(string fullName)
        {
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    Type t = asm.GetType(fullName);
                    if (t != null) return t;
                }
                catch (Exception) { }
            }
            return null;
        }

        /// <summary>
        /// Hooks at most one method: the first static method whose name contains "Spawn", with at
        /// least two parameters, an Item first and a Vector3 among them. When the type is not
        /// loaded, the flag stays false so a later call can try again.
        /// </summary>
        internal static void PatchNoItemSpawnLimit(Harmony harmony)
        {
            if (_noItemSpawnLimitPatched || harmony == null) return;
            try
            {
                Type patch = FindLoadedType("NoItemSpawnLimit.Patches.PunManagerPatch");
                if (patch == null) return; // mod not loaded
                foreach (MethodInfo m in patch.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (m.Name.IndexOf("Spawn", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length < 2 || ps[0].ParameterType != typeof(Item)
                        || Array.FindIndex(ps, p => p.ParameterType == typeof(Vector3)) < 0) continue;
                    harmony.Patch(m, prefix: new HarmonyMethod(typeof(ShopRegistry), nameof(NoItemSpawnLimitPrefix)));
                    _noItemSpawnLimitPatched = true;
                    Plugin.Log.LogInfo("Hooked NoItemSpawnLimit " + patch.FullName + "." + m.Name);
                    return;
                }
            }
            catch (Exception e) { Plugin.Log.LogError("NoItemSpawnLimit hook failed: " + e); }
        }

        /// <summary>
        /// Harmony passes the hooked method's arguments as __args, and returning false skips the
        /// original. Non-EVTAVIA items pass through unchanged. For (MV-50 item, (0, 0.5, -6)), the
        /// drone is spawned by EvtaviaNet at that point with no rotation.
        /// </summary>
        static bool NoItemSpawnLimitPrefix(object[] __args)
        {
            Item item = __args[0] as Item;
            if (!Plugin.IsEvtaviaItem(item)) return true;
            Vector3 pos = (Vector3)Array.Find(__args, a => a is Vector3);
            Plugin.Log.LogInfo("NoItemSpawnLimit spawn intercepted for " + item.name);
            EvtaviaNet.Spawn(item, pos, Quaternion.identity);
            return false;
        }

        /// <summary>
        /// Writes the tier's range into the Value of the bound item. Tier items get their own Value
        /// copy in TryInject, so the vanilla drone's range does not move.
        /// </summary>
        internal static void BindValueRange(ItemAttributes attrs)
        {
            if (attrs == null || !Plugin.IsEvtaviaItem(attrs.item) || attrs.item.value == null) return;
            Tier tier = Plugin.GetTier(attrs.item);
            attrs.item.value.valueMin = tier.PriceMin;
            attrs.item.value.valueMax = tier.PriceMax;
        }

        internal static void ApplyTierPrice(ItemAttributes attrs, bool log)
        {
            if (attrs == null) return;
            EvtaviaRuntime rt = attrs.GetComponent<EvtaviaRuntime>();
            // The runtime's bound tier takes precedence over whatever the attributes hold.
            Item item = rt != null && rt.boundItem != null ? rt.boundItem : attrs.item;
            if (rt == null && !Plugin.IsEvtaviaItem(item)) return;
            Tier tier = Plugin.GetTier(item);
            // An unchanged price is neither written nor logged.
            if (attrs.value == tier.PriceMid) return;
            int old = attrs.value;
            attrs.value = tier.PriceMid;
            if (log) Plugin.Log.LogInfo("EVTAVIA price " + tier.ItemName + ": " + old + " -> " + tier.PriceMid);
        }

        /// <summary>
        /// The first vanilla heal item with a prefab becomes VanillaPrefab. Only tier items without
        /// a prefab get it, so a prefab already set is kept.
        /// </summary>
        internal static void BindLivePrefabs(List<Item> items)
        {
            if (items == null) return;
            foreach (Item it in items)
            {
                if (it == null || it.name != VanillaHealName || it.prefab == null) continue;
                VanillaPrefab = it.prefab;
                break;
            }
            if (Alive(VanillaPrefab) == null) return;
            foreach (Item tierItem in _tierItems)
                if (tierItem != null && tierItem.prefab == null) tierItem.prefab = VanillaPrefab;
        }

        internal static void BindSpawned(Item item, ItemVolume volume)
        {
            if (item == null || volume == null) return;
            ItemAttributes attrs = volume.itemAttributes ?? volume.GetComponentInChildren<ItemAttributes>();
            // Names are resolved to a tier first, and the spawned item is used as is when none
            // matches.
            if (attrs != null) attrs.item = FindEvtaviaItem(item.itemName, item.name) ?? item;
        }

        internal static IEnumerator ConvertVolumeNextFrame(Item item, ItemVolume volume)
        {
            // Waiting one frame gives the spawn time to land in the volume before its attributes
            // are looked up.
            yield return null;
            if (volume == null) yield break;
            ItemAttributes attrs = volume.itemAttributes ?? volume.GetComponentInChildren<ItemAttributes>();
            if (attrs != null) ConvertToHealer(attrs.gameObject, item);
        }

        internal static IEnumerator ConvertAllNextFrame()
        {
            yield return null;
            ConvertAllEvtaviaInScene();
        }

        /// <summary>
        /// Expects non-null attributes, which both callers check first.
        /// </summary>
        static bool LooksEvtavia(ItemAttributes attrs)
        {
            return Plugin.IsEvtaviaItem(attrs.item) || Plugin.LooksLikeEvtaviaName(attrs.itemName)
                || Plugin.LooksLikeEvtaviaName(attrs.gameObject.name);
        }

        internal static void ConvertAllEvtaviaInScene()
        {
            try
            {
                foreach (ItemAttributes attrs in UnityEngine.Object.FindObjectsOfType<ItemAttributes>())
                    if (attrs != null && attrs.GetComponent<EvtaviaRuntime>() == null && LooksEvtavia(attrs))
                        ConvertToHealer(attrs.gameObject, attrs.item);
            }
            catch (Exception e) { Plugin.Log.LogWarning("EVTAVIA convert-all: " + e.Message); }
        }

        internal static void AdoptNetworkedHealers()
        {
            try
            {
                // Only clients adopt, since these are healers spawned over the network by the
                // master.
                if (EvtaviaNet.IsMaster()) return;
                foreach (PhotonView pv in UnityEngine.Object.FindObjectsOfType<PhotonView>())
                {
                    if (pv == null || pv.GetComponent<EvtaviaRuntime>() != null) continue;
                    ItemAttributes attrs = pv.GetComponent<ItemAttributes>() ?? pv.GetComponentInChildren<ItemAttributes>();
                    if (attrs != null && LooksEvtavia(attrs)) ConvertToHealer(pv.gameObject, attrs.item);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("EVTAVIA adopt: " + e.Message); }
        }

        /// <summary>
        /// Disables every behaviour on the object or its children, inactive ones included, whose
        /// type name starts with "ItemDrone". ItemDrone and ItemDroneHeal, and anything derived
        /// from them, are left running.
        /// </summary>
        internal static void StripForeignDroneLogic(GameObject go)
        {
            if (go == null) return;
            foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (b == null || b is ItemDrone || b is ItemDroneHeal) continue;
                if (b.GetType().Name.StartsWith("ItemDrone", StringComparison.Ordinal)) b.enabled = false;
            }
        }

        internal static void RefreshRamCache()
        {
            try
            {
                Type itemUtil = FindLoadedType("RepoAdminMenu.Utils.ItemUtil");
                if (itemUtil == null) return; // R.A.M. not loaded
                // Appends missing tier items to every static field of R.A.M.'s ItemUtil that holds
                // a List<Item>. Fields of any other type are skipped.
                foreach (FieldInfo f in itemUtil.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    List<Item> list = f.GetValue(null) as List<Item>;
                    if (list == null) continue;
                    foreach (Item it in _tierItems)
                        if (it != null && !list.Contains(it)) list.Add(it);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("EVTAVIA R.A.M. cache: " + e.Message); }
        }
    }
}
