// Stand-in for UnityEngine's object model (Object, GameObject, Component, Behaviour, MonoBehaviour, Collider): only the members LogisticsHub calls, plus the StandInLoop host hook.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private int m_InstanceID = Interlocked.Increment(ref _nextId);
        private string m_Name = "";
        internal bool m_Destroyed;

        public virtual string name { get { return m_Name; } set { m_Name = value; } }

        public int GetInstanceID() { return m_InstanceID; }

        internal bool IsAlive { get { return !m_Destroyed; } }

        public static implicit operator bool(Object o) { return !ReferenceEquals(o, null) && !o.m_Destroyed; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.m_Destroyed;
            bool bNull = ReferenceEquals(b, null) || b.m_Destroyed;
            if (aNull && bNull) return true;
            if (aNull || bNull) return false;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other)
        {
            if (other == null) return m_Destroyed;
            Object o = other as Object;
            if (o == null) return false;
            return this == o;
        }
        public override int GetHashCode() { return m_InstanceID; }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        // Shallow copy with a fresh identity, the base of Instantiate.
        internal Object CopyObject()
        {
            Object copy = (Object)MemberwiseClone();
            copy.m_InstanceID = Interlocked.Increment(ref _nextId);
            copy.m_Destroyed = false;
            return copy;
        }
        // Called on a shallow copy so that it does not share mutable state with its source.
        internal virtual void AfterCopy() { }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Cloner.Clone(original, parent, false);
        }
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            return (T)Cloner.Clone(original, parent, instantiateInWorldSpace);
        }

        /// <summary>
        /// Destruction happens at once here, while Unity defers Destroy to the end of the current
        /// frame, so later code in the same frame already sees the object as == null here.
        /// </summary>
        public static void Destroy(Object obj) { DestroyNow(obj); }
        /// <summary>
        /// Empty body: there are no scene loads here, while Unity marks the root object to survive
        /// them.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        private static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.m_Destroyed) return;
            GameObject go = obj as GameObject;
            if (go != null) { go.DestroyTree(); return; }
            Component c = obj as Component;
            if (c != null)
            {
                // A Transform goes with its GameObject only.
                if (c is Transform) return;
                if (c.gameObject != null) c.gameObject.RemoveComponent(c);
                // A behaviour destroyed on its own gets only OnDestroy here, while Unity first
                // sends OnDisable when the behaviour is enabled on an active object.
                c.DestroyComponent();
                return;
            }
            obj.m_Destroyed = true;
        }
    }

    // Calls Unity's messages (Awake, Start, Update, OnEnable, OnDisable, OnDestroy) by reflection, any visibility.
    internal static class Messages
    {
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> _cache = new Dictionary<Type, Dictionary<string, MethodInfo>>();

        internal static MethodInfo Find(Type type, string name)
        {
            Dictionary<string, MethodInfo> perType;
            if (!_cache.TryGetValue(type, out perType)) { perType = new Dictionary<string, MethodInfo>(); _cache[type] = perType; }
            MethodInfo m;
            if (perType.TryGetValue(name, out m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            perType[name] = m;
            return m;
        }

        internal static void Send(MonoBehaviour b, string name)
        {
            MethodInfo m = Find(b.GetType(), name);
            if (m == null) return;
            // Invoke runs the method once, so a Start declared to return an IEnumerator only
            // builds its iterator here and its body never runs, while Unity runs such a Start as a
            // coroutine.
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e)
            {
                // Unity logs an exception thrown by a message and carries on.
                Console.Error.WriteLine("[UnityEngine] " + b.GetType().FullName + "." + name + ": " + (e.InnerException ?? e));
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();

        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        private bool m_ActiveSelf = true;

        public int layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            m_Transform = new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            Live.Add(this);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            if (components != null) foreach (Type t in components) AddComponent(t);
        }
        // Bare object for Instantiate, which supplies the components itself.
        internal GameObject(string name, bool bare)
        {
            this.name = name;
            Live.Add(this);
        }

        public Transform transform { get { return m_Transform; } }

        public bool activeSelf { get { return m_ActiveSelf; } }
        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed || !m_ActiveSelf) return false;
                Transform p = m_Transform != null ? m_Transform.m_Parent : null;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }
        internal void SetActiveRaw(bool value) { m_ActiveSelf = value; }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            bool before = activeInHierarchy;
            m_ActiveSelf = value;
            bool after = activeInHierarchy;
            if (before != after) NotifyActivation(this, after);
        }
        // OnEnable / OnDisable for every enabled behaviour whose effective activity changed.
        internal static void NotifyActivation(GameObject go, bool on)
        {
            foreach (Component c in go.m_Components.ToArray())
            {
                MonoBehaviour b = c as MonoBehaviour;
                if (b != null && b.IsAlive && b.enabled) Messages.Send(b, on ? "OnEnable" : "OnDisable");
            }
            if (go.m_Transform == null) return;
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
                if (child.gameObject.m_ActiveSelf) NotifyActivation(child.gameObject, on);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type componentType)
        {
            if (componentType == null) return null;
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(m_Transform is RectTransform))
                {
                    ReplaceTransform(new RectTransform());
                    return m_Transform;
                }
                return null;
            }
            // UI components live on a RectTransform, as in Unity.
            if (typeof(EventSystems.UIBehaviour).IsAssignableFrom(componentType) && !(m_Transform is RectTransform))
                ReplaceTransform(new RectTransform());
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            MonoBehaviour b = c as MonoBehaviour;
            if (b != null)
            {
                MonoBehaviour.Register(b);
                // Awake is sent even when the GameObject is inactive, while Unity holds Awake back
                // until the object first becomes active; SetActive here never sends Awake later.
                Messages.Send(b, "Awake");
                if (b.IsAlive && b.enabled && activeInHierarchy) Messages.Send(b, "OnEnable");
            }
            return c;
        }

        // Swaps a plain Transform for a RectTransform, keeping its place in the hierarchy.
        private void ReplaceTransform(RectTransform rt)
        {
            Transform old = m_Transform;
            rt.m_GameObject = this;
            rt.m_Parent = old.m_Parent;
            rt.CopyLocalFrom(old);
            if (old.m_Parent != null)
            {
                int i = old.m_Parent.m_Children.IndexOf(old);
                old.m_Parent.m_Children[i] = rt;
            }
            rt.m_Children.AddRange(old.m_Children);
            foreach (Transform c in rt.m_Children) c.m_Parent = rt;
            old.m_Children.Clear();
            old.m_Parent = null;
            m_Components[m_Components.IndexOf(old)] = rt;
            m_Transform = rt;
            old.m_Destroyed = true;
        }

        internal void RemoveComponent(Component c) { m_Components.Remove(c); }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components) if (c.IsAlive && c is T) return (T)(object)c;
            return default(T);
        }
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectInChildren(this, includeInactive, list);
            return list.ToArray();
        }
        private static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.m_Components) if (c.IsAlive && c is T) list.Add((T)(object)c);
            foreach (Transform child in go.m_Transform.m_Children) CollectInChildren(child.gameObject, includeInactive, list);
        }
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                GameObject go = t.gameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                T c = go.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        internal void DestroyTree()
        {
            if (m_Destroyed) return;
            bool wasActive = activeInHierarchy;
            if (m_Transform != null && m_Transform.m_Parent != null)
            {
                m_Transform.m_Parent.m_Children.Remove(m_Transform);
                m_Transform.m_Parent = null;
            }
            DestroyDetached(this, wasActive);
        }
        private static void DestroyDetached(GameObject go, bool wasActive)
        {
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
                DestroyDetached(child.gameObject, wasActive && child.gameObject.m_ActiveSelf);
            foreach (Component c in go.m_Components.ToArray())
            {
                MonoBehaviour b = c as MonoBehaviour;
                if (b != null && b.IsAlive && wasActive && b.enabled) Messages.Send(b, "OnDisable");
                c.DestroyComponent();
            }
            go.m_Destroyed = true;
            Live.Remove(go);
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject { get { return m_GameObject; } }
        public Transform transform { get { return m_GameObject != null ? m_GameObject.m_Transform : null; } }
        public override string name
        {
            get { return m_GameObject != null ? m_GameObject.name : base.name; }
            set { if (m_GameObject != null) m_GameObject.name = value; else base.name = value; }
        }

        public T GetComponent<T>() { return m_GameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return m_GameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return m_GameObject.GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_GameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return m_GameObject.GetComponentInParent<T>(false); }

        internal virtual void DestroyComponent() { m_Destroyed = true; }
    }

    public class Behaviour : Component
    {
        private bool m_Enabled = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                MonoBehaviour b = this as MonoBehaviour;
                if (b != null && IsAlive && m_GameObject != null && m_GameObject.activeInHierarchy)
                    Messages.Send(b, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        // Every behaviour ever added, in creation order; destroyed ones are dropped by StandInLoop.
        internal static readonly List<MonoBehaviour> All = new List<MonoBehaviour>();
        internal bool m_Started;

        internal static void Register(MonoBehaviour b) { b.m_Started = false; All.Add(b); }

        internal override void DestroyComponent()
        {
            if (!IsAlive) return;
            m_Destroyed = true;
            Messages.Send(this, "OnDestroy");
        }
    }

    // Host hook: the host drives frames; one call runs Start (once) and Update on every live, enabled,
    // active MonoBehaviour in creation order.
    public static class StandInLoop
    {
        public static void Update()
        {
            MonoBehaviour[] snapshot = MonoBehaviour.All.ToArray();
            foreach (MonoBehaviour b in snapshot)
            {
                if (!Runs(b)) continue;
                if (!b.m_Started)
                {
                    b.m_Started = true;
                    Messages.Send(b, "Start");
                    if (!Runs(b)) continue;
                }
                Messages.Send(b, "Update");
            }
            MonoBehaviour.All.RemoveAll(x => !x.IsAlive);
        }
        private static bool Runs(MonoBehaviour b)
        {
            return b.IsAlive && b.enabled && b.gameObject != null && b.gameObject.activeInHierarchy;
        }
    }

    public class Collider : Component
    {
        public bool isTrigger;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    // Deep copy of a GameObject hierarchy (or any other Object) for Object.Instantiate.
    internal static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, bool worldSpace)
        {
            if (ReferenceEquals(original, null)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject;
            Component srcComp = original as Component;
            if (srcGo == null && srcComp == null)
            {
                Object copy = original.CopyObject();
                copy.AfterCopy();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            if (srcGo == null) srcGo = srcComp.gameObject;

            var map = new Dictionary<Object, Object>();
            var comps = new List<Component>();
            GameObject root = CopyTree(srcGo, null, map, comps);
            root.name = srcGo.name + "(Clone)";
            foreach (Component c in comps) Remap(c, map);

            Transform st = srcGo.transform, rt = root.transform;
            if (parent != null)
            {
                if (worldSpace)
                {
                    Vector3 p = st.position; Quaternion r = st.rotation;
                    rt.SetParent(parent, false);
                    rt.SetPositionAndRotation(p, r);
                }
                else rt.SetParent(parent, false);
            }
            else if (st.parent != null)
            {
                rt.SetPositionAndRotation(st.position, st.rotation);
            }

            foreach (Component c in comps)
            {
                MonoBehaviour b = c as MonoBehaviour;
                if (b == null) continue;
                MonoBehaviour.Register(b);
                // As in AddComponent, every copied behaviour gets Awake whether or not its object
                // is active, while Unity waits for activation.
                Messages.Send(b, "Awake");
            }
            foreach (Component c in comps)
            {
                MonoBehaviour b = c as MonoBehaviour;
                if (b != null && b.IsAlive && b.enabled && b.gameObject.activeInHierarchy) Messages.Send(b, "OnEnable");
            }
            return srcComp != null ? (Object)map[srcComp] : root;
        }

        private static GameObject CopyTree(GameObject src, Transform newParent, Dictionary<Object, Object> map, List<Component> comps)
        {
            var go = new GameObject(src.name, true);
            go.layer = src.layer;
            go.SetActiveRaw(src.activeSelf);
            map[src] = go;
            foreach (Component c in src.m_Components)
            {
                if (!c.IsAlive) continue;
                // MemberwiseClone copies every field, private and non-serialized ones included,
                // while Unity's Instantiate carries over only serialized fields and gives the rest
                // their initial values; references to plain classes other than arrays and lists
                // stay shared with the source here, where Unity deep-copies serializable ones.
                Component copy = (Component)c.CopyObject();
                copy.m_GameObject = go;
                copy.AfterCopy();
                go.m_Components.Add(copy);
                map[c] = copy;
                Transform t = copy as Transform;
                if (t != null)
                {
                    t.m_Children = new List<Transform>();
                    t.m_Parent = newParent;
                    if (newParent != null) newParent.m_Children.Add(t);
                    go.m_Transform = t;
                }
                else comps.Add(copy);
            }
            foreach (Transform child in src.m_Transform.m_Children)
                CopyTree(child.gameObject, go.m_Transform, map, comps);
            return go;
        }

        private static readonly Dictionary<Type, FieldInfo[]> _fields = new Dictionary<Type, FieldInfo[]>();

        private static FieldInfo[] FieldsOf(Type type)
        {
            FieldInfo[] result;
            if (_fields.TryGetValue(type, out result)) return result;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            result = list.ToArray();
            _fields[type] = result;
            return result;
        }

        // Points references into the copied hierarchy at the copies; arrays and lists are copied, events start empty.
        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in FieldsOf(c.GetType()))
            {
                if (f.FieldType.IsPrimitive || f.FieldType.IsEnum) continue;
                object v = f.GetValue(c);
                if (v == null) continue;
                Object o = v as Object;
                if (o != null)
                {
                    Object m;
                    if (map.TryGetValue(o, out m)) f.SetValue(c, m);
                    continue;
                }
                Array arr = v as Array;
                if (arr != null)
                {
                    Array copy = (Array)arr.Clone();
                    if (copy.Rank == 1 && !copy.GetType().GetElementType().IsValueType)
                        for (int i = 0; i < copy.Length; i++)
                        {
                            Object e = copy.GetValue(i) as Object;
                            Object m;
                            if (e != null && map.TryGetValue(e, out m)) copy.SetValue(m, i);
                        }
                    f.SetValue(c, copy);
                    continue;
                }
                Type vt = v.GetType();
                if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
                {
                    IList src = (IList)v;
                    IList copy = (IList)Activator.CreateInstance(vt);
                    foreach (object e in src)
                    {
                        Object eo = e as Object;
                        Object m;
                        copy.Add(eo != null && map.TryGetValue(eo, out m) ? m : e);
                    }
                    f.SetValue(c, copy);
                    continue;
                }
                if (v is Events.UnityEventBase) f.SetValue(c, Activator.CreateInstance(vt, true));
            }
        }
    }
}
