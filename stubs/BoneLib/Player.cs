// Stand-in for BoneLib: the player's rig parts (set when a level loads), the level and gun hooks, and helpers.
using System;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    /// <summary>The local player's rig, taken from the rig when a level loads; all null outside a level.</summary>
    public static class Player
    {
        public static RigManager RigManager { get; private set; }
        public static Transform Head { get; private set; }
        public static Hand LeftHand { get; private set; }
        public static Hand RightHand { get; private set; }
        public static BaseController LeftController { get; private set; }
        public static BaseController RightController { get; private set; }
        public static ControllerRig ControllerRig { get; private set; }

        internal static void Set(RigManager rig)
        {
            RigManager = rig;
            var physics = rig != null ? rig.physicsRig : null;
            Head = physics != null ? physics.m_head : null;
            LeftHand = physics != null ? physics.leftHand : null;
            RightHand = physics != null ? physics.rightHand : null;
            ControllerRig = rig != null ? rig.controllerRig : null;
            LeftController = ControllerRig != null ? ControllerRig.leftController : null;
            RightController = ControllerRig != null ? ControllerRig.rightController : null;
        }
    }

    public struct LevelInfo
    {
        public string title;
        public string barcode;

        public LevelInfo(string title, string barcode)
        {
            this.title = title;
            this.barcode = barcode;
        }
    }

    /// <summary>Game events. A handler that throws is logged; the other handlers still run.</summary>
    public static class Hooking
    {
        public static event Action<LevelInfo> OnLevelLoading;
        public static event Action<LevelInfo> OnLevelLoaded;
        public static event Action<Gun> OnPostFireGun;

        internal static void RaiseLevelLoading(LevelInfo level) => Raise(OnLevelLoading, level, nameof(OnLevelLoading));
        internal static void RaiseLevelLoaded(LevelInfo level) => Raise(OnLevelLoaded, level, nameof(OnLevelLoaded));
        internal static void RaisePostFireGun(Gun gun) => Raise(OnPostFireGun, gun, nameof(OnPostFireGun));

        internal static void Clear()
        {
            OnLevelLoading = null;
            OnLevelLoaded = null;
            OnPostFireGun = null;
        }

        private static void Raise<T>(Action<T> hook, T arg, string name)
        {
            if (hook == null) return;
            foreach (Action<T> handler in hook.GetInvocationList())
            {
                try { handler(arg); }
                catch (Exception e)
                {
                    StandIn.BoneLibMod.Log.Error($"{name} handler {handler.Method.DeclaringType?.FullName}.{handler.Method.Name} failed: {e}");
                }
            }
        }
    }

    public static class HelperMethods
    {
        /// <summary>The stand-in game runs on a PC build.</summary>
        public static bool IsAndroid() => false;
    }
}
