/*
 * Runs a MelonMod host that stays inert when another loaded melon is named IxvaVel, and otherwise
 * starts CrashGuard, Patches and Diagnostics, then one Timeline Clones module whose lifecycle
 * calls it forwards inside a try. Harmony hooks are not applied at startup: Patches keeps an
 * unconditional queue and a deferred list whose entries wait for a condition, and Patches.Update,
 * called from OnUpdate, applies at most one hook per tick once the player exists. Walking, crouch
 * input and gun firing each get one shared prefix that consults a list of callbacks, so many
 * callers can add predicates without adding patches.
 */
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using UnityEngine;

[assembly: MelonInfo(typeof(Wiggles.IxvaVel), Wiggles.IxvaVel.Title, Wiggles.IxvaVel.Version, null)]

namespace Wiggles;

/// <summary>
/// Hooks get applied one at a time, a little apart, when the game isn't working hard.
/// </summary>
internal static class Patches
{
    private static HarmonyLib.Harmony _harmony;
    private static readonly System.Collections.Generic.List<(string Id, System.Action<HarmonyLib.Harmony> Apply)> _queue = new();
    /// <summary>
    /// Hooks applied only once their When returns true; a When that throws counts as false, and the
    /// entry stays for the next tick.
    /// </summary>
    private static readonly System.Collections.Generic.List<(string Id, System.Func<bool> When, System.Action<HarmonyLib.Harmony> Apply)> _later = new();
    /// <summary>
    /// Conditions that decide when the shared gun-fire patch is applied, kept apart from
    /// _fireFilters, which judge each shot once it is.
    /// </summary>
    private static readonly System.Collections.Generic.List<System.Func<bool>> _fireWanted = new();

    private static readonly System.Collections.Generic.List<System.Func<bool>> _walkBlockers = new();
    private static readonly System.Collections.Generic.List<System.Func<Gun, bool>> _fireFilters = new();
    private static readonly System.Collections.Generic.List<System.Func<bool>> _crouchFreezers = new();
    private static bool _walkQueued;
    private static bool _fireQueued;
    private static bool _crouchQueued;

    /// <summary>
    /// Seconds to wait after the player head first appears before the first hook is applied.
    /// </summary>
    private const float FirstWait = 8f;

    /// <summary>
    /// Past this many seconds since the wait started, slow frames no longer postpone hooks.
    /// </summary>
    private const float MaxCalmWait = 40f;
    /// <summary>
    /// A frame longer than this counts as the game working hard; 0.12 s is about 8 frames per
    /// second.
    /// </summary>
    private const float HitchSeconds = 0.12f;
    /// <summary>
    /// Below zero means the wait has not started; Update sets it back to -1 whenever the player
    /// head is gone, so each new arrival waits again.
    /// </summary>
    private static float _nextAt = -1f;
    private static float _inLevelSince;

    internal static void Init(HarmonyLib.Harmony harmony) { _harmony = harmony; }

    internal static bool Pending => _queue.Count > 0;

    internal static void Add(string id, System.Action<HarmonyLib.Harmony> apply)
    {
        // An id that CrashGuard.IsOff reports is dropped with a warning and never queued, so it is
        // not applied this session.
        if (CrashGuard.IsOff("hook:" + id))
        {
            IxvaVel.Log.Warning($"Hook \"{id}\" is off (it crashed the game before).");
            return;
        }
        _queue.Add((id, apply));
    }

    // A hook that waits until its "when" is true before it is applied.
    internal static void AddWhen(string id, System.Func<bool> when,
                                 System.Action<HarmonyLib.Harmony> apply)
    {
        if (CrashGuard.IsOff("hook:" + id))
        {
            IxvaVel.Log.Warning($"Hook \"{id}\" is off (it crashed the game before).");
            return;
        }
        _later.Add((id, when, apply));
    }

    /// <summary>
    /// True if any predicate returns true; a predicate that throws is skipped, not treated as true.
    /// </summary>
    private static bool Any(System.Collections.Generic.List<System.Func<bool>> list)
    {
        for (int i = 0; i < list.Count; i++) try { if (list[i].Invoke()) return true; } catch { }
        return false;
    }

    // More than one thing can want to stop walking, and there is one hook for all of them:
    // holding things off is a short list, not a chain of hooks.
    internal static void BlockWalkingWhile(System.Func<bool> blockWhen)
    {
        // The shared patch is applied only once some blocker first returns true, and from then on
        // WalkPrefix reads the whole list, including blockers added later.
        _walkBlockers.Add(blockWhen);
        if (_walkQueued) return;
        _walkQueued = true;
        AddWhen("walk-block", () => Any(_walkBlockers), h =>
        {
            PatchPrefix(h, AccessTools.Method(typeof(ControllerRig), "GetPrimaryAxis"), nameof(WalkPrefix));
        });
    }

    internal static void FreezeCrouchInputWhile(System.Func<bool> freezeWhen)
    {
        _crouchFreezers.Add(freezeWhen);
        if (_crouchQueued) return;
        _crouchQueued = true;
        AddWhen("crouch-input", () => Any(_crouchFreezers), h =>
        {
            PatchPrefix(h, AccessTools.Method(typeof(RemapRig), "CrouchHold"), nameof(CrouchHoldPrefix));
        });
    }

    // Any one of them asking for a freeze freezes.
    private static void CrouchHoldPrefix(ref float crouchRate, ref bool crouchInput)
    {
        // A void prefix, so the original CrouchHold still runs, with both inputs zeroed as soon as
        // one freezer returns true; a throwing freezer counts as not frozen.
        for (int i = 0; i < _crouchFreezers.Count; i++)
        {
            bool frozen;
            try { frozen = _crouchFreezers[i](); } catch { frozen = false; }
            if (!frozen) continue;
            crouchRate = 0f;
            crouchInput = false;
            break;
        }
    }

    /// <summary>
    /// allow judges each shot in FirePrefix; neededWhen only decides when the gun-fire patch is
    /// first applied.
    /// </summary>
    internal static void BeforeGunFire(System.Func<Gun, bool> allow, System.Func<bool> neededWhen)
    {
        _fireFilters.Add(allow);
        _fireWanted.Add(neededWhen);
        if (_fireQueued) return;
        _fireQueued = true;
        AddWhen("gun-fire", () => Any(_fireWanted), h =>
        {
            PatchPrefix(h, AccessTools.Method(typeof(Gun), "Fire"), nameof(FirePrefix));
        });
    }

    // A patch with a "when" defers like any hook.
    internal static void Prefix(string id, System.Reflection.MethodBase target,
                                System.Type holder, string method, System.Func<bool> when = null)
    {
        // The holder's method is looked up by name, public or not, only when the hook is applied;
        // a null target, or one Refused rejects, is left unpatched without an exception.
        System.Action<HarmonyLib.Harmony> apply = h =>
        {
            if (target != null && !Refused(target))
                h.Patch(target, new HarmonyMethod(holder.GetMethod(method,
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)));
        };
        if (when != null) AddWhen(id, when, apply);
        else Add(id, apply);
    }

    internal static void Postfix(string id, System.Reflection.MethodBase target,
                                 System.Type holder, string method, System.Func<bool> when = null)
    {
        System.Action<HarmonyLib.Harmony> apply = h =>
        {
            if (target != null && !Refused(target))
                h.Patch(target, null, new HarmonyMethod(holder.GetMethod(method,
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)));
        };
        if (when != null) AddWhen(id, when, apply);
        else Add(id, apply);
    }

    /// <summary>
    /// Finds only non-public static methods of Patches, so prefixes named through nameof must stay
    /// private or internal and static.
    /// </summary>
    private static HarmonyMethod Hook(string name) =>
        new(typeof(Patches).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic));

    private static void PatchPrefix(HarmonyLib.Harmony h, System.Reflection.MethodBase target, string prefix)
    {
        if (target != null && !Refused(target))
            h.Patch(target, Hook(prefix));
    }

    // Method too small to hook safely on the Quest. Android only. Targets with no
    // IL2CPP body (plain C#) can't be checked and stay as they are.
    private static bool Refused(System.Reflection.MethodBase target)
    {
        // On true the caller skips the patch; the warning and the Diagnostics report tell the user
        // which feature may be missing.
        if (!TooSmallToHook(target)) return false;
        string name = target.DeclaringType?.Name + "." + target.Name;
        IxvaVel.Log.Warning($"Not hooking {name}: it's too small to hook safely on Quest.");
        Diagnostics.Report("Hooks", $"{name} is too small to hook safely, so the feature using it may not work. Everything else is fine.");
        return true;
    }

    private static bool TooSmallToHook(System.Reflection.MethodBase target)
    {
        try
        {
            if (!BoneLib.HelperMethods.IsAndroid()) return false;

            return EndsWithin12Bytes(target);
        }
        catch { return false; }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool EndsWithin12Bytes(System.Reflection.MethodBase target)
    {
        // Reads the generated static field holding the Il2CppMethodInfo pointer; no field or a
        // zero pointer means the method is not checked and false is returned.
        var ptr = Il2CppInterop.Common.Il2CppInteropUtils.GetIl2CppMethodInfoPointerFieldForGeneratedMethod(target);
        if (ptr == null) return false;
        IntPtr info = (IntPtr)ptr.GetValue(null);
        if (info == IntPtr.Zero) return false;

        // methodPointer is the first field of Il2CppMethodInfo.
        IntPtr code = Marshal.ReadIntPtr(info);
        if (code == IntPtr.Zero) return false;

        // Three 4-byte words cover the first 12 bytes of native code; if any matches a pattern
        // below, the body ends that early and the method is refused.
        for (int i = 0; i < 3; i++)    // the first instructions are enough to recognize the cases that matter
        {
            uint w = (uint)Marshal.ReadInt32(code, i * 4);
            if ((w & 0xFC000000u) == 0x14000000u) return true;                  // B  imm26
            if ((w & 0xFFFFFC1Fu) == 0xD61F0000u) return true;                  // BR xN
            if ((w & 0xFFFFFC1Fu) == 0xD65F0000u) return true;                  // RET xN
        }
        return false;
    }

    private static bool WalkPrefix()
    {
        // Returning false from this Harmony prefix skips the original GetPrimaryAxis; a blocker
        // that throws is ignored.
        for (int i = 0; i < _walkBlockers.Count; i++)
        {
            try { if (_walkBlockers[i]()) return false; } catch { }
        }
        return true;
    }

    private static bool FirePrefix(Gun __instance)
    {
        // Any filter returning false cancels the shot by skipping Gun.Fire; a filter that throws
        // is treated as allowing it.
        for (int i = 0; i < _fireFilters.Count; i++) try { if (!_fireFilters[i](__instance)) return false; } catch { }
        return true;
    }

    internal static void Update()
    {
        if ((_queue.Count == 0 && _later.Count == 0) || _harmony == null) return;

        if (Player.Head == null) { _nextAt = -1f; return; }
        float now = Time.realtimeSinceStartup;
        // The first tick with a player only starts the clock: a head appearing at t=100 gives a
        // first attempt at t=108, and slow frames stop postponing hooks after t=140.
        if (_nextAt < 0)
        {
            _nextAt = now + FirstWait;
            _inLevelSince = now;
            return;
        }
        if (now < _nextAt) return;
        _nextAt = now + 0.5f;

        // A late frame means the game is working: wait, but only up to a cap.
        if (Time.unscaledDeltaTime > HitchSeconds && now - _inLevelSince < MaxCalmWait) return;

        // One hook per tick, and queued hooks always go before any deferred one.
        if (_queue.Count > 0)
        {
            var (id, apply) = _queue[0];
            _queue.RemoveAt(0);
            CrashGuard.Stage("hook:" + id);
            Apply(id, apply);
            CrashGuard.Stage(_queue.Count == 0 ? "playing" : "after hook:" + id);
            return;
        }

        for (int i = 0; i < _later.Count; i++)
        {
            var (id, when, apply) = _later[i];
            bool ok;
            try { ok = when(); } catch { ok = false; }
            if (!ok) continue;

            // The entry is removed before it is applied, so a failed hook is not retried, and the
            // return keeps it to one deferred hook per tick.
            _later.RemoveAt(i);
            CrashGuard.LateHookStart(id);
            Apply(id, apply);
            CrashGuard.LateHookDone();
            return;
        }
    }

    private static void Apply(string id, System.Action<HarmonyLib.Harmony> apply)
    {
        IxvaVel.Step("hook " + id);
        try
        {
            // An exception here is logged and reported, and the hook is simply dropped, since
            // Update already removed it from its list.
            apply(_harmony);
            IxvaVel.Log.Msg("Hook ready: " + id);
        }
        catch (System.Exception e)
        {
            // A hook that doesn't start is one less feature, not a broken game.
            IxvaVel.Log.Warning($"Hook {id} failed: {e.Message}");
            Diagnostics.Report("Hooks", $"\"{id}\" couldn't start ({e.GetType().Name}). That feature may not work; everything else is fine.");
        }
    }
}

public class IxvaVel : MelonMod
{
    internal static MelonLoader.MelonLogger.Instance Log;
    internal const string Title = "Timeline Colliders";
    internal const string Version = "1.3.0";

    private static Page _menu;
    /// <summary>
    /// Falls back to the root BoneMenu page when the mod's own page does not exist, before
    /// OnLateInitializeMelon or after its creation failed.
    /// </summary>
    internal static BoneLib.BoneMenu.Page Menu => _menu ?? BoneLib.BoneMenu.Page.Root;

    private WigglesModule _clones;
    /// <summary>
    /// Set when the IxvaVel pack is found; every later lifecycle override then returns without
    /// doing anything.
    /// </summary>
    private bool _off;
    /// <summary>
    /// One flag for all three update callbacks, so after the first module error later ones are
    /// swallowed silently, while the module keeps being called.
    /// </summary>
    private bool _warned;

    internal static void Step(string what)
    {
        try { Log?.Msg("[startup] " + what); } catch { }
    }

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;

        if (PackInstalled())
        {
            _off = true;
            Log.Warning("IxvaVel is installed and already has this feature: Timeline Colliders stays off. You can delete TimelineColliders.dll.");
            return;
        }

        CrashGuard.Start(Info.Version);
        Patches.Init(HarmonyInstance);
        Diagnostics.CheckStartup(this);

        try
        {
            BoneLib.Hooking.OnLevelLoading += (BoneLib.LevelInfo info) => { CrashGuard.NoteLevel("loading map " + info.title); };
            BoneLib.Hooking.OnLevelLoaded += (BoneLib.LevelInfo info) => { CrashGuard.NoteLevel("in map " + info.title); Diagnostics.OnLevelLoaded(); };
        }
        catch (System.Exception e) { Diagnostics.Report("BoneLib", "Couldn't hook level loading (BoneLib version?): " + e.Message); }

        // Safe Mode or a switched-off module leaves the host running with no module, so Call does
        // nothing later.
        if (CrashGuard.SafeMode.Value || CrashGuard.IsOff("module:Timeline Clones")) return;
        try
        {
            CrashGuard.Stage("module:Timeline Clones");
            // The module shares the host's logger and Harmony instance, so anything it patches
            // goes under the same Harmony id.
            _clones = new TimelineClones.ClonesMod { LoggerInstance = LoggerInstance, HarmonyInstance = HarmonyInstance };
            _clones.OnInitializeMelon();
        }
        catch (System.Exception e)
        {
            _clones = null;
            Log.Error("Couldn't start: " + e);
            Diagnostics.Report(Title, "Couldn't start: " + e.Message);
        }
        CrashGuard.Stage("starting");
    }

    // The pack already has this feature; two copies would get in each other's way.
    private bool PackInstalled()
    {
        try
        {
            if (MelonTypeBase<MelonMod>.RegisteredMelons.Any(m => m.Info.Name == "IxvaVel")) return true;
            foreach (var assembly in MelonAssembly.LoadedAssemblies)
            {
                foreach (var melon in assembly.LoadedMelons)
                {
                    if (melon.Info.Name == "IxvaVel") return true;
                }
            }
        }
        catch { }
        return false;
    }

    public override void OnLateInitializeMelon()
    {
        if (_off) return;
        try { _menu = Page.Root.CreatePage(Title, new UnityEngine.Color(0.9f, 0.25f, 0.2f)); }
        catch (System.Exception e) { Log.Warning("Menu button failed, the pages go on the main menu: " + e.Message); }

        try { _clones?.OnLateInitializeMelon(); }
        catch (System.Exception e) { Log.Error("Couldn't finish starting: " + e); Diagnostics.Report(Title, "Couldn't finish starting: " + e.Message); }
        CrashGuard.Stage("loading"); Diagnostics.CreatePage(Menu);
        try
        {
            Menu.CreateBool("Safe Mode (next launch)", new Color(1f, 0.5f, 0.3f), CrashGuard.SafeMode.Value, CrashGuard.SetSafeMode);
            if (CrashGuard.AnyOff || CrashGuard.SafeMode.Value)
                Menu.CreateFunction("Turn Everything Back On (next launch)", new Color(0.5f, 1f, 0.5f), CrashGuard.TurnEverythingBackOn);
        }
        catch { }
    }

    // A module that throws in its update would throw every frame; say it once.
    private void Call(System.Action<WigglesModule> call)
    {
        if (_clones == null) return;
        try { call(_clones); }
        catch (System.Exception e)
        {
            if (_warned) return;
            _warned = true;
            Log.Error("Error while playing: " + e);
            Diagnostics.Report(Title, "Error while playing: " + e.GetType().Name + ": " + e.Message);
        }
    }

    public override void OnUpdate()
    {
        if (_off) return;
        Call(m => m.OnUpdate());
        // Each subsystem is wrapped on its own so an exception in one does not stop the others
        // updating this frame.
        try { Patches.Update(); } catch { }
        try { Diagnostics.Update(); } catch { }
        try { CrashGuard.Update(); } catch { }
    }

    public override void OnFixedUpdate() { if (!_off) Call(m => m.OnFixedUpdate()); }

    public override void OnLateUpdate() { if (!_off) Call(m => m.OnLateUpdate()); }

    public override void OnApplicationQuit()
    {
        try { if (!_off) CrashGuard.CleanExit(); } catch { }
    }
}
