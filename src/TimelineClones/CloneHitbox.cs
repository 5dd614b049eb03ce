/*
 * Defines a component that ties a collider and rigidbody to a clone's body and bone and forwards
 * their collisions to that body. Its type must be registered with Il2Cpp before it can be added,
 * and EnsureInjected makes that attempt only once.
 */
using Il2CppInterop.Runtime.Injection;
using MelonLoader;
using UnityEngine;

namespace TimelineClones;

// An invisible box welded to a clone's bone that catches a player bullet.
// Added at runtime, registered with Il2Cpp once per session.
public class CloneHitbox : MonoBehaviour
{
    /// <summary>
    /// Il2CppInterop needs this pointer constructor for injected types.
    /// </summary>
    public CloneHitbox(System.IntPtr ptr) : base(ptr) { }

    internal CloneBody Body;
    internal Transform Bone;
    internal Rigidbody Rb;
    internal Collider Col;

    internal static bool Injected { get; private set; }
    private static bool _tried;

    internal static bool EnsureInjected()
    {
        // A failed attempt is not retried, and later calls return false.
        if (Injected || _tried) return Injected;
        _tried = true;                     // once per session, never every scene
        if (Wiggles.CrashGuard.IsOff("hook:clone-hitbox")) return false;
        Wiggles.CrashGuard.Stage("hook:clone-hitbox");
        try
        {
            ClassInjector.RegisterTypeInIl2Cpp<CloneHitbox>();
            Injected = true;
            ClonesMod.Log.Msg("Clone hitboxes ready");
        }
        catch (System.Exception e)
        {
            ClonesMod.Log.Warning("Clone hitboxes unavailable: " + e.Message);
        }
        Wiggles.CrashGuard.Stage("playing");
        return Injected;
    }

    public void OnCollisionEnter(Collision collision)
    {
        // Exceptions are logged here so a failing hit does not escape the physics callback.
        try { Body?.OnCollision(this, collision); }
        catch (System.Exception e)
        { ClonesMod.Log.Warning("Clone hit failed: " + e.Message); }
    }
}
