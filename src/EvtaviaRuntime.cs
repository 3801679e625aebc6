/*
 * Runs a healing drone item. Each frame it re-stamps the object's identity as the bound item and
 * keeps the stock drone behaviour switched off. On the master, while activated, it tops up an HP
 * tank from nearby health packs and spends that tank healing players who are grabbing the drone.
 * In FixedUpdate the master levitates the rigidbody and steers it toward an anchor behind the
 * nearest living player, teleporting when the drone is far away or boxed in. Game toggle hooks
 * feed ApplyToggleIntent, which sets the activation latch that IsActivated reads. SyncBattery
 * takes over the stock battery, and tank changes go out through EvtaviaNet.BroadcastTank.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace EVTAVIA.HealerDrone
{
    /// <summary>
    /// An execution order of 32000 makes Update and FixedUpdate run after behaviours with lower
    /// order values. The drone and toggle flags written here therefore have the last say each
    /// frame.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    public class EvtaviaRuntime : MonoBehaviour
    {
        /// <summary>
        /// One-shot handoff slot read by Awake. The first instance to awake takes the item and
        /// clears the slot, so each value binds at most one drone.
        /// </summary>
        internal static Item PendingBind;

        /// <summary>
        /// Segment count shared by the OnGUI bar and SyncBattery's lit count. With 10 segments, a
        /// tank at 37/100 gives RoundToInt(3.7) = 4 lit.
        /// </summary>
        internal const int TankBarCount = 10;

        /// <summary>
        /// Item whose identity ApplyIdentity stamps onto every ItemAttributes. It stays null until
        /// Awake's handoff or ApplyIdentity adopts one.
        /// </summary>
        public Item boundItem;
        /// <summary>
        /// Current tank HP. It rises in Refill, falls in HealTouching, and is shown in the bar and
        /// in logs.
        /// </summary>
        public int tankHp;
        /// <summary>
        /// A value of zero or less means the tank is not initialised yet. Start and EnsureTank fill
        /// it from the item's tier.
        /// </summary>
        public int tankMax;
        float _diagTimer;
        float _batSync;
        /// <summary>
        /// Set once SyncBattery has disabled the ItemDroneBattery components. Together with
        /// _chargePathHardOff it allows SyncBattery's early return.
        /// </summary>
        bool _drainsDisabled;
        bool _chargePathHardOff;     // driver methods stubbed/off — never run again
        /// <summary>
        /// Set after the battery's visual-logic reference has been dropped, so that step runs only
        /// once.
        /// </summary>
        bool _batteryVisualsHardOff;
        bool _followLatch;
        bool _ignoredPlayerCols;
        float _tooCloseT;
        /// <summary>
        /// True after an explicit off through ApplyToggleIntent. While set, IsActivated reports off
        /// even if game signals are on, until a later on-intent or FixedUpdate sees a live game
        /// signal.
        /// </summary>
        bool _userOff;
        /// <summary>
        /// Activation latch returned by IsActivated. Any live toggle or drone signal sets it, and
        /// it survives brief signal drops.
        /// </summary>
        bool _flyWanted;
        /// <summary>
        /// Fixed time accumulated while every game signal is quiet and the latch is still held. Any
        /// live signal resets it.
        /// </summary>
        float _offHold;
        /// <summary>
        /// Re-entrancy guard. It is true while ApplyToggleIntent writes the toggle and drone
        /// itself, so the game hooks return at once during those writes.
        /// </summary>
        bool _ignoreToggleHook;
        bool _prevToggleForFly;
        bool _prevToggleOn;

        ItemBattery _battery;
        ItemAttributes _attrs;
        float _pulse;
        float _idTimer;
        ItemDrone _drone;
        ItemToggle _toggle;
        float _sipTimer;
        /// <summary>
        /// Static pack list shared by all instances and refreshed at most every 1.2 unscaled
        /// seconds. This avoids a scene-wide FindObjectsOfType on every frame.
        /// </summary>
        static ItemHealthPack[] _sipPackCache;
        static float _sipPackCacheAt;
        /// <summary>
        /// Static, so a miss is logged at most every 2 seconds across all drones combined.
        /// </summary>
        static float _lastSipMissLog;
        Vector3 _idlePos;
        bool _idleSet;
        float _stuckT;
        Vector3 _lastStuckPos;
        float _lastCatchupLog;
        bool _loggedFly;
        internal float promptUntil;
        float _hudLinger;   // keeps TANK HUD after aim/egg close
        /// <summary>
        /// Resolved once by name. If lookup fails it stays null, and IsInPlayerInventory then
        /// always returns false.
        /// </summary>
        static Type _itemEquippableType;
        static bool _itemEquippableTypeResolved;
        // physics caches so FixedUpdate doesn't GetComponent every frame
        int _physId;                           // GetInstanceID of the PhysGrabObject we registered
        /// <summary>
        /// Cached PhysGrabObject with its rigidbody. CachedPhysGrab re-resolves when the cached
        /// object reads as null.
        /// </summary>
        PhysGrabObject _cachedPgo;
        Rigidbody _cachedRb;
        int _ignoredPlayerId;
        Collider[] _myColsCache;
        /// <summary>
        /// Starts far in the past, so neither the 2 s latch-release guard nor the 0.55 s off-bounce
        /// guard holds back anything before the first switch-on.
        /// </summary>
        float _armedAt = -999f;
        /// <summary>
        /// Stays 999 until the first tether step records a distance.
        /// </summary>
        float _lastPlayerDist = 999f;

        /// <summary>
        /// Static set of PhysGrabObject instance IDs for enabled runtimes. Awake, OnEnable and
        /// Start may each add the same ID; the set keeps a single entry, and OnDisable or OnDestroy
        /// removes it.
        /// </summary>
        internal static readonly HashSet<int> LivePhysIds = new HashSet<int>();

        internal float LastPlayerDist
        {
            get { return _lastPlayerDist; }
        }

        /// <summary>
        /// Tank fill from 0 to 1; for example 30/120 gives 0.25. A tank with no maximum reports 1.
        /// </summary>
        internal float Fill01
        {
            get
            {
                if (tankMax > 0) return Mathf.Clamp01((float)tankHp / tankMax);
                return 1f;
            }
        }

        void Awake()
        {
            // Scene may unload under an in-flight RPC — stray stubs at world origin crash vanilla scene anims
            if (transform.position.y < -500f)
            {
                // Objects spawned far below the world are disabled before they bind or register.
                // Start then returns at once because enabled is false.
                enabled = false;
                return;
            }
            // Takes the pending item and clears the slot, so the next spawned drone does not
            // inherit it.
            if (PendingBind != null) { boundItem = PendingBind; PendingBind = null; }
            _drone = GetComponent<ItemDrone>();
            _toggle = GetComponent<ItemToggle>();
            // Registration happens before ApplyIdentity, so the physics ID set includes this drone
            // from its first frame.
            RegisterPhysId();
            ApplyIdentity();
        }

        /// <summary>
        /// Re-adds the ID after a disable/enable cycle, since OnDisable removes it.
        /// </summary>
        void OnEnable() { RegisterPhysId(); }
        void OnDisable() { if (_physId != 0) LivePhysIds.Remove(_physId); }
        void OnDestroy() { if (_physId != 0) LivePhysIds.Remove(_physId); }

        /// <summary>
        /// Uses the PhysGrabObject on this object or a parent. With none, nothing is cached and no
        /// ID is registered.
        /// </summary>
        void RegisterPhysId()
        {
            var pg = GetComponent<PhysGrabObject>() ?? GetComponentInParent<PhysGrabObject>();
            if (pg == null) return;
            _cachedPgo = pg;
            // Reading rb is guarded, so a failure leaves the cached rigidbody null instead of
            // aborting registration.
            try { _cachedRb = pg.rb; } catch (Exception) { _cachedRb = null; }
            _physId = pg.GetInstanceID();
            LivePhysIds.Add(_physId);
        }

        PhysGrabObject CachedPhysGrab()
        {
            // A destroyed Unity object compares equal to null, so a lost reference is looked up
            // again here.
            if (_cachedPgo == null)
            {
                _cachedPgo = GetComponent<PhysGrabObject>() ?? GetComponentInParent<PhysGrabObject>();
                if (_cachedPgo != null) { try { _cachedRb = _cachedPgo.rb; } catch (Exception) { _cachedRb = null; } }
            }
            return _cachedPgo;
        }

        void Start()
        {
            // Awake may already have disabled this stray instance; Start then stops before
            // touching tank or battery.
            if (!enabled) return;
            if (transform.position.y < -500f) { enabled = false; return; }   // stray in dying scene
            ApplyIdentity();
            RegisterPhysId();
            _battery = GetComponent<ItemBattery>();
            // The tier comes from the bound item, falling back to the attributes' item, and sets
            // the tank size.
            var tier = Plugin.GetTier(boundItem ?? (_attrs != null ? _attrs.item : null));
            // Only an unset tank is filled, to full. A positive tankMax present before Start is
            // kept with its tankHp.
            if (tankMax <= 0) { tankMax = tier.TankHp; tankHp = tankMax; }
            // HideVanillaCharge only calls SyncBattery, so SyncBattery runs twice here. If a
            // battery exists and the fill is unchanged, the second call takes the early return.
            HideVanillaCharge();
            SyncBattery();
            // Hands the object to ShopRegistry.StripForeignDroneLogic once per Start.
            StripForever();
        }

        void Update()
        {
            // Errors from the visual guard are swallowed so they cannot stop the rest of Update.
            try { BatteryVisualGuard.TickEvtavia(this); } catch (Exception) { }
            TickHudLinger();
            _idTimer += Time.deltaTime;
            // Identity is re-stamped every 0.4 s because other components can overwrite the item
            // name or icon.
            if (_idTimer > 0.4f) { _idTimer = 0f; ApplyIdentity(); }

            if (_drone == null) _drone = GetComponent<ItemDrone>();
            if (_toggle == null) _toggle = GetComponent<ItemToggle>();
            // The toggle is re-enabled every frame so the player can always switch the drone.
            if (_toggle != null) _toggle.disabled = false;
            bool activated = IsActivated();

            if (_drone != null)
            {
                // Stock targeting, magnet and tether line are forced off every frame.
                // itemActivated mirrors the latch, not the raw toggle.
                _drone.targetPlayers = false;
                _drone.magnetActive = false;
                _drone.itemActivated = activated;
                if (_drone.lineBetweenTwoPoints != null) _drone.lineBetweenTwoPoints.enabled = false;
            }

            // Sip nearby medkits into the tank.
            TrySipMedkits(true);

            // Repairs a tank left without a maximum, for example when Start never ran.
            EnsureTank();

            _batSync += Time.deltaTime;
            // Battery pinning runs at 4 Hz. SyncBattery itself skips most work when nothing
            // changed.
            if (_batSync >= 0.25f) { _batSync = 0f; SyncBattery(); }

            bool shelf = InShopHub() || IsOnShopShelf();
            bool master = EvtaviaNet.IsMaster();
            bool on = IsActivated();
            // Healing runs only outside the shop, on the master, while activated, and with HP left
            // in the tank. _pulse grows only while all four conditions hold.
            if (!shelf && master && on && tankHp > 0)
            {
                _pulse += Time.deltaTime;
                // One heal pass per HealInterval seconds. With an interval of 1.0, a drone active
                // for 3.5 s heals three times.
                if (_pulse >= Plugin.HealInterval.Value)
                {
                    _pulse = 0f;
                    HealTouching();
                }
            }

            if (!shelf && Plugin.EnableHealDiag != null && Plugin.EnableHealDiag.Value)
            {
                _diagTimer += Time.deltaTime;
                // Diagnostics log at most every 8 s and only when the config switch exists and is
                // on.
                if (_diagTimer >= 8f) { _diagTimer = 0f; LogHealDiag(shelf, master); }
            }
        }

        void TrySipMedkits(bool following)
        {
            // Sipping happens only on the master, while activated, and when the tank has room.
            if (!EvtaviaNet.IsMaster() || !IsActivated() || tankHp >= tankMax || tankMax - tankHp <= 0)
                return;

            _sipTimer += Time.deltaTime;
            // The timer resets only after a pack is chosen. Once 0.35 s have passed, every frame
            // rescans until a pack is sipped.
            if (_sipTimer < 0.35f) return;

            // The scan radius is the touch range plus a margin: 1.2 m when following, 0.4 m
            // otherwise. With TouchRange 1.5 and following true it is 2.7 m.
            float scan = Plugin.TouchRange.Value + (following ? 1.2f : 0.4f);
            ItemHealthPack best = null;
            int bestGive = 0;
            float bestDist = scan;
            bool bestHeld = false;
            // The wanted size and the counters below feed only the miss log.
            int wantedHeal = MedkitTable.BestPackForRoom(tankMax - tankHp);
            int bestSeenHeal = 0;
            int found = 0;
            int skippedInventory = 0;
            int packHeal0 = 0;

            if (_sipPackCache == null || Time.unscaledTime - _sipPackCacheAt > 1.2f)
            {
                _sipPackCache = UnityEngine.Object.FindObjectsOfType<ItemHealthPack>();
                _sipPackCacheAt = Time.unscaledTime;
            }
            var packs = _sipPackCache;
            if (packs == null) return;
            foreach (var pack in packs)
            {
                // Used packs are skipped, which also covers packs already sipped but still in the
                // cached array.
                if (pack == null || pack.used) continue;
                // Packs still for sale in the shop are never eaten.
                if (IsUnsoldShopPack(pack)) continue;
                found++;

                if (IsInPlayerInventory(pack)) { skippedInventory++; continue; }

                var pgo = pack.GetComponent<PhysGrabObject>() ?? pack.GetComponentInParent<PhysGrabObject>();
                bool held = pgo != null && pgo.grabbed;
                // A ground pack with a disabled mesh is treated as gone. A held pack counts
                // whatever its mesh state.
                if (!held && pack.mesh != null && !pack.mesh.enabled) continue;

                float d = Vector3.Distance(pack.transform.position, transform.position);
                if (d > scan) continue;

                // Packs that report no heal value are counted and skipped. bestSeenHeal tracks the
                // largest seen, whether or not it can be sipped.
                int heal = PackHeal(pack);
                if (heal <= 0) { packHeal0++; continue; }
                if (heal > bestSeenHeal) bestSeenHeal = heal;
                // MedkitTable decides if this pack size fits the tank's current room.
                if (!MedkitTable.CanSip(tankHp, tankMax, heal)) continue;

                // Prefers the largest heal and breaks ties by distance. A 25 HP pack at 1 m loses
                // to a 50 HP pack at 2 m, but beats another 25 HP pack at 1.5 m.
                bool better = best == null || heal > bestGive || (heal == bestGive && d < bestDist);
                if (better)
                {
                    bestGive = heal;
                    bestDist = d;
                    best = pack;
                    bestHeld = held;
                }
            }

            if (best == null)
            {
                if (Time.unscaledTime - _lastSipMissLog >= 2f)
                {
                    _lastSipMissLog = Time.unscaledTime;
                    Plugin.Log.LogDebug("EVTAVIA sip: want " + wantedHeal + " HP pack, none sippable in reach (room "
                        + (tankMax - tankHp) + ", bestSeen " + bestSeenHeal + ", found " + found
                        + ", skippedInventory " + skippedInventory + ", packHeal0 " + packHeal0 + ").");
                }
                return;
            }

            _sipTimer = 0f;
            // MedkitTable.Give decides the amount to add, which can differ from the pack size. A
            // result of zero sips nothing.
            int give = MedkitTable.Give(tankHp, tankMax, bestGive);
            if (give <= 0) return;
            // Refill caps at tankMax and then syncs the battery and visual pips.
            Refill(give);
            // The pack is marked used before it is consumed, so later scans of the cached array
            // skip it.
            best.used = true;
            string src = bestHeld ? "held" : "ground";
            Plugin.Log.LogInfo("EVTAVIA tank +" + give + " from " + src + " " + bestGive + " HP pack. now "
                + tankHp + "/" + tankMax);
            ConsumePack(best);
            // Other clients learn the new tank level only through this broadcast.
            EvtaviaNet.BroadcastTank(this);
        }

        /// <summary>
        /// Finds an ItemEquippable component by type name and reads its bool isEquipped field
        /// through reflection. A missing type, component or field, or any exception, gives false.
        /// </summary>
        static bool IsInPlayerInventory(ItemHealthPack pack)
        {
            try
            {
                if (!_itemEquippableTypeResolved)
                {
                    _itemEquippableTypeResolved = true;
                    // Harmony's AccessTools searches loaded assemblies first; Type.GetType is the
                    // fallback. The result, even null, is cached.
                    _itemEquippableType = AccessTools.TypeByName("ItemEquippable")
                        ?? Type.GetType("ItemEquippable");
                }
                var t = _itemEquippableType;
                if (t == null) return false;
                var eq = pack.GetComponent(t) ?? pack.GetComponentInParent(t);
                if (eq == null) return false;
                var isEquipped = t.GetField("isEquipped",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (isEquipped != null && isEquipped.FieldType == typeof(bool) && (bool)isEquipped.GetValue(eq))
                    return true;
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Heal size resolution order: healAmount if positive, then the first positive of the
        /// reflected fields amount, heal, hp and healAmount, then name keywords. Anything unmatched
        /// counts as 25.
        /// </summary>
        static int PackHeal(ItemHealthPack pack)
        {
            if (pack == null) return 0;
            if (pack.healAmount > 0) return pack.healAmount;
            try
            {
                var pt = pack.GetType();
                foreach (var fieldName in new[] { "amount", "heal", "hp", "healAmount" })
                {
                    var f = pt.GetField(fieldName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                    if (f == null) continue;
                    object raw = f.GetValue(pack);
                    if (raw == null) continue;
                    int v;
                    // A value that will not convert to int skips that field instead of failing the
                    // whole lookup.
                    try { v = Convert.ToInt32(raw); }
                    catch { continue; }
                    if (v > 0) return v;
                }
            }
            catch (Exception) { }
            var attrs = pack.GetComponent<ItemAttributes>() ?? pack.GetComponentInChildren<ItemAttributes>();
            // Uses the item name, else the object name, upper-cased, so the keyword checks ignore
            // case.
            string n = ((attrs != null ? attrs.itemName : null) ?? pack.name ?? "").ToUpperInvariant();
            // Checks run from large to small, so "MEDIUM HEALTH PACK" gives 50 and "HEALTH PACK
            // 100" gives 100.
            if (n.Contains("LARGE") || n.Contains("100")) return 100;
            if (n.Contains("MEDIUM") || n.Contains("50")) return 50;
            if (n.Contains("SMALL") || n.Contains("HEALTH PACK") || n.Contains("HEALTHPACK") || n.Contains("25"))
                return 25;
            return 25;
        }

        /// <summary>
        /// Any ItemVolume in the parent chain counts as sitting on a shelf. Heals are then blocked.
        /// </summary>
        bool IsOnShopShelf()
        {
            try
            {
                return GetComponentInParent<ItemVolume>() != null;
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// SemiFunc.RunIsShop failures read as not in the shop.
        /// </summary>
        static bool InShopHub()
        {
            try { return SemiFunc.RunIsShop(); } catch (Exception) { }
            return false;
        }

        /// <summary>
        /// A pack inside an ItemVolume counts as unsold only while the run is the shop. Elsewhere
        /// it can be sipped.
        /// </summary>
        static bool IsUnsoldShopPack(ItemHealthPack pack)
        {
            try
            {
                if (!SemiFunc.RunIsShop()) return false;
            }
            catch (Exception) { return false; }
            return pack.GetComponentInParent<ItemVolume>() != null;
        }

        /// <summary>
        /// Plays the pack's particles, then hides its mesh and every collider, inactive ones
        /// included, at once so it stops interacting before removal.
        /// </summary>
        static void ConsumePack(ItemHealthPack pack)
        {
            if (pack == null) return;
            try
            {
                foreach (var ps in pack.particles) { if (ps != null) ps.Play(); }
            }
            catch (Exception) { }
            // Hide the renderer only; never touch shared materials.
            var mr = pack.mesh;
            if (mr != null) mr.enabled = false;
            foreach (var col in pack.GetComponentsInChildren<Collider>(true))
            {
                if (col != null) col.enabled = false;
            }
            // Destroy only this instance; networked packs go through PhotonNetwork.Destroy
            if (pack.GetComponent<PhotonView>() != null && PhotonNetwork.IsMasterClient)
                PhotonNetwork.Destroy(pack.gameObject);
            else
                UnityEngine.Object.Destroy(pack.gameObject, 0.15f);
        }

        /// <summary>
        /// Runs from Awake, Start and every 0.4 s in Update, so every write here must be safe to
        /// repeat.
        /// </summary>
        internal void ApplyIdentity()
        {
            // Attributes are looked up once and cached. Without any, nothing is stamped.
            if (_attrs == null) _attrs = GetComponent<ItemAttributes>() ?? GetComponentInChildren<ItemAttributes>();
            if (_attrs == null) return;
            // If nothing was bound on spawn, adopt the attributes' item, but only when it is a
            // EVTAVIA item.
            if (boundItem == null && _attrs.item != null && Plugin.IsEvtaviaItem(_attrs.item))
                boundItem = _attrs.item;
            if (boundItem == null) return;

            // ItemEquippable/PromptNew often cache ItemAttributes on Start — must stamp every instance
            foreach (var attrs in GetComponentsInChildren<ItemAttributes>(true))
            {
                if (attrs == null) continue;
                attrs.item = boundItem;
                attrs.itemName = boundItem.itemName;
            }
            // The object name follows the bound item so lookups by name see the EVTAVIA identity.
            gameObject.name = boundItem.name;

            if (_drone == null) _drone = GetComponent<ItemDrone>();
            if (_drone != null)
            {
                _drone.targetPlayers = false;
                _drone.magnetActive = false;
                _drone.droneIcon = EvtaviaIcon.Texture;
            }

            // The root attributes are also in the loop above. They end with the label from
            // ItemNamePatch instead of the plain name, plus the icon.
            string label = ItemNamePatch.Label(this);
            _attrs.item = boundItem;
            _attrs.itemName = label;
            _attrs.promptName = label;
            _attrs.icon = EvtaviaIcon.Sprite;
            _attrs.hasIcon = true;
        }

        /// <summary>
        /// Rewrites already-built TextMeshPro texts, found by type name and their reflected text
        /// property. Only texts mentioning one of the stock keywords change: a MODE text becomes
        /// the held-heal hint, others become the item name, keeping an "[E]" suffix.
        /// </summary>
        void RelabelUi()
        {
            if (boundItem == null) return;
            string n = boundItem.itemName;
            // Catches already-built UI
            foreach (Component c in GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                string tn = c.GetType().Name;
                if (tn.IndexOf("TextMeshPro", StringComparison.OrdinalIgnoreCase) < 0
                    && tn != "TMP_Text") continue;
                var prop = AccessTools.Property(c.GetType(), "text");
                if (prop == null) continue;
                string s = prop.GetValue(c) as string;
                if (string.IsNullOrEmpty(s)) continue;
                // Skip text that already shows EVTAVIA, so relabelling is idempotent.
                if (s.IndexOf("EVTAVIA", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (s.IndexOf("DRONE", StringComparison.OrdinalIgnoreCase) < 0
                    && s.IndexOf("MODE", StringComparison.OrdinalIgnoreCase) < 0
                    && s.IndexOf("RECHARGE", StringComparison.OrdinalIgnoreCase) < 0
                    && s.IndexOf("ZERO", StringComparison.OrdinalIgnoreCase) < 0
                    && s.IndexOf("FEATHER", StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (s.IndexOf("MODE", StringComparison.OrdinalIgnoreCase) >= 0)
                    prop.SetValue(c, "HEAL WHEN HELD");
                else
                    prop.SetValue(c, s.IndexOf("[E]", StringComparison.OrdinalIgnoreCase) >= 0 ? n + " [E]" : n);
            }
        }

        void FixedUpdate()
        {
            // Cached lookups — never call GetComponent* per-frame in FixedUpdate
            if (_drone == null) _drone = GetComponent<ItemDrone>();
            if (_toggle == null) _toggle = GetComponent<ItemToggle>();

            // Hard physics lock — PhysGrabObject.FixedUpdate runs BEFORE our FixedUpdate,
            // so we can re-arm levitation in OverrideZeroGravity / OverrideTorqueStrength after it.
            var pgo = CachedPhysGrab();
            if (pgo != null)
            {
                // The grab-disable timer is cleared every step so the drone can always be grabbed.
                pgo.grabDisableTimer = 0f;
                // While someone holds the drone, flight and tether are skipped. The idle flag is
                // cleared so the idle spot is chosen again later.
                if (pgo.grabbed) { _idleSet = false; return; }
            }
            // Fly latch: arm when user wants flight; sticky until real key-off or deactivate.
            bool gameState = (_toggle != null && _toggle.toggleState)
                || (_drone != null && _drone.itemActivated);
            // Any live game signal re-arms the latch and cancels an explicit off.
            if (gameState) { _flyWanted = true; _offHold = 0f; _userOff = false; }
            else if (_flyWanted && !_userOff)
            {
                // Bounce guard: keep latch alive right after E-on / button-on (toggle+drone can go off together).
                _offHold += Time.fixedDeltaTime;
                // Release needs 2 s since the last arm and over 1 s of continuous quiet. Armed at
                // t=10 with signals gone from t=10.5, the latch holds until just after t=12.
                if (Time.time - _armedAt > 2f && _offHold > 1.0f)
                {
                    _flyWanted = false;
                    Plugin.Log.LogInfo("EVTAVIA flight latch released (signals quiet 1s)");
                }
            }
            // Latch state after IsActivated's own arming. This drives both the drone flags and the
            // flight below.
            bool active = IsActivated();
            if (active && !_loggedFly) { _loggedFly = true; Plugin.Log.LogInfo("EVTAVIA flight armed (E/toggle/state) - PhysGrab orbit active."); }
            if (!active && _loggedFly) { _loggedFly = false; Plugin.Log.LogInfo("EVTAVIA flight off userOff=" + _userOff + " flyWanted=" + _flyWanted + " toggle=" + (_toggle != null && _toggle.toggleState) + " droneAct=" + (_drone != null && _drone.itemActivated)); }
            if (active)
            {
                // Never hand control back to stock drone logic; just re-assert flags here.
                if (_drone != null)
                {
                    _drone.itemActivated = true;
                    _drone.targetPlayers = false;
                    _drone.magnetActive = false;
                    // An active drone left in Idle is pushed into ZeroGravity. Errors from
                    // StateSet are ignored.
                    if (_drone.currentState == ItemDrone.State.Idle)
                    {
                        try { _drone.StateSet(ItemDrone.State.ZeroGravity); } catch (Exception) { }
                    }
                }
            }
            else if (_drone != null)
            {
                _drone.itemActivated = false;
                _drone.magnetActive = false;
                _drone.targetPlayers = false;
            }

            // Only the master moves the drone; other clients leave the physics alone.
            if (!active || !EvtaviaNet.IsMaster()) return;

            // Rigidbody lookup order: the PhysGrabObject's, then the drone's, then any on this
            // object or its children.
            Rigidbody rb = null;
            if (pgo != null && pgo.rb != null) rb = pgo.rb;
            if (rb == null && _drone != null) rb = _drone.rb;
            if (rb == null) { rb = GetComponent<Rigidbody>() ?? GetComponentInChildren<Rigidbody>(); }
            if (rb == null) return;

            // PhysGrabObject.FixedUpdate already ran this tick, so re-arm zero gravity for this step.
            if (pgo != null)
            {
                // The 0.35 s zero-gravity and zero-torque overrides are renewed every step, so
                // they hold while flight is active.
                try { pgo.OverrideZeroGravity(0.35f); } catch (Exception) {}
                // Kill grip's torque leash only
                try { pgo.OverrideTorqueStrength(0f, 0.35f); } catch (Exception) {}
                // A kinematic body would ignore the velocity steering below, so kinematic mode is
                // cleared on both the grab object and the rigidbody.
                if (pgo.isKinematic || rb.isKinematic)
                {
                    try { pgo.OverrideKinematic(0f); } catch (Exception) {}
                    rb.isKinematic = false;
                }
            }
            else if (rb.isKinematic) { rb.isKinematic = false; }
            rb.useGravity = false;

            // ---- tether: gentle anchor, snap when far away or cramped ----
            PlayerAvatar p = null; float best = 50f;
            var all = SemiFunc.PlayerGetAll();
            if (all != null)
            {
                for (int i = 0; i < all.Count; i++)
                {
                    var pl = all[i];
                    if (pl == null || pl.deadSet) continue;
                    float d = Vector3.Distance(rb.position, pl.transform.position);
                    if (d < best) { best = d; p = pl; }
                }
            }
            if (p == null) return;
            Transform pt = p.transform;
            var target = OrbitAnchor(p);
            float feetY = target.y - 2f;
            // The mask ~4 leaves out only layer 2, Unity's Ignore Raycast layer. A hit on the
            // drone's own hierarchy keeps the default floor of two metres below the anchor.
            if (Physics.Raycast(rb.position + Vector3.up * 0.2f, Vector3.down, out var feetHit, 8f, ~4, QueryTriggerInteraction.Ignore))
            {
                if (feetHit.transform == null || !feetHit.transform.IsChildOf(transform))
                    feetY = feetHit.point.y;
            }
            // With no hit within 6 m above the drone, the ceiling is taken as 6 m above the floor.
            float ceilingY = feetY + 6f;
            if (Physics.Raycast(rb.position, Vector3.up, out var topHit, 6f, ~4, QueryTriggerInteraction.Ignore))
            {
                if (topHit.transform == null || !topHit.transform.IsChildOf(transform))
                    ceilingY = topHit.point.y;
            }
            // Height is player + 1.15 m, kept at least 0.9 m above the floor and 0.5 m below the
            // ceiling. A player at y=0 under a ceiling at 1.5 gets 1.0.
            target.y = Mathf.Clamp(pt.position.y + 1.15f, feetY + 0.9f, ceilingY - 0.5f);

            Vector3 error = target - rb.position;
            float dist = Vector3.Distance(rb.position, pt.position);
            // Over 5.5 m from the player or from the target counts as lost, and the drone
            // teleports instead of flying.
            bool airDrop = dist > 5.5f || error.magnitude > 5.5f;
            // Stuck low: near the player, below their height, needing to rise over 0.6 m, and
            // almost still.
            bool cramped = best < 4f && rb.position.y < pt.position.y + 0.35f && error.y > 0.6f && rb.velocity.magnitude < 0.15f;

            if (airDrop || cramped)
            {
                // The tiny up term keeps LookRotation from getting a zero vector when target and
                // player coincide.
                var rot = Quaternion.LookRotation((pt.position - target).normalized + Vector3.up * 0.001f, Vector3.up);
                if (pgo != null)
                {
                    // Teleport through the grab object so the move follows its own path. On
                    // failure PlaceSynced writes the rigidbody directly.
                    try { pgo.Teleport(target, rot); }
                    catch (Exception) { PlaceSynced(rb, target, rot); }
                }
                else PlaceSynced(rb, target, rot);
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                _stuckT = 0f;
                _lastPlayerDist = Vector3.Distance(target, pt.position);
                if (airDrop && Time.time - _lastCatchupLog > 0.5f)
                {
                    _lastCatchupLog = Time.time;
                    Plugin.Log.LogInfo("EVTAVIA catch-up snap dist=" + dist.ToString("F1"));
                }
                return;
            }

            // Player collisions are switched off only after any snap, so the drone can hover close
            // without pushing its player.
            IgnorePlayerCollisions(p);

            // Keep off your face/head — bias target outward when too close to the player spine
            Vector3 toMe = rb.position - pt.position;
            toMe.y = 0f;
            float horiz = toMe.magnitude;
            // Inside 2.4 m horizontally the error is pushed outward and up. At 1.0 m the push is
            // (2.6 - 1.0) * 4.5 = 7.2 along the away direction.
            if (horiz < 2.4f)
            {
                // When the drone sits almost exactly over the player, it is pushed out behind
                // them.
                Vector3 away = toMe.sqrMagnitude > 0.01f ? toMe.normalized : -pt.forward;
                error += away * ((2.6f - horiz) * 4.5f) + Vector3.up * 0.6f;
            }
            // Small errors are cut to a quarter to damp jitter. An error of 0.4 becomes 0.1 and
            // asks for 0.26 m/s.
            if (error.magnitude < 0.45f) error *= 0.25f;

            // Desired speed is 2.6 times the error, capped at 3.8 m/s. Velocity moves 28% toward
            // it each step and spin is damped 60%.
            Vector3 desired = Vector3.ClampMagnitude(error * 2.6f, 3.8f);
            rb.velocity = Vector3.Lerp(rb.velocity, desired, 0.28f);
            rb.useGravity = false;
            rb.angularVelocity = Vector3.Lerp(rb.angularVelocity, Vector3.zero, 0.6f);
            if (pgo != null)
            {
                // The damped velocities are also written into the PhysGrabObject's own velocity
                // fields.
                pgo.rbVelocity = rb.velocity;
                pgo.rbAngularVelocity = rb.angularVelocity;
            }

            // Face the player (yaw only)
            Vector3 look = pt.position - rb.position;
            look.y = 0f;
            // Skips turning when the player is almost straight above or below, where the
            // horizontal direction is undefined.
            if (look.sqrMagnitude > 0.05f)
            {
                var lookRot = Quaternion.LookRotation(look.normalized, Vector3.up);
                rb.MoveRotation(Quaternion.Slerp(rb.rotation, lookRot, 0.15f));
            }

            dist = Vector3.Distance(rb.position, pt.position);
            _lastPlayerDist = dist;
            // A second catch-up check after steering, this time placing through PlaceSynced.
            if (dist > 5.5f)
            {
                var rot = Quaternion.LookRotation((pt.position - target).normalized + Vector3.up * 0.001f, Vector3.up);
                PlaceSynced(rb, target, rot);
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                _lastPlayerDist = Vector3.Distance(target, pt.position);
                if (Time.time - _lastCatchupLog > 0.5f)
                {
                    _lastCatchupLog = Time.time;
                    Plugin.Log.LogInfo("EVTAVIA catch-up snap dist=" + dist.ToString("F1"));
                }
                return;
            }
            // When nearly still and overlapping a solid non-player collider within 0.35 m, the
            // drone is moved to a free spot.
            if (rb.velocity.magnitude < 0.08f && Occupied(rb.position, 0.35f))
            {
                UnstuckNearPlayer(rb, p);
            }
        }

        bool Occupied(Vector3 pos, float radius)
        {
            // Ignores triggers, the drone's own colliders and any collider on a player. Any other
            // hit counts as occupied.
            var cols = Physics.OverlapSphere(pos, radius, ~4, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < cols.Length; i++)
            {
                var c = cols[i];
                if (c == null || c.transform == transform || c.transform.IsChildOf(transform)) continue;
                if (c.GetComponentInParent<PlayerAvatar>() != null) continue;
                if (c.isTrigger) continue;
                return true;
            }
            return false;
        }

        // Anchor point at head height behind the player, opposite the local camera's view when available.
        static Vector3 OrbitAnchor(PlayerAvatar player)
        {
            var pt = player.transform;
            // For a player at the origin facing +z, the anchor is (0, 1.15, -2.8). For the local
            // player the camera's view direction replaces the body's facing.
            Vector3 forward = -pt.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.back;
            forward.Normalize();
            try
            {
                if (player.isLocal && Camera.main != null)
                {
                    Vector3 cf = -Camera.main.transform.forward;
                    cf.y = 0f;
                    if (cf.sqrMagnitude > 0.01f) forward = cf.normalized;
                }
            }
            catch (Exception) { }
            return pt.position + forward * 2.8f + Vector3.up * 1.15f;
        }

        void PlaceSynced(Rigidbody rb, Vector3 pos, Quaternion rot)
        {
            // Teleports through the grab object when possible. Otherwise it sets the rigidbody
            // pose directly and clears its velocities.
            var pgo = CachedPhysGrab();
            if (pgo != null)
            {
                try { pgo.Teleport(pos, rot); return; }
                catch (Exception) { /* fall through */ }
            }
            if (rb != null)
            {
                rb.position = pos;
                rb.rotation = rot;
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }
        }

        void UnstuckNearPlayer(Rigidbody rb, PlayerAvatar player)
        {
            // Tries the orbit anchor first, then six fixed slots behind the player's body facing,
            // at 2.5 to 2.8 m back and 1.15 to 1.6 m up. It takes the first free one, and each
            // choice becomes the new idle and stuck position.
            _stuckT = 0f;
            Vector3 head = OrbitAnchor(player);
            if (!Occupied(head, 0.32f)) { PlaceSynced(rb, head, rb.rotation); rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; _idlePos = head; _idleSet = true; _lastStuckPos = head; return; }
            Vector3 pp = player.transform.position;
            var pl = player.transform;
            // Try free slots behind the player
            Vector3[] slots = {
                -pl.forward * 2.8f + Vector3.up * 1.15f,
                -pl.forward * 2.6f + Vector3.up * 1.30f,
                -pl.forward * 2.7f + pl.right * 0.6f + Vector3.up * 1.2f,
                -pl.forward * 2.7f - pl.right * 0.6f + Vector3.up * 1.2f,
                -pl.forward * 2.5f + Vector3.up * 1.5f,
                -pl.forward * 2.8f + Vector3.up * 1.6f
            };
            for (int i = 0; i < slots.Length; i++)
            {
                Vector3 slot = pp + slots[i];
                if (!Occupied(slot, 0.32f)) { PlaceSynced(rb, slot, rb.rotation); rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; _idlePos = slot; _idleSet = true; _lastStuckPos = slot; return; }
            }
            // With every spot blocked it still moves to the first slot's position, even if
            // occupied.
            Vector3 fallback = pp - pl.forward * 2.8f + Vector3.up * 1.15f;
            PlaceSynced(rb, fallback, rb.rotation);
            rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero;
            _idlePos = fallback;
            _idleSet = true;
            _lastStuckPos = fallback;
        }

        void StripForever()
        {
            // Delegates to ShopRegistry, called once from Start.
            ShopRegistry.StripForeignDroneLogic(gameObject);
        }

        void EnsureTank()
        {
            // Returns once a maximum exists and tankHp is not negative, so an empty tank at 0
            // stays empty.
            if (tankMax > 0 && tankHp >= 0) return;
            var tier = Plugin.GetTier(boundItem ?? (_attrs != null ? _attrs.item : null));
            // The maximum is at least 1, so Fill01 never divides by zero. A zero or negative
            // tankHp becomes full; a positive one is kept.
            tankMax = Mathf.Max(1, tier.TankHp);
            if (tankHp <= 0) tankHp = tankMax;
            Plugin.Log.LogInfo("EVTAVIA EnsureTank " + tankHp + "/" + tankMax);
        }

        void LogHealDiag(bool shelf, bool master)
        {
            // Logs one debug line with latch, tank and player state, skipped on a shelf or in the
            // shop.
            if (shelf) return;
            try
            {
                // skip diagnostics in the shop
                bool runShop = false;
                try { runShop = SemiFunc.RunIsShop(); } catch (Exception) { }
                if (runShop) return;

                var players = SemiFunc.PlayerGetAll();
                int n = players != null ? players.Count : 0;
                float bestD = 999f;
                int curHp = -1, maxHp = -1;
                bool can = false;
                float showInfo = -1f;
                PlayerAvatar local = null;
                if (players != null)
                {
                    for (int i = 0; i < players.Count; i++)
                    {
                        var pl = players[i];
                        if (pl == null) continue;
                        if (pl.isLocal) local = pl;
                        float d = Vector3.Distance(pl.transform.position, transform.position);
                        if (d < bestD) bestD = d;
                        // In multiplayer only the local player's heal check and health are
                        // recorded. With a single player, that player counts whoever they are.
                        if (!pl.isLocal && n != 1) continue;
                        can = CanHealPlayer(pl);
                        if (pl.playerHealth != null)
                        {
                            curHp = ReadHealth(pl.playerHealth);
                            maxHp = ReadMaxHealth(pl.playerHealth);
                        }
                    }
                }
                var att = _attrs ?? GetComponent<ItemAttributes>() ?? GetComponentInChildren<ItemAttributes>();
                if (att != null) showInfo = att.showInfoTimer;
                bool runShopDiag = false;
                try { runShopDiag = SemiFunc.RunIsShop(); } catch (Exception) { }
                Plugin.Log.LogDebug("EVTAVIA heal-diag shelf=" + shelf + " runShop=" + runShopDiag + " master=" + master + " active=" + IsActivated()
                    + " userOff=" + _userOff + " flyWanted=" + _flyWanted
                    + " toggle=" + (_toggle != null && _toggle.toggleState) + " droneAct=" + (_drone != null && _drone.itemActivated)
                    + " tank=" + tankHp + "/" + tankMax + " players=" + n + " dist=" + bestD.ToString("0.00")
                    + " can=" + can + " hp=" + curHp + "/" + maxHp + " showInfo=" + showInfo.ToString("0.00")
                    + " local=" + (local != null));
            }
            catch (Exception e) { Plugin.Log.LogWarning("EVTAVIA heal-diag fail: " + e.Message); }
        }

        /// <summary>
        /// Gives -1 for a missing component or a failed read. HealTouching then skips that player,
        /// since a max of -1 fails its check.
        /// </summary>
        static int ReadHealth(PlayerHealth ph)
        {
            if (ph == null) return -1;
            try { return ph.health; } catch (Exception) { return -1; }
        }

        static int ReadMaxHealth(PlayerHealth ph)
        {
            if (ph == null) return -1;
            try { return ph.maxHealth; } catch (Exception) { return -1; }
        }

        /// <summary>
        /// Heals, in list order, each living player who is grabbing this drone and is missing
        /// health. It stops once the tank is empty.
        /// </summary>
        void HealTouching()
        {
            if (InShopHub() || IsOnShopShelf()) return;
            if (!IsActivated()) return;
            // fall back to the local player when the player list is empty
            var all = SemiFunc.PlayerGetAll();
            // With an empty or missing player list, it falls back to PlayerAvatar.instance alone.
            if (all == null || all.Count == 0)
            {
                PlayerAvatar solo = null;
                try { solo = PlayerAvatar.instance; } catch (Exception) { }
                if (solo == null) return;
                all = new List<PlayerAvatar> { solo };
            }
            for (int i = 0; i < all.Count; i++)
            {
                var pl = all[i];
                if (pl == null || pl.deadSet || pl.playerHealth == null) continue;
                if (!CanHealPlayer(pl)) continue;
                PlayerHealth ph = pl.playerHealth;
                int hp = ReadHealth(ph);
                int mx = ReadMaxHealth(ph);
                // Skips players at full health or with unreadable health.
                if (mx <= 0 || hp >= mx) continue;

                // Use the real Heal() so popups and other players' HP work.
                int give = Plugin.HealAmount.Value;
                int need = mx - hp;
                // Heal is the smallest of the configured amount, the player's missing HP and the
                // tank. Config 10, player at 95/100 and tank 3 gives 3.
                int amount = Mathf.Min(give, need, tankHp);
                if (amount <= 0) continue;

                bool vfx = Plugin.PlayVanillaHealEffect != null && Plugin.PlayVanillaHealEffect.Value;
                try
                {
                    // The local player uses Heal and others use HealOther. If that throws, Heal is
                    // tried once more with the same amount.
                    if (pl.isLocal) ph.Heal(amount, vfx);
                    else ph.HealOther(amount, vfx);
                }
                catch (Exception)
                {
                    ph.Heal(amount, vfx);
                }
                // Each player's heal is paid from the tank, then synced, broadcast and shown on
                // the visual before the next player.
                tankHp = Mathf.Max(0, tankHp - amount);
                SyncBattery();
                EvtaviaNet.BroadcastTank(this);
                var vis = GetComponent<EvtaviaVisual>() ?? GetComponentInChildren<EvtaviaVisual>();
                if (vis != null) { vis.NotifyHeal(); vis.RefreshPips(); }
                Plugin.Log.LogDebug("EVTAVIA heal +" + amount + " tank " + tankHp + "/" + tankMax + " hp " + hp + "->" + (hp + amount));
                if (tankHp <= 0) break;
            }
        }

        /// <summary>
        /// Healing needs the player to be holding this drone. Closeness alone is not enough.
        /// </summary>
        bool CanHealPlayer(PlayerAvatar player)
        {
            if (player == null) return false;
            return IsGrabbingThis(player); // only while held; non-grabbers = zero heal
        }

        /// <summary>
        /// Checks the grab object's own grabbing list first. It then checks the player's
        /// PhysGrabbers, falling back to the static PhysGrabber.instance when the player has none.
        /// </summary>
        bool IsGrabbingThis(PlayerAvatar player)
        {
            var pgo = CachedPhysGrab();
            if (pgo != null && pgo.playerGrabbing != null)
            {
                for (int i = 0; i < pgo.playerGrabbing.Count; i++)
                {
                    var gr = pgo.playerGrabbing[i];
                    if (gr == null) continue;
                    if (gr.playerAvatar == player) return true;
                }
            }
            var rb = GetComponent<Rigidbody>() ?? GetComponentInChildren<Rigidbody>();
            var grabbers = player.GetComponentsInChildren<PhysGrabber>(true);
            if ((grabbers == null || grabbers.Length == 0) && PhysGrabber.instance != null)
                grabbers = new[] { PhysGrabber.instance };
            if (grabbers == null) return false;
            for (int i = 0; i < grabbers.Length; i++)
            {
                var gr = grabbers[i];
                if (gr == null || !gr.grabbed) continue;
                // Grabbers with no avatar set are still checked. Ones tied to another avatar are
                // skipped.
                if (gr.playerAvatar != null && gr.playerAvatar != player) continue;
                if (pgo != null && gr.grabbedPhysGrabObject == pgo) return true;
                if (gr.grabbedObject != null)
                {
                    if (gr.grabbedObject == rb) return true;
                    var t = gr.grabbedObject.transform;
                    // A match on the grabbed transform counts in either direction: the drone
                    // inside the grabbed object, or the grabbed object inside the drone.
                    if (t == transform || t.IsChildOf(transform) || transform.IsChildOf(t)) return true;
                }
            }
            return false;
        }

        bool HandTouches(PlayerAvatar player)
        {
            // Same grab matching as IsGrabbingThis. It also counts any of the player's grabbers
            // whose grab point is within 0.42 m, even when not grabbing.
            var grabbers = player.GetComponentsInChildren<PhysGrabber>(true);
            if ((grabbers == null || grabbers.Length == 0) && PhysGrabber.instance != null)
                grabbers = new[] { PhysGrabber.instance };
            if (grabbers == null) return false;
            var pgo = CachedPhysGrab();
            var rb = GetComponent<Rigidbody>() ?? GetComponentInChildren<Rigidbody>();
            foreach (var g in grabbers)
            {
                if (g == null) continue;
                // Only count grabbers that belong to this player
                if (g.playerAvatar != null && g.playerAvatar != player) continue;
                if (g.grabbed)
                {
                    if (pgo != null && g.grabbedPhysGrabObject == pgo) return true;
                    if (g.grabbedObject != null)
                    {
                        if (g.grabbedObject == rb || g.grabbedObject.transform == transform || g.grabbedObject.transform.IsChildOf(transform))
                            return true;
                    }
                }
                // Hand close enough to the drone counts as touching
                Vector3 hand = g.physGrabPoint != null ? g.physGrabPoint.position : g.physGrabPointPosition;
                if (Vector3.Distance(hand, transform.position) <= 0.42f) return true;
            }
            return false;
        }

        public void Refill(int amount)
        {
            // Caps at tankMax: adding 40 to a 90/100 tank gives 100.
            tankHp = Mathf.Min(tankMax, tankHp + amount);
            SyncBattery();
        }

        /// <summary>
        /// Re-affirm zero-gravity on the attached PhysGrabObject after PhysGrabObject.FixedUpdate has run this tick.
        /// </summary>
        internal void ApplyFlightAfterPhys()
        {
            // Uses the same master and activation gates as FixedUpdate, and leaves a held drone
            // alone. Its zero-gravity override is shorter, at 0.25 s.
            if (!IsActivated() || !EvtaviaNet.IsMaster()) return;
            var pgo = CachedPhysGrab();
            if (pgo != null && pgo.grabbed) return; // user is holding it — let them drift
            var rb = (pgo != null) ? pgo.rb : null;
            // A found rigidbody refreshes the cache used elsewhere.
            if (rb != null) _cachedRb = rb;
            if (rb == null && _drone != null) rb = _drone.rb;
            if (rb == null) return;
            if (pgo != null) { try { pgo.OverrideZeroGravity(0.25f); } catch (Exception) { } }
            rb.useGravity = false;
            if (rb.isKinematic) rb.isKinematic = false;
        }

        internal bool IsActivated()
        {
            // Beyond reading state, it re-enables the toggle and arms the latch, so calling it has
            // side effects.
            if (_toggle == null) _toggle = GetComponent<ItemToggle>();
            if (_drone == null) _drone = GetComponent<ItemDrone>();
            if (_toggle != null) _toggle.disabled = false;
            bool toggleOn = (_toggle != null && _toggle.toggleState);
            bool droneOn = false;
            if (_drone != null)
            {
                // Any non-idle, non-disabled drone state counts as on.
                if (_drone.itemActivated) droneOn = true;
                else switch (_drone.currentState)
                {
                    case ItemDrone.State.Idle: case ItemDrone.State.Disabled: break;
                    default: droneOn = true; break;
                }
            }
            if (toggleOn || droneOn) { _flyWanted = true; _offHold = 0f; }
            // An explicit off wins over live signals.
            if (_userOff) _flyWanted = false;
            _prevToggleForFly = toggleOn;
            // Returns the latch, not the raw signals, so it stays true after they drop until
            // FixedUpdate releases it or the user switches off.
            return _flyWanted;
        }

        internal void OnButtonToggleFromGame()
        {
            // Returns at once while ApplyToggleIntent is writing the toggle and drone itself.
            if (_ignoreToggleHook) return;
            if (_drone == null) _drone = GetComponent<ItemDrone>();
            if (_toggle == null) _toggle = GetComponent<ItemToggle>();
            // Intent is taken from the drone after the game changed it: activated, or in any state
            // other than Idle or Disabled.
            bool on = (_drone != null && _drone.itemActivated);
            if (!on && _drone != null)
            {
                switch (_drone.currentState)
                {
                    case ItemDrone.State.Idle: case ItemDrone.State.Disabled: on = false; break;
                    default: on = true; break;
                }
            }
            ApplyToggleIntent(on, "ButtonToggle");
        }

        internal void OnItemToggleFromGame(bool on)
        {
            if (_ignoreToggleHook) return;
            ApplyToggleIntent(on, "ItemToggle");
        }

        void ApplyToggleIntent(bool on, string src)
        {
            if (_drone == null) _drone = GetComponent<ItemDrone>();
            if (_toggle == null) _toggle = GetComponent<ItemToggle>();
            // An off within 0.55 s of arming counts as a bounce. Armed at t=10.00, an off at 10.30
            // is undone and an off at 10.60 is applied.
            if (!on && _flyWanted && Time.time - _armedAt < 0.55f)
            {
                Plugin.Log.LogInfo("EVTAVIA E off IGNORED bounce (" + src + ") t=" + (Time.time - _armedAt).ToString("0.00"));
                // The guard stays set while the toggle and drone are forced back on, so hooks
                // fired by these writes are ignored. finally clears it.
                _ignoreToggleHook = true;
                try
                {
                    if (_toggle != null) { _toggle.disabled = false; _toggle.toggleState = true; }
                    if (_drone != null)
                    {
                        _drone.itemActivated = true;
                        try { if (_drone.currentState == ItemDrone.State.Idle) _drone.StateSet(ItemDrone.State.ZeroGravity); }
                        catch (Exception) { }
                    }
                }
                finally { _ignoreToggleHook = false; }
                // A bounced off leaves the latch armed and does not restart the arming time.
                _userOff = false; _flyWanted = true; _offHold = 0f;
                return;
            }

            // A real intent sets the latch, records an off as explicit, and restarts the bounce
            // window when switching on.
            _flyWanted = on;
            _userOff = !on;
            _offHold = 0f;
            _prevToggleForFly = on;
            if (on) _armedAt = Time.time;
            _ignoreToggleHook = true;
            try
            {
                if (_toggle != null) { _toggle.disabled = false; _toggle.toggleState = on; }
                if (_drone != null)
                {
                    _drone.itemActivated = on;
                    if (!on) { _drone.magnetActive = false; }
                    else
                    {
                        _drone.magnetActive = false;
                        try { if (_drone.currentState == ItemDrone.State.Idle) _drone.StateSet(ItemDrone.State.ZeroGravity); }
                        catch (Exception) { }
                    }
                }
            }
            finally { _ignoreToggleHook = false; }
            // Clearing the ignore record makes the next tether step call IgnoreCollision again for
            // the nearest player.
            if (!on) { _ignoredPlayerCols = false; _ignoredPlayerId = 0; }
            Plugin.Log.LogInfo(on ? ("EVTAVIA E on (" + src + ")") : ("EVTAVIA E off (" + src + ")"));
        }

        /// <summary>
        /// Turns off collisions between every non-trigger collider of the drone and of the player.
        /// It is skipped when this player was already handled. Switching to another player's ID
        /// runs the loop for them. Pairs handled earlier are left ignored.
        /// </summary>
        void IgnorePlayerCollisions(PlayerAvatar player)
        {
            if (player == null) return;
            int pid = player.GetInstanceID();
            if (_ignoredPlayerCols && _ignoredPlayerId == pid) return;
            // The drone's colliders, inactive ones included, are collected once and reused.
            if (_myColsCache == null || _myColsCache.Length == 0) _myColsCache = GetComponentsInChildren<Collider>(true);
            var myCols = _myColsCache;
            var pcols = player.GetComponentsInChildren<Collider>(true);
            if (myCols == null || pcols == null) return;
            for (int i = 0; i < myCols.Length; i++)
            {
                if (myCols[i] == null || myCols[i].isTrigger) continue;
                for (int j = 0; j < pcols.Length; j++)
                {
                    if (pcols[j] == null || pcols[j].isTrigger) continue;
                    Physics.IgnoreCollision(myCols[i], pcols[j], true);
                }
            }
            _ignoredPlayerId = pid;
            _ignoredPlayerCols = true;
        }

        /// <summary>
        /// The bar stays up while the local grabber holds this drone or the item info timer runs,
        /// and for 0.4 s after both stop.
        /// </summary>
        void TickHudLinger()
        {
            bool active = false;
            var grab = PhysGrabber.instance;
            var pgo = CachedPhysGrab();
            if (grab != null && grab.grabbed && pgo != null && grab.grabbedPhysGrabObject == pgo) active = true;
            var att = _attrs ?? GetComponent<ItemAttributes>();
            if (att != null && att.showInfoTimer > 0f) active = true;
            if (active) _hudLinger = 0.40f;
            else _hudLinger = Mathf.Max(0f, _hudLinger - Time.unscaledDeltaTime);
        }

        bool IsTankPromptVisible()
        {
            return _hudLinger > 0f;
        }

        /// <summary>
        /// Draws a centred bar 72% of the way down the screen. At 1080 px height, segments are
        /// 11.88 by 19.44 px with 3.24 px gaps, 147.96 px wide in total.
        /// </summary>
        void OnGUI()
        {
            if (!IsTankPromptVisible()) return;
            int segs = TankBarCount;
            // Uses the same lit count as SyncBattery. A tank at 0/100 shows no lit segments.
            int lit = Mathf.Clamp(Mathf.RoundToInt(Fill01 * segs), 0, segs);
            float segW = Mathf.Max(8f, Screen.height * 0.011f);
            float segH = Mathf.Max(14f, Screen.height * 0.018f);
            float gap = Mathf.Max(2f, Screen.height * 0.003f);
            float totalW = segs * segW + (segs - 1) * gap;
            float x0 = Screen.width * 0.5f - totalW * 0.5f;
            float y0 = Screen.height * 0.72f;
            var pad = new Rect(x0 - 8f, y0 - 22f, totalW + 16f, segH + 28f);
            GUI.color = new Color(0.06f, 0.08f, 0.08f, 0.92f);
            GUI.DrawTexture(pad, Texture2D.whiteTexture);
            GUI.color = new Color(0.55f, 1f, 0.7f, 1f);
            GUI.Label(new Rect(x0, y0 - 20f, totalW, 18f), "TANK " + tankHp + "/" + tankMax + " HP");
            for (int i = 0; i < segs; i++)
            {
                bool on = i < lit;
                GUI.color = on ? new Color(0.35f, 1f, 0.55f, 1f) : new Color(0.14f, 0.16f, 0.15f, 0.95f);
                GUI.DrawTexture(new Rect(x0 + i * (segW + gap), y0, segW, segH), Texture2D.whiteTexture);
            }
            GUI.color = Color.white;
        }

        void HideVanillaCharge()
        {
            SyncBattery();
        }

        /// <summary>
        /// Reflected ItemBattery members shared by every instance. Any of them stays null when the
        /// type has no field of that name.
        /// </summary>
        static System.Reflection.FieldInfo _batLifeField, _batLifeIntField, _batBarsField,
            _batCurrentBarsField, _batLifeCountBarsField, _batLifeCountBarsPrevField,
            _batLifePrevField, _batAutoDrainField, _batChargeRateField, _batIsChargingField,
            _batChargerListField, _batShowTimerField, _batVisualLogicField;
        static System.Reflection.MethodInfo _batOverrideShow;
        static System.Reflection.MethodInfo _bvlBarsUpdate, _bvlBarsSet;
        static bool _batFieldsCached;

        static void CacheBatteryFields()
        {
            // The flag is set before the scan, so a failed scan is not retried and the fields stay
            // null.
            if (_batFieldsCached) return;
            _batFieldsCached = true;
            try
            {
                const System.Reflection.BindingFlags fl = System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
                var fields = typeof(ItemBattery).GetFields(fl);
                // Every ItemBattery field name and type is logged once.
                var names = new System.Text.StringBuilder("EVTAVIA ItemBattery fields:");
                for (int i = 0; i < fields.Length; i++)
                {
                    var f = fields[i];
                    names.Append(' ').Append(f.Name).Append(':').Append(f.FieldType.Name);
                    switch (f.Name)
                    {
                        case "batteryLife": _batLifeField = f; break;
                        case "batteryLifeInt": _batLifeIntField = f; break;
                        case "batteryBars": _batBarsField = f; break;
                        case "currentBars": _batCurrentBarsField = f; break;
                        case "batteryLifeCountBars": _batLifeCountBarsField = f; break;
                        case "batteryLifeCountBarsPrev": _batLifeCountBarsPrevField = f; break;
                        case "batteryLifePrev": _batLifePrevField = f; break;
                        case "autoDrain": _batAutoDrainField = f; break;
                        case "chargeRate": _batChargeRateField = f; break;
                        case "isCharging": _batIsChargingField = f; break;
                        case "chargerList": _batChargerListField = f; break;
                        case "showTimer": _batShowTimerField = f; break;
                        case "batteryVisualLogic": _batVisualLogicField = f; break;
                    }
                }
                _batOverrideShow = typeof(ItemBattery).GetMethod("OverrideBatteryShow", fl);
                Plugin.Log.LogInfo(names.ToString());
            }
            catch (Exception e) { Plugin.Log.LogWarning("EVTAVIA battery field cache fail: " + e.Message); }
        }

        int _lastBatLit = -1;
        float _lastBatLife = -1f;

        /// <summary>
        /// Called every 0.25 s and after every tank change.
        /// </summary>
        internal void SyncBattery()
        {
            // We own battery state: disable the component, pin the drive fields, and hide its visuals.
            _battery = _battery ?? GetComponent<ItemBattery>() ?? GetComponentInChildren<ItemBattery>(true);
            if (_battery != null)
            {
                CacheBatteryFields();
                // The battery component is disabled and its UI hidden on every call, before the
                // change check.
                try { _battery.enabled = false; } catch (Exception) { }
                _battery.suppressBatteryUI = true;
                _battery.hasBatteryVisuals = false;
                try { _battery.showBattery = false; if (_batShowTimerField != null) _batShowTimerField.SetValue(_battery, 0f); }
                catch (Exception) { }
                BatteryVisualGuard.KillWorldVisuals(this);
            }

            float fill = Fill01;
            int segs = TankBarCount;
            int lit = Mathf.Clamp(Mathf.RoundToInt(fill * segs), 0, segs);
            // pct is the tank fill in percent. It is only compared against the last value to spot
            // changes.
            float pct = fill * 100f;
            // The stock battery is always pinned to full bars and 100 life, whatever the tank
            // level.
            int drainBars = segs;
            float drainLife = 100f;

            // Only redo the work on an actual change once everything is neutralized
            bool need = (lit != _lastBatLit) || Mathf.Abs(pct - _lastBatLife) > 0.05f;
            // The early return needs both one-time steps done. With no battery component neither
            // flag is set, so every call runs the full path.
            if (!need && _drainsDisabled && _chargePathHardOff) return;
            _lastBatLit = lit;
            _lastBatLife = pct;

            if (_battery != null)
            {
                _battery.isUnchargable = true;
                _battery.onlyShowWhenItemToggleIsOn = false;
                _battery.batteryActive = false;
                _battery.hasBatteryVisuals = false;
                _battery.suppressBatteryUI = true;
                _battery.batteryBars = drainBars;
                try { if (_batAutoDrainField != null) _batAutoDrainField.SetValue(_battery, false); } catch (Exception) { }
                try { _battery.batteryLife = drainLife; } catch (Exception) { }
                try { if (_batLifeField != null) _batLifeField.SetValue(_battery, drainLife); } catch (Exception) { }
                try { if (_batLifePrevField != null) _batLifePrevField.SetValue(_battery, drainLife); } catch (Exception) { }
                try { if (_batLifeIntField != null) _batLifeIntField.SetValue(_battery, drainBars); } catch (Exception) { }
                try { if (_batCurrentBarsField != null) _batCurrentBarsField.SetValue(_battery, drainBars); } catch (Exception) { }
                try { if (_batLifeCountBarsField != null) _batLifeCountBarsField.SetValue(_battery, drainBars); } catch (Exception) { }
                try { if (_batLifeCountBarsPrevField != null) _batLifeCountBarsPrevField.SetValue(_battery, drainBars); } catch (Exception) { }
                try { if (_batBarsField != null) _batBarsField.SetValue(_battery, drainBars); } catch (Exception) { }
                try { _battery.showBattery = false; if (_batShowTimerField != null) _batShowTimerField.SetValue(_battery, 0f); }
                catch (Exception) { }

                // Drop the visual-logic reference and disable its behaviours once.
                if (!_batteryVisualsHardOff)
                {
                    try { if (_batVisualLogicField != null) _batVisualLogicField.SetValue(_battery, null); }
                    catch (Exception) { }
                    DisableBatteryVisualLogicBehaviours();
                    _batteryVisualsHardOff = true;
                }
                BatteryVisualGuard.KillWorldVisuals(this);

                if (!_chargePathHardOff)
                {
                    // Null/empty charger path + stub drive so FixedUpdate never reaches recharge/visual bar code
                    try
                    {
                        if (_batChargeRateField != null)
                            _batChargeRateField.SetValue(_battery, Convert.ChangeType(0f, _batChargeRateField.FieldType));
                        else
                        {
                            var p = typeof(ItemBattery).GetProperty("chargeRate",
                                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                            if (p != null && p.CanWrite) p.SetValue(_battery, Convert.ChangeType(0f, p.PropertyType), null);
                        }
                    }
                    catch (Exception) { }
                    try
                    {
                        if (_batIsChargingField != null)
                            _batIsChargingField.SetValue(_battery, false);
                        else
                        {
                            var p = typeof(ItemBattery).GetProperty("isCharging",
                                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                            if (p != null && p.CanWrite) p.SetValue(_battery, false, null);
                        }
                    }
                    catch (Exception) { }
                    try
                    {
                        if (_batChargerListField != null)
                        {
                            var list = _batChargerListField.GetValue(_battery);
                            if (list != null)
                            {
                                // The charger list is cleared through its Clear method. Without
                                // one, the field is set to null.
                                var clear = list.GetType().GetMethod("Clear", Type.EmptyTypes);
                                if (clear != null) clear.Invoke(list, null);
                                else _batChargerListField.SetValue(_battery, null);
                            }
                        }
                    }
                    catch (Exception) { }
                    try
                    {
                        var toggle = typeof(ItemBattery).GetMethod("BatteryChargeToggle",
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
                            null, new[] { typeof(bool) }, null);
                        // Calls BatteryChargeToggle(false) only if a method with a single bool
                        // parameter exists.
                        if (toggle != null) toggle.Invoke(_battery, new object[] { false });
                    }
                    catch (Exception) { }
                    // Final guard: never let FixedUpdate reach recharge / bar-visual paths again
                    try { _battery.enabled = false; } catch (Exception) { }
                    _chargePathHardOff = true;
                }

                if (!_drainsDisabled)
                {
                    // Every ItemDroneBattery in the hierarchy, inactive ones included, is disabled
                    // once.
                    var batteries = GetComponentsInChildren<ItemDroneBattery>(true);
                    if (batteries != null)
                    {
                        for (int i = 0; i < batteries.Length; i++)
                        {
                            if (batteries[i] != null) batteries[i].enabled = false;
                        }
                    }
                    _drainsDisabled = true;
                }
            }

            // The pips refresh only when the lit count or fill changed, including on the first
            // call.
            if (need)
            {
                var vis = GetComponent<EvtaviaVisual>() ?? GetComponentInChildren<EvtaviaVisual>();
                if (vis != null) vis.RefreshPips();
            }
        }

        /// <summary>Hide the world battery visuals.</summary>
        internal void KillWorldBatteryVisual()
        {
            // Passes straight through to BatteryVisualGuard.KillWorldVisuals.
            BatteryVisualGuard.KillWorldVisuals(this);
        }

        void DisableBatteryVisualLogicBehaviours()
        {
            // Does the same as KillWorldBatteryVisual but swallows errors from the guard.
            try { BatteryVisualGuard.KillWorldVisuals(this); } catch (Exception) { }
        }
    }
}
