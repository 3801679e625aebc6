// Stand-in for R.E.P.O.'s game classes (Assembly-CSharp): item batteries, their bar visuals, the battery HUD
// and the inventory, with plain bodies that let the plug-in run here; not the game's code.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>An item's battery: batteryLife 0..100 shown as batteryBars bars; drains while active, charges in a charger.</summary>
public class ItemBattery : MonoBehaviour
{
    public float batteryLife = 100f;
    public float batteryLifePrev = 100f;
    public int batteryLifeInt;
    public int batteryBars = 6;
    public int currentBars;
    public int batteryLifeCountBars;
    public int batteryLifeCountBarsPrev;
    public bool batteryActive;
    public bool autoDrain = true;
    public float drainRate = 1f;
    public float chargeRate = 10f;
    public bool isCharging;
    public bool isUnchargable;
    public List<Transform> chargerList = new List<Transform>();
    public bool showBattery;
    public float showTimer;
    public bool suppressBatteryUI;
    public bool onlyShowWhenItemToggleIsOn;
    public bool hasBatteryVisuals = true;
    public BatteryVisualLogic batteryVisualLogic;
    public Transform batteryTransform;

    void Start()
    {
        if (!hasBatteryVisuals || batteryVisualLogic != null) return;
        var go = new GameObject("Battery Visual");
        go.transform.SetParent(transform, false);
        go.transform.localPosition = new Vector3(0f, 0.3f, 0f);
        batteryVisualLogic = go.AddComponent<BatteryVisualLogic>();
        batteryVisualLogic.itemBattery = this;
        batteryTransform = go.transform;
    }

    void Update()
    {
        float dt = Time.deltaTime;
        batteryLifePrev = batteryLife;
        if (autoDrain && batteryActive) batteryLife -= drainRate * dt;
        if (isCharging && !isUnchargable) batteryLife += chargeRate * dt;
        batteryLife = Mathf.Clamp(batteryLife, 0f, 100f);
        batteryLifeInt = Mathf.RoundToInt(batteryLife / 100f * batteryBars);
        currentBars = batteryLifeInt;
        batteryLifeCountBarsPrev = batteryLifeCountBars;
        batteryLifeCountBars = batteryLifeInt;
        if (showTimer > 0f) showTimer -= dt;
        showBattery = showTimer > 0f;
    }

    /// <summary>Shows the battery in the HUD for <paramref name="time"/> seconds.</summary>
    public void OverrideBatteryShow(float time = 0.1f)
    {
        showTimer = time;
        showBattery = true;
    }

    public void BatteryChargeToggle(bool toggle)
    {
        isCharging = toggle && !isUnchargable;
    }

    /// <summary>0 (empty) .. 6 (full), the scale the inventory reads.</summary>
    public int BatteryState()
    {
        return Mathf.Clamp(Mathf.RoundToInt(batteryLife / 100f * 6f), 0, 6);
    }
}

/// <summary>A damped spring on a float (used to animate a bar's scale and rotation).</summary>
public class SpringFloat
{
    public float speed = 15f;
    public float damping = 0.5f;
    public float springVelocity;
    public float lastPosition;

    public float Step(float target, float dt)
    {
        springVelocity += (target - lastPosition) * speed * speed * dt;
        springVelocity *= Mathf.Clamp01(1f - damping * speed * dt);
        lastPosition += springVelocity * dt;
        return lastPosition;
    }
}

/// <summary>A damped spring on a Vector3 (used to animate a bar's position).</summary>
public class SpringVector3
{
    public float speed = 15f;
    public float damping = 0.5f;
    public Vector3 springVelocity;
    public Vector3 lastPosition;

    public Vector3 Step(Vector3 target, float dt)
    {
        springVelocity += (target - lastPosition) * (speed * speed * dt);
        springVelocity *= Mathf.Clamp01(1f - damping * speed * dt);
        lastPosition += springVelocity * dt;
        return lastPosition;
    }
}

/// <summary>
/// A row of battery bars (one RawImage each, instantiated from batteryBarPrefab into batteryBarContainer)
/// showing an ItemBattery: on an item in the world, in an inventory spot (inUI) or in the battery HUD.
/// </summary>
public class BatteryVisualLogic : MonoBehaviour
{
    public ItemBattery itemBattery;
    ItemBattery itemBatteryPrev;
    public bool inUI;
    public List<GameObject> bars = new List<GameObject>();
    public int batteryBars;
    public int currentBars;
    public GameObject batteryBarPrefab;
    public Transform batteryBarContainer;
    public HorizontalLayoutGroup batteryBarContainerGroup;
    public Color batteryColorMain = new Color(0.2f, 1f, 0.3f, 1f);
    public Color batteryColorEmpty = new Color(1f, 1f, 1f, 0.15f);
    public float targetScale = 1f;
    public float targetScaleOriginal = 1f;
    public float targetRotation;
    public Vector3 targetPosition;
    public Vector3 targetPositionOriginal;
    public SpringFloat springScale;
    public SpringFloat springRotation;
    public SpringVector3 springPosition;
    public bool doOutro;

    /// <summary>A new inUI bar row on a "Battery Visual" child of <paramref name="parent"/> (the HUD's, an inventory spot's).</summary>
    internal static BatteryVisualLogic CreateInUI(Transform parent)
    {
        var go = new GameObject("Battery Visual");
        go.transform.SetParent(parent, false);
        var logic = go.AddComponent<BatteryVisualLogic>();
        logic.inUI = true;
        return logic;
    }

    void Awake()
    {
        springScale = new SpringFloat();
        springRotation = new SpringFloat();
        springPosition = new SpringVector3();
        targetScaleOriginal = targetScale = transform.localScale.x;
        targetPositionOriginal = targetPosition = transform.localPosition;
        springScale.lastPosition = targetScale;
        springPosition.lastPosition = targetPosition;
        if (batteryBarContainer == null)
        {
            var container = new GameObject("Bar Container");
            container.transform.SetParent(transform, false);
            batteryBarContainer = container.transform;
            batteryBarContainerGroup = container.AddComponent<HorizontalLayoutGroup>();
        }
        if (batteryBarPrefab == null)
        {
            // Kept under an inactive holder, as a prefab asset would be: never shown, its copies active.
            var holder = new GameObject("Bar Prefab");
            holder.SetActive(false);
            holder.transform.SetParent(transform, false);
            batteryBarPrefab = new GameObject("Battery Bar");
            batteryBarPrefab.transform.SetParent(holder.transform, false);
            batteryBarPrefab.AddComponent<RawImage>();
        }
    }

    void OnEnable()
    {
        doOutro = false;
        targetScale = targetScaleOriginal;
        targetPosition = targetPositionOriginal;
        targetRotation = 0f;
        itemBatteryPrev = null;
    }

    void Update()
    {
        if (itemBattery != itemBatteryPrev)
        {
            itemBatteryPrev = itemBattery;
            BatteryBarsSet();
        }
        BatteryBarsUpdate();
        if (doOutro) targetScale = 0f;
        float dt = Time.deltaTime;
        float s = springScale.Step(targetScale, dt);
        transform.localScale = new Vector3(s, s, s);
        transform.localRotation = Quaternion.Euler(0f, 0f, springRotation.Step(targetRotation, dt));
        transform.localPosition = springPosition.Step(targetPosition, dt);
    }

    /// <summary>Rebuilds the bars for the battery's bar count.</summary>
    void BatteryBarsSet()
    {
        foreach (GameObject bar in bars) if (bar != null) Destroy(bar);
        bars.Clear();
        batteryBars = itemBattery != null ? itemBattery.batteryBars : 0;
        for (int i = 0; i < batteryBars; i++)
        {
            bars.Add(Instantiate(batteryBarPrefab, batteryBarContainer));
        }
    }

    /// <summary>Lights the first currentBars bars from the battery's charge.</summary>
    void BatteryBarsUpdate()
    {
        currentBars = itemBattery != null ? Mathf.Clamp(itemBattery.batteryLifeInt, 0, batteryBars) : 0;
        for (int i = 0; i < bars.Count; i++)
        {
            RawImage img = bars[i] != null ? bars[i].GetComponent<RawImage>() : null;
            if (img != null) img.color = i < currentBars ? batteryColorMain : batteryColorEmpty;
        }
    }
}

/// <summary>A HUD element that can be shown or hidden.</summary>
public class SemiUI : MonoBehaviour
{
    public bool hidden = true;

    public void Show()
    {
        hidden = false;
    }

    public void Hide()
    {
        hidden = true;
    }
}

/// <summary>The HUD battery readout: shows the battery of the item the local player holds.</summary>
public class BatteryUI : SemiUI
{
    public static BatteryUI instance;

    public BatteryVisualLogic batteryVisualLogic;
    public RectTransform textRectTransform;
    public float batteryShowTimer;

    void Awake()
    {
        instance = this;
        if (batteryVisualLogic == null) batteryVisualLogic = GetComponentInChildren<BatteryVisualLogic>(true);
        if (batteryVisualLogic == null) batteryVisualLogic = BatteryVisualLogic.CreateInUI(transform);
    }

    void Update()
    {
        BatteryFetch();
        if (batteryShowTimer > 0f)
        {
            batteryShowTimer -= Time.deltaTime;
            Show();
        }
        else Hide();
    }

    /// <summary>Takes the held item's battery (if any) as the one to show.</summary>
    void BatteryFetch()
    {
        PhysGrabber grabber = PhysGrabber.instance;
        if (grabber == null || !grabber.grabbed || grabber.grabbedPhysGrabObject == null) return;
        ItemBattery battery = grabber.grabbedPhysGrabObject.GetComponent<ItemBattery>();
        if (battery == null || battery.suppressBatteryUI) return;
        batteryVisualLogic.itemBattery = battery;
        batteryShowTimer = 0.2f;
    }
}

/// <summary>The local player's inventory: its spots by index.</summary>
public class Inventory : MonoBehaviour
{
    public static Inventory instance;

    public List<InventorySpot> inventorySpots = new List<InventorySpot>();

    void Awake()
    {
        instance = this;
        foreach (InventorySpot spot in GetComponentsInChildren<InventorySpot>(true))
            if (!inventorySpots.Contains(spot)) inventorySpots.Add(spot);
    }

    public InventorySpot GetSpotByIndex(int index)
    {
        return index >= 0 && index < inventorySpots.Count ? inventorySpots[index] : null;
    }

    /// <summary>-1 when the spot holds no item with a battery, else the battery's state 0..6.</summary>
    public int GetBatteryStateFromInventorySpot(int index)
    {
        InventorySpot spot = GetSpotByIndex(index);
        if (spot == null || !spot.IsOccupied()) return -1;
        ItemBattery battery = spot.CurrentItem.GetComponent<ItemBattery>();
        return battery != null ? battery.BatteryState() : -1;
    }
}

/// <summary>One inventory spot: the item in it and its battery bar (a BatteryVisualLogic child, inUI).</summary>
public class InventorySpot : MonoBehaviour
{
    public BatteryVisualLogic batteryVisualLogic;

    public ItemEquippable CurrentItem { get; private set; }

    void Awake()
    {
        if (Inventory.instance != null && !Inventory.instance.inventorySpots.Contains(this))
            Inventory.instance.inventorySpots.Add(this);
        if (batteryVisualLogic == null) batteryVisualLogic = BatteryVisualLogic.CreateInUI(transform);
    }

    void Update()
    {
        ItemBattery battery = IsOccupied() ? CurrentItem.GetComponent<ItemBattery>() : null;
        if (batteryVisualLogic != null && batteryVisualLogic.enabled) batteryVisualLogic.itemBattery = battery;
    }

    public bool IsOccupied()
    {
        return CurrentItem != null;
    }

    /// <summary>Puts the item in this spot.</summary>
    public void EquipItem(ItemEquippable item)
    {
        CurrentItem = item;
        if (item != null) item.isEquipped = true;
    }

    /// <summary>Empties the spot.</summary>
    public void UnequipItem()
    {
        if (CurrentItem != null) CurrentItem.isEquipped = false;
        CurrentItem = null;
    }
}
