using System.IO;
using System.Linq;
using BepInEx.Logging;
using EVTAVIA.HealerDrone;
using EVTAVIA.HealerDrone.Example;
using Photon.Pun;
using UnityEngine;
using Xunit;

// The stand-ins' state is static and Harmony patches once per process: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EVTAVIA.HealerDrone.Tests
{
    /// <summary>
    /// The plug-in loaded once through the BepInEx stand-in (with a user's edited .cfg), the game
    /// booted, and a fresh scene for each test.
    /// </summary>
    internal static class World
    {
        internal const int EditedHealAmount = 10;
        static bool _loaded;

        internal static void Fresh()
        {
            if (!_loaded)
            {
                _loaded = true;
                string config = Path.Combine(Path.GetTempPath(), "evtavia-tests-" + System.Environment.ProcessId);
                Directory.CreateDirectory(config);
                BepInEx.Paths.ConfigPath = config;
                File.WriteAllText(Path.Combine(config, "EVTAVIA.HealerDrone.cfg"), "[Heal]\nHealAmount = " + EditedHealAmount + "\n");
                ManualLogSource.WriteToConsole = false;
                GameHost.LoadPlugin();
                GameHost.BootGame();
            }
            StandInRoom.Leave();
            StandInRoom.Raised.Clear();
            GameHost.NewScene();
        }

        internal static Item Tier(string name) { return StatsManager.instance.itemDictionary["Item EVTAVIA " + name]; }

        internal static bool Logged(string text) { lock (ManualLogSource.Lines) return ManualLogSource.Lines.Any(l => l.Contains(text)); }

        /// <summary>A level with one bought tier from the truck, and a player beside it.</summary>
        internal static EvtaviaRuntime LevelHealer(string tier, int playerHealth, out PlayerAvatar player)
        {
            GameHost.EnterLevel(Tier(tier));
            EvtaviaRuntime healer = GameHost.Healers().Single();
            player = GameHost.MakePlayer(healer.transform.position + new Vector3(0f, 0f, -1f), playerHealth);
            StandInEngine.Frame();
            return healer;
        }

        internal static void Hold(EvtaviaRuntime healer, PlayerAvatar player)
        {
            healer.GetComponent<PhysGrabObject>().GrabStarted(player.GetComponent<PhysGrabber>());
        }

        internal static void SwitchOn(EvtaviaRuntime healer) { healer.GetComponent<ItemToggle>().ToggleItem(true); }
    }
}
