// Stand-in for UnityEngine: Component (attached to one GameObject), Behaviour (enabled) and MonoBehaviour.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject;

        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;

        public T GetComponent<T>() where T : class => m_GameObject?.GetComponent<T>();
        public Component GetComponent(Il2CppSystem.Type type) => m_GameObject?.GetComponent(type);
        public Il2CppArrayBase<T> GetComponents<T>() where T : class => m_GameObject?.GetComponents<T>();
        public T GetComponentInParent<T>() where T : class => m_GameObject?.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) where T : class => m_GameObject?.GetComponentInParent<T>(includeInactive);
        public T GetComponentInChildren<T>() where T : class => m_GameObject?.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) where T : class => m_GameObject?.GetComponentInChildren<T>(includeInactive);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>() where T : class => m_GameObject?.GetComponentsInChildren<T>(false);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : class =>
            m_GameObject?.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }

        /// <summary>
        /// Setting enabled here only stores the flag; in Unity, changing it on a MonoBehaviour also
        /// calls that script's OnEnable or OnDisable.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && m_GameObject != null && m_GameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }
}
