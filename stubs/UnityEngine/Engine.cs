// Stand-in for UnityEngine's player loop, Time and Debug: plain code written for this project that lets the plug-in run
// outside Unity; it is not Unity.
//
// StandInEngine is this stand-in's own driver (Unity has no such class). A host runs the game with it:
//   StandInEngine.Frame()           one frame of FrameSeconds (1/60 s): fixed steps of Time.fixedDeltaTime (0.02 s) as
//                                   the accumulator allows (FixedUpdate of every behaviour, then each non-kinematic
//                                   Rigidbody moves by its velocity), Start of new behaviours, Update, coroutines,
//                                   LateUpdate, OnGUI, then the destroys due at the end of the frame.
//   StandInEngine.Run(seconds)      frames until that much game time has passed.
//   StandInEngine.ClearScene()      a scene change: destroys at once every GameObject not kept with DontDestroyOnLoad
//                                   (assets such as ScriptableObjects, materials and textures stay).
//   StandInEngine.GuiLabels         the texts GUI.Label drew during this frame's OnGUI (cleared when a frame starts).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class StandInEngine
    {
        public const float FrameSeconds = 1f / 60f;
        public static readonly List<string> GuiLabels = new List<string>();

        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<(Object obj, double at)> pendingDestroys = new List<(Object, double)>();
        static readonly List<Object> assets = new List<Object>();
        internal static double timeNow, fixedNow;
        static double accumulator;
        internal static bool inFixedStep;

        public static void Frame()
        {
            GuiLabels.Clear();
            Time.frameCount++;
            timeNow += FrameSeconds;

            RunStarts();
            accumulator += FrameSeconds;
            float fdt = Time.fixedDeltaTime;
            while (accumulator >= fdt - 1e-7)
            {
                accumulator -= fdt;
                fixedNow += fdt;
                inFixedStep = true;
                try
                {
                    foreach (var b in Snapshot()) if (b.hooks.FixedUpdate != null && Runs(b)) Lifecycle.Call(b, b.hooks.FixedUpdate);
                    PhysicsStep(fdt);
                }
                finally { inFixedStep = false; }
            }
            RunStarts();
            foreach (var b in Snapshot()) if (b.hooks.Update != null && Runs(b)) Lifecycle.Call(b, b.hooks.Update);
            foreach (var c in coroutines.ToArray()) if (c.Ready) c.Step();
            coroutines.RemoveAll(c => c.done);
            foreach (var b in Snapshot()) if (b.hooks.LateUpdate != null && Runs(b)) Lifecycle.Call(b, b.hooks.LateUpdate);
            foreach (var b in Snapshot()) if (b.hooks.OnGUI != null && Runs(b)) Lifecycle.Call(b, b.hooks.OnGUI);
            EndOfFrame();
        }

        public static void Run(float seconds)
        {
            double end = timeNow + seconds - 1e-6;
            while (timeNow < end) Frame();
        }

        public static void ClearScene()
        {
            foreach (var go in Objects.ToArray())
                if (!go.destroyed && go.transform.parentTf is null && !go.dontDestroyOnLoad) DestroyNow(go);
        }

        static bool Runs(MonoBehaviour b) => !b.destroyed && b.started && b.enabled && b.gameObject.activeInHierarchy;

        static MonoBehaviour[] Snapshot() => behaviours.ToArray();

        static void RunStarts()
        {
            foreach (var b in Snapshot())
                if (!b.started && !b.destroyed && b.awoken && b.enabled && b.gameObject.activeInHierarchy)
                {
                    b.started = true;
                    Lifecycle.Call(b, b.hooks.Start);
                }
        }

        static void PhysicsStep(float dt)
        {
            foreach (var rb in bodies.ToArray())
            {
                // This stub's physics only adds a fixed gravity of 9.81 downward and moves each
                // body by its velocity and angular velocity; unlike Unity it has no collisions,
                // drag, mass or constraints.
                if (rb.destroyed || rb.isKinematic || !rb.gameObject.activeInHierarchy) continue;
                if (rb.useGravity) rb.velocity += new Vector3(0f, -9.81f * dt, 0f);
                var t = rb.transform;
                t.position += rb.velocity * dt;
                var w = rb.angularVelocity;
                if (w.sqrMagnitude > 0f) t.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * t.rotation;
            }
        }

        // Keeps behaviours sorted by [DefaultExecutionOrder], then by creation.
        internal static void AddBehaviour(MonoBehaviour b)
        {
            int i = behaviours.Count;
            while (i > 0 && behaviours[i - 1].hooks.order > b.hooks.order) i--;
            behaviours.Insert(i, b);
        }

        internal static void Register(GameObject go) => Objects.Add(go);
        internal static void RegisterAsset(Object o) => assets.Add(o);

        internal static List<Object> FindAll(Type type)
        {
            var found = new List<Object>();
            if (typeof(Component).IsAssignableFrom(type) || type.IsInterface)
            {
                foreach (var go in Objects)
                    if (!go.destroyed && go.activeInHierarchy)
                        foreach (var c in go.components) if (!c.destroyed && type.IsInstanceOfType(c)) found.Add(c);
            }
            else if (type == typeof(GameObject))
            {
                foreach (var go in Objects) if (!go.destroyed && go.activeInHierarchy) found.Add(go);
            }
            else
            {
                foreach (var o in assets) if (!o.destroyed && type.IsInstanceOfType(o)) found.Add(o);
            }
            return found;
        }

        internal static void ScheduleDestroy(Object obj, float delay) => pendingDestroys.Add((obj, timeNow + delay));

        static void EndOfFrame()
        {
            if (pendingDestroys.Count > 0)
            {
                var due = pendingDestroys.FindAll(p => p.at <= timeNow + 1e-9);
                pendingDestroys.RemoveAll(p => p.at <= timeNow + 1e-9);
                foreach (var p in due) DestroyNow(p.obj);
            }
            behaviours.RemoveAll(b => b.destroyed);
            bodies.RemoveAll(b => b.destroyed);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            switch (obj)
            {
                case GameObject go: DestroyTree(go); break;
                case Transform _: Debug.LogError("Destroying the transform component is not allowed; destroy its GameObject."); break;
                case Component c: DestroyComponent(c); c.gameObject.components.Remove(c); break;
                default: obj.destroyed = true; assets.Remove(obj); break;
            }
        }

        static void DestroyTree(GameObject go)
        {
            var all = new List<GameObject>();
            Collect(go.transform, all);
            foreach (var g in all)
                foreach (var c in g.components.ToArray()) if (c is MonoBehaviour) DestroyComponent(c);
            foreach (var g in all)
            {
                foreach (var c in g.components) c.destroyed = true;
                g.destroyed = true;
            }
            go.transform.parentTf?.children.Remove(go.transform);
            Objects.RemoveAll(o => o.destroyed);
        }

        static void Collect(Transform t, List<GameObject> all)
        {
            all.Add(t.gameObject);
            foreach (var c in t.children) Collect(c, all);
        }

        static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour b)
            {
                Lifecycle.Destroying(b);
                foreach (var co in coroutines) if (co.owner == b) co.done = true;
            }
            c.destroyed = true;
        }
    }

    public class Time
    {
        public static float time => (float)(StandInEngine.inFixedStep ? StandInEngine.fixedNow : StandInEngine.timeNow);
        /// <summary>
        /// This stub has no Time.timeScale, so unscaled time and delta time equal the scaled ones
        /// outside fixed steps; in Unity they differ whenever timeScale is not 1.
        /// </summary>
        public static float unscaledTime => (float)StandInEngine.timeNow;
        /// <summary>
        /// Outside fixed steps this is always FrameSeconds in this stub, while Unity's deltaTime is
        /// the measured length of the last frame.
        /// </summary>
        public static float deltaTime => StandInEngine.inFixedStep ? fixedDeltaTime : StandInEngine.FrameSeconds;
        public static float unscaledDeltaTime => StandInEngine.FrameSeconds;
        /// <summary>
        /// Fixed at 0.02 s with no setter in this stub; in Unity 0.02 s is only the default and the
        /// property can be set.
        /// </summary>
        public static float fixedDeltaTime => 0.02f;
        public static int frameCount { get; internal set; }
    }

    public class Debug
    {
        public static void LogError(object message) => Console.WriteLine(message);
        public static void LogException(Exception exception) => Console.WriteLine(exception);
    }
}
