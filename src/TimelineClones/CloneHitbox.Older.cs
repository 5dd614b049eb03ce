using System;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace TimelineClones;

/// <summary>
/// A hitbox on one of a clone's bones. Collisions it receives are handed to its body.
/// </summary>
public class CloneHitbox : MonoBehaviour
{
  internal CloneBody Body;
  internal Transform Bone;
  internal Rigidbody Rb;
  internal Collider Col;

  public CloneHitbox(IntPtr ptr) : base(ptr) { }

  internal static bool Injected { get; private set; }
  private static bool _tried;

  /// <summary>Registers the type with Il2Cpp once, guarded by the crash guard stage.</summary>
  internal static bool EnsureInjected()
  {
    // Registration is attempted at most once; a failed try is not repeated.
    if (Injected || _tried)
      return Injected;
    _tried = true;
    // A guard stage that is switched off skips registration for good.
    if (Wiggles.CrashGuard.IsOff("hook:clone-hitbox"))
      return false;
    // The stage is set before the Il2Cpp call so a crash there is attributed to this hook.
    Wiggles.CrashGuard.Stage("hook:clone-hitbox");
    try
    {
      ClassInjector.RegisterTypeInIl2Cpp<CloneHitbox>();
      Injected = true;
      ClonesMod.Log.Msg("Clone hitboxes ready");
    }
    catch (Exception ex) { ClonesMod.Log.Warning("Clone hitboxes unavailable: " + ex.Message); }
    // The guard always returns to playing, whether registration succeeded or threw.
    Wiggles.CrashGuard.Stage("playing");
    return Injected;
  }

  public void OnCollisionEnter(Collision collision)
  {
    // Exceptions are caught here so a faulty hit cannot escape the Unity callback.
    try { Body?.OnCollision(this, collision); }
    catch (Exception ex) { ClonesMod.Log.Warning("Clone hit failed: " + ex.Message); }
  }
}
