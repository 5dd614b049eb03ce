// Stand-in for UnityEngine: GameObject (components with the Transform first, active state, layer, lookups, Find).
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new();
        private readonly Transform m_Transform;
        private bool m_Active = true;
        internal bool m_Persistent;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, false) { }

        internal GameObject(string name, bool inactive)
        {
            this.name = name;
            m_Active = !inactive;
            m_Transform = new Transform();
            Engine.Register(this);
            Attach(m_Transform);
        }

        public Transform transform => m_Transform;
        /// <summary>
        /// The layer here takes any int; Unity accepts only layers 0 to 31 and logs an error for
        /// any other value.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => m_Active;
        public bool activeInHierarchy => m_Active && !m_Destroyed && (m_Transform.parent is not { } p || p.gameObject.activeInHierarchy);

        /// <summary>
        /// SetActive here only stores the flag. In Unity, turning an object on or off also calls
        /// OnEnable or OnDisable on the scripts that this affects.
        /// </summary>
        public void SetActive(bool value) => m_Active = value;

        internal void Attach(Component c)
        {
            c.m_GameObject = this;
            m_Components.Add(c);
            Engine.Register(c);
        }

        internal void SetPersistent(bool value)
        {
            m_Persistent = value;
            foreach (Transform child in m_Transform.m_Children) child.gameObject.SetPersistent(value);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Il2CppSystem.Type componentType) => AddComponent(componentType.ManagedType);

        private Component AddComponent(Type type)
        {
            if (m_Destroyed) throw new InvalidOperationException($"Can't add a component to the destroyed GameObject '{name}'");
            if (!typeof(Component).IsAssignableFrom(type))
                throw new ArgumentException($"AddComponent asking for \"{type.FullName}\" which is not a Component");
            if (typeof(Transform).IsAssignableFrom(type)) return null;   // every GameObject has exactly one
            var c = (Component)Instantiation.Construct(type);
            Attach(c);
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in m_Components) if (c is T t) return t;
            return null;
        }

        public Component GetComponent(Il2CppSystem.Type type)
        {
            Type t = type.ManagedType;
            foreach (Component c in m_Components) if (t.IsInstanceOfType(c)) return c;
            return null;
        }

        public Il2CppArrayBase<T> GetComponents<T>() where T : class
        {
            var found = new List<T>();
            foreach (Component c in m_Components) if (c is T t) found.Add(t);
            return new Il2CppReferenceArray<T>(found.ToArray());
        }

        public T GetComponentInParent<T>() where T : class => GetComponentInParent<T>(false);

        /// <summary>This object's components, then its parent's, up to the root; inactive objects skipped unless asked.</summary>
        public T GetComponentInParent<T>(bool includeInactive) where T : class
        {
            for (Transform t = m_Transform; t != null; t = t.parent)
            {
                GameObject go = t.gameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                T found = go.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }

        public T GetComponentInChildren<T>() where T : class => GetComponentInChildren<T>(false);

        /// <summary>Depth-first: this object's components, then each child's subtree in order.</summary>
        public T GetComponentInChildren<T>(bool includeInactive) where T : class =>
            includeInactive || activeInHierarchy ? FirstInChildren<T>(includeInactive) : null;

        private T FirstInChildren<T>(bool includeInactive) where T : class
        {
            T found = GetComponent<T>();
            if (found != null) return found;
            foreach (Transform child in m_Transform.m_Children)
            {
                GameObject go = child.gameObject;
                if (!includeInactive && !go.m_Active) continue;
                found = go.FirstInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return null;
        }

        public Il2CppArrayBase<T> GetComponentsInChildren<T>() where T : class => GetComponentsInChildren<T>(false);

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            if (includeInactive || activeInHierarchy) CollectInChildren(found, includeInactive);
            return new Il2CppReferenceArray<T>(found.ToArray());
        }

        private void CollectInChildren<T>(List<T> found, bool includeInactive) where T : class
        {
            foreach (Component c in m_Components) if (c is T t) found.Add(t);
            foreach (Transform child in m_Transform.m_Children)
                if (includeInactive || child.gameObject.m_Active) child.gameObject.CollectInChildren(found, includeInactive);
        }

        /// <summary>
        /// An active GameObject by name, or by a path "a/b/c" (matched against the end of its ancestry; a leading "/"
        /// anchors the path at a scene root).
        /// </summary>
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            bool rooted = name.StartsWith("/", StringComparison.Ordinal);
            string[] parts = name.Trim('/').Split('/');
            foreach (GameObject go in Engine.Live<GameObject>())
            {
                if (!go.activeInHierarchy || go.name != parts[^1]) continue;
                Transform t = go.m_Transform;
                bool match = true;
                for (int i = parts.Length - 2; i >= 0 && match; i--)
                {
                    t = t.parent;
                    match = t != null && t.gameObject.name == parts[i];
                }
                if (match && (!rooted || t.parent == null)) return go;
            }
            return null;
        }

        /// <summary>A Quad: a 1x1 mesh in the XY plane facing -Z, with MeshFilter, MeshRenderer and MeshCollider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Primitives.Build(go, type);
            return go;
        }
    }
}
