// Stand-in for R.E.P.O.'s game classes (Assembly-CSharp): items, their attributes, shelf volumes, toggles,
// health packs and inventory equipping, with plain bodies that let the plug-in run here; not the game's code.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A price range.</summary>
public class Value : ScriptableObject
{
    public float valueMin;
    public float valueMax;
}

/// <summary>An item kind (asset): its display name, prefab, price range and shop caps. Its asset name is <c>name</c>.</summary>
public class Item : ScriptableObject
{
    public string itemName;
    public GameObject prefab;
    public Value value;
    public int maxAmountInShop = 1;
    public int maxAmount = 1;
    public bool maxPurchase;
    public int maxPurchaseAmount = 1;
}

/// <summary>A spot an item is placed on (shop shelf, truck). <c>itemAttributes</c> is the item placed there.</summary>
public class ItemVolume : MonoBehaviour
{
    public ItemAttributes itemAttributes;
}

/// <summary>An item instance's identity: its Item, names, value and icon.</summary>
public class ItemAttributes : MonoBehaviour
{
    static readonly System.Random Roll = new System.Random();

    public Item item;
    public string itemName;
    public string instanceName;
    public string promptName;
    public int value;
    public Sprite icon;
    public bool hasIcon;
    public bool disableUI;
    /// <summary>Seconds the item's info prompt is still shown (set by ShowInfo).</summary>
    public float showInfoTimer;

    void Start()
    {
        if (item != null)
        {
            if (string.IsNullOrEmpty(itemName)) itemName = item.itemName;
            if (string.IsNullOrEmpty(promptName)) promptName = itemName;
        }
        if (SemiFunc.IsMasterClientOrSingleplayer()) GetValue();
        StartCoroutine(GenerateIcon());
        StartCoroutine(LateStartNextFrame());
    }

    IEnumerator LateStartNextFrame()
    {
        yield return null;
        LateStart();
    }

    /// <summary>One frame after Start: fetches the display name from StatsManager.</summary>
    void LateStart()
    {
        if (StatsManager.instance != null) StatsManager.instance.ItemFetchName(this);
    }

    /// <summary>Rolls the value in item.value's range; in multiplayer it is then sent with GetValueRPC.</summary>
    public void GetValue()
    {
        if (item == null || item.value == null) return;
        float min = item.value.valueMin, max = item.value.valueMax;
        value = Mathf.RoundToInt(min + (float)Roll.NextDouble() * (max - min));
        if (SemiFunc.IsMultiplayer()) GetValueRPC(value);
    }

    public void GetValueRPC(int _value)
    {
        value = _value;
    }

    /// <summary>The player looks at the item: show its info prompt for a moment.</summary>
    public void ShowInfo()
    {
        if (disableUI) return;
        showInfoTimer = 0.1f;
    }

    /// <summary>Called each frame while the info prompt is up; the prompt shows promptName.</summary>
    public void ShowingInfo()
    {
        if (string.IsNullOrEmpty(promptName)) promptName = itemName;
    }

    void Update()
    {
        if (showInfoTimer <= 0f) return;
        ShowingInfo();
        showInfoTimer = Mathf.Max(0f, showInfoTimer - Time.deltaTime);
    }

    public string GetItemNameLocalized()
    {
        if (!string.IsNullOrEmpty(itemName)) return itemName;
        return item != null ? item.itemName : "";
    }

    /// <summary>Makes the inventory icon (here a blank sprite) a frame later.</summary>
    public IEnumerator GenerateIcon()
    {
        yield return null;
        if (icon == null)
        {
            var tex = new Texture2D(64, 64);
            icon = Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
            icon.name = (itemName ?? name) + " Icon";
        }
        hasIcon = true;
    }
}

/// <summary>An item's on/off switch (E).</summary>
public class ItemToggle : MonoBehaviour
{
    public bool toggleState;
    public bool disabled;

    /// <summary>The player switches the item; ignored while disabled.</summary>
    public void ToggleItem(bool toggle, int player = -1)
    {
        if (disabled) return;
        ToggleItemLogic(toggle, player);
    }

    public void ToggleItemLogic(bool toggle, int player = -1)
    {
        toggleState = toggle;
    }
}

/// <summary>An item that can be put in an inventory spot.</summary>
public class ItemEquippable : MonoBehaviour
{
    public bool isEquipped;
}

/// <summary>A health pack: heals healAmount when used, then is spent.</summary>
public class ItemHealthPack : MonoBehaviour
{
    public int healAmount = 25;
    public bool used;
    public MeshRenderer mesh;
    public List<ParticleSystem> particles = new List<ParticleSystem>();

    void Awake()
    {
        if (mesh == null) mesh = GetComponentInChildren<MeshRenderer>(true);
    }

    /// <summary>The pack is spent: hidden, its particles played.</summary>
    public void UsedRPC()
    {
        used = true;
        if (mesh != null) mesh.enabled = false;
        foreach (ParticleSystem ps in particles) if (ps != null) ps.Play();
    }
}
