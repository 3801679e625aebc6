using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EVTAVIA.HealerDrone.Example
{
    /// <summary>
    /// The host's part, through the stand-ins: BepInEx loading the plug-in, and the game making its
    /// items, levels, shop, players and spawns. The plug-in does the rest through its patches.
    /// </summary>
    public static class GameHost
    {
        public static Plugin Plugin;
        public static Item HealItem, OtherItem;
        public static readonly Dictionary<int, Item> Packs = new Dictionary<int, Item>();

        /// <summary>BepInEx: the plug-in on its own kept GameObject, then its first frame.</summary>
        public static Plugin LoadPlugin()
        {
            if (Plugin != null) return Plugin;
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            Plugin = manager.AddComponent<Plugin>();
            StandInEngine.Frame();
            return Plugin;
        }

        /// <summary>The game boots: its managers and the vanilla items it loads.</summary>
        public static StatsManager BootGame()
        {
            if (StatsManager.instance != null) return StatsManager.instance;
            HealItem = MakeItem("Item Drone Heal", "Heal Drone", DronePrefab(), 3000f, 4000f);
            OtherItem = MakeItem("Item Grenade", "Grenade", Prop("Item Grenade"), 500f, 800f);
            foreach (int hp in new[] { 25, 50, 100 })
                Packs[hp] = MakeItem("Item Health Pack " + hp, "Health Pack " + hp, PackPrefab(hp), 900f, 1200f);
            StatsManager stats = Manager<StatsManager>();
            stats.itemFolder.AddRange(new[] { HealItem, OtherItem }.Concat(Packs.Values));
            Manager<RunManager>();
            Manager<PunManager>();
            Manager<ItemManager>();
            StandInEngine.Frame();
            return stats;
        }

        static T Manager<T>() where T : Component
        {
            var go = new GameObject(typeof(T).Name);
            Object.DontDestroyOnLoad(go);
            return go.AddComponent<T>();
        }

        static Item MakeItem(string asset, string display, GameObject prefab, float min, float max)
        {
            var item = ScriptableObject.CreateInstance<Item>();
            item.name = asset;
            item.itemName = display;
            item.prefab = prefab;
            item.value = ScriptableObject.CreateInstance<Value>();
            item.value.valueMin = min;
            item.value.valueMax = max;
            return item;
        }

        /// <summary>A prefab: kept inactive, as an asset is, with the parts every item has.</summary>
        static GameObject Prop(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            Object.DontDestroyOnLoad(go);
            go.AddComponent<Rigidbody>().useGravity = false;
            go.AddComponent<PhysGrabObject>();
            go.AddComponent<ItemAttributes>();
            go.AddComponent<ItemEquippable>();
            go.AddComponent<Photon.Pun.PhotonView>();
            GameObject.CreatePrimitive(PrimitiveType.Cube).transform.SetParent(go.transform, false);
            return go;
        }

        static GameObject DronePrefab()
        {
            GameObject go = Prop("Item Drone Heal");
            go.AddComponent<ItemToggle>();
            go.AddComponent<ItemBattery>();
            go.AddComponent<ItemDrone>();
            go.AddComponent<ItemDroneHeal>();
            Photon.Pun.StandInRoom.RegisterPrefab("Items/Item Drone Heal", go);
            return go;
        }

        static GameObject PackPrefab(int hp)
        {
            GameObject go = Prop("Item Health Pack " + hp);
            go.AddComponent<ItemHealthPack>().healAmount = hp;
            return go;
        }

        /// <summary>A new scene: everything not kept across loads goes.</summary>
        public static void NewScene()
        {
            StandInEngine.ClearScene();
            StandInEngine.Frame();
        }

        /// <summary>The run moves into the shop, which gathers its shelves and fills them.</summary>
        public static List<ItemVolume> EnterShop(int shelves)
        {
            NewScene();
            RunManager.instance.ChangeLevel(true, false, ChangeLevelType.Shop);
            new GameObject("Shop").AddComponent<ShopManager>();
            var volumes = new List<ItemVolume>();
            for (int i = 0; i < shelves; i++)
            {
                var v = new GameObject("Shelf " + i).AddComponent<ItemVolume>();
                v.transform.position = new Vector3(i * 1.2f, 1f, 10f);
                volumes.Add(v);
            }
            ShopManager.instance.ShopInitialize();
            StandInEngine.Run(1f);
            return volumes;
        }

        /// <summary>The run moves on to a level; the truck brings what was bought.</summary>
        public static void EnterLevel(params Item[] bought)
        {
            NewScene();
            RunManager.instance.ChangeLevel(false, false, ChangeLevelType.RunLevel);
            StatsManager.instance.itemsPurchased.Clear();
            foreach (Item item in bought) StatsManager.instance.ItemPurchase(item.name);
            for (int i = 0; i < bought.Length; i++)
                new GameObject("Truck Volume " + i).AddComponent<ItemVolume>().transform.position = new Vector3(i, 0.5f, -4f);
            PunManager.instance.TruckPopulateItemVolumes();
            StandInEngine.Run(0.5f);
        }

        /// <summary>A player with a grabber; the first one made is the local player.</summary>
        public static PlayerAvatar MakePlayer(Vector3 at, int health)
        {
            var go = new GameObject("Player");
            go.transform.position = at;
            PlayerAvatar player = go.AddComponent<PlayerAvatar>();
            player.playerHealth.health = health;
            go.AddComponent<PhysGrabber>();
            return player;
        }

        /// <summary>A health pack lying on the ground.</summary>
        public static ItemHealthPack DropPack(int hp, Vector3 at)
        {
            GameObject go = Object.Instantiate(Packs[hp].prefab, at, Quaternion.identity);
            go.GetComponent<ItemAttributes>().item = Packs[hp];
            go.SetActive(true);
            return go.GetComponent<ItemHealthPack>();
        }

        /// <summary>The healers live in the scene (the plug-in's off-world templates are inactive).</summary>
        public static EvtaviaRuntime[] Healers()
        {
            return Object.FindObjectsOfType<EvtaviaRuntime>();
        }
    }
}
