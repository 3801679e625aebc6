/*
 * Harmony hooks that add the EVTAVIA healer tiers to the game's item catalogue and shop, turn each
 * spawned EVTAVIA item into a healer, and keep its name, price and battery readout in step with
 * its tank. The shop hooks fire during level change, shop setup, volume gathering and item
 * spawning, and each one calls ShopRegistry again (inject, add, snapshot, arm watch), so the
 * entries exist whichever stage runs first. An object counts as a converted healer once it carries
 * an EvtaviaRuntime. The name hooks rewrite its labels from that runtime, and the drone guards
 * skip vanilla code only for such objects. An optional hook on an admin-menu ItemUtil type is
 * applied by reflection and sends EVTAVIA spawns to ShopRegistry.SpawnInWorld.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EVTAVIA.HealerDrone
{
    // ---------- Drop into a run / enter shop ----------

    [HarmonyPatch(typeof(RunManager), "ChangeLevel")]
    internal static class ChangeLevelPatch
    {
        [HarmonyPrefix]
        static void Prefix()
        {
            // The wait reset comes first, so the injection attempts that follow on this level
            // change start from a cleared wait state.
            ShopRegistry.ResetShopWait();
            if (StatsManager.instance != null)
                ShopRegistry.TryInject(StatsManager.instance);
        }

        /// <summary>
        /// A second injection attempt after ChangeLevel covers the case where StatsManager.instance
        /// was still null when the prefix ran.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix()
        {
            if (StatsManager.instance != null)
                ShopRegistry.TryInject(StatsManager.instance);
            // The R.A.M. cache refresh comes after injection so it sees the EVTAVIA entry.
            ShopRegistry.RefreshRamCache();
        }
    }

    [HarmonyPatch(typeof(ShopManager), "ShopInitialize")]
    internal static class ShopInitializePatch
    {
        /// <summary>
        /// Unlike the ChangeLevel hook, this one makes no null check here, so StatsManager.instance
        /// goes straight to TryInject.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix() { ShopRegistry.TryInject(StatsManager.instance); }

        [HarmonyPostfix]
        static void Postfix(ShopManager __instance)
        {
            // Inject again once the shop has initialised, then refresh the admin-menu cache. This
            // is the same inject-then-refresh order as ChangeLevelPatch.Postfix.
            ShopRegistry.TryInject(StatsManager.instance);
            ShopRegistry.RefreshRamCache();
        }
    }

    [HarmonyPatch(typeof(ShopManager), "GetAllItemsFromStatsManager")]
    internal static class ShopCollectItemsPatch
    {
        /// <summary>
        /// Runs last so EVTAVIA is added after every other patch has built the shop item list.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        static void Postfix(ShopManager __instance) { ShopRegistry.AddToShop(__instance); }
    }

    /// <summary>
    /// The prefix runs at VeryHigh priority, so the injection lands before most other prefixes on
    /// ShopPopulateItemVolumes.
    /// </summary>
    [HarmonyPatch(typeof(PunManager), "ShopPopulateItemVolumes")]
    internal static class ShopPopulatePatch
    {
        // Last chance to put EVTAVIA in the items list the shop spawns from.
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        static void Prefix()
        {
            ShopRegistry.TryInject(StatsManager.instance);
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        static void Postfix()
        {
            // Add to the shop first, then snapshot the volumes, then arm the watch.
            // TickShopPopulate, called each frame from both Update loops in Plugin.cs, runs after
            // this.
            ShopRegistry.AddToShop(ShopManager.instance);
            ShopRegistry.SnapshotVolumes();
            ShopRegistry.ArmShopPopulateWatch();
        }
    }

    [HarmonyPatch(typeof(ShopManager), "GetAllItemVolumesInScene")]
    internal static class ShopVolumesPatch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        static void Postfix(ShopManager __instance)
        {
            // The string passed to TryForceShelfNow labels the caller: "volumes" here and "host"
            // from EvtaviaShopHost's timer.
            ShopRegistry.SnapshotFrom(__instance);
            ShopRegistry.ArmShopPopulateWatch();
            ShopRegistry.TryForceShelfNow("volumes");
        }
    }

    [HarmonyPatch(typeof(PunManager), "SpawnShopItem")]
    internal static class SpawnShopItemPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        static void Prefix(ItemVolume itemVolume, List<Item> itemList)
        {
            // Every volume the game spawns into is recorded, whether or not it ends up holding
            // EVTAVIA.
            ShopRegistry.NoteVolume(itemVolume);
            // EVTAVIA entries are stripped from the list the game picks from, so EVTAVIA only
            // reaches a shelf through the registry's own placement.
            if (itemList != null)
                itemList.RemoveAll(delegate(Item it)
                {
                    return it != null && Plugin.IsEvtaviaItem(it);
                });
            // BindLivePrefabs receives the list after the EVTAVIA entries have been removed, so it
            // only sees items the game can still pick.
            if (itemList != null)
                ShopRegistry.BindLivePrefabs(itemList);
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        static void Postfix(ItemVolume itemVolume)
        {
            // This handles a volume that holds an EVTAVIA item after the spawn. Anything else
            // returns at once.
            if (itemVolume == null || itemVolume.itemAttributes == null) return;
            Item it = itemVolume.itemAttributes.item;
            if (it == null || !Plugin.IsEvtaviaItem(it)) return;

            // Conversion comes before ApplyTierPrice, the same order ShopCostPatch uses, so
            // pricing runs on the converted object. NoteTierPlaced then records which tier reached
            // a shelf.
            ShopRegistry.ConvertToHealer(itemVolume.itemAttributes.gameObject, it);
            ShopRegistry.ApplyTierPrice(itemVolume.itemAttributes, true);
            ShopRegistry.NoteTierPlaced(it);
        }
    }

    [HarmonyPatch(typeof(PunManager), "SpawnItem")]
    internal static class PunSpawnItemPatch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        static void Postfix(Item item, ItemVolume volume)
        {
            ShopRegistry.NoteVolume(volume);
            // The volume is noted for every spawn, before the EVTAVIA check.
            if (item == null || !Plugin.IsEvtaviaItem(item)) return;
            // BindSpawned ties item and volume together at once; only the model swap waits for the
            // next frame. With no Plugin.Instance no swap is started here, and the Start and
            // LateStart hooks still convert the object.
            ShopRegistry.BindSpawned(item, volume);
            // Give the game a frame, then swap models once - do NOT keep spinning
            // ConvertToHealer while vanilla is still mid-placement.
            if (Plugin.Instance != null)
                Plugin.Instance.StartCoroutine(ShopRegistry.ConvertVolumeNextFrame(item, volume));
        }
    }

    // Vanilla ItemFetchName/SetItemName touch components EVTAVIA doesn't have.
    [HarmonyPatch(typeof(StatsManager), "ItemFetchName")]
    internal static class ItemFetchNameGuard
    {
        [HarmonyPrefix]
        static bool Prefix(ItemAttributes itemAttributes)
        {
            if (itemAttributes == null) return true;
            // Returning false skips the vanilla name lookup for anything already a healer or whose
            // item is EVTAVIA.
            if (itemAttributes.GetComponent<EvtaviaRuntime>() != null) return false;
            if (Plugin.IsEvtaviaItem(itemAttributes.item)) return false;
            return true;
        }

        /// <summary>
        /// Harmony still runs postfixes when a prefix returns false, so a healer gets its label
        /// forced even when the vanilla lookup was skipped.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(ItemAttributes itemAttributes)
        {
            if (itemAttributes != null && itemAttributes.GetComponent<EvtaviaRuntime>() != null)
                ItemNamePatch.ForceName(itemAttributes);
        }
    }

    [HarmonyPatch(typeof(PunManager), "SetItemName")]
    internal static class SetItemNameGuard
    {
        [HarmonyPrefix]
        static bool Prefix(ItemAttributes itemAttributes)
        {
            // Unlike ItemFetchNameGuard, this checks only for an attached EvtaviaRuntime. An
            // EVTAVIA item that has not been converted yet still goes through vanilla SetItemName.
            if (itemAttributes == null) return true;
            // Keep our display/item name on EVTAVIA forks.
            return itemAttributes.GetComponent<EvtaviaRuntime>() == null;
        }
    }

    [HarmonyPatch(typeof(PunManager), "AddingItem")]
    internal static class PunAddingItemPatch
    {
        [HarmonyPostfix]
        static void Postfix(string itemName, ItemAttributes itemAttributes)
        {
            // When the attributes carry no item yet, the item is looked up in
            // StatsManager.itemDictionary by the itemName argument.
            if (itemAttributes == null) return;
            Item it = itemAttributes.item;
            if (it == null && StatsManager.instance != null)
            {
                // TryGetValue leaves it null when the key is missing, so the EVTAVIA check below
                // ends the call.
                StatsManager.instance.itemDictionary.TryGetValue(itemName, out it);
            }
            if (it == null || !Plugin.IsEvtaviaItem(it)) return;
            ShopRegistry.ConvertToHealer(itemAttributes.gameObject, it);
        }
    }

    [HarmonyPatch(typeof(PunManager), "TruckPopulateItemVolumes")]
    internal static class TruckPopulatePatch
    {
        /// <summary>
        /// With no Plugin.Instance to host a coroutine, the scene-wide conversion runs immediately
        /// instead of a frame later.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix()
        {
            // Wait one frame so vanilla finishes its own volume maths first, then
            // swap every EVTAVIA spot.
            if (Plugin.Instance != null)
                Plugin.Instance.StartCoroutine(ShopRegistry.ConvertAllNextFrame());
            else
                ShopRegistry.ConvertAllEvtaviaInScene();
        }
    }

    [HarmonyPatch(typeof(ItemAttributes), "LateStart")]
    internal static class ItemAttributesLateStartPatch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        static void Postfix(ItemAttributes __instance)
        {
            // ForceName does nothing unless an EvtaviaRuntime sits on the object or a parent, so
            // it must follow ConvertToHealer.
            if (__instance == null || !Plugin.IsEvtaviaItem(__instance.item)) return;
            ShopRegistry.ConvertToHealer(__instance.gameObject, __instance.item);
            ItemNamePatch.ForceName(__instance);
        }
    }

    [HarmonyPatch(typeof(ItemManager), "ItemsInitialize")]
    internal static class ItemManagerInitPatch
    {
        [HarmonyPostfix]
        static void Postfix()
        {
            // Once the item manager has initialised, injection is retried and the admin-menu cache
            // refreshed, in that order.
            ShopRegistry.TryInject(StatsManager.instance);
            ShopRegistry.RefreshRamCache();
        }
    }

    [HarmonyPatch(typeof(ItemAttributes), "GetValue")]
    internal static class ItemValuePatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        static void Prefix(ItemAttributes __instance)
        {
            // The value range is bound before vanilla GetValue rolls a value, and the postfix then
            // applies the tier price on top of the result.
            ShopRegistry.BindValueRange(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        static void Postfix(ItemAttributes __instance)
        {
            // The ItemAttributes hooks and the shop-spawn hook pass true to ApplyTierPrice; the
            // shop-cost hook passes false.
            ShopRegistry.ApplyTierPrice(__instance, true);
        }
    }

    [HarmonyPatch(typeof(ItemAttributes), "GetValueRPC")]
    internal static class ItemValueRpcPatch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        static void Postfix(ItemAttributes __instance)
        {
            ShopRegistry.ApplyTierPrice(__instance, true);
        }
    }

    [HarmonyPatch(typeof(SemiFunc), "ShopUpdateCost")]
    internal static class ShopCostPatch
    {
        [HarmonyPrefix]
        static void Prefix()
        {
            // Every shopping-list row is priced by tier before vanilla ShopUpdateCost sums them,
            // and the postfix then rebuilds the total itself.
            ShopManager s = ShopManager.instance;
            if (s == null || s.shoppingList == null) return;
            foreach (ItemAttributes item in s.shoppingList) ShopRegistry.ApplyTierPrice(item, false);
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        static void Postfix()
        {
            ShopManager s = ShopManager.instance;
            if (s == null || s.shoppingList == null) return;
            // Vanilla's totalCost is thrown away and rebuilt from the list. Example: healer A
            // (value 38000) listed twice plus another item worth 5 gives 38000 + 5 = 38005.
            int cost = 0;
            HashSet<ItemAttributes> seenEvtavia = new HashSet<ItemAttributes>();
            foreach (ItemAttributes item in s.shoppingList)
            {
                // Null rows add nothing to the total.
                if (item == null) continue;
                // Rows whose name contains EVTAVIA but that were never converted are converted here
                // before pricing, so the price below sees the healer.
                if (item.GetComponent<EvtaviaRuntime>() == null &&
                    (Plugin.IsEvtaviaItem(item.item) ||
                     (item.itemName != null &&
                      item.itemName.IndexOf("EVTAVIA", StringComparison.OrdinalIgnoreCase) >= 0)))
                {
                    ShopRegistry.ConvertToHealer(item.gameObject, item.item);
                }
                ShopRegistry.ApplyTierPrice(item, false);
                // An EVTAVIA healer listed more than once is only counted once in the total;
                // other healers of the same tier are counted each.
                if (Plugin.IsEvtaviaItem(item.item) ||
                    (item.itemName != null && item.itemName.IndexOf("EVTAVIA", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    if (!seenEvtavia.Add(item)) continue;
                }
                // A negative value counts as zero.
                cost += Mathf.Max(0, item.value);
            }
            s.totalCost = cost;
        }
    }

    [HarmonyPatch(typeof(ItemAttributes), "Start")]
    internal static class ItemAttributesStartPatch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        static void Postfix(ItemAttributes __instance)
        {
            if (__instance == null) return;
            GameObject go = __instance.gameObject;
            // This match is broader than the other hooks: besides the Item, the GameObject name or
            // itemName containing EVTAVIA or a tier tag such as "MV-100" is enough to convert.
            if (!Plugin.IsEvtaviaItem(__instance.item) &&
                !Plugin.LooksLikeEvtaviaName(go.name) &&
                !Plugin.LooksLikeEvtaviaName(__instance.itemName)) return;
            ShopRegistry.ConvertToHealer(go, __instance.item);
            ItemNamePatch.ForceName(__instance);
        }
    }

    // ---------- Custom name w/ tank HP inserted ----------

    [HarmonyPatch(typeof(ItemAttributes), "ShowInfo")]
    internal static class ItemNamePatch
    {
        /// <summary>
        /// The world relabel sweep in the ShowInfo postfix runs only on frames divisible by this,
        /// e.g. 15, 30, 45. Each ShowInfo call made on such a frame sweeps again.
        /// </summary>
        const int RelabelInterval = 15;

        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        static void Prefix(ItemAttributes __instance)
        {
            ForceName(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        static void Postfix(ItemAttributes __instance)
        {
            ForceName(__instance);
            if ((Time.frameCount % RelabelInterval) == 0) RelabelWorld(__instance);
        }

        internal static string Label(EvtaviaRuntime runtime)
        {
            // With no runtime, or no bound item, the fallback name is "EVTAVIA".
            if (runtime == null) return "EVTAVIA";
            string n = runtime.boundItem != null ? runtime.boundItem.itemName : "EVTAVIA";
            // The HP suffix appears only when the tank has a positive capacity, e.g. "EVTAVIA
            // 40/100HP"; otherwise the bare name is shown.
            if (runtime.tankMax > 0)
                return n + "  " + runtime.tankHp + "/" + runtime.tankMax + "HP";
            return n;
        }

        // Patch every name field the inventory / equip prompt might read.
        internal static void ForceName(ItemAttributes attrs)
        {
            if (attrs == null) return;
            // The runtime may sit on a parent, so child ItemAttributes under a healer get the same
            // label.
            EvtaviaRuntime runtime = attrs.GetComponent<EvtaviaRuntime>()
                                     ?? attrs.GetComponentInParent<EvtaviaRuntime>();
            if (runtime == null) return;
            // The attributes are pointed back at the runtime's bound item before relabelling, in
            // case vanilla code swapped it.
            if (runtime.boundItem != null) attrs.item = runtime.boundItem;
            string n = Label(runtime);
            attrs.instanceName = n;
            attrs.promptName = n;
            // All three name fields get the same string. ForceName runs from the Update postfix
            // every frame, so a vanilla rewrite of any of them lasts at most one frame.
            attrs.itemName = n;
            runtime.ApplyIdentity();
        }

        // ---------- Old-snapshot bleed: relabel stale drone prompts that belong to no other item ----------

        internal static void RelabelWorld(ItemAttributes attrs)
        {
            // Only a converted healer starts a sweep, and its own label is what gets written.
            EvtaviaRuntime self = attrs != null ? attrs.GetComponent<EvtaviaRuntime>() : null;
            if (self == null) return;
            string label = Label(self);

            // The text types are resolved by name through reflection, so no compile-time text
            // library reference is needed. If neither name resolves, or the type has no text
            // property, the sweep is skipped.
            Type textType = AccessTools.TypeByName("TMPro.TMP_Text")
                            ?? AccessTools.TypeByName("TMPro.TextMeshProUGUI");
            if (textType == null) return;
            PropertyInfo textProp = AccessTools.Property(textType, "text");
            if (textProp == null) return;

            UnityEngine.Object[] texts;
            // An exception from the scene search drops the whole sweep for this call.
            try { texts = UnityEngine.Object.FindObjectsOfType(textType); }
            catch (Exception) { return; }

            for (int ti = 0; ti < texts.Length; ti++)
            {
                UnityEngine.Object t = texts[ti];
                if (t == null) continue;
                // Text on another item is that item's own prompt and is left alone.
                Component tc = t as Component;
                // Eligible text either has no ItemAttributes above it (for example a HUD prompt)
                // or lies under this healer's own transform.
                if (tc != null && tc.GetComponentInParent<ItemAttributes>() != null &&
                    !tc.transform.IsChildOf(self.transform)) continue;
                string val = textProp.GetValue(t) as string;
                if (string.IsNullOrEmpty(val)) continue;
                // Text already showing a EVTAVIA HP label is left alone.
                if (val.IndexOf("EVTAVIA", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    val.IndexOf("HP", StringComparison.OrdinalIgnoreCase) >= 0) continue;

                // A prompt counts as a drone prompt if it names one of the stock drone kinds, or
                // it says DRONE together with [E]. Example: "ZERO GRAVITY DRONE [E]" matches,
                // while "DRONE" alone does not.
                bool dronePrompt = val.IndexOf("RECHARGE", StringComparison.OrdinalIgnoreCase) >= 0
                               || val.IndexOf("ZERO GRAVITY", StringComparison.OrdinalIgnoreCase) >= 0
                               || val.IndexOf("INDESTRUCTIBLE", StringComparison.OrdinalIgnoreCase) >= 0
                               || val.IndexOf("FEATHER", StringComparison.OrdinalIgnoreCase) >= 0
                               || (val.IndexOf("DRONE", StringComparison.OrdinalIgnoreCase) >= 0
                                   && val.IndexOf("[E]", StringComparison.OrdinalIgnoreCase) >= 0);
                if (!dronePrompt) continue;

                bool hasE = val.IndexOf("[E]", StringComparison.OrdinalIgnoreCase) >= 0;
                // An [E] in the old text is kept as a suffix, so "FEATHER DRONE [E]" becomes the
                // label plus " [E]".
                textProp.SetValue(t, hasE ? label + " [E]" : label);
            }
        }
    }

    // Localized name path (some prompts use this instead of instanceName).
    [HarmonyPatch(typeof(ItemAttributes), "GetItemNameLocalized")]
    internal static class LocalizedNamePatch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        static void Postfix(ItemAttributes __instance, ref string __result)
        {
            if (__instance == null) return;
            // Only a runtime on the same object counts here. ForceName also accepts one on a
            // parent.
            EvtaviaRuntime runtime = __instance.GetComponent<EvtaviaRuntime>();
            if (runtime == null) return;
            __result = ItemNamePatch.Label(runtime);
        }
    }

    [HarmonyPatch(typeof(ItemAttributes), "ShowingInfo")]
    internal static class ItemShowingInfoPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        static void Prefix(ItemAttributes __instance)
        {
            // The name is forced before and after ShowingInfo, so whatever the vanilla body reads
            // or writes is bracketed by the healer label.
            ItemNamePatch.ForceName(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        static void Postfix(ItemAttributes __instance)
        {
            ItemNamePatch.ForceName(__instance);
        }
    }

    [HarmonyPatch(typeof(ItemAttributes), "Update")]
    internal static class ItemAttributesUpdatePatch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        static void Postfix(ItemAttributes __instance)
        {
            // This per-frame call is what keeps healer names pinned between the rarer info and
            // spawn hooks.
            ItemNamePatch.ForceName(__instance);
        }
    }

    // ---------- Stock drone behaviour off (EVTAVIA only) ----------

    [HarmonyPatch(typeof(ItemDroneHeal), "Update")]
    internal static class ItemDroneHealUpdateGuard
    {
        [HarmonyPrefix]
        static bool Prefix(ItemDroneHeal __instance)
        {
            // Each guard lets vanilla run for a null instance or a non-EVTAVIA drone and skips it
            // only when a EvtaviaRuntime is attached.
            return __instance == null || __instance.GetComponent<EvtaviaRuntime>() == null;
        }
    }

    [HarmonyPatch(typeof(ItemDrone), "DrawBeamLine")]
    internal static class BlockEvtaviaBeam
    {
        [HarmonyPrefix]
        static bool Prefix(ItemDrone __instance)
        {
            // Each guard returns true, letting vanilla run, for a null instance or a drone with no
            // EvtaviaRuntime.
            return __instance == null || __instance.GetComponent<EvtaviaRuntime>() == null;
        }
    }

    [HarmonyPatch(typeof(ItemDrone), "StateBeamDeployed")]
    internal static class BlockEvtaviaBeamState
    {
        [HarmonyPrefix]
        static bool Prefix(ItemDrone __instance)
        {
            return __instance == null || __instance.GetComponent<EvtaviaRuntime>() == null;
        }
    }

    [HarmonyPatch(typeof(ItemDrone), "StateAttached")]
    internal static class BlockEvtaviaAttach
    {
        [HarmonyPrefix]
        static bool Prefix(ItemDrone __instance)
        {
            return __instance == null || __instance.GetComponent<EvtaviaRuntime>() == null;
        }
    }

    [HarmonyPatch(typeof(ItemDrone), "TargetFindPlayer")]
    internal static class BlockEvtaviaPlayerTarget
    {
        [HarmonyPrefix]
        static bool Prefix(ItemDrone __instance, ref bool __result)
        {
            // For a healer the original is skipped and the result is forced to false, so callers
            // see no player target.
            if (__instance == null || __instance.GetComponent<EvtaviaRuntime>() == null) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(ItemDrone), "ActivateMagnet")]
    internal static class BlockEvtaviaMagnet
    {
        [HarmonyPrefix]
        static bool Prefix(ItemDrone __instance)
        {
            return __instance == null || __instance.GetComponent<EvtaviaRuntime>() == null;
        }
    }

    [HarmonyPatch(typeof(ItemToggle), "ToggleItemLogic")]
    internal static class EvtaviaItemToggleSync
    {
        /// <summary>
        /// No attribute is needed here; Harmony treats a method named Postfix in a patch class as a
        /// postfix.
        /// </summary>
        static void Postfix(ItemToggle __instance, bool toggle)
        {
            if (__instance == null) return;
            // The runtime may be on the toggle's own object or a parent. The game's toggle state
            // is passed on to it after vanilla has handled the toggle.
            EvtaviaRuntime runtime = __instance.GetComponent<EvtaviaRuntime>()
                                    ?? __instance.GetComponentInParent<EvtaviaRuntime>();
            if (runtime == null) return;
            runtime.OnItemToggleFromGame(toggle);
        }
    }

    [HarmonyPatch(typeof(ItemDrone), "ButtonToggle")]
    internal static class EvtaviaButtonToggleSync
    {
        static void Postfix(ItemDrone __instance)
        {
            if (__instance == null) return;
            // Unlike the ItemToggle hook, only a runtime on the drone's own object receives the
            // button toggle.
            EvtaviaRuntime runtime = __instance.GetComponent<EvtaviaRuntime>();
            if (runtime == null) return;
            runtime.OnButtonToggleFromGame();
        }
    }

    // Stock ItemDrone.FixedUpdate is skipped entirely for EVTAVIA; its flight is
    // applied after PhysGrabObject.FixedUpdate instead (see the postfix below).
    [HarmonyPatch(typeof(ItemDrone), "FixedUpdate")]
    internal static class BlockEvtaviaVanillaFlight
    {
        [HarmonyPrefix]
        static bool Prefix(ItemDrone __instance)
        {
            if (__instance == null) return true;
            return __instance.GetComponent<EvtaviaRuntime>() == null;
        }
    }

    [HarmonyPatch(typeof(PhysGrabObject), "FixedUpdate")]
    internal static class EvtaviaPhysGrabFlightPost
    {
        [HarmonyPostfix]
        static void Postfix(PhysGrabObject __instance)
        {
            if (__instance == null) return;
            // This postfix runs for every PhysGrabObject on every physics step, so an empty set
            // exits before any lookup.
            if (EvtaviaRuntime.LivePhysIds.Count == 0) return;
            // The key is the PhysGrabObject component's instance id, not its GameObject's, so ids
            // stored in LivePhysIds must come from that component to match.
            int pid = __instance.GetInstanceID();
            if (!EvtaviaRuntime.LivePhysIds.Contains(pid)) return;
            EvtaviaRuntime rt = __instance.GetComponent<EvtaviaRuntime>()
                               ?? __instance.GetComponentInChildren<EvtaviaRuntime>();
            // An id whose object no longer has a runtime on it or below it is dropped from the
            // set.
            if (rt == null) { EvtaviaRuntime.LivePhysIds.Remove(pid); return; }
            rt.ApplyFlightAfterPhys();
        }
    }

    [HarmonyPatch(typeof(ItemAttributes), "GenerateIcon")]
    internal static class EvtaviaIconPatch
    {
        [HarmonyPrefix]
        static bool Prefix(ItemAttributes __instance, ref IEnumerator __result)
        {
            if (__instance == null || __instance.GetComponent<EvtaviaRuntime>() == null) return true;
            // Healers get the prepared sprite instead of a rendered icon. hasIcon is set so the
            // icon counts as already present.
            __instance.icon = EvtaviaIcon.Sprite;
            __instance.hasIcon = true;
            // The caller receives an enumerator that ends at once, so a coroutine started on it
            // finishes in its first step.
            __result = Empty();
            return false;
        }

        static IEnumerator Empty() { yield break; }
    }

    // ---------- "Pack" readout: used vs remaining HP (0-6 axis) ----------
    // Game asks Inventory for battery state; we drive it from our tank.
    [HarmonyPatch(typeof(Inventory), "GetBatteryStateFromInventorySpot")]
    internal static class EvtaviaInventoryBatteryStatePatch
    {
        [HarmonyPostfix]
        static void Postfix(int index, ref int __result)
        {
            // A negative result is passed through untouched, so EVTAVIA only overrides spots the
            // game already treats as having a battery.
            if (__result < 0) return; // vanilla said battery off - leave it.
            // If Inventory.instance is null, or the spot lookup below throws, the vanilla state is
            // kept.
            if (Inventory.instance == null) return;

            InventorySpot spot;
            try { spot = Inventory.instance.GetSpotByIndex(index); }
            catch (Exception) { return; }

            if (spot == null || !spot.IsOccupied()) return;
            ItemEquippable eq = spot.CurrentItem;
            if (eq == null) return;

            // The runtime is searched on the equippable, its children (inactive ones included) and
            // its parents, in that order.
            EvtaviaRuntime runtime = eq.GetComponent<EvtaviaRuntime>()
                                    ?? eq.GetComponentInChildren<EvtaviaRuntime>(true)
                                    ?? eq.GetComponentInParent<EvtaviaRuntime>();
            if (runtime == null) return;

            // The tank fill is mapped onto the 0 to 6 bar scale. Mathf.RoundToInt sends halves to
            // the even number, so Fill01 0.4 → 2.4 → 2, 0.25 → 1.5 → 2 and 0.75 → 4.5 → 4. The
            // clamp holds the bar in range if Fill01 leaves 0 to 1.
            __result = Mathf.Clamp(Mathf.RoundToInt(runtime.Fill01 * 6f), 0, 6);
        }
    }

    // ---------- Heal touch disabled ----------

    [HarmonyPatch(typeof(ItemDroneHeal), "CustomTargetingCondition")]
    internal static class HealTouchPatch
    {
        [HarmonyPostfix]
        static void Postfix(ItemDroneHeal __instance, GameObject target, ref bool __result)
        {
            if (__instance == null) return;
            if (__instance.GetComponent<EvtaviaRuntime>() == null) return;
            // Whatever vanilla decided, a healer's targeting condition comes out false, so contact
            // healing through ItemDroneHeal never picks a target.
            __result = false;
        }
    }

    [HarmonyPatch(typeof(ItemHealthPack), "UsedRPC")]
    internal static class MedkitRefillPatch
    {
        [HarmonyPrefix]
        static bool Prefix(ItemHealthPack __instance)
        {
            return true;
        }
    }

    // ---------- R.A.M. compatibility ----------
    // R.A.M. lets the admin spawn items by name. Hook its item spawn method in
    // RepoAdminMenu.Utils.ItemUtil and use EVTAVIA's own spawn when the requested
    // item is one of ours. Every other spawn is untouched, and if this hook cannot
    // be applied R.A.M. behaves exactly as it always has.
    internal static class RamSpawnPatch
    {
        /// <summary>
        /// This is set only after a successful Patch call. TryApply is called from Awake and from
        /// every retry step, so once the hook is applied later calls return at once, and until then
        /// each call tries again.
        /// </summary>
        static bool _applied;

        internal static void TryApply(Harmony harmony)
        {
            if (_applied || harmony == null) return;
            try
            {
                // R.A.M. ships in its own assembly; find its ItemUtil by scanning
                // loaded assemblies.
                Type itemUtil = null;
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int ai = 0; ai < assemblies.Length && itemUtil == null; ai++)
                {
                    Assembly asm = assemblies[ai];
                    try
                    {
                        // The exact full type name is tried first. Failing that, any type named
                        // ItemUtil whose namespace contains "RepoAdmin" is accepted.
                        itemUtil = asm.GetType("RepoAdminMenu.Utils.ItemUtil");
                        if (itemUtil == null)
                        {
                            Type[] types = asm.GetTypes();
                            for (int ti = 0; ti < types.Length; ti++)
                            {
                                Type tt = types[ti];
                                if (tt.Name == "ItemUtil" &&
                                    tt.Namespace != null &&
                                    tt.Namespace.IndexOf("RepoAdmin") >= 0)
                                { itemUtil = tt; break; }
                            }
                        }
                    }
                    catch (Exception) { }
                }
                if (itemUtil == null) return; // R.A.M. not loaded; hook stays unused.

                // Take the first spawn method whose first parameter is an Item.
                MethodInfo pick = null;
                // The match goes by method name containing "spawn" (any case) and by the first
                // parameter's simple type name "Item", not by type identity. GetMethods returns
                // methods in no set order, so "first" is whatever reflection lists first.
                MethodInfo[] methods = itemUtil.GetMethods(
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                for (int mi = 0; mi < methods.Length; mi++)
                {
                    MethodInfo m = methods[mi];
                    if (m.Name.IndexOf("spawn", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length < 1) continue;
                    if (ps[0].ParameterType.Name != "Item") continue;
                    pick = m;
                    break;
                }
                if (pick == null)
                {
                    // Listing the public method names gives the log what to compare against.
                    // _applied stays false, so a later retry step searches again.
                    List<string> names = new List<string>();
                    MethodInfo[] publicMethods = itemUtil.GetMethods();
                    for (int mi = 0; mi < publicMethods.Length; mi++) names.Add(publicMethods[mi].Name);
                    Plugin.Log.LogWarning("R.A.M. ItemUtil found but no spawn method. Methods: " +
                                          String.Join(", ", names.ToArray()));
                    return;
                }
                // The prefix runs at VeryHigh priority so that it decides before most other
                // prefixes on the same method.
                harmony.Patch(pick,
                    prefix: new HarmonyMethod(typeof(RamSpawnPatch), nameof(SpawnPrefix)) { priority = Priority.VeryHigh });
                _applied = true;
                Plugin.Log.LogInfo("Hooked R.A.M. " + itemUtil.FullName + "." + pick.Name);
            }
            catch (Exception e)
            {
                // A failure leaves _applied false, so the next retry step attempts the hook again.
                Plugin.Log.LogError("R.A.M. hook failed: " + e);
            }
        }

        public static bool SpawnPrefix(Item item)
        {
            // Non-EVTAVIA and null items fall through to R.A.M.'s own spawn.
            if (item == null) return true;
            // Harmony fills item by matching the hooked method's parameter name. Only EVTAVIA
            // items are diverted to SpawnInWorld.
            if (!Plugin.IsEvtaviaItem(item)) return true;

            Plugin.Log.LogInfo("R.A.M. spawn intercepted for " + item.name);
            ShopRegistry.SpawnInWorld(item);
            return false; // skip R.A.M.'s own spawn
        }
    }
}
