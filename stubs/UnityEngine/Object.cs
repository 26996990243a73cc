// Stand-in for the Unity engine's object model (Object, GameObject, Component, Behaviour, MonoBehaviour,
// ScriptableObject, Transform): the engine cannot be had here. It does the work the mod's jobs rest on:
// AddComponent runs Awake and OnEnable on an active object, activation follows the hierarchy, Destroy
// takes effect at the end of the frame, destroyed objects compare equal to null, and Instantiate copies a
// hierarchy's serialized fields with references inside it pointed at the copy. EngineLoop (Time.cs) runs
// the frame's messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Every Object gets an instance id, and its bool conversion and == treat a destroyed object as
    /// null. A GameObject adds itself to a global list and keeps its own components, its Transform
    /// first. RefreshActive compares activeInHierarchy with a cached flag and walks the subtree, so
    /// Activate, Enable and Disable send Awake, OnEnable and OnDisable only when that state
    /// changes. Messages finds those methods by name through reflection, caches them, logs an
    /// exception thrown by the method and starts a coroutine when one returns an IEnumerator. Clone
    /// builds the copied tree first, recording each original-to-copy pair in a map, and copies
    /// fields only after, so a reference to an object inside the tree points at its copy.
    /// </summary>
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object o) => o is Object other ? this == other : o == null && !this;
        public override int GetHashCode() => id;
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool al = a, bl = b;
            return !al || !bl ? al == bl : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>Marks the object to be destroyed at the end of the current frame, or after t seconds.</summary>
        public static void Destroy(Object o, float t = 0f) { if (o) EngineLoop.QueueDestroy(o, t); }
        public static void DestroyImmediate(Object o) { if (o) o.DestroyNow(); }
        /// <summary>
        /// The body is empty: Unity moves the object into a scene that survives scene loads, while
        /// here nothing happens and the object stays where it is.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        internal virtual void DestroyNow() => destroyed = true;

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        /// <summary>
        /// Only components are searched, so asking for GameObject gives an empty array here, while
        /// Unity returns the active GameObjects.
        /// </summary>
        public static Object[] FindObjectsOfType(Type type) =>
            GameObject.all.Where(g => g && g.activeInHierarchy).SelectMany(g => g.components).Where(c => c && type.IsInstanceOfType(c)).Cast<Object>().ToArray();

        public static T Instantiate<T>(T original) where T : Object => (T)Clone.Make(original, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            T copy = (T)Clone.Make(original, parent, t => t.SetParent(parent, worldPositionStays));
            return copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Clone.Make(original, parent, t => { t.SetParent(parent, false); t.SetPositionAndRotation(position, rotation); });

        /// <summary>Field-by-field copy of a Unity object's serialized state into a fresh instance.</summary>
        internal static class Clone
        {
            static readonly Dictionary<Type, FieldInfo[]> serialized = new Dictionary<Type, FieldInfo[]>();

            internal static Object Make(Object original, Transform parent, Action<Transform> place)
            {
                if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
                GameObject go = original as GameObject ?? (original as Component)?.gameObject;
                if (go == null)
                {
                    var copy = (Object)New(original.GetType());
                    var single = new Dictionary<object, object> { [original] = copy };
                    CopyFields(original, copy, single);
                    copy.name = original.name + "(Clone)";
                    (copy as ScriptableObject)?.Created();
                    return copy;
                }
                var map = new Dictionary<object, object>();
                GameObject root = CopyTree(go, null, map);
                root.name = go.name + "(Clone)";
                foreach (var pair in map.ToList())
                    if (pair.Key is Component c && !(c is Transform)) CopyFields(c, (Component)pair.Value, map);
                root.transform.localPosition = go.transform.localPosition;
                root.transform.localRotation = go.transform.localRotation;
                if (place != null) place(root.transform); else { root.transform.position = go.transform.position; root.transform.rotation = go.transform.rotation; }
                root.RefreshActive();
                return original is GameObject ? (Object)root : (Object)map[original];
            }

            static GameObject CopyTree(GameObject g, Transform parent, Dictionary<object, object> map)
            {
                var n = new GameObject(g.name, parent) { layer = g.layer, tag = g.tag, hideFlags = g.hideFlags };
                n.activeSelf = g.activeSelf;
                map[g] = n; map[g.transform] = n.transform;
                n.transform.localPosition = g.transform.localPosition; n.transform.localRotation = g.transform.localRotation; n.transform.localScale = g.transform.localScale;
                foreach (var c in g.components.ToList())
                    if (c && !(c is Transform)) { var copy = (Component)New(c.GetType()); copy.gameObject = n; n.components.Add(copy); map[c] = copy; }
                foreach (Transform child in g.transform.children.ToList()) CopyTree(child.gameObject, n.transform, map);
                return n;
            }

            /// <summary>A fresh instance; a type without a parameterless constructor (AnimationCurve) is made bare, its fields copied after.</summary>
            internal static object New(Type t) => t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);

            static FieldInfo[] Fields(Type t)
            {
                if (serialized.TryGetValue(t, out var f)) return f;
                var list = new List<FieldInfo>();
                for (Type k = t; k != null && k != typeof(Object) && k != typeof(object); k = k.BaseType)
                    foreach (var fi in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if ((fi.IsPublic || fi.IsDefined(typeof(SerializeField), true)) && !fi.IsInitOnly && !fi.IsDefined(typeof(NonSerializedAttribute), true) && Serializable(fi.FieldType))
                            list.Add(fi);
                return serialized[t] = list.ToArray();
            }

            static bool Serializable(Type t)
            {
                // System.Type counts as serializable in this stub and is copied by reference;
                // Unity does not serialize Type fields, so in Unity a clone keeps the value that
                // field gets when the clone is created.
                if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || t == typeof(Type)) return true;
                if (t.IsArray) return Serializable(t.GetElementType());
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
                if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract || t == typeof(object) || t.IsGenericType) return false;
                return t.IsValueType || t.IsDefined(typeof(SerializableAttribute), false);
            }

            internal static void CopyFields(object from, object to, Dictionary<object, object> map)
            {
                foreach (var f in Fields(from.GetType())) f.SetValue(to, Value(f.GetValue(from), map));
            }

            static object Value(object v, Dictionary<object, object> map)
            {
                switch (v)
                {
                    case null: return null;
                    case Object o: return map.TryGetValue(o, out var m) ? m : o;
                    case string _: case Type _: return v;
                    case Array a:
                        var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                        for (int i = 0; i < a.Length; i++) arr.SetValue(Value(a.GetValue(i), map), i);
                        return arr;
                    case IList l when v.GetType().IsGenericType:
                        var list = (IList)Activator.CreateInstance(v.GetType());
                        foreach (var e in l) list.Add(Value(e, map));
                        return list;
                }
                Type t = v.GetType();
                if (t.IsPrimitive || t.IsEnum) return v;
                object copy = t.IsValueType ? v : New(t);
                if (Fields(t).Length > 0) CopyFields(v, copy, map);
                return copy;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelf_ = true, activeCached;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, (Transform)null) { RefreshActive(); }
        public GameObject(string name, params Type[] types) : this(name) { foreach (var t in types) AddComponent(t); }
        internal GameObject(string name, Transform parent)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            if (parent) transform.SetParentRaw(parent);
            all.Add(this);
        }

        public bool activeSelf { get => activeSelf_; internal set => activeSelf_ = value; }
        public bool activeInHierarchy => activeSelf_ && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) { if (activeSelf_ == value) return; activeSelf_ = value; RefreshActive(); }

        /// <summary>Runs Awake/OnEnable or OnDisable through the subtree whose activity in the hierarchy changed.</summary>
        internal void RefreshActive()
        {
            if (destroyed) return;
            bool now = activeInHierarchy;
            if (now != activeCached)
            {
                activeCached = now;
                foreach (var c in components.ToList())
                {
                    if (!c) continue;
                    if (now) { c.Activate(); }
                    else if (c is Behaviour b && b.enabled) b.Disable();
                }
            }
            foreach (Transform child in transform.children.ToList()) child.gameObject.RefreshActive();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            if (t == typeof(Transform)) return transform;
            var c = (Component)Clone.New(t);
            c.gameObject = this;
            components.Add(c);
            foreach (RequireComponent r in t.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var need in new[] { r.m_Type0, r.m_Type1 }) if (need != null && !GetComponent(need)) AddComponent(need);
            if (activeCached) c.Activate();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type t) => components.FirstOrDefault(c => c && t.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => c && c is T).Cast<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Subtree(includeInactive).SelectMany(g => g.components).Where(c => c && c is T).Cast<T>().ToArray();
        /// <summary>
        /// Walks up the parents without checking whether they are active, so a component on an
        /// inactive object is found; by default, Unity's GetComponentInParent looks only at active
        /// GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null && (!(c is Object o) || o)) return c; }
            return default;
        }
        internal IEnumerable<GameObject> Subtree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform c in transform.children.ToList()) foreach (var g in c.gameObject.Subtree(includeInactive)) yield return g;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            g.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: g.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: g.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Plane: g.AddComponent<BoxCollider>().size = new Vector3(10, 0, 10); break;
                case PrimitiveType.Quad: g.AddComponent<BoxCollider>().size = new Vector3(1, 1, 0); break;
                default: g.AddComponent<BoxCollider>(); break;
            }
            return g;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToList()) child.gameObject.DestroyNow();
            // Every component hears OnDisable, then OnDestroy, while its siblings can still be found.
            var list = components.ToList();
            foreach (var c in list) if (c is Behaviour b) b.Disable();
            foreach (var c in list) if (c.awoken) Messages.Send(c, "OnDestroy");
            foreach (var c in list) c.destroyed = true;
            components.Clear();
            transform.SetParentRaw(null);
            destroyed = true;
            all.Remove(this);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1;
        public RequireComponent(Type t) { m_Type0 = t; }
        public RequireComponent(Type t0, Type t1) { m_Type0 = t0; m_Type1 = t1; }
    }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }

    public class Component : Object
    {
        internal bool awoken;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public new string name { get => gameObject ? gameObject.name : ""; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        /// <summary>
        /// Any string is compared as it is; Unity reports an error for a tag that is not defined.
        /// </summary>
        public bool CompareTag(string t) => gameObject.tag == t;

        /// <summary>Called once the object is active in the hierarchy: Awake the first time, then OnEnable.</summary>
        internal virtual void Activate() { if (!awoken) { awoken = true; Messages.Send(this, "Awake"); } }
        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Behaviour b) b.Disable();
            if (awoken) Messages.Send(this, "OnDestroy");
            destroyed = true;
            gameObject?.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] bool enabled_ = true;
        internal bool enabledCalled, started;
        public bool enabled
        {
            get => enabled_;
            set
            {
                if (enabled_ == value) return; enabled_ = value;
                if (!awoken || destroyed || !gameObject.activeCached) return;
                if (value) Enable(); else Disable();
            }
        }
        public bool isActiveAndEnabled => enabled_ && gameObject && gameObject.activeInHierarchy && !destroyed;
        internal override void Activate()
        {
            if (!awoken) { awoken = true; EngineLoop.Register(this); Messages.Send(this, "Awake"); }
            if (enabled_ && !destroyed && gameObject.activeCached) Enable();
        }
        void Enable() { if (enabledCalled) return; enabledCalled = true; Messages.Send(this, "OnEnable"); }
        /// <summary>
        /// This also runs when only enabled is set to false, so coroutines stop then too. Unity
        /// stops a MonoBehaviour's coroutines when its GameObject is deactivated, but not when the
        /// component alone is disabled.
        /// </summary>
        internal void Disable()
        {
            if (!enabledCalled) return; enabledCalled = false;
            (this as MonoBehaviour)?.StopAllCoroutines();
            Messages.Send(this, "OnDisable");
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            coroutines.Add(c);
            c.Advance(null);
            return c;
        }
        public void StopAllCoroutines() { foreach (var c in coroutines.ToList()) c.done = true; coroutines.Clear(); }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type t)
        {
            var s = (ScriptableObject)Clone.New(t);
            s.Created();
            return s;
        }
        internal void Created() { Messages.Send(this, "Awake"); Messages.Send(this, "OnEnable"); }
    }

    /// <summary>Finds and calls the engine's messages (Awake, Update, ...) by name, as the engine does.</summary>
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo Find(Type t, string name)
        {
            if (cache.TryGetValue((t, name), out var m)) return m;
            for (Type k = t; k != null && m == null && k != typeof(MonoBehaviour); k = k.BaseType)
                m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return cache[(t, name)] = m;
        }
        internal static void Send(Object target, string name)
        {
            var m = Find(target.GetType(), name);
            if (m == null) return;
            try { var r = m.Invoke(target, null); if (r is IEnumerator e && target is MonoBehaviour mb) mb.StartCoroutine(e); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parent_;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parent_; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parent_) t = t.parent_; return t; } }
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public int GetSiblingIndex() => parent_ ? parent_.children.IndexOf(this) : 0;
        public void SetSiblingIndex(int i) { if (!parent_) return; parent_.children.Remove(this); parent_.children.Insert(Mathf.Clamp(i, 0, parent_.children.Count), this); }
        public bool IsChildOf(Transform p) { for (var t = this; t; t = t.parent_) if (t == p) return true; return false; }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/')) { t = t.children.FirstOrDefault(c => c.name == part); if (!t) return null; }
            return t;
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            SetParentRaw(p);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                Vector3 ps = parent_ ? parent_.lossyScale : Vector3.one;
                localScale = new Vector3(ps.x != 0 ? scale.x / ps.x : 0, ps.y != 0 ? scale.y / ps.y : 0, ps.z != 0 ? scale.z / ps.z : 0);
            }
            gameObject.RefreshActive();
        }
        internal void SetParentRaw(Transform p)
        {
            parent_?.children.Remove(this);
            parent_ = p;
            p?.children.Add(this);
        }

        public Vector3 lossyScale { get { var s = localScale; for (var t = parent_; t; t = t.parent_) s = Vector3.Scale(s, t.localScale); return s; } }
        public Quaternion rotation
        {
            get => parent_ ? parent_.rotation * localRotation : localRotation;
            set => localRotation = parent_ ? Quaternion.Inverse(parent_.rotation) * value : value;
        }
        public Vector3 position
        {
            get => parent_ ? parent_.TransformPoint(localPosition) : localPosition;
            set => localPosition = parent_ ? parent_.InverseTransformPoint(value) : value;
        }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Matrix4x4 localToWorldMatrix => parent_ ? parent_.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale) : Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(rotation) * (p - position), s = lossyScale;
            return new Vector3(s.x != 0 ? l.x / s.x : 0, s.y != 0 ? l.y / s.y : 0, s.z != 0 ? l.z / s.z : 0);
        }
        public void LookAt(Vector3 target) => LookAt(target, Vector3.up);
        public void LookAt(Vector3 target, Vector3 up) { Vector3 d = target - position; if (d.sqrMagnitude > 0) rotation = Quaternion.LookRotation(d, up); }
    }
}
