namespace TimelineClones
{
    using System.Collections.Generic;
    using BoneLib;
    using Il2CppSLZ.Marrow;
    using UnityEngine;

    /// <summary>
    /// Something you can swing at a clone with, besides a gun: hit it hard enough and the clone's
    /// hitbox takes the blow, with blood, and blades also cut.
    /// </summary>
    internal static class CloneMelee
    {
        /// <summary>Below this speed the hit is too soft to count (you are resting on it, not hitting it).</summary>
        private const float MinSpeed = 2.5f;

        /// <summary>Within this distance a weapon collider counts as touching a hitbox.</summary>
        private const float Reach = 0.07f;
        /// <summary>
        /// Beyond this distance a weapon collider is skipped outright; between Reach and this a
        /// fast swing can still land, since a weapon moving quickly can cover this gap in one
        /// frame.
        /// </summary>
        private const float MaxReach = 0.25f;
        /// <summary>Seconds before the same weapon can land another hit.</summary>
        private const float Cooldown = 0.35f;
        /// <summary>
        /// Bodies whose hips are farther than this from the hand are not tested, which keeps the
        /// per-collider work to clones within arm's length.
        /// </summary>
        private const float NearBody = 3f;
        /// <summary>
        /// Per hand, whether it was touching a hitbox last frame; a hit only lands on a fresh
        /// contact, so holding a weapon against a body never repeats the hit.
        /// </summary>
        private static bool _leftTouching, _rightTouching;
        /// <summary>
        /// The last weapon to land a hit and when, shared by both hands: a different weapon may hit
        /// at once, the same one waits out Cooldown.
        /// </summary>
        private static int _lastRbId;
        private static float _lastHit;

        internal static void Update(List<CloneBody> bodies)
        {
            // With both features off, or with no bodies, the touching flags are reset so the next
            // contact counts as fresh.
            if ((!ClonesMod.MeleeCombat.Value && !ClonesMod.GoreCuts) || bodies.Count == 0)
            { _leftTouching = _rightTouching = false; return; }
            _leftTouching = Check(Player.LeftHand, bodies, _leftTouching);
            _rightTouching = Check(Player.RightHand, bodies, _rightTouching);
        }

        /// <summary>Against what a swing has to reach: the collider itself where it is convex (exact),
        /// its bounds where it is a non-convex MeshCollider, which cannot be queried for a closest point.</summary>
        internal static Vector3 Closest(Collider c, bool exact, Vector3 p)
            => exact ? c.ClosestPoint(p) : c.bounds.ClosestPoint(p);

        // The non-trigger colliders of a weapon, per Rigidbody: GetComponentsInChildren allocates, and
        // this runs per active hand per frame.
        private static readonly Dictionary<int, List<(Collider col, bool exact)>> _weaponCols = new();

        internal static List<(Collider col, bool exact)> WeaponColliders(Rigidbody rb)
        {
            int id = rb.GetInstanceID();
            // A cached list is reused only while its first collider still exists; a destroyed
            // weapon rebuilds its entry, and an empty list is looked up again every call.
            if (_weaponCols.TryGetValue(id, out var found) && found.Count > 0 && found[0].col)
                return found;
            found = new();
            foreach (Collider c in rb.GetComponentsInChildren<Collider>())
                if (c && !c.isTrigger && c.attachedRigidbody == rb)
                {
                    // convex (and primitives are convex) takes the collider's own geometry; a non-convex
                    // mesh is measured by its bounds.
                    MeshCollider? mesh = c.TryCast<MeshCollider>();
                    found.Add((c, mesh == null || mesh.convex));
                }

            // The cache is simply emptied once it holds more than 32 weapons, so it cannot grow
            // without bound as weapons come and go.
            if (_weaponCols.Count > 32) _weaponCols.Clear();
            _weaponCols[id] = found;
            return found;
        }

        private static bool Check(Hand? hand, List<CloneBody> bodies, bool wasTouching)
        {
            GameObject? go = hand != null ? hand.m_CurrentAttachedGO : null;
            if (go == null) return false;
            Rigidbody? rb = go.GetComponentInParent<Rigidbody>();
            // A gun is not a melee weapon; blades always count, anything else only with melee combat on.
            if (rb == null
                || rb.GetComponentInParent<Gun>() != null
                || rb.GetComponentInChildren<Gun>() != null) return false;
            bool blade = CloneBody.IsBlade(rb);
            if (!blade && !ClonesMod.MeleeCombat.Value) return false;
            List<(Collider col, bool exact)> weapon = WeaponColliders(rb);
            if (weapon.Count == 0) return false;
            Vector3 pos = hand!.transform.position;
            int rbId = rb.GetInstanceID();
            // One hit per swing: a weapon already touching a body does not hit again, and the same
            // weapon has to wait out the cooldown.
            bool canHit = !wasTouching && (rbId != _lastRbId || Time.time >= _lastHit + Cooldown);
            bool touching = false;  // some weapon collider is touching some hitbox
            foreach (CloneBody body in bodies)
            {
                if (body == null || body.HipsBone == null) continue;
                if ((body.HipsBone.position - pos).sqrMagnitude > NearBody * NearBody) continue;
                foreach (CloneHitbox box in body.Boxes)
                {
                    if (box == null || box.Col == null || !box.Col.enabled) continue;
                    foreach (var (col, exact) in weapon)
                    {
                        if (col == null || !col.enabled) continue;
                        // Two rounds of closest-point queries approach the nearest pair of points
                        // between weapon and hitbox; a single query from the box centre would
                        // overstate the gap on long blades.
                        Vector3 p = Closest(col, exact, box.Col!.bounds.center);    // the blade nearest the box
                        Vector3 q = box.Col!.ClosestPoint(p);       // the box nearest that point
                        p = Closest(col, exact, q);                 // and the blade nearest that again
                        Vector3 gap = q - p;
                        float d = gap.magnitude;
                        if (d > MaxReach) continue;
                        if (d <= Reach) touching = true;
                        if (!canHit) continue;
                        Vector3 v = rb!.GetPointVelocity(p);
                        float speed = v.magnitude;
                        // fast enough, close enough for the distance travelled this frame, and not moving away
                        if (speed < MinSpeed || d > Mathf.Max(Reach, Mathf.Min(MaxReach, speed * Time.deltaTime * 1.2f))
                            || (d > 0.001f && Vector3.Dot(v, gap) < 0f)) continue;
                        _lastRbId = rbId;
                        _lastHit = Time.time;
                        // Blood size scales with speed: 2.5 m/s gives 0.5, 8 m/s hits the 1.6 cap.
                        BloodFx.Hit(q, v, -v / speed, Mathf.Clamp(speed / 5f, 0.5f, 1.6f));
                        CloneDamage.Melee(box, v, q);
                        if (blade) CloneGore.OnBlade(box, v, q);
                        // Only one hitbox is hit per swing; returning true also marks the hand as
                        // touching, so the next frame does not hit again.
                        return true;
                    }
                }
            }
            return touching;
        }
    }

}
