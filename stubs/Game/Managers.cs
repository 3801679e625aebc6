// Stand-in for R.E.P.O.'s game classes (Assembly-CSharp): the run, shop and item managers and SemiFunc, with
// plain bodies that let the plug-in run here; not the game's code.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

/// <summary>The game's item catalogue: every Item by its asset name, plus what was bought this run.</summary>
public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;

    /// <summary>Every item by its asset name (Item.name).</summary>
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();

    /// <summary>The items the game loads in LoadItemsFromFolder (stand-in for the Items resource folder).</summary>
    public List<Item> itemFolder = new List<Item>();

    /// <summary>Bought items: asset name to count. TruckPopulateItemVolumes spawns these.</summary>
    public Dictionary<string, int> itemsPurchased = new Dictionary<string, int>();

    void Awake() { instance = this; }

    void Start() { LoadItemsFromFolder(); }

    public void LoadItemsFromFolder()
    {
        foreach (Item item in itemFolder)
            if (item != null && !itemDictionary.ContainsKey(item.name)) itemDictionary.Add(item.name, item);
    }

    /// <summary>Records one bought copy of the item with that asset name.</summary>
    public void ItemPurchase(string itemName)
    {
        int n;
        itemsPurchased.TryGetValue(itemName, out n);
        itemsPurchased[itemName] = n + 1;
    }

    /// <summary>Gives the attributes their item's display name.</summary>
    public void ItemFetchName(ItemAttributes itemAttributes)
    {
        if (itemAttributes == null || itemAttributes.item == null) return;
        itemAttributes.itemName = itemAttributes.item.itemName;
        itemAttributes.instanceName = itemAttributes.item.itemName;
    }
}

public enum ChangeLevelType { Normal, RunLevel, Shop }

/// <summary>The run: which level is loaded. Between levels the run visits the shop.</summary>
public class RunManager : MonoBehaviour
{
    public const string ShopLevel = "Shop";

    public static RunManager instance;

    public string levelCurrent = "Level 1";
    public int levelsCompleted;

    void Awake() { instance = this; }

    /// <summary>
    /// Normal: a completed level goes to the shop, the shop goes to the next level, a failed or
    /// unfinished level is loaded again. Shop / RunLevel go there directly.
    /// </summary>
    public void ChangeLevel(bool completedLevel, bool levelFailed, ChangeLevelType changeLevelType = ChangeLevelType.Normal)
    {
        bool inShop = levelCurrent == ShopLevel;
        if (changeLevelType == ChangeLevelType.Shop || (changeLevelType == ChangeLevelType.Normal && !inShop && completedLevel && !levelFailed))
        {
            if (!inShop) levelsCompleted++;
            levelCurrent = ShopLevel;
        }
        else if (changeLevelType == ChangeLevelType.RunLevel || inShop)
            levelCurrent = "Level " + (levelsCompleted + 1);
    }
}

/// <summary>The shop level: the items it may sell, its shelf volumes, the cart.</summary>
public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;

    public List<Item> potentialItems = new List<Item>();
    public List<ItemVolume> itemVolumes = new List<ItemVolume>();
    public List<ItemAttributes> shoppingList = new List<ItemAttributes>();
    public int totalCost;

    void Awake() { instance = this; }

    /// <summary>Gathers items and volumes, then (on the master) fills the shelves.</summary>
    public void ShopInitialize()
    {
        GetAllItemsFromStatsManager();
        GetAllItemVolumesInScene();
        if (SemiFunc.IsMasterClientOrSingleplayer() && PunManager.instance != null)
            PunManager.instance.ShopPopulateItemVolumes();
    }

    /// <summary>
    /// Each item maxAmountInShop times; an item with a purchase cap that was bought that often is left out.
    /// </summary>
    public void GetAllItemsFromStatsManager()
    {
        potentialItems.Clear();
        if (StatsManager.instance == null) return;
        foreach (Item item in StatsManager.instance.itemDictionary.Values)
        {
            if (item == null) continue;
            int bought;
            StatsManager.instance.itemsPurchased.TryGetValue(item.name, out bought);
            if (item.maxPurchase && bought >= item.maxPurchaseAmount) continue;
            for (int i = 0; i < item.maxAmountInShop; i++) potentialItems.Add(item);
        }
    }

    public void GetAllItemVolumesInScene()
    {
        itemVolumes.Clear();
        itemVolumes.AddRange(UnityEngine.Object.FindObjectsOfType<ItemVolume>());
    }
}

/// <summary>The game's networked spawning and naming of items (here: local spawns).</summary>
public class PunManager : MonoBehaviour
{
    public static PunManager instance;

    void Awake() { instance = this; }

    /// <summary>Fills every free shelf volume from a copy of ShopManager.potentialItems.</summary>
    public void ShopPopulateItemVolumes()
    {
        ShopManager shop = ShopManager.instance;
        if (shop == null) return;
        var itemList = new List<Item>(shop.potentialItems);
        foreach (ItemVolume volume in shop.itemVolumes)
        {
            if (itemList.Count == 0) break;
            if (volume == null || volume.itemAttributes != null) continue;
            SpawnShopItem(volume, itemList);
        }
    }

    /// <summary>Puts the first item of the list on the volume (parented to it) and takes it off the list.</summary>
    public bool SpawnShopItem(ItemVolume itemVolume, List<Item> itemList)
    {
        if (itemVolume == null || itemList == null) return false;
        Item item = itemList.Find(it => it != null && it.prefab != null);
        if (item == null) return false;
        ItemAttributes attributes = SpawnInto(item, itemVolume, true);
        if (attributes == null) return false;
        itemVolume.itemAttributes = attributes;
        itemList.Remove(item);
        return true;
    }

    /// <summary>Spawns the item at the volume (not parented) and marks the volume taken.</summary>
    public void SpawnItem(Item item, ItemVolume volume)
    {
        if (item == null || volume == null) return;
        ItemAttributes attributes = SpawnInto(item, volume, false);
        if (attributes != null) volume.itemAttributes = attributes;
    }

    /// <summary>Spawns each bought item (StatsManager.itemsPurchased) into a free volume of the level.</summary>
    public void TruckPopulateItemVolumes()
    {
        StatsManager stats = StatsManager.instance;
        if (stats == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        var free = new List<ItemVolume>();
        foreach (ItemVolume v in UnityEngine.Object.FindObjectsOfType<ItemVolume>())
            if (v.itemAttributes == null) free.Add(v);
        foreach (var bought in stats.itemsPurchased)
        {
            Item item;
            if (!stats.itemDictionary.TryGetValue(bought.Key, out item) || item == null) continue;
            for (int i = 0; i < bought.Value && free.Count > 0; i++)
            {
                SpawnItem(item, free[0]);
                free.RemoveAt(0);
            }
        }
    }

    /// <summary>Registers a spawned item instance under "itemName/index" and names it so.</summary>
    public void AddingItem(string itemName, int index, int photonViewID, ItemAttributes itemAttributes)
    {
        if (itemAttributes == null) return;
        SetItemName(itemName + "/" + index, itemAttributes);
    }

    public void SetItemName(string instanceName, ItemAttributes itemAttributes)
    {
        if (itemAttributes != null) itemAttributes.instanceName = instanceName;
    }

    static ItemAttributes SpawnInto(Item item, ItemVolume volume, bool parented)
    {
        if (item.prefab == null) return null;
        Transform at = volume.transform;
        GameObject go = UnityEngine.Object.Instantiate(item.prefab, at.position, at.rotation);
        if (parented) go.transform.SetParent(at, true);
        ItemAttributes attributes = go.GetComponent<ItemAttributes>() ?? go.GetComponentInChildren<ItemAttributes>(true);
        if (attributes != null) attributes.item = item;
        go.SetActive(true);
        return attributes;
    }
}

/// <summary>The run's item bookkeeping; here only ItemsInitialize, which the plug-in hooks.</summary>
public class ItemManager : MonoBehaviour
{
    public void ItemsInitialize()
    {
    }
}

/// <summary>The game's grab-bag of static helpers.</summary>
public static class SemiFunc
{
    public static bool IsMultiplayer() { return PhotonNetwork.InRoom; }

    public static bool IsMasterClientOrSingleplayer() { return !IsMultiplayer() || PhotonNetwork.IsMasterClient; }

    public static bool RunIsShop() { return RunManager.instance != null && RunManager.instance.levelCurrent == RunManager.ShopLevel; }

    /// <summary>Every PlayerAvatar in the scene.</summary>
    public static List<PlayerAvatar> PlayerGetAll() { return new List<PlayerAvatar>(UnityEngine.Object.FindObjectsOfType<PlayerAvatar>()); }

    /// <summary>ShopManager.totalCost = the sum of the cart's values.</summary>
    public static void ShopUpdateCost()
    {
        ShopManager shop = ShopManager.instance;
        if (shop == null) return;
        int cost = 0;
        foreach (ItemAttributes item in shop.shoppingList)
            if (item != null) cost += item.value;
        shop.totalCost = cost;
    }
}
