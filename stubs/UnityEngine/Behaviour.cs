// Stand-in for UnityEngine (Behaviour, MonoBehaviour, coroutines and the MonoBehaviour life cycle): plain code written
// for this project that lets the plug-in run outside Unity; it is not Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Behaviour : Component
    {
        bool enabledSelf = true;
        public bool enabled
        {
            get => enabledSelf;
            set
            {
                if (enabledSelf == value) return;
                enabledSelf = value;
                if (this is MonoBehaviour mb) Lifecycle.EnabledChanged(mb);
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        // Properties, so that their private backing fields stay out of reflection over a derived class's fields.
        internal Lifecycle.Hooks hooks { get; set; }
        internal bool awoken { get; set; }
        internal bool started { get; set; }
        internal bool enabledCalled { get; set; }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // A null routine gives null in this stub, while Unity throws a NullReferenceException
            // for it.
            if (routine == null) return null;
            if (destroyed || !gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            StandInEngine.coroutines.Add(c);
            c.Step();
            return c;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal int lastStepFrame = -1;
        double resumeAt;
        Coroutine waitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        internal bool Ready => !done && (waitFor == null || waitFor.done) && StandInEngine.timeNow >= resumeAt
            && lastStepFrame != Time.frameCount;

        internal void Step()
        {
            lastStepFrame = Time.frameCount;
            waitFor = null;
            while (!done)
            {
                if (owner.destroyed || !owner.gameObject.activeInHierarchy) { done = true; return; }
                var top = stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return; }
                if (!moved)
                {
                    stack.Pop();
                    if (stack.Count == 0) done = true;
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested: stack.Push(nested); continue;
                    case WaitForSeconds w: resumeAt = StandInEngine.timeNow + w.seconds - 1e-9; return;
                    case Coroutine other when !other.done: waitFor = other; return;
                    case Coroutine _: continue;
                    default: return;
                }
            }
        }
    }

    // Finds and runs the life-cycle methods of MonoBehaviours (any visibility, cached per type).
    static class Lifecycle
    {
        internal sealed class Hooks
        {
            internal MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnGUI, OnDisable, OnDestroy;
            internal int order;
        }

        static readonly Dictionary<Type, Hooks> cache = new Dictionary<Type, Hooks>();

        static Hooks For(Type type)
        {
            if (cache.TryGetValue(type, out var h)) return h;
            h = new Hooks
            {
                Awake = Find(type, "Awake"), OnEnable = Find(type, "OnEnable"), Start = Find(type, "Start"),
                Update = Find(type, "Update"), LateUpdate = Find(type, "LateUpdate"), FixedUpdate = Find(type, "FixedUpdate"),
                OnGUI = Find(type, "OnGUI"), OnDisable = Find(type, "OnDisable"), OnDestroy = Find(type, "OnDestroy"),
                order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0,
            };
            return cache[type] = h;
        }

        static MethodInfo Find(Type type, string name)
        {
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        internal static void Call(MonoBehaviour b, MethodInfo m)
        {
            if (m == null) return;
            try
            {
                var r = m.Invoke(b, BindingFlags.DoNotWrapExceptions, null, null, null);
                // Any hook that returns an IEnumerator is started here as a coroutine, Update
                // included; Unity accepts a coroutine only for some messages such as Start and
                // reports an error for an Update that is one.
                if (r is IEnumerator e && !b.destroyed) b.StartCoroutine(e);
            }
            catch (Exception e) { Debug.LogException(e); }
        }

        // AddComponent or an activated clone: Awake and OnEnable at once when the object is active.
        internal static void Added(MonoBehaviour b)
        {
            b.hooks = For(b.GetType());
            StandInEngine.AddBehaviour(b);
            if (b.gameObject.activeInHierarchy) Wake(b);
        }

        static void Wake(MonoBehaviour b)
        {
            if (!b.awoken)
            {
                b.awoken = true;
                Call(b, b.hooks.Awake);
            }
            if (!b.destroyed && b.enabled && !b.enabledCalled && b.gameObject.activeInHierarchy)
            {
                b.enabledCalled = true;
                Call(b, b.hooks.OnEnable);
            }
        }

        static void Sleep(MonoBehaviour b)
        {
            if (!b.enabledCalled) return;
            b.enabledCalled = false;
            Call(b, b.hooks.OnDisable);
        }

        internal static void EnabledChanged(MonoBehaviour b)
        {
            if (b.destroyed || b.hooks == null || !b.awoken || !b.gameObject.activeInHierarchy) return;
            if (b.enabled) Wake(b); else Sleep(b);
        }

        internal static void Activated(GameObject go)
        {
            foreach (var b in Behaviours(go, true))
            {
                if (b.hooks == null) Added(b);
                else if (!b.destroyed && b.gameObject.activeInHierarchy) Wake(b);
            }
        }

        internal static void Deactivated(GameObject go)
        {
            foreach (var b in Behaviours(go, false))
            {
                if (b.destroyed || b.hooks == null) continue;
                Sleep(b);
                foreach (var c in StandInEngine.coroutines) if (c.owner == b) c.done = true;
            }
        }

        internal static void Destroying(MonoBehaviour b)
        {
            if (b.hooks == null) return;
            Sleep(b);
            if (b.awoken) Call(b, b.hooks.OnDestroy);
        }

        // The behaviours of go and its children that follow go's active state, in hierarchy order.
        static List<MonoBehaviour> Behaviours(GameObject go, bool includeNew)
        {
            var list = new List<MonoBehaviour>();
            Gather(go.transform, list, includeNew, true);
            return list;
        }

        static void Gather(Transform t, List<MonoBehaviour> list, bool includeNew, bool top)
        {
            if (!top && !t.gameObject.selfActive) return;
            foreach (var c in t.gameObject.components)
                if (c is MonoBehaviour b && (includeNew || b.hooks != null)) list.Add(b);
            foreach (var child in t.children) Gather(child, list, includeNew, false);
        }
    }
}
