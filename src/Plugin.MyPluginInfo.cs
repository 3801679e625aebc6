/*
 * Holds the plugin's fixed identifier, display name and version string as compile-time constants.
 */
namespace EVTAVIA.HealerDrone
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID    = "EVTAVIA.HealerDrone";
        public const string PLUGIN_NAME    = "EVTAVIA Healer Drone";
        public const string PLUGIN_VERSION = "1.8.68";
    }
}
