// Stand-in for two other R.E.P.O. mods the plug-in hooks, R.A.M. (RepoAdminMenu) and NoItemSpawnLimit: only
// their item-spawn entry points and R.A.M.'s cached item list, with plain bodies; not those mods' code.
using System.Collections.Generic;
using UnityEngine;

namespace RepoAdminMenu.Utils
{
    /// <summary>R.A.M.'s item helpers: the item list its menu shows and the admin spawn.</summary>
    public static class ItemUtil
    {
        /// <summary>The items the menu lists; filled from StatsManager the first time GetItems is asked.</summary>
        public static List<Item> items = new List<Item>();

        static bool _loaded;

        /// <summary>The menu's item list (adds StatsManager's items the first time it can).</summary>
        public static List<Item> GetItems()
        {
            if (!_loaded && StatsManager.instance != null)
            {
                _loaded = true;
                foreach (Item item in StatsManager.instance.itemDictionary.Values)
                    if (item != null && !items.Contains(item)) items.Add(item);
            }
            return items;
        }

        /// <summary>Spawns the item 1.5 m in front of the local player (at the origin without one).</summary>
        public static void SpawnItem(Item item)
        {
            if (item == null || item.prefab == null) return;
            Vector3 position = Vector3.zero;
            PlayerAvatar player = PlayerAvatar.instance;
            if (player != null) position = player.transform.position + player.transform.forward * 1.5f;
            GameObject go = Object.Instantiate(item.prefab, position, Quaternion.identity);
            ItemAttributes attributes = go.GetComponent<ItemAttributes>();
            if (attributes != null) attributes.item = item;
            go.SetActive(true);
        }
    }
}

namespace NoItemSpawnLimit.Patches
{
    /// <summary>NoItemSpawnLimit's spawn of bought items that do not fit the truck's volumes.</summary>
    public static class PunManagerPatch
    {
        /// <summary>Spawns the item's prefab at <paramref name="position"/>.</summary>
        public static void SpawnItemAtPosition(Item item, Vector3 position)
        {
            if (item == null || item.prefab == null) return;
            GameObject go = Object.Instantiate(item.prefab, position, Quaternion.identity);
            ItemAttributes attributes = go.GetComponent<ItemAttributes>();
            if (attributes != null) attributes.item = item;
            go.SetActive(true);
        }
    }
}
