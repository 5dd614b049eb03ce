// Stand-in for BoneLib: the library's own melon. Creating it starts BoneLib afresh (a new launch); OnInitializeMelon
// patches Gun.Fire with a Harmony postfix that raises Hooking.OnPostFireGun after each shot.
using System.Reflection;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using MelonLoader;

[assembly: MelonInfo(typeof(BoneLib.StandIn.BoneLibMod), "BoneLib", "3.2.0", "stand-in")]

namespace BoneLib.StandIn
{
    public sealed class BoneLibMod : MelonMod
    {
        private static readonly MelonLogger.Instance Fallback = new("BoneLib");
        private static BoneLibMod _current;

        /// <summary>A new launch: no player, no hook handlers, an empty menu, no notifications sent.</summary>
        public BoneLibMod()
        {
            _current = this;
            Player.Set(null);
            Hooking.Clear();
            Page.ResetRoot();
            Notices.Clear();
        }

        internal static MelonLogger.Instance Log => _current?.LoggerInstance ?? Fallback;

        public override void OnInitializeMelon()
        {
            var fire = AccessTools.Method(typeof(Gun), "Fire");
            var after = typeof(BoneLibMod).GetMethod(nameof(AfterFire), BindingFlags.NonPublic | BindingFlags.Static);
            if (fire == null)
            {
                LoggerInstance.Error("Gun.Fire not found: OnPostFireGun won't be raised.");
                return;
            }
            HarmonyInstance.Patch(fire, postfix: new HarmonyMethod(after));
        }

        private static void AfterFire(Gun __instance) => Hooking.RaisePostFireGun(__instance);
    }
}
