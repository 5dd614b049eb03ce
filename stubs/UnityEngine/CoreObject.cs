// Stand-in for UnityEngine: Object (instance ids, names, destroyed == null, Destroy/Instantiate/Find), HideFlags, PrimitiveType.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.StandIn;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        DontUnloadUnusedAsset = 32,
    }

    public enum PrimitiveType
    {
        Quad = 5,
    }

    public class Object : Il2CppObjectBase
    {
        private static int s_NextInstanceId;
        private readonly int m_InstanceId;
        private string m_Name = "";
        internal bool m_Destroyed;

        public Object() { m_InstanceId = NextInstanceId(); }
        public Object(IntPtr pointer) : base(pointer) { m_InstanceId = NextInstanceId(); }

        private static int NextInstanceId() => System.Threading.Interlocked.Add(ref s_NextInstanceId, 2);

        /// <summary>A component's name is its GameObject's.</summary>
        public string name
        {
            get => this is Component c && c.m_GameObject != null ? c.m_GameObject.name : m_Name;
            set
            {
                if (this is Component c && c.m_GameObject != null) c.m_GameObject.name = value;
                else m_Name = value ?? "";
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceId;

        internal static bool IsAlive(Object o) => o is not null && !o.m_Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xAlive = IsAlive(x), yAlive = IsAlive(y);
            if (!xAlive || !yAlive) return !xAlive && !yAlive;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => IsAlive(exists);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && m_Destroyed;
        public override int GetHashCode() => m_InstanceId;
        public override string ToString() => $"{name} ({GetType().FullName})";

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        /// <summary>Destroys now when t &lt;= 0, else after t seconds of game time (Time.time).</summary>
        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            if (t <= 0f) Engine.DestroyNow(obj);
            else Engine.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsAlive(obj)) Engine.DestroyNow(obj);
        }

        /// <summary>Keeps a root GameObject (or a component's root GameObject) through scene loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.m_GameObject;
            if (!IsAlive(go) || go.transform.parent != null) return;
            go.SetPersistent(true);
        }

        /// <summary>
        /// Copies an object. A GameObject (or a component's GameObject) is copied with its whole hierarchy and
        /// components; references into the copied hierarchy are pointed at the copies. Other objects are copied field
        /// by field.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            switch (original)
            {
                case GameObject go:
                    return (T)(Object)Instantiation.CopyHierarchy(go, out _);
                case Component comp when comp.m_GameObject != null:
                    Instantiation.CopyHierarchy(comp.m_GameObject, out var map);
                    return (T)map[comp];
                default:
                    var copy = (Object)Instantiation.Construct(original.GetType());
                    Instantiation.CopyFields(original, copy, typeof(Object), null);
                    copy.m_Name = original.m_Name + "(Clone)";
                    copy.hideFlags = original.hideFlags;
                    copy.AfterInstantiate(original);
                    return (T)copy;
            }
        }

        /// <summary>Live scene objects of type T on active GameObjects, in creation order.</summary>
        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (T o in Engine.Live<T>())
            {
                GameObject go = o as GameObject ?? (o as Component)?.m_GameObject;
                if (go != null && go.activeInHierarchy) found.Add(o);
            }
            return new Il2CppReferenceArray<T>(found.ToArray());
        }

        /// <summary>
        /// Called on a fresh copy made by Instantiate after its fields were copied (shallow, with references into the
        /// copied hierarchy remapped). Override to deep-copy state that must not be shared with the original.
        /// </summary>
        internal virtual void AfterInstantiate(Object original) { }

        /// <summary>Called when the object is destroyed, after it left its GameObject and the live registry.</summary>
        internal virtual void OnStandInDestroyed() { }
    }

    /// <summary>Construction and field copying for AddComponent and Instantiate.</summary>
    internal static class Instantiation
    {
        private const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>Builds an object through its (IntPtr) constructor when it has one, else its parameterless one.</summary>
        internal static object Construct(Type type)
        {
            if (type.IsAbstract) throw new ArgumentException($"Can't create an instance of the abstract type {type.FullName}");
            const BindingFlags ctorFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            ConstructorInfo ptrCtor = type.GetConstructor(ctorFlags, null, new[] { typeof(IntPtr) }, null);
            ConstructorInfo plain = type.GetConstructor(ctorFlags, null, Type.EmptyTypes, null);
            try
            {
                if (ptrCtor != null && (plain == null || type.Assembly != typeof(Object).Assembly))
                    return ptrCtor.Invoke(new object[] { IntPtr.Zero });
                if (plain != null) return plain.Invoke(null);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            throw new MissingMethodException($"{type.FullName} has neither an (IntPtr) nor a parameterless constructor");
        }

        /// <summary>Copies every instance field declared between the runtime type and <paramref name="stopAt"/> (exclusive).</summary>
        internal static void CopyFields(object from, object to, Type stopAt, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != stopAt; t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(InstanceFields))
                {
                    if (f.IsLiteral) continue;
                    f.SetValue(to, map == null ? CopyCollection(f.GetValue(from), null) : Remap(f.GetValue(from), map));
                }
        }

        /// <summary>Points Object references (also inside lists and arrays of them) at their copies.</summary>
        internal static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return o is not null && map.TryGetValue(o, out Object copy) ? copy : o;
            return CopyCollection(value, map);
        }

        /// <summary>New lists/arrays of Objects (never shared with the original), elements remapped when a map is given.</summary>
        private static object CopyCollection(object value, Dictionary<Object, Object> map)
        {
            if (value == null) return null;
            Type type = value.GetType();
            if (type.IsArray && typeof(Object).IsAssignableFrom(type.GetElementType()) && type.GetArrayRank() == 1)
            {
                var src = (Array)value;
                var dst = Array.CreateInstance(type.GetElementType(), src.Length);
                for (int i = 0; i < src.Length; i++) dst.SetValue(Element(src.GetValue(i), map), i);
                return dst;
            }
            if (!type.IsGenericType) return value;
            Type def = type.GetGenericTypeDefinition(), arg = type.GetGenericArguments()[0];
            if (!typeof(Object).IsAssignableFrom(arg)) return value;
            if (def == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (object e in (IEnumerable)value) list.Add(Element(e, map));
                return list;
            }
            if (def == typeof(Il2CppReferenceArray<>))
            {
                var items = new List<object>();
                foreach (object e in (IEnumerable)value) items.Add(Element(e, map));
                var arr = Array.CreateInstance(arg, items.Count);
                for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                return Activator.CreateInstance(type, arr);
            }
            return value;
        }

        private static object Element(object e, Dictionary<Object, Object> map) =>
            map != null && e is Object o && map.TryGetValue(o, out Object copy) ? copy : e;

        /// <summary>Copies a GameObject with its children and components; the copy is a root at the original's world pose.</summary>
        internal static GameObject CopyHierarchy(GameObject original, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component from, Component to)>();
            GameObject copy = CopyNode(original, null, map, pairs);
            copy.name = original.name + "(Clone)";
            Transform src = original.transform, dst = copy.transform;
            dst.SetLocal(src.position, src.rotation, src.localScale);
            foreach (var (from, to) in pairs) CopyFields(from, to, typeof(Component), map);
            foreach (var (from, to) in pairs) to.AfterInstantiate(from);
            return copy;
        }

        private static GameObject CopyNode(GameObject src, Transform parent, Dictionary<Object, Object> map,
            List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name, !src.activeSelf) { layer = src.layer, hideFlags = src.hideFlags };
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.SetLocal(src.transform.localPosition, src.transform.localRotation, src.transform.localScale);
            if (parent != null) go.transform.AttachTo(parent);
            foreach (Component c in src.m_Components)
            {
                if (c is Transform) continue;
                var copy = (Component)Construct(c.GetType());
                copy.hideFlags = c.hideFlags;
                go.Attach(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (Transform child in src.transform.m_Children.ToArray())
                CopyNode(child.gameObject, go.transform, map, pairs);
            return go;
        }
    }
}
