/*
 * Gives other mods' methods a way to re-clamp the shop caps after they run. PatchAll only sets a
 * once-only flag and logs readiness. PatchAssembly scans loaded assemblies whose names contain a
 * hint and attaches AfterOtherMod as a postfix to every matching method.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace EVTAVIA.HealerDrone
{
    internal static class Compat
    {
        /// <summary>
        /// Set by the first PatchAll call given a non-null Harmony, so later calls return before
        /// logging again.
        /// </summary>
        private static bool _patched;
        private static float _lastForce, _lastKick;

        internal static void PatchAll(Harmony harmony)
        {
            if (harmony == null) return;
            if (_patched) return;
            _patched = true;
            Plugin.Log.LogInfo("Compat ready (no extra Harmony on More Shop Items / other mods).");
        }

        /// <summary>
        /// Matching is a case-insensitive substring test, on the assembly's simple name and then on
        /// each declared method name against any of methodHints. Every hit gets the same postfix.
        /// </summary>
        private static void PatchAssembly(Harmony harmony, string asmHint, params string[] methodHints)
        {
            try
            {
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    string asmName;
                    // An assembly whose name cannot be read is skipped instead of ending the whole
                    // scan.
                    try { asmName = asm.GetName().Name ?? ""; }
                    catch (Exception) { continue; }
                    if (asmName.IndexOf(asmHint, StringComparison.OrdinalIgnoreCase) < 0) continue;

                    foreach (var type in asm.GetTypes())
                    {
                        var flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                        foreach (var method in type.GetMethods(flags))
                        {
                            // Abstract methods have no body and open generic methods cannot be
                            // patched directly, so both are passed over before name matching.
                            if (method.IsAbstract || method.ContainsGenericParameters) continue;
                            bool match = false;
                            foreach (var hint in methodHints)
                            {
                                if (method.Name.IndexOf(hint, StringComparison.OrdinalIgnoreCase) >= 0) { match = true; break; }
                            }
                            if (!match) continue;
                            try
                            {
                                // A failure on one method is swallowed so the remaining methods
                                // still get patched; a throw from the wider scan, such as
                                // GetTypes, is logged at debug and stops the scan.
                                harmony.Patch(method, postfix: new HarmonyMethod(typeof(Compat), nameof(AfterOtherMod)));
                            }
                            catch (Exception) { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Compat " + asmHint + " skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// Takes no parameters, so Harmony can attach it as a postfix to a method of any signature.
        /// </summary>
        private static void AfterOtherMod()
        {
            // After More Shop Items / equipment mods, restore shop caps.
            ShopRegistry.ClampShopCaps(null);
        }
    }
}
