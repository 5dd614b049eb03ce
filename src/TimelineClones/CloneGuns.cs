using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Interaction;
using MelonLoader;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;
using UnityEngine;

namespace TimelineClones
{
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.SDKExtras;
using Il2CppSLZ.Marrow.VirtualEnvironment;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using Timeline.WorldRecording.Extras.Visual;
using Timeline.WorldRecording.Serializables;

internal static class CloneGuns
{
    // Records keep what an object was on every frame, and the replay sets it
    // again every frame, so an object that has parted from its body is dragged
    // back to the hand it was held in then. This finds the ones no hand will
    // want and lets them go: a weapon that is nowhere near its body and clear
    // of every living hand, and the extras on a body that has gone down with
    // its guns.
    #region dropped guns
    private class Dropped
    {
        public MarrowEntityRecorder Rec;
        public GameObject Obj;
        public ushort Clone;
        public float Time;
        public bool Inner;
        public Transform Parent;
        public Vector3 LocalPos;
        public Quaternion LocalRot;
        public float FallSpeed;
        public float LastY;
        public readonly List<(Rigidbody rb, bool wasKin, bool wasGrav)> Rbs = new();
        public readonly List<MarrowBody> Created = new();
    }
    private static readonly List<Dropped> _drops = new();
    private static readonly HashSet<MarrowEntityRecorder> _dropped = new();
    private static readonly HashSet<MarrowEntityRecorder> _suppressed = new();
    private class Silenced { public ushort Clone; public Vector3 Pos; public float Time, From; }
    private static readonly List<Silenced> _silenced = new();
    private class Loose { public GameObject Obj; public float Until, FallSpeed, LastY; public readonly List<Rigidbody> Rbs = new(); }
    private static readonly List<Loose> _loose = new();
    private static readonly HashSet<string> _seenSpawns = new();
    private static readonly List<CloneBody> _bodiesTmp = new();
    // Whether an object is a weapon of some kind. Asked for every object, every
    // time the sweep looks, and a hierarchy search is not cheap, so the answer is
    // held against the object.
    private static readonly Dictionary<int, bool> _isWeapon = new();
    private static Il2CppStructArray<RaycastHit> _hits;
    private static float _nextSweep;

    // How close something has to be to a hand before it counts as being in it.
    private const float LooseReach = 0.35f;

    internal static void Install(HarmonyLib.Harmony harmony)
    {
        var me = typeof(CloneGuns);
        Prefix(AccessTools.Method(typeof(MarrowEntityRecorder), nameof(MarrowEntityRecorder.Playback)), me, nameof(SkipPlayback));
        // Only patched when GunRecorder declares its own Playback. When it inherits the method,
        // the lookup returns the base MarrowEntityRecorder.Playback, which is already patched
        // above.
        var gunPlayback = AccessTools.Method(typeof(GunRecorder), nameof(MarrowEntityRecorder.Playback));
        if (gunPlayback != null && gunPlayback.DeclaringType == typeof(GunRecorder))
            Prefix(gunPlayback, me, nameof(SkipPlayback));
        Prefix(AccessTools.Method(typeof(ObjectRecorder), nameof(ObjectRecorder.CheckAndRunEvents)), me, nameof(SkipEvents));
        Prefix(AccessTools.Method(typeof(MarrowEntityRecorder), nameof(MarrowEntityRecorder.SetAllCaptureAnchors)), me, nameof(SkipAnchor));
        Prefix(AccessTools.Method(typeof(SimpleSpawnRecorder), nameof(SimpleSpawnRecorder.OnInitializedPlayback)), me, nameof(SkipSpawn));
        Prefix(AccessTools.Method(typeof(MarrowEntityRecorder), nameof(MarrowEntityRecorder.OnInitializedPlayback)), me, nameof(SkipEntitySpawn));
        Wiggles.Patches.Postfix("clones-spawn-physics",
            AccessTools.Method(typeof(SimpleSpawnRecorder), nameof(SimpleSpawnRecorder.AttemptModifyParticleSystem)),
            me, nameof(SpawnPhysics));
        // A gun dropped in the fight: the Timeline keeps playing its recorded
        // shots, and every one of them is heard within the replay window, so a
        // lost gun goes on making the sound of a gun that was always in the hand.
        Wiggles.Patches.BeforeGunFire(SkipFire, () => _dropped.Count > 0);
    }

    private static void Prefix(MethodInfo target, Type holder, string method)
    {
        if (target == null) { ClonesMod.Log.Warning("Clone guns: missing " + method); return; }
        Wiggles.Patches.Prefix("clones-" + target.DeclaringType?.Name + "." + target.Name, target, holder, method);
    }

    /// <summary>
    /// A recorder counts as dropped whether its object was let go after a death (_dropped) or its
    /// start was held back because it came from a downed clone (_suppressed).
    /// </summary>
    private static bool IsDropped(ObjectRecorder r) => r is MarrowEntityRecorder m && (_dropped.Contains(m) || _suppressed.Contains(m));

    private static bool SkipPlayback(MarrowEntityRecorder __instance) => !IsDropped(__instance);
    private static bool SkipEvents(ObjectRecorder __instance) => !IsDropped(__instance);
    /// <summary>
    /// With no transform, the original always runs; the skip applies only to a real anchor on a
    /// dropped recorder.
    /// </summary>
    private static bool SkipAnchor(MarrowEntityRecorder __instance, Transform transform) => transform == null || !IsDropped(__instance);

    private static bool Near(Vector3 p, Transform t, float r) => t != null && (p - t.position).sqrMagnitude < r * r;

    private static bool SkipFire(Gun __instance)
    {
        if (_dropped.Count == 0 || __instance == null)
            return true;
        try
        {
            // If the cache lookup throws, the shot goes ahead, so a lookup failure never silences
            // a gun.
            if (GunRecorder.TryGetRecorderFromCache(__instance, out var r) && IsDropped(r))
                return false;
        }
        catch { }
        return true;
    }

    // Whether a recorder started after a clone went down and belongs to that
    // clone, one way or the other through their associated recorders.
    private static bool FromDeadClone(ObjectRecorder rec)
    {
        var player = WorldPlayer.Instance;
        if (rec == null || player == null) return false;
        float now = WorldPlayer.playHead;
        ClonesMod.CollectBodies(_bodiesTmp);
        foreach (var b in _bodiesTmp)
        {
            // A body counts as down when its guns are down, it is dead, or its ragdoll timeline
            // has it ragdolled.
            if (!b.GunsDown && !b.Dead && !RagdollTimeline.IsRagdolled(b.RecorderId)) continue;
            // For a body whose guns are down, the cut-off is the moment it went down. Otherwise
            // the cut-off is the playhead itself.
            float since = b.GunsDown ? b.DownTime : now;
            // A recorder that started more than 0.05 s before the cut-off is older than the death
            // and is left alone.
            if (rec.initTime < since - 0.05f) continue;
            // Ownership is checked both ways: the recorder names the body, or the body's recorder
            // names it.
            if (rec.associatedRecorders != null && rec.associatedRecorders.Contains(b.RecorderId))
                return true;
            var owner = player.GetObjectRecorder(b.RecorderId);
            if (owner != null && owner.associatedRecorders != null && owner.associatedRecorders.Contains(rec.recorderID))
                return true;
        }
        return false;
    }

    private static bool SkipEntitySpawn(MarrowEntityRecorder __instance)
    {
        try
        {
            // Gun recorders are never held back here. Their shots are handled by SkipFire once
            // they have been dropped.
            if (__instance is GunRecorder || !FromDeadClone(__instance)) return true;
            // Kept in _suppressed so its playback and events stay skipped until the playhead goes
            // back before its start.
            _suppressed.Add(__instance);
            return false;
        }
        catch { return true; }
    }

    private static bool SkipSpawn(SimpleSpawnRecorder __instance)
    {
        if (__instance == null) return true;
        try
        {
            if (FromDeadClone(__instance)) return false;
            // Blood, gore, wound, decal, splat, impact and flesh spawns always play, even next to
            // a downed body.
            string id = (__instance.barcode?.ToString() ?? "").ToLowerInvariant();
            if (id.Contains("blood") || id.Contains("gore") || id.Contains("wound")
                || id.Contains("decal") || id.Contains("splat") || id.Contains("impact")
                || id.Contains("flesh"))
                return true;
            float now = WorldPlayer.playHead;
            var pos = __instance.position;
            ClonesMod.CollectBodies(_bodiesTmp);
            foreach (var b in _bodiesTmp)
            {
                if (!b.GunsDown && !b.Dead && !RagdollTimeline.IsRagdolled(b.RecorderId)) continue;
                // The reach is 2 m from the hips and 1.2 m from either hand.
                if (!Near(pos, b.HipsBone, 2.0f) && !Near(pos, b.LeftHand, 1.2f) &&
                    !Near(pos, b.RightHand, 1.2f))
                {
                    // A body whose guns are down also claims spawns within 2 m (4 squared) of
                    // where it fell.
                    if (!b.GunsDown || (pos - b.DeathSpot).sqrMagnitude >= 4.0f) continue;
                }
                return false;
            }
            // The fire and impact effects of a silenced gun also arrive as
            // spawns. One that starts near where the last one held was is
            // held too, the reach growing with the time since then.
            if (_silenced.Count == 0) return true;
            foreach (var s in _silenced)
            {
                if (now < s.From - 0.05f) continue;
                // The reach grows 2.5 m per second of playhead from 1.5 m and stops at 6 m: 0 s
                // gives 1.5 m, 1 s gives 4 m, and 1.8 s or more gives 6 m.
                float r = Mathf.Min(1.5f + 2.5f * Mathf.Max(0f, now - s.Time), 6f);
                if ((pos - s.Pos).sqrMagnitude <= r * r)
                {
                    // The anchor moves to the spawn just held, so a chain of effects travelling
                    // away from the gun stays held.
                    s.Pos = pos; s.Time = now;
                    return false;
                }
            }
        }
        catch { }
        return true;
    }

    private static bool IsCasingLike(string id)
    {
        id = id.ToLowerInvariant();
        return id.Contains("casing") || id.Contains("shell") || id.Contains("brass")
            || id.Contains("cartridge") || id.Contains("mag");
    }

    // A replayed casing or magazine is made physical and thrown off to the
    // side, so it falls; any other spawn is left as it is.
    private static void SpawnPhysics(SimpleSpawnRecorder __instance, GameObject root)
    {
        if (root == null) return;
        try
        {
            string id = (__instance != null ? __instance.barcode?.ToString() : "") + " " + root.name;
            bool casing = IsCasingLike(id);
            // Each barcode-and-name pair is logged once only.
            if (_seenSpawns.Add(id))
                ClonesMod.Log.Msg("Timeline replayed spawn: " + id + " -> " + (casing ? "falls" : "left as is"));
            if (!casing) return;
            // Followed for 10 s of game time after the spawn, then left to physics alone.
            var d = new Loose { Obj = root, Until = UnityEngine.Time.time + 10f, LastY = root.transform.position.y };
            MakePhysical(root, null, d.Rbs);
            Transform t = root.transform;
            // The kick is along the spawn's own right and up axes, 1.2 to 2 m/s sideways and 0.6
            // to 1.2 m/s up.
            Vector3 kick = t.right * UnityEngine.Random.Range(1.2f, 2f) + t.up * UnityEngine.Random.Range(0.6f, 1.2f);
            foreach (var rb in d.Rbs)
            {
                rb.velocity = kick;
                rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 8f;
            }
            _loose.Add(d);
        }
        catch { }
    }

    // Works out which of a dying body's things were in its hands and drops
    // them with it.
    internal static void OnDeath(CloneBody body, IEnumerable<CloneBody> everyone)
    {
        var player = WorldPlayer.Instance;
        if (body == null || player == null || player.playbackRecorders == null) return;
        // Falls back to the avatar root when there is no hips bone. Sweep and SkipSpawn measure
        // from this point.
        body.DeathSpot = body.HipsBone != null ? body.HipsBone.position : body.Avatar.transform.position;
        try
        {
            // A failure with the holsters is logged and does not stop the weapons being dropped.
            KeepExtrasOn(body, player);
        }
        catch (Exception ex)
        {
            ClonesMod.Log.Warning("Holsters on a dead clone: " + ex.Message);
        }
        var hands = new[] { body.LeftHand, body.RightHand };
        int n = 0;
        foreach (var recorder in player.playbackRecorders)
        {
            // ATV recorders are never dropped.
            if (recorder is not MarrowEntityRecorder rec || recorder is ATVRecorder || IsDropped(rec)) continue;
            var obj = rec.playbackObject;
            if (obj == null || !obj.activeInHierarchy || HeldBy(obj, hands, body, everyone) == null) continue;
            n += Drop(rec, obj, body);
        }
        ClonesMod.Log.Msg($"Clone {body.RecorderId} went down: dropped {n} item(s)");
    }

    #region extras on a dead clone
    private static System.Reflection.FieldInfo _extrasField;
    private class Extra
    {
        public ushort Clone;
        public Transform T, Bone;
        public Vector3 Pos;
        public Quaternion Rot;
    }
    private static readonly List<Extra> _extras = new();

    // A rigmanager's extras are its weapon holsters. This picks the nearer of
    // the body's hips and chest bones for each, fixes where it is on that bone,
    // and puts it back there every late frame after the recorder's playback
    // has placed it.
    private static void KeepExtrasOn(CloneBody body, WorldPlayer player)
    {
        // Entries already held for this body are removed first, so a second death does not pin
        // each holster twice.
        _extras.RemoveAll(e => e.Clone == body.RecorderId);
        var rec = player.GetObjectRecorder(body.RecorderId) as RigmanagerRecorder;
        var tracker = rec?.rigmanagerExtrasTracker;
        if (tracker == null) return;
        // The field is looked up once, on the type of the first tracker seen, and reused for every
        // later body.
        if (_extrasField == null)
            _extrasField = tracker.GetType().GetField("spawnedObjects", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (_extrasField?.GetValue(tracker) is not List<GameObject> spawned) return;
        foreach (var obj in spawned)
        {
            if (obj == null) continue;
            var t = obj.transform;
            var a = body.HipsBone;
            var b = body.ChestBone;
            // Picks the nearer of hips and chest; a tie goes to the hips. When one bone is
            // missing, the other is used.
            var bone = a == null ? b : b == null ? a : (t.position - a.position).sqrMagnitude <= (t.position - b.position).sqrMagnitude ? a : b;
            if (bone == null) continue;
            // The pose is stored relative to the bone, so the holster follows the ragdoll as it
            // falls.
            _extras.Add(new Extra { Clone = body.RecorderId, T = t, Bone = bone, Pos = bone.InverseTransformPoint(t.position), Rot = Quaternion.Inverse(bone.rotation) * t.rotation });
        }
    }

    // After the recorder's playback for the frame, which is where the extra was set.
    internal static void LateTick()
    {
        // Walks backwards so RemoveAt does not skip the entry after a removed one.
        for (int i = _extras.Count - 1; i >= 0; i--)
        {
            var e = _extras[i];
            if (e.T == null || e.Bone == null) { _extras.RemoveAt(i); continue; }
            e.T.SetPositionAndRotation(e.Bone.TransformPoint(e.Pos), e.Bone.rotation * e.Rot);
        }
    }
    #endregion

    // For a few seconds after a clone has gone down, a loose weapon near
    // where it fell that no living hand is near is dropped too.
    internal static void Sweep(IEnumerable<CloneBody> everyone)
    {
        // Runs at most every 0.25 s of unscaled time, whatever the time scale.
        if (UnityEngine.Time.unscaledTime < _nextSweep) return;
        _nextSweep = UnityEngine.Time.unscaledTime + 0.25f;
        var player = WorldPlayer.Instance;
        if (player == null || player.playbackRecorders == null) return;
        float now = WorldPlayer.playHead;
        foreach (var body in everyone)
        {
            // Only within 3 s of playhead after the body went down. A playhead more than 0.1 s
            // before the death, after a seek back, is skipped.
            if (body == null || !body.GunsDown || now - body.DownTime > 3f || now < body.DownTime - 0.1f) continue;
            foreach (var recorder in player.playbackRecorders)
            {
                if (recorder is not MarrowEntityRecorder rec || recorder is ATVRecorder || IsDropped(rec)) continue;
                var obj = rec.playbackObject;
                // Parented objects are left to OnDeath and HeldBy; only free objects are swept.
                if (obj == null || !obj.activeInHierarchy || obj.transform.parent != null) continue;
                if (!IsWeapon(obj)) continue;
                // Within 3 m of where the body fell (9 squared).
                if ((obj.transform.position - body.DeathSpot).sqrMagnitude > 9f) continue;
                // A living hand within 0.6 m keeps its claim on the object.
                if (NearLivingHand(obj, everyone, 0.6f)) continue;
                if (Drop(rec, obj, body) > 0)
                    ClonesMod.Log.Msg($"Clone {body.RecorderId}: dropped a loose {obj.name} near its body");
            }
        }
    }

    // Whether an object holds a gun or a magazine, remembered per object.
    private static bool IsWeapon(GameObject obj)
    {
        int id = obj.GetInstanceID();
        if (_isWeapon.TryGetValue(id, out var w)) return w;
        w = obj.GetComponentInChildren<Gun>() != null || obj.GetComponentInChildren<Magazine>() != null;
        // The cache is emptied once it holds more than 2048 entries, so it cannot grow without
        // end.
        if (_isWeapon.Count > 2048) _isWeapon.Clear();
        _isWeapon[id] = w;
        return w;
    }

    private static int Drop(MarrowEntityRecorder rec, GameObject obj, CloneBody body)
    {
        var t = obj.transform;
        var d = new Dropped
        {
            Rec = rec,
            Obj = obj,
            Clone = body.RecorderId,
            Time = WorldPlayer.playHead,
            Parent = t.parent,
            LocalPos = t.localPosition,
            LocalRot = t.localRotation,
            LastY = t.position.y,
        };
        // Detached with its world pose kept, so it falls from where it was held. The old parent
        // and local pose are saved above for Undrop.
        t.SetParent(null, true);
        // Records the bodies given a new rigidbody and each rigidbody's old kinematic and gravity
        // state, so Undrop can put them back.
        MakePhysical(obj, d.Created, null, d.Rbs);
        _drops.Add(d);
        _dropped.Add(rec);
        var gun = obj.GetComponentInChildren<Gun>();
        // A dropped gun starts a silenced area at its fire point. SkipSpawn uses it to hold back
        // that gun's later effects.
        if (gun != null)
            _silenced.Add(new Silenced
            {
                Clone = body.RecorderId,
                Pos = gun.firePointTransform != null ? gun.firePointTransform.position : t.position,
                Time = d.Time,
                From = d.Time,
            });
        ClonesMod.Log.Msg($"  dropped {obj.name} ({d.Rbs.Count} body/bodies, {d.Created.Count} woken up)");
        int n = 1;
        // Things inside the dropped object, such as a gun's magazine, have
        // their own recorders and are dropped with it.
        var p = WorldPlayer.Instance;
        if (p == null || p.playbackRecorders == null) return n;
        foreach (var ch in p.playbackRecorders)
        {
            if (ch is not MarrowEntityRecorder r || IsDropped(r)) continue;
            var o = r.playbackObject;
            if (o == null || o == obj) continue;
            if (!o.transform.IsChildOf(t)) continue;
            // Inner objects stay parented and are not made physical; they ride along with the
            // dropped object. Only their recorders are stopped.
            _drops.Add(new Dropped { Rec = r, Obj = o, Clone = body.RecorderId, Time = d.Time, Inner = true, LastY = o.transform.position.y });
            _dropped.Add(r);
            n++;
        }
        return n;
    }

    // Gives the entity's bodies a rigidbody where they have none, and lets
    // every rigidbody under the object move freely under gravity.
    private static void MakePhysical(GameObject obj, List<MarrowBody> created, List<Rigidbody> rbsOut, List<(Rigidbody rb, bool wasKin, bool wasGrav)> states = null)
    {
        // A rigidbody is changed and recorded only once, even if found twice.
        var seen = new HashSet<int>();
        var entity = obj.GetComponentInChildren<MarrowEntity>() ?? obj.GetComponentInParent<MarrowEntity>();
        if (entity != null)
        {
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<MarrowBody> bodies = null;
            try { bodies = entity.Bodies; } catch { }
            if (bodies != null)
                foreach (var b in bodies)
                {
                if (b == null) continue;
                try
                {
                    // Only rigidbodies created here go into the created list, so Undrop removes
                    // these and no others.
                    if (!b.HasRigidbody) { b.CreateRigidbody(); created?.Add(b); }
                }
                catch { }
                }
        }
        foreach (var rb in obj.GetComponentsInChildren<Rigidbody>())
        {
            if (rb == null || !seen.Add(rb.GetInstanceID())) continue;
            states?.Add((rb, rb.isKinematic, rb.useGravity));
            rbsOut?.Add(rb);
            rb.isKinematic = false;
            rb.useGravity = true;
            rb.constraints = RigidbodyConstraints.None;
            rb.detectCollisions = true;
            rb.velocity = Vector3.zero;
            // A small random spin of up to 1.5 rad/s, so dropped things do not fall flat and
            // identical.
            rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 1.5f;
            rb.WakeUp();
        }
    }

    internal static void Maintain()
    {
        if (_drops.Count == 0 && _suppressed.Count == 0 && _silenced.Count == 0) return;
        float now = WorldPlayer.playHead;
        for (int i = _drops.Count - 1; i >= 0; i--)
        {
            var d = _drops[i];
            // A drop is given back when its recorder or object is gone, when the recorder now
            // plays a different object, or when the playhead has gone back more than 0.05 s before
            // the drop.
            if (d.Rec == null || d.Obj == null || d.Rec.playbackObject != d.Obj || now < d.Time - 0.05f)
            {
                Undrop(d);
                _drops.RemoveAt(i);
                continue;
            }
            // Playback can parent the object again, so it is detached again each pass.
            if (!d.Inner && d.Obj.transform.parent != null)
                d.Obj.transform.SetParent(null, true);
        }
        // A suppression ends when its recorder is gone or when the playhead is back more than 0.02
        // s before its start.
        _suppressed.RemoveWhere(r => r == null || now < r.initTime - 0.02f);
        // A playhead near the very start empties every silenced area.
        if (now < 0.05f) { _silenced.Clear(); return; }
        _silenced.RemoveAll(s => now < s.From - 0.05f);
    }

    // Keeps dropped things and loose casings under gravity and lets them
    // settle on what is below them.
    internal static void FixedTick(float dt)
    {
        foreach (var d in _drops)
        {
            if (d.Inner || d.Obj == null) continue;
            foreach (var (rb, _, _) in d.Rbs)
                if (rb != null && rb.isKinematic) { rb.isKinematic = false; rb.useGravity = true; rb.WakeUp(); }
            Settle(d.Obj, d.Rbs, ref d.FallSpeed, ref d.LastY, dt);
        }
        for (int i = _loose.Count - 1; i >= 0; i--)
        {
            var l = _loose[i];
            if (l.Obj == null || UnityEngine.Time.time > l.Until) { _loose.RemoveAt(i); continue; }
            Settle(l.Obj, l.Rbs, ref l.FallSpeed, ref l.LastY, dt);
        }
    }

    private static void Settle(GameObject obj, List<(Rigidbody rb, bool wasKin, bool wasGrav)> rbs, ref float speed, ref float lastY, float dt)
    {
        var list = new List<Rigidbody>(rbs.Count);
        foreach (var (rb, _, _) in rbs) if (rb != null) list.Add(rb);
        Settle(obj, list, ref speed, ref lastY, dt);
    }

    // Moves the thing down towards whatever is under it, speeding up as it
    // falls, unless it has just moved down or physics is already carrying it down.
    private static void Settle(GameObject obj, List<Rigidbody> rbs, ref float speed, ref float lastY, float dt)
    {
        Rigidbody any = null;
        foreach (var rb in rbs) if (rb != null) { any = rb; break; }
        float y = any != null ? any.position.y : obj.transform.position.y;
        // If the object has moved down by more than 2 mm since the last step, the nudge is reset
        // and skipped for this step.
        bool movedDown = lastY - y > 0.002f;
        lastY = y;
        if (movedDown) { speed = 0f; return; }
        float gap = GapBelow(obj);
        // Within 1 cm of what is below, or with nothing found under it, it counts as resting.
        if (gap <= 0.01f) { speed = 0f; return; }
        // If physics is already carrying it down faster than 0.05 m/s, it is left to physics.
        if (any != null && !any.isKinematic && any.velocity.y < -0.05f) return;
        // Speed gains 9.81 m/s² times the step, up to 20 m/s. At a 0.02 s step, that adds 0.196
        // m/s per step.
        speed = Mathf.Min(speed + 9.81f * dt, 20f);
        // The step is never longer than the gap, so it cannot pass through the surface below.
        Vector3 step = Vector3.down * Mathf.Min(speed * dt, gap);
        if (any != null)
        {
            foreach (var rb in rbs)
            {
                if (rb == null) continue;
                // Kinematic bodies are moved with MovePosition; the others have their position set
                // directly.
                if (rb.isKinematic) rb.MovePosition(rb.position + step);
                else rb.position += step;
            }
            lastY = any.position.y;
        }
        else
        {
            obj.transform.position += step;
            lastY = obj.transform.position.y;
        }
    }

    // How far down an object can move before something is under it, measured
    // straight down from the bottom of its colliders (or its renderers).
    private static float GapBelow(GameObject obj)
    {
        var t = obj.transform;
        float bottom = float.MaxValue;
        foreach (var c in obj.GetComponentsInChildren<Collider>())
            if (c != null && c.enabled && !c.isTrigger)
                bottom = Mathf.Min(bottom, c.bounds.min.y);
        if (bottom == float.MaxValue)
            foreach (var r in obj.GetComponentsInChildren<Renderer>())
                if (r != null && r.enabled)
                    bottom = Mathf.Min(bottom, r.bounds.min.y);
        if (bottom == float.MaxValue) bottom = t.position.y;
        // The ray starts 5 cm above the lowest point, under the object's centre, so a bottom
        // resting on a surface still hits it.
        Vector3 origin = new Vector3(t.position.x, bottom + 0.05f, t.position.z);
        _hits ??= new Il2CppStructArray<RaycastHit>(16);
        // Up to 16 hits, 60 m down. Layer 2 (Ignore Raycast) and triggers are ignored.
        int n = Physics.RaycastNonAlloc(origin, Vector3.down, _hits, 60f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        float d = 60f;
        for (int i = 0; i < n; i++)
        {
            var h = _hits[i];
            if (h.collider == null) continue;
            // Hits on the object's own colliders or rigidbodies do not count as ground.
            if (h.collider.transform.IsChildOf(t)) continue;
            var rb = h.collider.attachedRigidbody;
            if (rb != null && rb.transform.IsChildOf(t)) continue;
            d = Mathf.Min(d, h.distance);
        }
        // With nothing within 60 m the gap is 0, so the object is not pulled into a void.
        // Otherwise the 5 cm start offset is taken off again.
        return d >= 60f ? 0f : Mathf.Max(0f, d - 0.05f);
    }

    // Gives a dropped thing back to the playback: its rigidbodies as they
    // were, the rigidbodies made for it removed, and itself back under its
    // old parent.
    private static void Undrop(Dropped d)
    {
        if (d.Rec != null) _dropped.Remove(d.Rec);
        if (d.Obj == null) return;
        foreach (var (rb, wasKin, wasGrav) in d.Rbs)
        {
            if (rb == null) continue;
            rb.velocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            // Kinematic and gravity go back to the values saved when the object was dropped;
            // velocities are cleared first.
            rb.isKinematic = wasKin;
            rb.useGravity = wasGrav;
        }
        foreach (var b in d.Created)
            try { if (b != null && b.HasRigidbody) b.DestroyRigidbody(); } catch { }
        // Inner objects were never detached, so they are not re-parented.
        if (d.Parent != null && !d.Inner)
        {
            // Re-parented without keeping the world pose, then given the local pose saved at the
            // drop.
            d.Obj.transform.SetParent(d.Parent, false);
            d.Obj.transform.localPosition = d.LocalPos;
            d.Obj.transform.localRotation = d.LocalRot;
        }
    }

    internal static bool WasDropped(GameObject obj)
    {
        if (obj == null) return false;
        foreach (var d in _drops)
            if (!d.Inner && d.Obj != null && d.Obj == obj) return true;
        return false;
    }

    internal static void OnRevive(CloneBody body)
    {
        if (body == null) return;
        _extras.RemoveAll(e => e.Clone == body.RecorderId);
        for (int i = _drops.Count - 1; i >= 0; i--)
            if (_drops[i].Clone == body.RecorderId) { Undrop(_drops[i]); _drops.RemoveAt(i); }
        _silenced.RemoveAll(s => s.Clone == body.RecorderId);
    }

    internal static void Clear()
    {
        // Every drop is given back before the lists are emptied, so no object is left physical or
        // detached.
        foreach (var d in _drops) Undrop(d);
        _drops.Clear();
        _dropped.Clear();
        _suppressed.Clear();
        _silenced.Clear();
        _loose.Clear();
        _extras.Clear();
    }

    // The hand the object is in: one of the body's hands it is parented
    // under, or, when it has no parent, the nearest of them within reach,
    // unless a living clone's hand is nearer still.
    private static Transform HeldBy(GameObject obj, Transform[] hands, CloneBody body, IEnumerable<CloneBody> everyone)
    {
        Transform t = obj.transform;
        foreach (var h in hands)
            if (h != null && t.parent != null && t.IsChildOf(h))
                return h;
        // Parented under something other than this body's hands counts as not held.
        if (t.parent != null) return null;
        Transform near = null;
        // Only a hand within 0.35 m can claim a free object.
        float dist = LooseReach;
        foreach (var h in hands)
        {
            if (h == null) continue;
            float d = DistanceTo(obj, h.position);
            if (d < dist) { dist = d; near = h; }
        }
        if (near == null) return null;
        foreach (var b in everyone)
        {
            // Hands of bodies whose guns are down make no claim.
            if (b == null || b == body || b.GunsDown) continue;
            foreach (var h in new[] { b.LeftHand, b.RightHand })
                if (h != null && DistanceTo(obj, h.position) < dist)
                    return null;   // someone else's hand has a better claim on it
        }
        return near;
    }

    private static bool NearLivingHand(GameObject obj, IEnumerable<CloneBody> everyone, float reach)
    {
        foreach (var b in everyone)
        {
            if (b == null || b.GunsDown) continue;
            if (b.LeftHand != null && DistanceTo(obj, b.LeftHand.position) < reach) return true;
            if (b.RightHand != null && DistanceTo(obj, b.RightHand.position) < reach) return true;
        }
        return false;
    }

    private static float DistanceTo(GameObject obj, Vector3 p)
    {
        // The distance is to the nearest point of any solid collider, or to the pivot when that is
        // nearer. A long gun touching a hand thus counts as close.
        float d = Vector3.Distance(obj.transform.position, p);
        foreach (var c in obj.GetComponentsInChildren<Collider>())
            if (c != null && c.enabled && !c.isTrigger)
                d = Mathf.Min(d, Vector3.Distance(c.bounds.ClosestPoint(p), p));
        return d;
    }
    #endregion
}
}
