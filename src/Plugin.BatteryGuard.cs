/*
 * Decides, for each patched game call, whether a battery visual belongs to a Evtavia item, then
 * either replaces the game's behaviour or lets it run. Harmony prefixes on ItemBattery, BatteryUI,
 * SemiUI and BatteryVisualLogic call the identity helpers, which look for an EvtaviaRuntime on a
 * component, its parents or its children. In-UI slot bars for a Evtavia are pinned in place and
 * painted from the runtime's Fill01. Other matching visuals are switched off and collapsed, and
 * the shared battery UI is hidden and later restored. Cached reflection fields, one-shot log
 * flags, the hidden UI with its saved scales and the set of cleaned runtimes are static and shared
 * by all these calls.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace EVTAVIA.HealerDrone
{
    /// <summary>
    /// Hides vanilla battery visuals for Evtavia items and drives the inventory-slot charge bar
    /// itself. All state is static and every step is wrapped so a failure in one game object never
    /// reaches the patched game method.
    /// </summary>
    internal static class BatteryVisualGuard
    {
        /// <summary>
        /// One-shot flags for the three log lines; each is set before its log call, so a logger
        /// that throws is not tried again.
        /// </summary>
        static bool _loggedReady;
        static bool _loggedSuppressed;
        static bool _loggedSpotStabilized;

        /// <summary>
        /// Called at the start of most entry points and every patch; only the first call writes,
        /// and later calls return at the flag check.
        /// </summary>
        internal static void EnsureReadyLog()
        {
            if (_loggedReady)
                return;

            _loggedReady = true;

            try
            {
                Plugin.Log.LogInfo("EVTAVIA BatteryVisualGuard ready");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only the first call writes; the flag is private and never cleared in this class, so it
        /// stays set once logged.
        /// </summary>
        static void LogSuppressedOnce()
        {
            if (_loggedSuppressed)
                return;

            _loggedSuppressed = true;

            try
            {
                Plugin.Log.LogInfo("EVTAVIA BatteryVisualGuard suppressed");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Written once, after the first PaintSpotFill01 call whose bar list was not null.
        /// </summary>
        static void LogSpotStabilizedOnce()
        {
            if (_loggedSpotStabilized)
                return;

            _loggedSpotStabilized = true;

            try
            {
                Plugin.Log.LogInfo("EVTAVIA spot bar stabilized");
            }
            catch (Exception)
            {
            }
        }

        // ---- Identity helpers ----

        internal static bool HasEvtavia(Component c)
        {
            // A null component never counts as Evtavia, which also covers null items and batteries
            // that callers pass in.
            if (c == null) return false;
            // Searches the component itself, then its parents, then its children including
            // inactive ones; any EvtaviaRuntime found in that chain makes the object a Evtavia.
            var rt = c.GetComponent<EvtaviaRuntime>()
                     ?? c.GetComponentInParent<EvtaviaRuntime>()
                     ?? c.GetComponentInChildren<EvtaviaRuntime>(true);
            return rt != null;
        }

        /// <summary>
        /// Same test as HasEvtavia; a null item from an empty slot or a failed CurrentItem read
        /// gives false.
        /// </summary>
        internal static bool HasEvtaviaItem(ItemEquippable item)
        {
            return HasEvtavia(item);
        }

        /// <summary>
        /// True if any occupied inventory slot holds a Evtavia item. Each slot access is guarded on
        /// its own so one broken slot is skipped instead of ending the scan.
        /// </summary>
        internal static bool AnyEvtaviaInInventory()
        {
            try
            {
                var inv = Inventory.instance;
                // Without an inventory instance or slot list nothing can be carried, so the answer
                // is false.
                if (inv == null || inv.inventorySpots == null) return false;

                for (int i = 0; i < inv.inventorySpots.Count; i++)
                {
                    var s = inv.inventorySpots[i];
                    if (s == null) continue;

                    try
                    {
                        // Empty slots, and slots whose occupancy check throws, are skipped without
                        // reading CurrentItem.
                        if (!s.IsOccupied()) continue;
                    }
                    catch (Exception)
                    {
                        continue;
                    }

                    ItemEquippable item = null;

                    try
                    {
                        item = s.CurrentItem;
                    }
                    catch (Exception)
                    {
                        continue;
                    }

                    // Returns at the first Evtavia, so a scan costs at most one HasEvtavia search
                    // per occupied slot.
                    if (HasEvtaviaItem(item))
                        return true;
                }
            }
            catch (Exception)
            {
            }

            // Reached when no slot matches or the outer scan throws; a failure counts as no
            // Evtavia carried.
            return false;
        }

        internal static bool GrabbedEvtavia()
        {
            try
            {
                // Checks the object held by the single PhysGrabber instance; no grabber, nothing
                // held or any exception all count as not holding a Evtavia.
                var pg = PhysGrabber.instance;
                if (pg == null) return false;
                if (pg.grabbedPhysGrabObject == null) return false;

                return HasEvtavia(pg.grabbedPhysGrabObject);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The battery UI is blocked when it shows a Evtavia battery, when a Evtavia is held, or when
        /// any Evtavia is in the inventory. The last two ignore which battery the UI currently
        /// shows.
        /// </summary>
        internal static bool ShouldBlockBatteryUI(BatteryUI bui)
        {
            // A null UI is never blocked; callers then fall through to their vanilla path or to
            // RestoreBatteryUI, which also returns on null.
            if (bui == null) return false;

            try
            {
                // The UI's own visual is checked first; an exception there is swallowed and the
                // two carry checks still run.
                if (bui.batteryVisualLogic != null)
                {
                    var ib = bui.batteryVisualLogic.itemBattery;
                    if (ib != null && HasEvtavia(ib))
                        return true;
                }
            }
            catch (Exception)
            {
            }

            if (GrabbedEvtavia()) return true;
            if (AnyEvtaviaInInventory()) return true;

            return false;
        }

        /// <summary>
        /// Broader than IsSpotEvtaviaBar: it also matches world visuals parented under the runtime,
        /// and the shared BatteryUI visual whenever a Evtavia is carried.
        /// </summary>
        internal static bool IsEvtaviaRelatedBvl(BatteryVisualLogic bvl)
        {
            if (bvl == null) return false;

            try
            {
                // Checks run from the most specific to the broadest, and each is guarded on its
                // own so one throwing lookup does not stop the next.
                var ib = bvl.itemBattery;
                if (ib != null && HasEvtavia(ib))
                    return true;
            }
            catch (Exception)
            {
            }

            try
            {
                // Catches visuals that sit under a Evtavia object even when itemBattery is unset,
                // such as after ForceOff has cleared it.
                if (bvl.GetComponentInParent<EvtaviaRuntime>() != null)
                    return true;
            }
            catch (Exception)
            {
            }

            try
            {
                // A visual inside an inventory slot matches when the slot's item is a Evtavia; a
                // throwing CurrentItem read leaves the item null, so the slot does not match.
                var sp = bvl.GetComponentInParent<InventorySpot>();
                if (sp != null)
                {
                    ItemEquippable it = null;

                    try
                    {
                        it = sp.CurrentItem;
                    }
                    catch (Exception)
                    {
                    }

                    if (HasEvtaviaItem(it))
                        return true;
                }
            }
            catch (Exception)
            {
            }

            try
            {
                // Compared by reference against BatteryUI.instance, so only the one visual that
                // the UI currently owns can match through this branch.
                var bui = BatteryUI.instance;
                if (bui != null && bui.batteryVisualLogic == bvl)
                {
                    if (AnyEvtaviaInInventory())
                        return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        // ---- Spot bar detection ----

        internal static bool IsSpotEvtaviaBar(BatteryVisualLogic bvl)
        {
            if (bvl == null) return false;

            try
            {
                // Only bars drawn in UI can be spot bars; world visuals and a throwing inUI read
                // are rejected here and left to IsEvtaviaRelatedBvl.
                if (!bvl.inUI)
                    return false;
            }
            catch (Exception)
            {
                return false;
            }

            try
            {
                var ib = bvl.itemBattery;
                if (ib != null && HasEvtavia(ib))
                    return true;
            }
            catch (Exception)
            {
            }

            try
            {
                // A UI bar that is not inside an InventorySpot and has no Evtavia itemBattery
                // returns false, even while a Evtavia is carried.
                var sp = bvl.GetComponentInParent<InventorySpot>();
                if (sp == null)
                    return false;

                ItemEquippable it = null;

                try
                {
                    it = sp.CurrentItem;
                }
                catch (Exception)
                {
                }

                if (HasEvtaviaItem(it))
                    return true;
            }
            catch (Exception)
            {
            }

            return false;
        }

        // ---- Spot bar stabilization and deterministic fill paint ----

        internal static void StabilizeSpotBar(BatteryVisualLogic bvl)
        {
            if (bvl == null) return;

            EnsureReadyLog();

            try
            {
                Transform t = bvl.transform;

                // Scale comes from targetScaleOriginal, else from targetScale when the original is
                // below 0.01, then is floored at 0.01; for example original 0 and current 0 give
                // 0.01, so the bar is never zero-sized.
                float scale = bvl.targetScaleOriginal;
                if (scale < 0.01f)
                {
                    try
                    {
                        scale = bvl.targetScale;
                    }
                    catch (Exception)
                    {
                        scale = 0.01f;
                    }
                }

                if (scale < 0.01f)
                    scale = 0.01f;

                // The original position is kept unless it is exactly zero while targetPosition is
                // not, in which case the current target is used instead.
                Vector3 pos = bvl.targetPositionOriginal;

                try
                {
                    if (pos == Vector3.zero && bvl.targetPosition != Vector3.zero)
                        pos = bvl.targetPosition;
                }
                catch (Exception)
                {
                }

                // Force stable local transform.
                t.localRotation = Quaternion.identity;
                t.localScale = Vector3.one * scale;
                t.localPosition = pos;

                // Stop vanilla animation from moving/rotating it.
                try { bvl.targetScale = scale; } catch (Exception) { }
                try { bvl.targetRotation = 0f; } catch (Exception) { }
                try { bvl.targetPosition = pos; } catch (Exception) { }

                try { bvl.doOutro = false; } catch (Exception) { }

                try
                {
                    // Each spring is reset to zero velocity with lastPosition equal to the value
                    // just written: scale here, 0 for rotation and pos for position.
                    if (bvl.springScale != null)
                    {
                        bvl.springScale.springVelocity = 0f;
                        bvl.springScale.lastPosition = scale;
                    }
                }
                catch (Exception)
                {
                }

                try
                {
                    if (bvl.springRotation != null)
                    {
                        bvl.springRotation.springVelocity = 0f;
                        bvl.springRotation.lastPosition = 0f;
                    }
                }
                catch (Exception)
                {
                }

                try
                {
                    if (bvl.springPosition != null)
                    {
                        bvl.springPosition.springVelocity = Vector3.zero;
                        bvl.springPosition.lastPosition = pos;
                    }
                }
                catch (Exception)
                {
                }

                // Ensure visual is enabled.
                try { bvl.enabled = true; } catch (Exception) { }

                // Reactivates the object if ForceOff or anything else had deactivated it; an
                // active object is left as it is.
                try
                {
                    var go = bvl.gameObject;
                    if (go != null && !go.activeSelf)
                        go.SetActive(true);
                }
                catch (Exception)
                {
                }

                // Re-enable instantiated visual layers.
                try
                {
                    var go = bvl.gameObject;
                    if (go == null) return;

                    // Canvases and Graphics, including those on inactive children, are switched
                    // back on, undoing the layer switch-off done by ForceOff.
                    var canvases = go.GetComponentsInChildren<Canvas>(true);
                    if (canvases != null)
                    {
                        for (int i = 0; i < canvases.Length; i++)
                        {
                            if (canvases[i] != null)
                                canvases[i].enabled = true;
                        }
                    }

                    var ui = go.GetComponentsInChildren<Graphic>(true);
                    if (ui != null)
                    {
                        for (int i = 0; i < ui.Length; i++)
                        {
                            if (ui[i] != null)
                                ui[i].enabled = true;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Finds the runtime whose Fill01 drives a spot bar: through the bar's itemBattery first,
        /// then through the item in the enclosing slot, last through the bar's own parents; null
        /// when none matches or the last lookup throws.
        /// </summary>
        static EvtaviaRuntime ResolveRuntime(BatteryVisualLogic bvl)
        {
            if (bvl == null) return null;

            try
            {
                var ib = bvl.itemBattery;
                if (ib != null)
                {
                    var rt = ib.GetComponent<EvtaviaRuntime>()
                             ?? ib.GetComponentInParent<EvtaviaRuntime>()
                             ?? ib.GetComponentInChildren<EvtaviaRuntime>(true);
                    if (rt != null) return rt;
                }
            }
            catch (Exception)
            {
            }

            try
            {
                var sp = bvl.GetComponentInParent<InventorySpot>();
                if (sp != null)
                {
                    ItemEquippable it = null;
                    try { it = sp.CurrentItem; } catch (Exception) { }
                    if (it != null)
                    {
                        var rt = it.GetComponent<EvtaviaRuntime>()
                                 ?? it.GetComponentInParent<EvtaviaRuntime>()
                                 ?? it.GetComponentInChildren<EvtaviaRuntime>(true);
                        if (rt != null) return rt;
                    }
                }
            }
            catch (Exception)
            {
            }

            try
            {
                return bvl.GetComponentInParent<EvtaviaRuntime>();
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Rebuild the bar pool when its size doesn't match the wanted bar count.
        static void EnsureBarCount(BatteryVisualLogic bvl, int bars)
        {
            // Zero or negative counts are ignored, so an unknown count never empties the pool.
            if (bvl == null) return;
            if (bars <= 0) return;

            try
            {
                // Nothing is rebuilt when both the list length and the batteryBars field already
                // equal the wanted count, so repeated calls are cheap once the pool fits.
                if (bvl.bars != null && bvl.bars.Count == bars && bvl.batteryBars == bars)
                    return;

                // Without both a prefab and a container the pool cannot be rebuilt, so the
                // existing bars are kept unchanged.
                if (bvl.batteryBarPrefab == null || bvl.batteryBarContainer == null)
                    return;

                if (bvl.bars == null)
                    bvl.bars = new List<GameObject>();

                // Old bars are handed to Destroy before the list is cleared; Destroy takes effect
                // later in the frame, while the new bars are instantiated under the same container
                // at once.
                for (int i = 0; i < bvl.bars.Count; i++)
                {
                    var go = bvl.bars[i];
                    if (go != null)
                        UnityEngine.Object.Destroy(go);
                }

                bvl.bars.Clear();
                // batteryBars is written together with the new list so that the early-return check
                // above matches on the next call.
                bvl.batteryBars = bars;

                for (int i = 0; i < bars; i++)
                {
                    var go = UnityEngine.Object.Instantiate(bvl.batteryBarPrefab, bvl.batteryBarContainer);
                    bvl.bars.Add(go);
                }

                try
                {
                    // Spacing depends on the count: 8 bars or fewer get 2 units, so 10 bars get 1.
                    if (bvl.batteryBarContainerGroup != null)
                        bvl.batteryBarContainerGroup.spacing = bars <= 8 ? 2f : 1f;
                }
                catch (Exception)
                {
                }
            }
            catch (Exception)
            {
            }
        }

        internal static void PaintSpotFill01(BatteryVisualLogic bvl)
        {
            if (bvl == null) return;

            EnsureReadyLog();

            EvtaviaRuntime rt = ResolveRuntime(bvl);

            // Starts at full and stays 1 when no runtime is found or reading Fill01 throws; a
            // runtime value is clamped into 0..1.
            float fill01 = 1f;

            try
            {
                if (rt != null)
                    fill01 = Mathf.Clamp01(rt.Fill01);
            }
            catch (Exception)
            {
                fill01 = 1f;
            }

            // The bar count comes from the item battery, else from this visual, else stays 10; a
            // zero or negative count on either source is passed over.
            int bars = 10;

            try
            {
                var ib = bvl.itemBattery;
                if (ib != null && ib.batteryBars > 0)
                    bars = ib.batteryBars;
                else if (bvl.batteryBars > 0)
                    bars = bvl.batteryBars;
            }
            catch (Exception)
            {
            }

            // The pool is resized first so that the painting loop runs over a list sized to the
            // count in use.
            EnsureBarCount(bvl, bars);

            // Example: Fill01 0.46 with 10 bars gives RoundToInt(4.6) = 5 lit bars; 0.25 gives
            // 2.5, which Mathf.RoundToInt rounds to the even value 2.
            int fullBars = Mathf.Clamp(Mathf.RoundToInt(fill01 * bars), 0, bars);

            // The visual's own count fields are set to match what is about to be painted.
            try { bvl.currentBars = fullBars; } catch (Exception) { }
            try { bvl.batteryBars = bars; } catch (Exception) { }

            Color col = Color.green;

            try
            {
                col = bvl.batteryColorMain;
            }
            catch (Exception)
            {
            }

            // A near-transparent main color would leave the fill invisible, so any alpha under
            // 0.01 is replaced with opaque green.
            if (col.a < 0.01f)
                col = new Color(0f, 1f, 0f, 1f);

            // Unlit bars stay enabled but are painted white with zero alpha.
            Color clear = new Color(1f, 1f, 1f, 0f);

            try
            {
                List<GameObject> barList = bvl.bars;
                if (barList == null) return;

                for (int i = 0; i < barList.Count; i++)
                {
                    GameObject go = barList[i];
                    if (go == null)
                        continue;

                    RawImage img = null;

                    try
                    {
                        // Bars without a RawImage are skipped, but index i still counts them, so
                        // such a bar uses up one of the lit positions.
                        img = go.GetComponent<RawImage>();
                    }
                    catch (Exception)
                    {
                    }

                    if (img == null)
                        continue;

                    try
                    {
                        img.enabled = true;
                        // Bar i is lit when i is below fullBars, so the fill grows from the first
                        // bar in the list.
                        img.color = i < fullBars ? col : clear;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }

            // Reached unless the bar list was null, which returns from inside the try above.
            LogSpotStabilizedOnce();
        }

        // ---- Hard kills for a Evtavia-specific BVL ----

        internal static void ForceOff(BatteryVisualLogic bvl)
        {
            if (bvl == null) return;

            EnsureReadyLog();

            // Break item battery link so vanilla cannot easily keep using it.
            try { bvl.itemBattery = null; } catch (Exception) { }

            // Clear private prev reference using Harmony access.
            try
            {
                // The private itemBatteryPrev field is looked up once; if AccessTools finds no
                // such field, the cached value stays null and this step is skipped on every later
                // call.
                if (!_itemBatteryPrevResolved)
                {
                    _itemBatteryPrevResolved = true;
                    _itemBatteryPrevField =
                        AccessTools.Field(typeof(BatteryVisualLogic), "itemBatteryPrev");
                }

                if (_itemBatteryPrevField != null)
                {
                    _itemBatteryPrevField.SetValue(bvl, null);
                }
            }
            catch (Exception)
            {
            }

            // Disable this BVL behavior.
            try { bvl.enabled = false; } catch (Exception) { }

            // Deactivate and collapse its visual root if it created one.
            try
            {
                var go = bvl.gameObject;
                if (go != null)
                {
                    // Deactivating and zeroing the scale both hide the root; StabilizeSpotBar,
                    // also run from RestoreBatteryUI, reactivates it and resets its scale.
                    go.SetActive(false);
                    go.transform.localScale = Vector3.zero;
                }
            }
            catch (Exception)
            {
            }

            // Disable child UI/rendering layers.
            try
            {
                var go = bvl.gameObject;
                if (go == null) return;

                Canvas[] canvases = go.GetComponentsInChildren<Canvas>(true);
                if (canvases != null)
                {
                    for (int i = 0; i < canvases.Length; i++)
                    {
                        if (canvases[i] != null)
                            canvases[i].enabled = false;
                    }
                }

                var ui = go.GetComponentsInChildren<Graphic>(true);
                if (ui != null)
                {
                    for (int i = 0; i < ui.Length; i++)
                    {
                        if (ui[i] != null)
                            ui[i].enabled = false;
                    }
                }

                // Renderers are switched off as well, covering non-UI rendering under the visual
                // that has no Canvas or Graphic.
                var rends = go.GetComponentsInChildren<Renderer>(true);
                if (rends != null)
                {
                    for (int i = 0; i < rends.Length; i++)
                    {
                        if (rends[i] != null)
                            rends[i].enabled = false;
                    }
                }
            }
            catch (Exception)
            {
            }

            LogSuppressedOnce();
        }

        // ---- UI force-off ----

        internal static void HideBatteryUI(BatteryUI bui)
        {
            if (bui == null) return;

            EnsureReadyLog();

            try
            {
                // Zeroing batteryShowTimer and calling Hide go through the UI's own hiding path
                // before the forced changes below.
                bui.batteryShowTimer = 0f;
            }
            catch (Exception)
            {
            }

            try
            {
                // Calls Hide, not Show, so the SemiUI.Show prefix is not re-entered from here.
                bui.Hide();
            }
            catch (Exception)
            {
            }

            try
            {
                // The scales in force before the first hide are kept for RestoreBatteryUI.
                if (_hiddenUi != bui)
                {
                    _hiddenUi = bui;
                    _uiScale = bui.transform.localScale;
                    if (bui.textRectTransform != null)
                        _uiTextScale = bui.textRectTransform.localScale;
                }

                // The panel and its text are both scaled to zero, which keeps them hidden even if
                // something re-enables their graphics.
                bui.transform.localScale = Vector3.zero;

                var tr = bui.textRectTransform;
                if (tr != null)
                    tr.localScale = Vector3.zero;
            }
            catch (Exception)
            {
            }

            try
            {
                Canvas[] c = bui.GetComponentsInChildren<Canvas>(true);
                if (c != null)
                {
                    for (int i = 0; i < c.Length; i++)
                    {
                        if (c[i] != null)
                            c[i].enabled = false;
                    }
                }

                Graphic[] ui = bui.GetComponentsInChildren<Graphic>(true);
                if (ui != null)
                {
                    for (int i = 0; i < ui.Length; i++)
                    {
                        if (ui[i] != null)
                            ui[i].enabled = false;
                    }
                }
            }
            catch (Exception)
            {
            }

            try
            {
                // The visual the UI owns is forced off too, so its bars cannot draw while the
                // panel is hidden.
                BatteryVisualLogic bvl = bui.batteryVisualLogic;
                if (bvl != null)
                    ForceOff(bvl);
            }
            catch (Exception)
            {
            }

            LogSuppressedOnce();
        }

        /// <summary>
        /// The UI currently hidden by HideBatteryUI, plus the two scales read from it before its
        /// first hide; only one UI is tracked, so hiding a different instance replaces all three,
        /// and Vector3.one stays in place when no text transform was found.
        /// </summary>
        static BatteryUI _hiddenUi;
        static Vector3 _uiScale = Vector3.one;
        static Vector3 _uiTextScale = Vector3.one;

        /// <summary>
        /// Undoes HideBatteryUI once nothing blocks the battery UI any more, so an ordinary
        /// battery shows again. Does nothing unless this UI was hidden.
        /// </summary>
        internal static void RestoreBatteryUI(BatteryUI bui)
        {
            if (bui == null || _hiddenUi != bui) return;

            // Cleared before restoring, so a failure below is not retried and later calls return
            // at once until the UI is hidden again.
            _hiddenUi = null;

            try
            {
                bui.transform.localScale = _uiScale;

                var tr = bui.textRectTransform;
                if (tr != null)
                    tr.localScale = _uiTextScale;

                // GetComponentsInChildren returns an empty array when nothing matches, so these
                // loops then run zero times.
                Canvas[] c = bui.GetComponentsInChildren<Canvas>(true);
                for (int i = 0; i < c.Length; i++)
                {
                    if (c[i] != null)
                        c[i].enabled = true;
                }

                Graphic[] ui = bui.GetComponentsInChildren<Graphic>(true);
                for (int i = 0; i < ui.Length; i++)
                {
                    if (ui[i] != null)
                        ui[i].enabled = true;
                }

                // Reactivates the visual that ForceOff collapsed, at its original scale.
                if (bui.batteryVisualLogic != null)
                    StabilizeSpotBar(bui.batteryVisualLogic);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reflection handles are resolved lazily; each Resolved flag is set before the lookup, so
        /// a field that cannot be found is looked up only once and stays null.
        /// </summary>
        static FieldInfo _itemBatteryPrevField;
        static bool _itemBatteryPrevResolved;
        static FieldInfo _batVisualLogicField;
        static bool _batVisualLogicResolved;
        /// <summary>
        /// Instance IDs of runtimes whose world visuals are known to be gone; entries are only
        /// added, so a marked runtime is skipped by KillWorldVisuals from then on.
        /// </summary>
        static readonly HashSet<int> _worldClean = new HashSet<int>();

        static void EnsureBatVisualLogicField()
        {
            if (_batVisualLogicResolved)
                return;
            _batVisualLogicResolved = true;
            try
            {
                _batVisualLogicField = AccessTools.Field(typeof(ItemBattery), "batteryVisualLogic");
            }
            catch (Exception)
            {
                _batVisualLogicField = null;
            }
        }

        /// <summary>
        /// Removes the world battery visuals on a Evtavia and leaves in-UI visuals alone. It repeats
        /// each call until a check finds none left.
        /// </summary>
        internal static void KillWorldVisuals(EvtaviaRuntime rt)
        {
            if (rt == null) return;

            EnsureReadyLog();
            int id = rt.GetInstanceID();
            if (_worldClean.Contains(id))
                return;

            // First, break the link to vanilla's own ItemBattery on the Evtavia.
            ItemBattery itb = null;
            try
            {
                // The battery is looked up on the runtime first, then on its children, including
                // inactive ones.
                itb = rt.GetComponent<ItemBattery>() ?? rt.GetComponentInChildren<ItemBattery>(true);
            }
            catch (Exception)
            {
            }

            if (itb != null)
            {
                // With hasBatteryVisuals off and its batteryVisualLogic reference nulled through
                // reflection, this battery no longer points at a visual.
                try { itb.hasBatteryVisuals = false; } catch (Exception) { }

                EnsureBatVisualLogicField();
                try
                {
                    if (_batVisualLogicField != null)
                        _batVisualLogicField.SetValue(itb, null);
                }
                catch (Exception)
                {
                }
            }

            // Hard-kill every BatteryVisualLogic on children, except those with inUI == true.
            int destroyed = 0;
            try
            {
                // Every non-UI visual under the runtime is forced off and destroyed; in-UI bars
                // are skipped so that the slot bar keeps working.
                var allBvls = rt.GetComponentsInChildren<BatteryVisualLogic>(true);
                if (allBvls != null)
                {
                    for (int i = 0; i < allBvls.Length; i++)
                    {
                        var bvl = allBvls[i];
                        if (bvl == null) continue;
                        if (bvl.inUI) continue;

                        try
                        {
                            var go = bvl.gameObject;
                            if (go == null) continue;

                            ForceOff(bvl);

                            // ForceOff has already deactivated and hidden it, since Destroy only
                            // takes effect later in the frame.
                            UnityEngine.Object.Destroy(go);
                            destroyed++;
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // Also destroy the ItemBattery's batteryTransform if it didn't get cleaned up
            // through the BVL above.
            if (itb != null)
            {
                try
                {
                    // The battery's own transform root is hidden, destroyed and its reference
                    // cleared, so this block acts only once for a given battery.
                    var bt = itb.batteryTransform;
                    if (bt != null)
                    {
                        var go = bt.gameObject;
                        if (go != null)
                        {
                            try { go.SetActive(false); } catch (Exception) { }
                            try
                            {
                                Renderer[] rs = go.GetComponentsInChildren<Renderer>(true);
                                if (rs != null)
                                {
                                    for (int r = 0; r < rs.Length; r++)
                                    {
                                        if (rs[r] != null)
                                            rs[r].enabled = false;
                                    }
                                }
                            }
                            catch (Exception) { }

                            UnityEngine.Object.Destroy(go);
                        }

                        itb.batteryTransform = null;
                    }
                }
                catch (Exception)
                {
                }
            }

            // Check whether any world BVL is left.
            bool anyLeft = false;
            try
            {
                // Destroyed objects stay findable until the end of the frame, so after a call that
                // destroyed something this check usually still finds them and the runtime is
                // marked clean on a later call.
                var allBvls = rt.GetComponentsInChildren<BatteryVisualLogic>(true);
                if (allBvls != null)
                {
                    for (int i = 0; i < allBvls.Length; i++)
                    {
                        var bvl = allBvls[i];
                        if (bvl == null) continue;
                        if (bvl.inUI) continue;
                        anyLeft = true;
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }

            // Marking also needs an ItemBattery; a runtime without one is scanned again on every
            // call.
            if (!anyLeft && itb != null)
            {
                _worldClean.Add(id);
            }

            // The suppressed line is only attempted when this call destroyed at least one visual.
            if (destroyed > 0)
                LogSuppressedOnce();
        }

        /// <summary>
        /// Per-frame upkeep for one Evtavia: it removes world visuals, then hides the battery UI if
        /// any Evtavia rule applies.
        /// </summary>
        internal static void TickEvtavia(EvtaviaRuntime rt)
        {
            if (rt == null)
                return;

            // Keep the Evtavia's world battery visuals off.
            KillWorldVisuals(rt);

            try
            {
                BatteryUI bui = BatteryUI.instance;
                if (bui == null)
                    return;

                bool block = AnyEvtaviaInInventory() ||
                             GrabbedEvtavia() ||
                             ShouldBlockBatteryUI(bui);

                // Only hides; the UI comes back through RestoreBatteryUI in the BatteryUI Update
                // prefix once nothing blocks it.
                if (block)
                    HideBatteryUI(bui);
            }
            catch (Exception)
            {
            }
        }

        // ---- Harmony patches ----

        [HarmonyPatch(typeof(ItemBattery), "Update")]
        internal static class ItemBatteryUpdatePrefix
        {
            [HarmonyPrefix]
            static bool Prefix(ItemBattery __instance)
            {
                EnsureReadyLog();

                // A null instance falls through to the vanilla Update.
                if (__instance == null)
                    return true;

                if (!HasEvtavia(__instance))
                    return true;

                // Returning false skips the vanilla Update for every ItemBattery that belongs to a
                // Evtavia.
                return false;
            }
        }

        /// <summary>
        /// Each frame this either restores the UI and lets vanilla run, or hides it and skips
        /// vanilla.
        /// </summary>
        [HarmonyPatch(typeof(BatteryUI), "Update")]
        internal static class BatteryUIUpdatePrefix
        {
            [HarmonyPrefix]
            static bool Prefix(BatteryUI __instance)
            {
                EnsureReadyLog();

                if (!ShouldBlockBatteryUI(__instance))
                {
                    // Costs little when the UI was never hidden, since RestoreBatteryUI returns at
                    // its _hiddenUi check.
                    RestoreBatteryUI(__instance);
                    return true;
                }

                HideBatteryUI(__instance);
                return false;
            }
        }

        /// <summary>
        /// Guards the UI's battery fetch; while blocked, the fetch is skipped and the UI is hidden
        /// instead.
        /// </summary>
        [HarmonyPatch(typeof(BatteryUI), "BatteryFetch")]
        internal static class BatteryUIBatteryFetchPrefix
        {
            [HarmonyPrefix]
            static bool Prefix(BatteryUI __instance)
            {
                EnsureReadyLog();

                // A held Evtavia blocks the fetch even when the UI would not otherwise be blocked.
                if (!GrabbedEvtavia() && !ShouldBlockBatteryUI(__instance))
                    return true;

                HideBatteryUI(__instance);
                return false;
            }
        }

        /// <summary>
        /// Patched on the base SemiUI.Show, so calls to Show for any UI reach this prefix; the cast
        /// lets every non-battery UI run normally.
        /// </summary>
        [HarmonyPatch(typeof(SemiUI), "Show")]
        internal static class BatteryUIShowPrefix
        {
            [HarmonyPrefix]
            static bool Prefix(SemiUI __instance)
            {
                EnsureReadyLog();

                BatteryUI bui = __instance as BatteryUI;
                if (bui == null)
                    return true;

                if (!ShouldBlockBatteryUI(bui))
                    return true;

                HideBatteryUI(bui);
                return false;
            }
        }

        [HarmonyPatch(typeof(BatteryVisualLogic), "Update")]
        internal static class BatteryVisualLogicUpdatePrefix
        {
            [HarmonyPrefix]
            static bool Prefix(BatteryVisualLogic __instance)
            {
                EnsureReadyLog();

                // Stabilize and paint the spot bar; vanilla Update is skipped for it.
                if (IsSpotEvtaviaBar(__instance))
                {
                    StabilizeSpotBar(__instance);
                    PaintSpotFill01(__instance);
                    return false;
                }

                // The spot check must come first, because IsEvtaviaRelatedBvl also matches in-UI
                // Evtavia bars and would force them off.
                if (!IsEvtaviaRelatedBvl(__instance))
                    return true;

                ForceOff(__instance);
                return false;
            }
        }

        [HarmonyPatch(typeof(BatteryVisualLogic), "OnEnable")]
        internal static class BatteryVisualLogicOnEnablePrefix
        {
            [HarmonyPrefix]
            static bool Prefix(BatteryVisualLogic __instance)
            {
                EnsureReadyLog();

                if (IsSpotEvtaviaBar(__instance))
                {
                    // On enable only the transform and layers are fixed; painting waits for the
                    // Update, BatteryBarsSet and BatteryBarsUpdate prefixes.
                    StabilizeSpotBar(__instance);
                    return false;
                }

                if (!IsEvtaviaRelatedBvl(__instance))
                    return true;

                ForceOff(__instance);
                return false;
            }
        }

        /// <summary>
        /// Same three branches as the Update prefix, so a bar count the game sets is replaced by
        /// PaintSpotFill01's own count for a Evtavia spot bar.
        /// </summary>
        [HarmonyPatch(typeof(BatteryVisualLogic), "BatteryBarsSet")]
        internal static class BatteryVisualLogicBarsSetPrefix
        {
            [HarmonyPrefix]
            static bool Prefix(BatteryVisualLogic __instance)
            {
                EnsureReadyLog();

                if (IsSpotEvtaviaBar(__instance))
                {
                    StabilizeSpotBar(__instance);
                    PaintSpotFill01(__instance);
                    return false;
                }

                if (!IsEvtaviaRelatedBvl(__instance))
                    return true;

                ForceOff(__instance);
                return false;
            }
        }

        /// <summary>
        /// Same branches again, so a vanilla bar update never repaints a Evtavia spot bar or brings
        /// back a forced-off visual.
        /// </summary>
        [HarmonyPatch(typeof(BatteryVisualLogic), "BatteryBarsUpdate")]
        internal static class BatteryVisualLogicBarsUpdatePrefix
        {
            [HarmonyPrefix]
            static bool Prefix(BatteryVisualLogic __instance)
            {
                EnsureReadyLog();

                if (IsSpotEvtaviaBar(__instance))
                {
                    StabilizeSpotBar(__instance);
                    PaintSpotFill01(__instance);
                    return false;
                }

                if (!IsEvtaviaRelatedBvl(__instance))
                    return true;

                ForceOff(__instance);
                return false;
            }
        }
    }
}
