// Stand-in for R.E.P.O.'s game classes (Assembly-CSharp): players, their health, and grabbing physics
// objects, with plain bodies that let the plug-in run here; not the game's code.
using System.Collections.Generic;
using UnityEngine;

/// <summary>A player. The first one made is the local player (<c>instance</c>, isLocal).</summary>
public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;

    public bool isLocal;
    public bool deadSet;
    public PlayerHealth playerHealth;

    void Awake()
    {
        if (instance == null)
        {
            instance = this;
            isLocal = true;
        }
        if (playerHealth == null) playerHealth = GetComponent<PlayerHealth>();
        if (playerHealth == null) playerHealth = gameObject.AddComponent<PlayerHealth>();
    }
}

/// <summary>A player's health (0..maxHealth).</summary>
public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public int maxHealth = 100;

    /// <summary>The local player heals: health rises by healAmount, up to maxHealth.</summary>
    public void Heal(int healAmount, bool effect = true)
    {
        if (healAmount <= 0 || health <= 0) return;
        health = Mathf.Min(maxHealth, health + healAmount);
    }

    /// <summary>Heals this (other) player: health rises by healAmount, up to maxHealth.</summary>
    public void HealOther(int healAmount, bool effect)
    {
        Heal(healAmount, effect);
    }
}

/// <summary>
/// A grabbable physics object. FixedUpdate applies the short overrides (zero gravity, kinematic) set this
/// step and mirrors the rigidbody's velocities.
/// </summary>
public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public bool grabbed;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public List<Transform> colliders = new List<Transform>();
    public float grabDisableTimer;
    public bool isKinematic;
    public Vector3 rbVelocity;
    public Vector3 rbAngularVelocity;

    float zeroGravityTimer;
    bool zeroGravityApplied;
    float kinematicTimer;

    void Awake()
    {
        if (rb == null) rb = GetComponent<Rigidbody>();
    }

    /// <summary>No gravity for the next <paramref name="time"/> seconds.</summary>
    public void OverrideZeroGravity(float time = 0.1f)
    {
        zeroGravityTimer = time;
    }

    /// <summary>Kinematic for the next <paramref name="time"/> seconds (0 ends it now).</summary>
    public void OverrideKinematic(float time = 0.1f)
    {
        kinematicTimer = time;
        isKinematic = time > 0f;
        if (rb != null) rb.isKinematic = isKinematic;
    }

    /// <summary>Grab torque scaled by <paramref name="strength"/> for the next <paramref name="time"/> seconds (nothing here applies torque).</summary>
    public void OverrideTorqueStrength(float strength, float time = 0.1f)
    {
    }

    /// <summary>Moves the object (rigidbody and transform) to the pose at once.</summary>
    public void Teleport(Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        transform.rotation = rotation;
        if (rb != null)
        {
            rb.position = position;
            rb.rotation = rotation;
        }
    }

    /// <summary>A player starts holding this object.</summary>
    public void GrabStarted(PhysGrabber player)
    {
        if (player == null) return;
        if (!playerGrabbing.Contains(player)) playerGrabbing.Add(player);
        grabbed = true;
        player.grabbed = true;
        player.grabbedPhysGrabObject = this;
        player.grabbedObject = rb;
    }

    /// <summary>A player lets go of this object.</summary>
    public void GrabEnded(PhysGrabber player)
    {
        if (player == null) return;
        playerGrabbing.Remove(player);
        grabbed = playerGrabbing.Count > 0;
        if (player.grabbedPhysGrabObject == this)
        {
            player.grabbed = false;
            player.grabbedPhysGrabObject = null;
            player.grabbedObject = null;
        }
    }

    /// <summary>
    /// Runs the overrides: no gravity while zero gravity is overridden or the object is held (gravity
    /// comes back when that ends), kinematic until its override runs out. A held object follows the
    /// first holder's physGrabPoint (or stays put without one).
    /// </summary>
    void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        if (grabDisableTimer > 0f) grabDisableTimer = Mathf.Max(0f, grabDisableTimer - dt);
        if (rb == null) return;

        bool zeroGravity = zeroGravityTimer > 0f || grabbed;
        if (zeroGravity) rb.useGravity = false;
        else if (zeroGravityApplied) rb.useGravity = true;
        zeroGravityApplied = zeroGravity;
        if (zeroGravityTimer > 0f) zeroGravityTimer -= dt;

        if (kinematicTimer > 0f)
        {
            rb.isKinematic = true;
            kinematicTimer -= dt;
            if (kinematicTimer <= 0f) rb.isKinematic = false;
        }
        isKinematic = rb.isKinematic;

        if (grabbed)
        {
            PhysGrabber holder = playerGrabbing.Count > 0 ? playerGrabbing[0] : null;
            Transform point = holder != null ? holder.physGrabPoint : null;
            rb.velocity = point != null ? (point.position - rb.position) * 10f : Vector3.zero;
        }
        rbVelocity = rb.velocity;
        rbAngularVelocity = rb.angularVelocity;
    }
}

/// <summary>Marks a collider as part of a PhysGrabObject.</summary>
public class PhysGrabObjectCollider : MonoBehaviour
{
    public int colliderID;
    PhysGrabObject physGrabObject;

    void Awake()
    {
        if (physGrabObject == null) physGrabObject = GetComponentInParent<PhysGrabObject>();
    }
}

/// <summary>A player's grabbing beam. The first one made is the local player's (<c>instance</c>).</summary>
public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;

    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;
    public Rigidbody grabbedObject;
    public PlayerAvatar playerAvatar;
    public Transform physGrabPoint;
    public Vector3 physGrabPointPosition;

    void Awake()
    {
        if (instance == null) instance = this;
        if (playerAvatar == null) playerAvatar = GetComponentInParent<PlayerAvatar>();
    }
}
