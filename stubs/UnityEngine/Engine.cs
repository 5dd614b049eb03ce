// Stand-in for UnityEngine: the engine's frame driver and the registry of live scene objects (stand-in-only API).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine.StandIn
{
    /// <summary>What the launcher calls to run frames, fixed steps and scene loads; also the live-object registry.</summary>
    public static class Engine
    {
        // --- live registry: GameObjects and attached Components, by instance id (= creation order) ---
        private static readonly SortedDictionary<int, Object> s_Live = new();
        private static readonly Dictionary<Type, (int version, Array items)> s_LiveCache = new();
        private static int s_Version;

        internal static void Register(Object o)
        {
            s_Live[o.GetInstanceID()] = o;
            s_Version++;
        }

        private static void Unregister(Object o)
        {
            if (s_Live.Remove(o.GetInstanceID())) s_Version++;
        }

        /// <summary>
        /// Every live (not destroyed) GameObject or attached Component of type T, active or not, in creation order.
        /// The list is a snapshot: destroying or creating objects while walking it is safe.
        /// </summary>
        public static IReadOnlyList<T> Live<T>() where T : Object
        {
            if (s_LiveCache.TryGetValue(typeof(T), out var cached) && cached.version == s_Version) return (T[])cached.items;
            var found = new List<T>();
            foreach (Object o in s_Live.Values) if (o is T t) found.Add(t);
            T[] items = found.ToArray();
            s_LiveCache[typeof(T)] = (s_Version, items);
            return items;
        }

        // --- destruction ---
        private static readonly List<(double due, Object obj)> s_Scheduled = new();

        internal static void ScheduleDestroy(Object o, float seconds) => s_Scheduled.Add((s_Time + seconds, o));

        internal static void DestroyNow(Object o)
        {
            switch (o)
            {
                case GameObject go: DestroyGameObject(go); break;
                case Transform: break;   // a Transform goes only with its GameObject
                case Component c: DestroyComponent(c); break;
                default: o.m_Destroyed = true; o.OnStandInDestroyed(); break;
            }
        }

        private static void DestroyGameObject(GameObject go)
        {
            if (go.m_Destroyed) return;
            foreach (Transform child in go.transform.m_Children.ToArray()) DestroyGameObject(child.gameObject);
            for (int i = go.m_Components.Count - 1; i >= 1; i--) DestroyComponent(go.m_Components[i]);
            go.transform.DetachFromParent();
            go.m_Destroyed = true;
            Unregister(go);
            DestroyComponent(go.transform);
            go.OnStandInDestroyed();
        }

        private static void DestroyComponent(Component c)
        {
            if (c.m_Destroyed) return;
            c.m_GameObject?.m_Components.Remove(c);
            c.m_Destroyed = true;
            Unregister(c);
            c.OnStandInDestroyed();
        }

        // --- time ---
        private static double s_Time, s_FixedTime, s_Unscaled, s_Realtime;
        private static float s_FrameDelta;
        private static int s_FixedDue;

        /// <summary>
        /// Starts a frame of <paramref name="deltaTime"/> real seconds: advances the clocks and the frame count, runs
        /// the deferred Destroys that are due, and returns how many fixed steps (Time.fixedDeltaTime each) are due.
        /// </summary>
        public static int BeginFrame(float deltaTime)
        {
            if (deltaTime < 0f) throw new ArgumentOutOfRangeException(nameof(deltaTime));
            s_Unscaled += deltaTime;
            s_Realtime += deltaTime;
            s_FrameDelta = deltaTime * Time.timeScale;
            s_Time += s_FrameDelta;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime = (float)s_Unscaled;
            Time.realtimeSinceStartup = (float)s_Realtime;
            Time.deltaTime = s_FrameDelta;
            Time.time = (float)s_Time;
            Time.frameCount++;
            RunDueDestroys();
            double fdt = Time.fixedDeltaTime;
            s_FixedDue = (int)Math.Floor((s_Time - s_FixedTime) / fdt + 1e-6);
            return Math.Max(0, s_FixedDue);
        }

        private static void RunDueDestroys()
        {
            if (s_Scheduled.Count == 0) return;
            var due = s_Scheduled.FindAll(e => e.due <= s_Time);
            s_Scheduled.RemoveAll(e => e.due <= s_Time);
            foreach (var (_, obj) in due) if (Object.IsAlive(obj)) DestroyNow(obj);
        }

        /// <summary>Starts a fixed step: fixedTime advances; Time.time is fixedTime and deltaTime is fixedDeltaTime.</summary>
        public static void BeginFixedStep()
        {
            s_FixedTime += Time.fixedDeltaTime;
            Time.fixedTime = (float)s_FixedTime;
            Time.time = (float)s_FixedTime;
            Time.deltaTime = Time.fixedDeltaTime;
        }

        /// <summary>Ends a fixed step: Time.time and deltaTime are the frame's again.</summary>
        public static void EndFixedStep()
        {
            Time.time = (float)s_Time;
            Time.deltaTime = s_FrameDelta;
        }

        /// <summary>A scene change: destroys every root GameObject (with its children) not kept by DontDestroyOnLoad.</summary>
        public static void LoadScene()
        {
            foreach (GameObject go in Live<GameObject>())
                if (Object.IsAlive(go) && go.transform.parent == null && !go.m_Persistent) DestroyGameObject(go);
        }

        // --- messages ---
        private static readonly Dictionary<Type, MethodInfo> s_CollisionEnter = new();

        /// <summary>
        /// Calls the instance method OnCollisionEnter(Collision), public or not, of every MonoBehaviour on
        /// <paramref name="target"/> (enabled or not, as the engine does). An exception thrown by one is rethrown.
        /// </summary>
        public static void SendCollisionEnter(GameObject target, Collision collision)
        {
            if (!Object.IsAlive(target)) return;
            foreach (Component c in target.m_Components.ToArray())
            {
                if (c is not MonoBehaviour behaviour || !Object.IsAlive(behaviour)) continue;
                MethodInfo method = FindCollisionEnter(behaviour.GetType());
                if (method == null) continue;
                try { method.Invoke(behaviour, new object[] { collision }); }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
            }
        }

        private static MethodInfo FindCollisionEnter(Type type)
        {
            if (s_CollisionEnter.TryGetValue(type, out MethodInfo cached)) return cached;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            MethodInfo found = null;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                found = t.GetMethod("OnCollisionEnter", flags, null, new[] { typeof(Collision) }, null);
            return s_CollisionEnter[type] = found;
        }
    }
}
