/*
 * Replaces a game item's visible model with a drone built from Unity primitives and enlarges its
 * grab colliders, while leaving the item's own components in place. Start skips objects parked far
 * below the world. Otherwise it disables every renderer not named "MV_…", builds an MV_Root
 * hierarchy under this transform, and resizes or adds grab colliders. Each frame, Update reads
 * activation and player distance from an EvtaviaRuntime on this object or a parent, eases rotor
 * spin toward a speed-driven target, sets the plus panel's glow and bobs the body. NotifyHeal
 * opens a short glow window that Update reads, and RefreshPips lights tank pips from the runtime's
 * fill fraction.
 */
using HarmonyLib;
using UnityEngine;

namespace EVTAVIA.HealerDrone;

/// <summary>
/// Replaces the vanilla healer crossbow-box model with a chunky,
/// boxy EVTAVIA drone with a + panel. Keeps all native scripts so grab / carry / summon still work.
/// </summary>
public class EvtaviaVisual : MonoBehaviour
{
    /// <summary>
    /// Rotor transforms built in Build; even indices spin one way and odd indices the other.
    /// </summary>
    private Transform[] _rotors;
    /// <summary>
    /// Starts at -1 because the lit count is clamped to 0 or more, so the first UpdatePips always
    /// assigns materials.
    /// </summary>
    private int _lastLit = -1;
    private Light _plusLight;
    /// <summary>
    /// Parent of every visible part; Update moves only its localPosition, so the body, arms, light
    /// and HUD bob together.
    /// </summary>
    private Transform _bob;
    /// <summary>
    /// Accumulated seconds used as the phase for the bob and heal-pulse sine waves.
    /// </summary>
    private float _t;
    private MeshRenderer[] _pips;
    private Material _pipOn, _pipOff, _plusMat;
    private float _healGlowUntil;
    private Vector3 _lastPos;
    /// <summary>
    /// False until the first speed estimate, so that call has no earlier position to difference
    /// against.
    /// </summary>
    private bool _haveLastPos;
    /// <summary>
    /// Smoothed rotor speed in degrees per second; it starts at 0, so the rotors ramp up rather
    /// than jump.
    /// </summary>
    private float _spinSmooth;
    private EvtaviaRuntime _cachedRuntime;
    private Rigidbody _cachedRb;
    private const float DroneScale = 0.24f;
    private const float SpinIdle = 720f, SpinFast = 2000f, HealGlowSeconds = 0.35f;
    /// <summary>
    /// Static, so the grab-setup log line is written once across all instances.
    /// </summary>
    private static bool _loggedGrabSetup;

    /// <summary>
    /// HideVanilla runs before Build, so only renderers that existed beforehand are disabled; the
    /// freshly built parts stay visible.
    /// </summary>
    private void Start()
    {
        // PhysGrabObject pools destroyed items down off-world — drop visuals there.
        if (transform.position.y < -500f)
        {
            // Disabling the component stops Update, and nothing is built for pooled copies.
            enabled = false;
            return;
        }
        HideVanilla();
        Build();
        SetupGrabVolume();
    }

    /// <summary>Called when healer fires healing shots.</summary>
    internal void NotifyHeal()
    {
        // Each call pushes the deadline to 0.35 s after the latest shot, so a steady stream of
        // shots keeps the glow on.
        _healGlowUntil = Time.time + HealGlowSeconds;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        _t += dt;

        if (_cachedRuntime == null)
            _cachedRuntime = GetComponent<EvtaviaRuntime>() ?? GetComponentInParent<EvtaviaRuntime>();
        var r = _cachedRuntime;
        // With no runtime found, the drone is treated as off: the rotors wind down and the bob
        // stops.
        bool on = r != null && r.IsActivated();
        bool healing = Time.time <= _healGlowUntil;

        // Horizontal speed — prefer real rigidbody velocity, else position delta
        float speed = EstimateHorizontalSpeed(dt);

        // Rotor spin: slow idle; faster while moving
        float spinTarget = 0f;
        if (on)
        {
            // Full intensity at 1.55 units/s or faster; for example, 0.775 gives 0.5.
            float moveIntensity = Mathf.Clamp01(speed / 1.55f);
            float carryBoost = 0f;
            if (r != null)
            {
                // subtle extra spin if follow distance is large
                carryBoost = Mathf.Clamp01((r.LastPlayerDist - 3.2f) / 4.5f) * 0.45f;
            }
            // Example: 0.5 + 0.225 = 0.725, so the target is 720 + 0.725 × 1280 = 1648 deg/s.
            // While off, the target stays 0.
            spinTarget = Mathf.Lerp(SpinIdle, SpinFast, Mathf.Clamp01(moveIntensity + carryBoost));
        }
        // Exponential easing that does not depend on frame rate. At 60 fps (dt ≈ 0.0167), each
        // frame closes about 12.5% of the gap, with a time constant of 1/8 s.
        _spinSmooth = Mathf.Lerp(_spinSmooth, spinTarget, 1f - Mathf.Exp(-8f * dt));

        if (_rotors != null)
        {
            float deg = _spinSmooth * dt;
            for (int i = 0; i < _rotors.Length; i++)
            {
                if (_rotors[i] == null) continue;
                int dir = (i % 2 == 0) ? 1 : -1;
                // Spins about each rotor's own Y axis by degrees per second × dt.
                _rotors[i].Rotate(0f, deg * dir, 0f, Space.Self);
            }
        }

        UpdatePlusGlow(on, healing);

        if (_bob != null)
        {
            // Amplitude 0.014 in MV_Root space, which is scaled by 0.28; the period is 2π / 2.4 ≈
            // 2.6 s.
            float bob = on ? Mathf.Sin(_t * 2.4f) * 0.014f : 0f;
            _bob.localPosition = new Vector3(0, bob, 0);
        }
    }

    /// <summary>
    /// Returns the larger of the rigidbody's horizontal speed and the speed from this frame's
    /// position change, so motion that the velocity does not report still counts. It updates
    /// _lastPos on every call, so it is meant to be called once per frame.
    /// </summary>
    private float EstimateHorizontalSpeed(float dt)
    {
        float fromRb = 0f;
        if (_cachedRb == null)
            _cachedRb = GetComponent<Rigidbody>() ?? GetComponentInParent<Rigidbody>() ?? GetComponentInChildren<Rigidbody>();
        if (_cachedRb != null)
        {
            Vector3 v = _cachedRb.velocity;
            // Vertical motion is dropped, so falling or lifting does not speed up the rotors.
            v.y = 0f;
            fromRb = v.magnitude;
        }
        Vector3 pos = transform.position;
        // The dt guard avoids dividing by zero on paused or zero-length frames.
        if (_haveLastPos && dt > 1e-5f)
        {
            Vector3 d = pos - _lastPos;
            d.y = 0f;
            float fromPos = d.magnitude / dt;
            if (fromPos > fromRb) fromRb = fromPos;
        }
        _lastPos = pos;
        _haveLastPos = true;
        return fromRb;
    }

    private void UpdatePlusGlow(bool on, bool healing)
    {
        // Dim idle values, used when the drone is neither activated nor healing.
        float emission = 0.55f;
        float lightI = 0.45f;
        if (healing)
        {
            // While healing, emission oscillates between 2.05 and 2.75 at about 2.2 Hz; healing
            // outranks the activated state.
            emission = 2.4f + Mathf.Sin(_t * 14f) * 0.35f;
            lightI = 1.55f;
        }
        else if (on)
        {
            emission = 1.05f;
            lightI = 0.75f;
        }

        if (_plusMat != null)
        {
            // SetEmission also rewrites the base color, so from the first frame the plus takes
            // this tint instead of the one set in Build. Because the material is shared, both plus
            // bars change together.
            SetEmission(_plusMat, new Color(0.05f, 1f, 0.28f), emission);
        }
        if (_plusLight != null)
        {
            _plusLight.enabled = true;
            _plusLight.intensity = lightI;
            _plusLight.color = healing ? new Color(0.25f, 1f, 0.45f) : new Color(0.35f, 1f, 0.55f);
        }
    }

    /// <summary>
    /// Pips are not refreshed in Update; they change only when this is called.
    /// </summary>
    internal void RefreshPips()
    {
        UpdatePips();
    }

    private void UpdatePips()
    {
        if (_pips == null)
            return;
        // Not cached like Update's lookup, so each call searches again.
        var r = GetComponent<EvtaviaRuntime>() ?? GetComponentInParent<EvtaviaRuntime>();
        // With no runtime, every pip is lit.
        float f = r != null ? r.Fill01 : 1f;
        // The small subtraction keeps exact boundaries from rounding up. With 10 pips, a fill of
        // 0.5 gives ceil(4.999) = 5 and 0.51 gives 6; a fill of 0 gives 0.
        int lit = Mathf.Clamp(Mathf.CeilToInt(f * _pips.Length - 0.001f), 0, _pips.Length);
        // Skips the material writes when the lit count has not changed.
        if (lit == _lastLit)
            return;
        _lastLit = lit;
        for (int i = 0; i < _pips.Length; i++)
        {
            if (_pips[i] == null)
                continue;
            // Swaps whole shared materials rather than editing colors, so the two pip materials
            // are never modified here.
            _pips[i].sharedMaterial = i < lit ? _pipOn : _pipOff;
        }
    }

    private void SetupGrabVolume()
    {
        // Removes an MV_Grab child from an earlier run. Destroy takes effect at the end of the
        // frame, so the object is still found this frame.
        var old = transform.Find("MV_Grab");
        if (old != null)
            Destroy(old.gameObject);

        PhysGrabObject p = GetComponent<PhysGrabObject>() ?? GetComponentInParent<PhysGrabObject>();
        if (p != null)
            p.grabDisableTimer = 0f;
        ItemAttributes attrs = GetComponent<ItemAttributes>() ?? GetComponentInParent<ItemAttributes>();
        if (attrs != null)
            attrs.disableUI = false;

        // Match colliders to the pickup layer.
        int layer = -1;
        // Includes inactive children. Every marker collider is enlarged, and the layer ends up as
        // that of the last one visited.
        var physCols = GetComponentsInChildren<PhysGrabObjectCollider>(true);
        foreach (var pc in physCols)
        {
            if (pc == null) continue;
            // Needed because a Destroy-pending MV_Grab is still present during this call.
            if (pc.gameObject.name == "MV_Grab") continue;   // never reuse our own probe
            layer = pc.gameObject.layer;
            Enlarge(pc.gameObject, transform);
        }

        if (layer < 0)
        {
            // Fallback: the first collider not named "MV_…" that is off layer 0 supplies the
            // layer.
            foreach (var cx in GetComponentsInChildren<Collider>(true))
            {
                if (cx == null) continue;
                if (cx.gameObject.name.StartsWith("MV_")) continue;
                if (cx.gameObject.layer != 0)
                {
                    layer = cx.gameObject.layer;
                    break;
                }
            }
        }

        // Without PhysGrabObjectCollider markers, fall back to the grab object's layer.
        if (layer < 0 && p != null)
            layer = p.gameObject.layer;
        // Last resort is this object's own layer, so layer is never left negative below this
        // point.
        if (layer < 0)
            layer = gameObject.layer;

        // Root shell without markers: add a box collider and a marker.
        if (physCols.Length == 0 && p != null)
        {
            var shell = p.gameObject;
            shell.layer = layer;
            var bc = shell.GetComponent<BoxCollider>();
            if (bc == null)
                bc = shell.AddComponent<BoxCollider>();
            // Local size just under the 0.52–0.58 world minimum used by Enlarge, raised 0.04 to
            // match the chassis centre.
            bc.size = new Vector3(0.52f, 0.48f, 0.52f);
            bc.center = new Vector3(0f, 0.04f, 0f);
            bc.isTrigger = false;
            bc.enabled = true;

            var marker = shell.GetComponent<PhysGrabObjectCollider>();
            if (marker == null)
                marker = shell.AddComponent<PhysGrabObjectCollider>();
            marker.colliderID = 1;
            // AccessTools.Field finds the field by name, including non-public ones. If it is not
            // found, the marker is left without a link to the grab object.
            var f = AccessTools.Field(typeof(PhysGrabObjectCollider), "physGrabObject");
            if (f != null)
                f.SetValue(marker, p);

            // The Contains check keeps repeated setups from adding the shell twice.
            if (p.colliders != null && !p.colliders.Contains(shell.transform))
                p.colliders.Add(shell.transform);
        }

        if (!_loggedGrabSetup)
        {
            _loggedGrabSetup = true;
            // Markers are counted again, so a marker added above is included.
            Plugin.Log.LogInfo($"Grab setup: layer={layer} markers={GetComponentsInChildren<PhysGrabObjectCollider>(true).Length} (once)");
        }
    }

    /// <summary>
    /// Converts world-space minimum sizes into the host's local space by dividing by lossyScale.
    /// For example, an x scale of 0.5 needs a local 1.16 to reach 0.58 world. Sizes only grow
    /// (Max), but centres are always moved. The 0.001 floor avoids dividing by zero scale.
    /// </summary>
    private static void Enlarge(GameObject host, Transform root)
    {
        // Minimum world size for grabbing
        var want = new Vector3(0.58f, 0.54f, 0.56f);
        var ls = host.transform.lossyScale;
        var pad = new Vector3(
            want.x / Mathf.Max(0.001f, Mathf.Abs(ls.x)),
            want.y / Mathf.Max(0.001f, Mathf.Abs(ls.y)),
            want.z / Mathf.Max(0.001f, Mathf.Abs(ls.z)));

        // Cover the visible drone — local point near chassis middle
        Vector3 localCenter = host.transform.InverseTransformPoint(root.TransformPoint(new Vector3(0f, 0.04f, 0f)));

        var box = host.GetComponent<BoxCollider>();
        if (box != null)
        {
            box.size = Vector3.Max(box.size, pad);
            box.center = localCenter;
            box.enabled = true;
            box.isTrigger = false;
        }

        var sph = host.GetComponent<SphereCollider>();
        if (sph != null)
        {
            // Uses the largest axis scale, so the radius reaches at least 0.34 world units along
            // every axis.
            float r = 0.34f / Mathf.Max(0.001f, Mathf.Max(Mathf.Abs(ls.x), Mathf.Abs(ls.y), Mathf.Abs(ls.z)));
            sph.radius = Mathf.Max(sph.radius, r);
            sph.center = localCenter;
            sph.enabled = true;
            sph.isTrigger = false;
        }

        var cap = host.GetComponent<CapsuleCollider>();
        if (cap != null)
        {
            // The radius is scaled against the larger horizontal axis and the height against Y,
            // giving at least 0.28 world radius and 0.54 height.
            float cr = Mathf.Max(0.001f, Mathf.Max(Mathf.Abs(ls.x), Mathf.Abs(ls.z)));
            cap.radius = Mathf.Max(cap.radius, 0.28f / cr);
            cap.height = Mathf.Max(cap.height, 0.54f / Mathf.Max(0.001f, Mathf.Abs(ls.y)));
            cap.center = localCenter;
            cap.enabled = true;
        }

        // A host with none of the three collider types gets a new padded box.
        if (box == null && sph == null && cap == null)
        {
            var b = host.AddComponent<BoxCollider>();
            b.size = pad;
            b.center = localCenter;
            b.isTrigger = false;
        }
    }

    private void HideVanilla()
    {
        // Includes inactive children. Renderers are only disabled, so the original objects and
        // their scripts remain.
        foreach (var r in GetComponentsInChildren<Renderer>(true))
        {
            if (r == null) continue;
            // Parts named "MV_…" stay visible, so calling this after a build does not hide the
            // drone.
            if (r.transform.name.StartsWith("MV_")) continue;
            r.enabled = false;
        }
    }

    private void Build()
    {
        // Rebuilding replaces any earlier MV_Root; the old one lingers until the end of the frame.
        var oldRoot = transform.Find("MV_Root");
        if (oldRoot != null)
            Destroy(oldRoot.gameObject);

        var root = new GameObject("MV_Root").transform;
        root.SetParent(transform, false);
        root.localPosition = Vector3.zero;
        root.localRotation = Quaternion.identity;
        // Every position and size below is multiplied by this 0.28 root scale.
        root.localScale = Vector3.one * 0.28f;

        _bob = new GameObject("MV_Bob").transform;
        _bob.SetParent(root, false);

        // Mat arguments: color, emission strength, smoothness, metallic.
        var white = Mat(new Color(0.95f, 0.96f, 0.97f), 0f, 0.55f, 0.05f);
        var teal = Mat(new Color(0.05f, 0.58f, 0.62f), 0.12f, 0.42f, 0.35f);
        var glass = Mat(new Color(0.78f, 0.8f, 0.82f), 0f, 0.35f, 0.08f);
        var dark = Mat(new Color(0.55f, 0.58f, 0.6f), 0f, 0.5f, 0.55f);
        // + symbol — green
        _plusMat = Mat(new Color(0.15f, 1f, 0.38f), 1.4f, 0.15f, 0.02f);
        var plusRed = Mat(new Color(0.9f, 0.08f, 0.08f), 0.35f, 0.3f, 0.05f);
        var rotor = Mat(new Color(0.05f, 0.05f, 0.06f), 0f, 0.25f, 0.15f);
        var cam = Mat(new Color(0.08f, 0.09f, 0.1f), 0f, 0.3f, 0.4f);
        var camLens = Mat(new Color(0.02f, 0.03f, 0.04f), 0.05f, 0.9f, 0.95f);
        // Kept in fields so UpdatePips can swap between them.
        var pipOn = _pipOn = Mat(new Color(0.2f, 1f, 0.45f), 1.6f, 0.15f, 0.02f);
        var pipOff = _pipOff = Mat(new Color(0.06f, 0.12f, 0.1f), 0f, 0.35f, 0.05f);
        var stat = Mat(new Color(0.1f, 0.55f, 0.28f), 0.8f, 0.2f, 0.05f);

        // ---- Main chunky body (Y is VERTICAL; XZ = chassis width)
        Prim(PrimitiveType.Cube, "MV_Body", _bob, new Vector3(0, 0.12f, 0), new Vector3(1.5f, 1.05f, 1.5f), white);
        Prim(PrimitiveType.Cube, "MV_BevelT", _bob, new Vector3(0, 0.62f, 0), new Vector3(1.42f, 0.08f, 1.42f), white);
        Prim(PrimitiveType.Cube, "MV_BevelB", _bob, new Vector3(0, -0.38f, 0), new Vector3(1.44f, 0.08f, 1.44f), white);

        // Wide teal skirt / base plate
        Prim(PrimitiveType.Cube, "MV_Skirt", _bob, new Vector3(0, -0.62f, 0), new Vector3(1.52f, 0.42f, 1.52f), teal);
        Prim(PrimitiveType.Cube, "MV_SkirtLip", _bob, new Vector3(0, -0.4f, 0), new Vector3(1.54f, 0.06f, 1.54f), teal);

        // Front panel
        float fz = 0.76f;
        Prim(PrimitiveType.Cube, "MV_Hatch", _bob, new Vector3(0, 0.08f, fz), new Vector3(1.15f, 1.05f, 0.035f), glass);
        // Four corner bolts
        float bx = 0.48f, by = 0.42f;
        // Four bolts at (±0.48, 0.08 ± 0.42), slightly proud of the hatch.
        foreach (int sx in new[] { -1, 1 })
        foreach (int sy in new[] { -1, 1 })
            Prim(PrimitiveType.Sphere, "MV_Bolt", _bob, new Vector3(sx * bx, 0.08f + sy * by, fz + 0.03f), Vector3.one * 0.07f, dark);

        // Large green + in front of the hatch
        float frontFace = fz + 0.04f;
        // The plus bars start at 0.8, just in front of the hatch's 0.035-deep slab.
        Prim(PrimitiveType.Cube, "MV_PlusH", _bob, new Vector3(0, 0.08f, frontFace), new Vector3(0.72f, 0.22f, 0.045f), _plusMat);
        Prim(PrimitiveType.Cube, "MV_PlusV", _bob, new Vector3(0, 0.08f, frontFace), new Vector3(0.22f, 0.72f, 0.045f), _plusMat);
        // Red accent cross
        Prim(PrimitiveType.Cube, "MV_RedPlusH", _bob, new Vector3(0.38f, 0.40f, frontFace + 0.01f), new Vector3(0.16f, 0.045f, 0.03f), plusRed);
        Prim(PrimitiveType.Cube, "MV_RedPlusV", _bob, new Vector3(0.38f, 0.40f, frontFace + 0.01f), new Vector3(0.045f, 0.16f, 0.03f), plusRed);

        // Bright green light so it reads in the dark
        var plusLightGo = new GameObject("MV_PlusLight");
        plusLightGo.transform.SetParent(_bob, false);
        plusLightGo.transform.localPosition = new Vector3(0, 0.08f, frontFace + 0.2f);
        _plusLight = plusLightGo.AddComponent<Light>();
        _plusLight.type = LightType.Point;
        _plusLight.color = new Color(0.25f, 1f, 0.45f);
        _plusLight.range = 1.2f;
        _plusLight.intensity = 0.55f;
        _plusLight.enabled = true;
        _plusLight.shadows = LightShadows.None;
        // Lit per vertex with no shadows, keeping this small light cheap.
        _plusLight.renderMode = LightRenderMode.ForceVertex;

        // Latch tabs on each side of hatch
        Prim(PrimitiveType.Cube, "MV_LatchL", _bob, new Vector3(-0.35f, -0.38f, fz + 0.02f), new Vector3(0.18f, 0.06f, 0.04f), dark);
        Prim(PrimitiveType.Cube, "MV_LatchR", _bob, new Vector3(0.35f, -0.38f, fz + 0.02f), new Vector3(0.18f, 0.06f, 0.04f), dark);

        // Roof stubby nub + side indicator lines
        Prim(PrimitiveType.Cylinder, "MV_TopNub", _bob, new Vector3(0, 0.72f, 0), new Vector3(0.14f, 0.08f, 0.14f), cam);
        Prim(PrimitiveType.Cube, "MV_LineL", _bob, new Vector3(-0.76f, 0.15f, 0), new Vector3(0.02f, 0.7f, 0.9f), glass);
        Prim(PrimitiveType.Cube, "MV_LineR", _bob, new Vector3(0.76f, 0.15f, 0), new Vector3(0.02f, 0.7f, 0.9f), glass);

        // ---- Rotor arms
        _rotors = new Transform[2];
        int[] xs = { -1, 1 };
        for (int i = 0; i < 2; i++)
        {
            int sx = xs[i];
            var arm = new GameObject("MV_Arm" + i).transform;
            arm.SetParent(_bob, false);
            arm.localPosition = new Vector3(sx * 0.7f, 0.45f, 0);

            Prim(PrimitiveType.Cube, "MV_Shoulder", arm, new Vector3(sx * 0.12f, 0, 0), new Vector3(0.28f, 0.22f, 0.28f), white);
            Prim(PrimitiveType.Cube, "MV_Boom", arm, new Vector3(sx * 0.38f, 0.02f, 0), new Vector3(0.42f, 0.16f, 0.2f), white);

            var motorSlot = new GameObject("MV_Motor").transform;
            motorSlot.SetParent(arm, false);
            motorSlot.localPosition = new Vector3(sx * 0.68f, 0.08f, 0);

            Prim(PrimitiveType.Cylinder, "MV_MotorBody", motorSlot, Vector3.zero, new Vector3(0.34f, 0.22f, 0.34f), teal);
            Prim(PrimitiveType.Cube, "MV_MotorRing", motorSlot, new Vector3(0, 0.2f, 0), new Vector3(0.38f, 0.05f, 0.38f), teal);

            var rot = new GameObject("MV_Rotor").transform;
            rot.SetParent(motorSlot, false);
            // The blades and hub sit under their own transform, so Update spins them without
            // turning the motor body.
            rot.localPosition = new Vector3(0, 0.28f, 0);
            Prim(PrimitiveType.Cube, "MV_BladeA", rot, Vector3.zero, new Vector3(1.55f, 0.014f, 0.1f), rotor);
            var bb = Prim(PrimitiveType.Cube, "MV_BladeB", rot, Vector3.zero, new Vector3(1.55f, 0.014f, 0.1f), rotor);
            // The second blade, turned 90°, forms a cross with the first.
            bb.localRotation = Quaternion.Euler(0, 90f, 0f);
            Prim(PrimitiveType.Sphere, "MV_Hub", rot, Vector3.zero, Vector3.one * 0.1f, rotor);
            _rotors[i] = rot;
        }

        // Camera under the chin
        Prim(PrimitiveType.Cylinder, "MV_CamRing", _bob, new Vector3(0, -0.84f, 0), new Vector3(0.36f, 0.04f, 0.36f), cam);
        Prim(PrimitiveType.Sphere, "MV_CamLens", _bob, new Vector3(0, -0.9f, 0), Vector3.one * 0.28f, camLens);
        Prim(PrimitiveType.Sphere, "MV_CamGlass", _bob, new Vector3(0, -0.92f, 0.02f), Vector3.one * 0.16f, camLens);

        // ---- HUD above the body
        var hud = new GameObject("MV_HUD").transform;
        hud.SetParent(_bob, false);
        hud.localPosition = new Vector3(0, 1.28f, 0.05f);
        Prim(PrimitiveType.Cube, "MV_HudBL", hud, new Vector3(-0.58f, 0, 0), new Vector3(0.05f, 0.2f, 0.03f), stat);
        Prim(PrimitiveType.Cube, "MV_HudBR", hud, new Vector3(0.58f, 0, 0), new Vector3(0.05f, 0.2f, 0.03f), stat);
        Prim(PrimitiveType.Cube, "MV_HudBT", hud, new Vector3(0, 0.1f, 0), new Vector3(1.16f, 0.035f, 0.03f), stat);
        Prim(PrimitiveType.Cube, "MV_HudBB", hud, new Vector3(0, -0.1f, 0), new Vector3(1.16f, 0.035f, 0.03f), stat);

        Prim(PrimitiveType.Cube, "MV_HudBack", hud, Vector3.zero, new Vector3(1.05f, 0.14f, 0.02f), cam);
        // One pip per tank bar, spaced 0.09 apart starting at x = −0.45.
        _pips = new MeshRenderer[EvtaviaRuntime.TankBarCount];
        for (int i = 0; i < EvtaviaRuntime.TankBarCount; i++)
        {
            // All pips start lit; the -1 initial value of _lastLit ensures the first UpdatePips
            // corrects them.
            _pips[i] = Prim(PrimitiveType.Cube, "MV_Pip" + i, hud, new Vector3(-0.45f + i * 0.09f, 0f, 0.025f), new Vector3(0.07f, 0.09f, 0.02f), pipOn).GetComponent<MeshRenderer>();
        }
        for (int i = 0; i < 4; i++)
        {
            // The status bars share pipOn, which is never edited, so they stay lit.
            Prim(PrimitiveType.Cube, "MV_Status" + i, hud, new Vector3(-0.21f + i * 0.14f, -0.22f, 0f), new Vector3(0.03f, 0.11f, 0.02f), pipOn);
        }
    }

    // ---------- helpers ----------

    private static void Corner(Material teal, Transform parent, float bw, float bh, float bd, int sx, int sy)
    {
        // Places one small plate inset 0.12 from a corner chosen by the signs sx and sy, just in
        // front of a bw×bh×bd box.
        Prim(PrimitiveType.Cube, "MV_Corner", parent, new Vector3(sx * (bw / 2 - 0.12f), sy * (bh / 2 - 0.12f), bd / 2 + 0.01f), new Vector3(0.2f, 0.2f, 0.03f), teal);
    }

    private static void Frame(Material mat, Transform parent, float w, float h, float z, float t)
    {
        // Four bars of thickness t outlining a w×h rectangle at depth z.
        Prim(PrimitiveType.Cube, "MV_FrmT", parent, new Vector3(0, h / 2f, z), new Vector3(w, t, t), mat);
        Prim(PrimitiveType.Cube, "MV_FrmB", parent, new Vector3(0, -h / 2f, z), new Vector3(w, t, t), mat);
        Prim(PrimitiveType.Cube, "MV_FrmL", parent, new Vector3(-w / 2f, 0, z), new Vector3(t, h, t), mat);
        Prim(PrimitiveType.Cube, "MV_FrmR", parent, new Vector3(w / 2f, 0, z), new Vector3(t, h, t), mat);
    }

    /// <summary>
    /// Builds one primitive with its colliders removed, so the visual parts add no physics of their
    /// own. Shadows and probes are off on every part.
    /// </summary>
    private static Transform Prim(PrimitiveType type, string name, Transform parent, Vector3 localPos, Vector3 scale, Material mat)
    {
        var go = GameObject.CreatePrimitive(type);
        go.name = name;
        foreach (var col in go.GetComponents<Collider>())
            Destroy(col);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        go.transform.localScale = scale;
        var mr = go.GetComponent<MeshRenderer>();
        // sharedMaterial on all visuals
        mr.sharedMaterial = mat;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
        mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        return go.transform;
    }

    private static Material Mat(Color color, float emission, float smoothness, float metallic)
    {
        // Tries URP Lit, then built-in Standard, then Unlit/Color.
        var m = new Material(Shader.Find("Universal Render Pipeline/Lit")
                             ?? Shader.Find("Standard")
                             ?? Shader.Find("Unlit/Color"));
        // Both property names are set, so the color applies under the URP shader and the built-in
        // ones alike.
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
        if (m.HasProperty("_Color")) m.SetColor("_Color", color);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smoothness);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
        // Emission stays off at 0.01 or less; otherwise it is the color scaled by the strength.
        if (emission > 0.01f)
        {
            var ec = color * emission;
            if (m.HasProperty("_EmissionColor"))
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", ec);
            }
        }
        return m;
    }

    /// <summary>Updates color and emission of a material.</summary>
    private static void SetEmission(Material mat, Color color, float emission)
    {
        if (mat == null)
            return;
        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", color);
        if (mat.HasProperty("_Color")) mat.SetColor("_Color", color);
        if (!mat.HasProperty("_EmissionColor"))
            return;
        // At 0.02 or below, emission is switched off entirely rather than set to a faint value.
        if (emission > 0.02f)
        {
            mat.EnableKeyword("_EMISSION");
            mat.SetColor("_EmissionColor", color * emission);
        }
        else
        {
            mat.SetColor("_EmissionColor", Color.black);
            mat.DisableKeyword("_EMISSION");
        }
    }
}
