/*
 * Harmony postfixes on StatsManager's Awake, Start and LoadItemsFromFolder each pass the same
 * instance to ShopRegistry.TryInject. Injection is therefore attempted at every one of those
 * points for that instance.
 */
using HarmonyLib;

namespace EVTAVIA.HealerDrone;

[HarmonyPatch(typeof(StatsManager), "Awake")]
internal static class StatsManagerAwakePatch
{
    [HarmonyPostfix]
    private static void Postfix(StatsManager __instance)
    {
        ShopRegistry.TryInject(__instance);
    }
}

[HarmonyPatch(typeof(StatsManager), "Start")]
internal static class StatsManagerStartPatch
{
    [HarmonyPostfix]
    private static void Postfix(StatsManager __instance)
    {
        ShopRegistry.TryInject(__instance);
    }
}

[HarmonyPatch(typeof(StatsManager), "LoadItemsFromFolder")]
internal static class LoadItemsPatch
{
    [HarmonyPostfix]
    private static void Postfix(StatsManager __instance)
    {
        ShopRegistry.TryInject(__instance);
    }
}
