// Stand-in for R.E.P.O.'s game classes (Assembly-CSharp): the drone items (ItemDrone and its heal/battery
// kinds), with plain vanilla bodies that let the plug-in run here; not the game's code.
using UnityEngine;

/// <summary>
/// A drone: switched on it hovers (ZeroGravity); with targetPlayers set it looks for a player, deploys its
/// beam (DrawBeamLine), locks its magnet on (ActivateMagnet) and stays attached, following the player.
/// </summary>
public class ItemDrone : MonoBehaviour
{
    public enum State { Idle, Disabled, ZeroGravity, BeamDeployed, Attached }

    public State currentState = State.Idle;
    public bool itemActivated;
    public bool magnetActive;
    public bool targetPlayers;
    public Transform magnetTarget;
    public float targetRange = 6f;
    public LineBetweenTwoPoints lineBetweenTwoPoints;
    public Texture2D droneIcon;
    public Rigidbody rb;

    ItemToggle itemToggle;
    PhysGrabObject physGrabObject;

    void Awake()
    {
        if (rb == null) rb = GetComponent<Rigidbody>();
        itemToggle = GetComponent<ItemToggle>();
        physGrabObject = GetComponent<PhysGrabObject>();
        if (lineBetweenTwoPoints == null)
        {
            var beam = new GameObject("Beam");
            beam.transform.SetParent(transform, false);
            lineBetweenTwoPoints = beam.AddComponent<LineBetweenTwoPoints>();
        }
        if (currentState != State.BeamDeployed && currentState != State.Attached) lineBetweenTwoPoints.enabled = false;
    }

    void Update()
    {
        if (itemToggle != null && itemToggle.toggleState != itemActivated) ButtonToggle();
        if (!itemActivated || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (targetPlayers && currentState == State.ZeroGravity && TargetFindPlayer()) StateSet(State.BeamDeployed);
    }

    void FixedUpdate()
    {
        switch (currentState)
        {
            case State.ZeroGravity:
                if (physGrabObject != null) physGrabObject.OverrideZeroGravity();
                break;
            case State.BeamDeployed: StateBeamDeployed(); break;
            case State.Attached: StateAttached(); break;
        }
    }

    /// <summary>The switch changed: follow the ItemToggle (or flip) and hover or rest.</summary>
    public void ButtonToggle()
    {
        itemActivated = itemToggle != null ? itemToggle.toggleState : !itemActivated;
        if (itemActivated) { StateSet(State.ZeroGravity); return; }
        magnetActive = false;
        magnetTarget = null;
        if (lineBetweenTwoPoints != null) lineBetweenTwoPoints.enabled = false;
        StateSet(State.Idle);
    }

    public void StateSet(State state)
    {
        currentState = state;
    }

    void StateBeamDeployed()
    {
        if (magnetTarget == null) { StateSet(State.ZeroGravity); return; }
        DrawBeamLine();
        ActivateMagnet();
    }

    void StateAttached()
    {
        if (magnetTarget == null || !itemActivated)
        {
            magnetActive = false;
            if (lineBetweenTwoPoints != null) lineBetweenTwoPoints.enabled = false;
            StateSet(itemActivated ? State.ZeroGravity : State.Idle);
            return;
        }
        DrawBeamLine();
        if (physGrabObject != null) physGrabObject.OverrideZeroGravity();
        if (rb != null)
        {
            Vector3 hover = magnetTarget.position + Vector3.up * 1.5f;
            rb.velocity = Vector3.ClampMagnitude((hover - rb.position) * 2f, 4f);
        }
    }

    void DrawBeamLine()
    {
        if (lineBetweenTwoPoints == null || magnetTarget == null) return;
        lineBetweenTwoPoints.enabled = true;
    }

    /// <summary>Picks the nearest living player in range that the drone's kind accepts.</summary>
    bool TargetFindPlayer()
    {
        ItemDroneHeal heal = GetComponent<ItemDroneHeal>();
        PlayerAvatar best = null;
        float bestDistance = targetRange;
        foreach (PlayerAvatar player in SemiFunc.PlayerGetAll())
        {
            if (player == null || player.deadSet) continue;
            if (heal != null && !heal.CustomTargetingCondition(player.gameObject)) continue;
            float d = Vector3.Distance(player.transform.position, transform.position);
            if (d > bestDistance) continue;
            bestDistance = d;
            best = player;
        }
        magnetTarget = best != null ? best.transform : null;
        return best != null;
    }

    void ActivateMagnet()
    {
        magnetActive = true;
        StateSet(State.Attached);
    }
}

/// <summary>The heal drone: targets hurt players and heals the one it is attached to.</summary>
public class ItemDroneHeal : MonoBehaviour
{
    public int healAmount = 10;
    public float healInterval = 1f;

    ItemDrone itemDrone;
    float healTimer;

    void Awake() { itemDrone = GetComponent<ItemDrone>(); }

    void Update()
    {
        if (itemDrone == null) return;
        itemDrone.targetPlayers = true;
        if (!itemDrone.magnetActive || itemDrone.magnetTarget == null || !SemiFunc.IsMasterClientOrSingleplayer())
        {
            healTimer = 0f;
            return;
        }
        healTimer += Time.deltaTime;
        if (healTimer < healInterval) return;
        healTimer = 0f;
        PlayerAvatar player = itemDrone.magnetTarget.GetComponentInParent<PlayerAvatar>();
        if (player != null && CustomTargetingCondition(player.gameObject)) player.playerHealth.HealOther(healAmount, true);
    }

    /// <summary>A target is a living player who is missing health.</summary>
    public bool CustomTargetingCondition(GameObject target)
    {
        PlayerAvatar player = target != null ? target.GetComponentInParent<PlayerAvatar>() : null;
        return player != null && !player.deadSet && player.playerHealth != null
               && player.playerHealth.health < player.playerHealth.maxHealth;
    }
}

/// <summary>The battery drone (recharges items it is attached to; nothing here reads it).</summary>
public class ItemDroneBattery : MonoBehaviour
{
}

/// <summary>The drone's beam: a line between two points, drawn while enabled.</summary>
public class LineBetweenTwoPoints : MonoBehaviour
{
}
