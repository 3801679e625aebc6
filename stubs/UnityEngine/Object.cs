// Stand-in for UnityEngine (Object, GameObject, Component, Transform, ScriptableObject, Instantiate/Destroy): plain code
// written for this project that lets the plug-in run outside Unity; it is not Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        int instanceId = ++nextId;
        string objectName = "";
        // Properties, so that their private backing fields stay out of reflection over a derived class's fields.
        internal bool destroyed { get; set; }
        internal bool dontDestroyOnLoad { get; set; }

        public Object() { if (!(this is GameObject) && !(this is Component)) StandInEngine.RegisterAsset(this); }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => objectName;
        internal virtual void SetName(string value) => objectName = value ?? "";

        public int GetInstanceID() => instanceId;
        public override int GetHashCode() => instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        static bool Alive(Object o) => !(o is null) && !o.destroyed;
        // A copy of an asset such as a ScriptableObject: its fields copied, shallow.
        internal Object CloneAsset()
        {
            var copy = (Object)MemberwiseClone();
            copy.instanceId = ++nextId;
            copy.dontDestroyOnLoad = false;
            copy.objectName = objectName + "(Clone)";
            StandInEngine.RegisterAsset(copy);
            return copy;
        }

        public static bool operator ==(Object a, Object b)
        {
            if (a is null) return !Alive(b);
            if (b is null) return !Alive(a);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.destroyed) return;
            StandInEngine.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => StandInEngine.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            if (target is Component c) target = c.gameObject;
            // For a child object this stub marks its root, whereas Unity applies DontDestroyOnLoad
            // only to root GameObjects and components on them, and warns otherwise.
            if (target is GameObject go) go.transform.root.gameObject.dontDestroyOnLoad = true;
            else if (!(target is null)) target.dontDestroyOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiator.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiator.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Instantiator.Clone(original, null, false, position, rotation);

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var o in StandInEngine.FindAll(typeof(T))) list.Add((T)o);
            return list.ToArray();
        }
        public static Object[] FindObjectsOfType(Type type) => StandInEngine.FindAll(type).ToArray();
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs in this stub; Unity's CreateInstance also calls the
        /// ScriptableObject's Awake and OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool selfActive = true;
        Transform tf;

        public GameObject(string name)
        {
            this.name = name;
            tf = new Transform();
            tf.Attach(this);
            components.Add(tf);
            StandInEngine.Register(this);
        }

        public Transform transform => tf;
        /// <summary>
        /// A plain property in this stub that takes any int, whereas Unity accepts only layers 0 to
        /// 31 and logs an error otherwise.
        /// </summary>
        public int layer { get; set; }

        public bool activeSelf => selfActive;
        public bool activeInHierarchy
        {
            get
            {
                for (var t = tf; !(t is null); t = t.parentTf) if (!t.gameObject.selfActive) return false;
                return !destroyed;
            }
        }

        public void SetActive(bool value)
        {
            if (selfActive == value || destroyed) return;
            bool wasActive = activeInHierarchy;
            if (!value) { selfActive = false; if (wasActive) Lifecycle.Deactivated(this); return; }
            selfActive = true;
            if (activeInHierarchy) Lifecycle.Activated(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (destroyed) return null;
            if (type == typeof(Transform)) return tf;
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            components.Add(c);
            if (c is MonoBehaviour mb) Lifecycle.Added(mb);
            return c;
        }

        public T GetComponent<T>() => tf.GetComponent<T>();
        public T[] GetComponents<T>() => tf.GetComponents<T>();
        public T GetComponentInChildren<T>() => tf.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => tf.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => tf.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => tf.GetComponentInParent<T>();

        public static GameObject CreatePrimitive(PrimitiveType type) => Primitives.Create(type);
    }

    public class Component : Object
    {
        GameObject owner;
        internal void Attach(GameObject go) { owner = go; OnAttached(); }
        internal void AttachSilently(GameObject go) => owner = go;
        internal virtual void OnAttached() { }

        internal override string GetName() => owner is null ? base.GetName() : owner.name;
        internal override void SetName(string value) { if (owner is null) base.SetName(value); else owner.name = value; }

        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;

        public T GetComponent<T>()
        {
            foreach (var c in owner.components) if (c is T t && !c.destroyed) return t;
            return default;
        }
        public Component GetComponent(Type type)
        {
            foreach (var c in owner.components) if (type.IsInstanceOfType(c) && !c.destroyed) return c;
            return null;
        }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in owner.components) if (c is T t && !c.destroyed) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; !(t is null); t = t.parentTf)
                if (t.gameObject.activeInHierarchy) { var c = t.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public Component GetComponentInParent(Type type)
        {
            for (var t = transform; !(t is null); t = t.parentTf)
                if (t.gameObject.activeInHierarchy) { var c = t.GetComponent(type); if (c != null) return c; }
            return null;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found, true);
            return found.Count > 0 ? found[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found, false);
            return found.ToArray();
        }

        static bool Collect<T>(Transform t, bool includeInactive, List<T> found, bool firstOnly)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return false;
            foreach (var c in t.gameObject.components)
                if (c is T x && !c.destroyed) { found.Add(x); if (firstOnly) return true; }
            foreach (var child in t.children)
                if (Collect(child, includeInactive, found, firstOnly)) return true;
            return false;
        }
    }

    /// <summary>
    /// Only Self is named in this stub; Unity also has World as 0, and Rotate here sends every
    /// value other than Self, including 0, to its world-space branch.
    /// </summary>
    public enum Space { Self = 1 }

    public class Transform : Component
    {
        internal Transform parentTf;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 localPos;
        Quaternion localRot = Quaternion.identity;
        Vector3 localScl = Vector3.one;

        internal Transform() { }

        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value.Normalized(); }
        public Vector3 localScale { get => localScl; set => localScl = value; }

        public Vector3 position
        {
            get => parentTf is null ? localPos : parentTf.TransformPoint(localPos);
            set => localPos = parentTf is null ? value : parentTf.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentTf is null ? localRot : parentTf.rotation * localRot;
            set => localRot = (parentTf is null ? value : Quaternion.Inverse(parentTf.rotation) * value).Normalized();
        }
        public Vector3 lossyScale => parentTf is null ? localScl : Vector3.Scale(parentTf.lossyScale, localScl);

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p)
        {
            var v = localPos + localRot * Vector3.Scale(localScl, p);
            return parentTf is null ? v : parentTf.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (!(parentTf is null)) p = parentTf.InverseTransformPoint(p);
            return InvScale(Quaternion.Inverse(localRot) * (p - localPos), localScl);
        }

        static Vector3 InvScale(Vector3 v, Vector3 s) =>
            new Vector3(s.x == 0f ? 0f : v.x / s.x, s.y == 0f ? 0f : v.y / s.y, s.z == 0f ? 0f : v.z / s.z);

        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            var q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = localRot * q;
            else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z, Space relativeTo) => Rotate(new Vector3(x, y, z), relativeTo);

        public Transform root { get { var t = this; while (!(t.parentTf is null)) t = t.parentTf; return t; } }

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; !(t is null); t = t.parentTf) if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.children) if (c.gameObject.name == part) { next = c; break; }
                if (next is null) return null;
                t = next;
            }
            return t;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p is null || p.destroyed) p = null;
            if (ReferenceEquals(p, parentTf)) return;
            if (!(p is null) && p.IsChildOf(this)) return;
            var go = gameObject;
            bool wasActive = go.activeInHierarchy;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            parentTf?.children.Remove(this);
            parentTf = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                localScl = p is null ? ws : InvScale(ws, p.lossyScale);
            }
            bool nowActive = go.activeInHierarchy;
            if (wasActive && !nowActive) Lifecycle.Deactivated(go);
            else if (!wasActive && nowActive) Lifecycle.Activated(go);
        }

        internal void CopyLocalFrom(Transform o) { localPos = o.localPos; localRot = o.localRot; localScl = o.localScl; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    // Clones objects for Object.Instantiate: a GameObject with its hierarchy and components, or a plain Object's fields.
    static class Instantiator
    {
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        internal static T Clone<T>(T original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation) where T : Object
        {
            if (original is null || original.destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return (T)(Object)CloneTree(go, parent, worldPositionStays, position, rotation, null, out _);
            if (original is Component comp)
            {
                CloneTree(comp.gameObject, parent, worldPositionStays, position, rotation, comp, out var mapped);
                return (T)mapped;
            }
            // A ScriptableObject or other asset is copied shallowly here, so arrays, lists and
            // other reference-type fields stay shared between original and copy; Unity's
            // Instantiate gives the new object its own copies of serialized fields.
            return (T)original.CloneAsset();
        }

        static GameObject CloneTree(GameObject src, Transform parent, bool stays, Vector3? pos, Quaternion? rot, Component wanted, out Object wantedClone)
        {
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component from, Component to)>();
            var root = CopyObjects(src, map, pairs);
            root.name = src.name + "(Clone)";
            foreach (var (from, to) in pairs) if (!(from is Transform)) CopyFields(from, to, map);

            var rt = root.transform;
            Vector3 wp = src.transform.position;
            Quaternion wr = src.transform.rotation;
            if (parent != null)
            {
                rt.parentTf = parent;
                parent.children.Add(rt);
            }
            if (pos.HasValue) { rt.position = pos.Value; rt.rotation = rot.Value; }
            else if (parent == null || stays) { rt.position = wp; rt.rotation = wr; }

            foreach (var (_, to) in pairs) if (!(to is Transform)) to.OnAttached();
            if (root.activeInHierarchy) Lifecycle.Activated(root);
            wantedClone = wanted is null ? null : map[wanted];
            return root;
        }

        static GameObject CopyObjects(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var dst = new GameObject(src.name) { layer = src.layer };
            dst.selfActive = src.selfActive;
            map[src] = dst;
            foreach (var c in src.components)
            {
                if (c.destroyed) continue;
                Component n;
                if (c is Transform t) { dst.transform.CopyLocalFrom(t); n = dst.transform; }
                else
                {
                    n = (Component)Activator.CreateInstance(c.GetType(), true);
                    n.AttachSilently(dst);
                    dst.components.Add(n);
                }
                map[c] = n;
                pairs.Add((c, n));
            }
            foreach (var child in src.transform.children)
            {
                if (child.destroyed) continue;
                var cc = CopyObjects(child.gameObject, map, pairs);
                cc.transform.parentTf = dst.transform;
                dst.transform.children.Add(cc.transform);
            }
            return dst;
        }

        // Public and private instance fields of the component's own classes (not the engine's bookkeeping);
        // readonly and [NonSerialized] fields keep what the new instance's constructor gave them.
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            // This stub copies every instance field that is neither readonly nor [NonSerialized],
            // private or public, whatever its type, and Remap gives fresh arrays and List<T> only
            // when their elements are Objects, so other reference-type values stay shared; Unity
            // copies only serialized fields, such as public or [SerializeField] ones of
            // serializable types, and gives the clone its own copies of serialized arrays, lists
            // and classes.
            foreach (var f in Fields(from.GetType())) f.SetValue(to, Remap(f.GetValue(from), map));
        }

        static FieldInfo[] Fields(Type type)
        {
            if (fieldCache.TryGetValue(type, out var fs)) return fs;
            var list = new List<FieldInfo>();
            for (var t = type; t != typeof(Component); t = t.BaseType)
            {
                if (t == typeof(MonoBehaviour)) continue;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false)) list.Add(f);
            }
            return fieldCache[type] = list.ToArray();
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value == null) return value;
            if (value is Object o) return map.TryGetValue(o, out var m) ? m : value;
            if (value is Array arr && typeof(Object).IsAssignableFrom(arr.GetType().GetElementType()))
            {
                var copy = Array.CreateInstance(arr.GetType().GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++) copy.SetValue(Remap(arr.GetValue(i), map), i);
                return copy;
            }
            var vt = value.GetType();
            if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>) && typeof(Object).IsAssignableFrom(vt.GetGenericArguments()[0]))
            {
                var list = (IList)Activator.CreateInstance(vt);
                foreach (var e in (IList)value) list.Add(Remap(e, map));
                return list;
            }
            return value;
        }
    }
}
