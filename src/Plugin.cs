/*
 * Entry point for the plugin. On load it binds its config entries, applies each Harmony patch
 * class one type at a time, tries the admin-menu hook, hooks networking and creates a persistent
 * EvtaviaShopHost. Its Update ticks shop populate and networking every frame, and for the first 20
 * seconds it also runs a retry step every half second that repeats the optional hooks, shop
 * injection and cap clamping. The static helpers recognise EVTAVIA items by name substrings and
 * map them onto four tiers of tank size and price. EvtaviaShopHost adds its own per-frame shop
 * ticks and forces shelf placement at most every 0.75 s.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EVTAVIA.HealerDrone
{
    /// <summary>
    /// Soft dependencies only affect load order; the plugin still loads when any of the four is
    /// absent.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("Zehs.REPOLib", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("nickklmao.MenuLib", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.repoforge.core", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("FLIPPEDD.MoreShopItems", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "EVTAVIA.HealerDrone";
        public const string PluginName = "EVTAVIA Healer Drone";
        public const string PluginVersion = "1.8.68";

        /// <summary>
        /// Patches use this to start coroutines. It stays null until Awake runs.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;

        internal static ConfigEntry<float> TouchRange;
        internal static ConfigEntry<float> HealInterval;
        internal static ConfigEntry<int> HealAmount;
        internal static ConfigEntry<int> MedkitRestore;
        internal static ConfigEntry<int> SipCriticalPercent;
        internal static ConfigEntry<bool> InjectShop;
        internal static ConfigEntry<bool> EnableHealDiag;
        /// <summary>
        /// Whether Heal / HealOther play the vanilla heal VFX. Default false (silent).
        /// </summary>
        internal static ConfigEntry<bool> PlayVanillaHealEffect;

        /// <summary>
        /// Crystal charging from stored HP. Default OFF; refill is via medkits only.
        /// </summary>
        internal static ConfigEntry<bool> AllowCrystalCharge;

        private Harmony _harmony;

        // State of the slot-retry pass driven from Update.
        private int _retryTicks;
        /// <summary>
        /// UTC tick count at Start; each retry step number is measured from it.
        /// </summary>
        private long _retryStartTicks;
        private bool _retryDone;

        internal Harmony Harmony { get { return _harmony; } }

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Config.Bind loads each value from the plugin's config file under the given section
            // and key, and the default is used only when the key is absent.
            TouchRange = Config.Bind("Heal", "TouchRange", 3.0f, "Hull contact range (meters). Heal only on touch. README default 2.15.");
            HealInterval = Config.Bind("Heal", "HealInterval", 0.35f, "Seconds between contact heals.");
            HealAmount = Config.Bind("Heal", "HealAmount", 8, "HP given per tick on contact.");
            MedkitRestore = Config.Bind("Tank", "MedkitRestore", 50, "Battery HP restored when a health pack is used near the drone.");
            SipCriticalPercent = Config.Bind("Tank", "SipCriticalPercent", 40, "UNUSED since 1.8.34 — refill uses pack<=room table (see Documents/EVTAVIA/REFILL-TABLE.md).");
            InjectShop = Config.Bind("Shop", "InjectTiers", true, "Put MV-50/100/150/200 in the shop.");
            EnableHealDiag = Config.Bind("Debug", "EnableHealDiag", false, "Log EVTAVIA heal-diag every ~8s (expensive; leave false).");
            PlayVanillaHealEffect = Config.Bind("Heal", "PlayVanillaHealEffect", false,
                "If true, Heal/HealOther play vanilla heal VFX. Default false (silent) — other mods use Heal(n,false).");
            AllowCrystalCharge = Config.Bind("Tank", "AllowCrystalCharge", false,
                "Unused for display (1.8.68: ItemBattery always reported full; L3 spot bar paints Fill01; atlas secondary). Charge path stays hard-off (isUnchargable, chargeRate0, ItemBattery.enabled=false). Leave false; refill via medkits only.");

            // Patching type by type, instead of all at once, means a class whose target cannot be
            // patched is logged and skipped while the rest still apply. Types without HarmonyPatch
            // attributes, such as RamSpawnPatch, produce no patches here.
            _harmony = new Harmony(PluginGuid);
            foreach (var t in typeof(Plugin).Assembly.GetTypes())
            {
                try { _harmony.CreateClassProcessor(t).Patch(); }
                catch (Exception e) { Log.LogWarning("Skipped patch " + t.Name + ": " + e.Message); }
            }

            // This first attempt may find nothing if the admin menu loads later; the retry steps
            // call it again.
            RamSpawnPatch.TryApply(_harmony);
            EvtaviaNet.Hook();
            EvtaviaShopHost.Ensure();

            Log.LogInfo(PluginName + " " + PluginVersion + " loaded.");
            MedkitTable.LogOnce();
        }

        private void Start()
        {
            // Timer for slot retries, advanced from Update.
            _retryStartTicks = DateTime.UtcNow.Ticks;
            _retryTicks = 0;
            _retryDone = false;
            // Step 0 runs at Start without waiting for the half-second timer.
            DoRetryRegisterStep(0);  // also run one step immediately
        }

        private void Update()
        {
            try {
                // TickShopPopulate is also called from EvtaviaShopHost.Update, so it runs twice
                // per frame while both objects exist.
                ShopRegistry.TickShopPopulate();
                EvtaviaNet.Tick();

                if (_retryDone) return;

                // Fires every 500ms until 20s elapsed (40 retries). Distributed loop.
                int currentTick = (int)((DateTime.UtcNow.Ticks - _retryStartTicks) / (double)TimeSpan.TicksPerSecond / 0.5);
                if (currentTick <= _retryTicks) return;
                _retryTicks = currentTick;

                // Step 40 (20 s) ends the loop without running, so 39 is the last step that can
                // run.
                if (currentTick >= 40) { _retryDone = true; return; }    // 20s — done

                DoRetryRegisterStep(currentTick);
            } catch (Exception e) {
                Log.LogError("Plugin.Update: " + e.ToString());
            }
        }

        /// <summary>One step of the slot-retry loop. Called immediately + every 500ms.</summary>
        private void DoRetryRegisterStep(int i) {
            RamSpawnPatch.TryApply(Harmony);
            ShopRegistry.PatchNoItemSpawnLimit(Harmony);
            Compat.PatchAll(Harmony);
            EvtaviaNet.Hook();
            if (StatsManager.instance != null)
            {
                ShopRegistry.TryInject(StatsManager.instance);
                ShopRegistry.ClampShopCaps(null);
                // The admin-menu cache refresh runs only at the first step and at step 39, not on
                // every retry.
                if (i == 0 || i == 39) ShopRegistry.RefreshRamCache();
            }
        }

        /// <summary>
        /// Order matters. GetTier returns the first tier whose name appears in the item's names,
        /// and the first entry is the fallback. Example: MV-100 has a 100 HP tank, price range
        /// 50000 to 100000 and mid price 82000.
        /// </summary>
        internal static readonly Tier[] Tiers = new[]
        {
            new Tier("MV-50",  50,  25000f,  50000f,  38000),
            new Tier("MV-100", 100, 50000f,  100000f, 82000),
            new Tier("MV-150", 150, 100000f, 150000f, 128000),
            new Tier("MV-200", 200, 150000f, 200000f, 185000),
        };

        internal static bool LooksLikeEvtaviaName(string s)
        {
            // Example: "evtavia mv-150" and "Drone MV-200" match; "Healer" and null do not.
            if (string.IsNullOrEmpty(s)) return false;
            // Case-insensitive substring match, so any name containing "EVTAVIA" or a tier tag
            // counts as a EVTAVIA item.
            if (s.IndexOf("EVTAVIA", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (s.IndexOf("MV-50", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (s.IndexOf("MV-100", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (s.IndexOf("MV-150", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (s.IndexOf("MV-200", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        internal static bool IsEvtaviaItem(Item item)
        {
            if (item == null) return false;
            // Both the display name and the asset name are checked, so either one carrying a tag
            // is enough.
            return LooksLikeEvtaviaName(item.itemName) || LooksLikeEvtaviaName(item.name);
        }

        internal static Tier GetTier(Item item)
        {
            if (item == null) return Tiers[0];
            // Example: itemName "EVTAVIA MV-150" yields MV-150, because "MV-50" is not a substring
            // of "MV-150". An EVTAVIA name with no tier tag falls back to MV-50.
            string s = ((item.itemName ?? "") + " " + (item.name ?? "")).ToUpperInvariant();
            foreach (Tier t in Tiers)
                if (s.IndexOf(t.Name, StringComparison.OrdinalIgnoreCase) >= 0)
                    return t;
            return Tiers[0];
        }
    }

    // Dedicated GameObject with its own Update; ticks shop populate, shelf culling
    // and periodic shelf forcing.
    internal sealed class EvtaviaShopHost : MonoBehaviour
    {
        /// <summary>
        /// A single host is kept; Ensure returns early once it exists. DontDestroyOnLoad lets it
        /// survive scene changes.
        /// </summary>
        private static EvtaviaShopHost _instance;
        private double _next;

        internal static void Ensure()
        {
            if (_instance != null) return;
            GameObject go = new GameObject("EVTAVIA_ShopHost");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<EvtaviaShopHost>();
            Plugin.Log.LogInfo("EVTAVIA ShopHost created (dedicated Update).");
        }

        private void Update()
        {
            try
            {
                ShopRegistry.TickShopPopulate();
                ShopRegistry.TickShopCull();
                // _next starts at 0, so the first Update forces a shelf at once, and after that at
                // most once every 0.75 s of wall-clock time.
                double now = DateTime.UtcNow.Ticks / (double)TimeSpan.TicksPerSecond;
                if (now < _next) return;
                _next = now + 0.75;
                ShopRegistry.TryForceShelfNow("host");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("ShopHost.Update: " + e.Message);
            }
        }
    }

    public sealed class Tier
    {
        public readonly string Name;
        public readonly int TankHp;
        public readonly float PriceMin;
        public readonly float PriceMax;
        public readonly int PriceMid;
        /// <summary>
        /// Example: the MV-50 tier gives "EVTAVIA MV-50", which LooksLikeEvtaviaName recognises.
        /// </summary>
        public string ItemName { get { return "EVTAVIA " + Name; } }

        public Tier(string name, int tankHp, float priceMin, float priceMax, int priceMid)
        {
            Name = name; TankHp = tankHp;
            PriceMin = priceMin; PriceMax = priceMax; PriceMid = priceMid;
        }
    }
}
