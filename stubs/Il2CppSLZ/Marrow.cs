// Stand-in for Il2CppSLZ.Marrow: the player rig (RigManager, PhysicsRig, hands, controllers, health), guns, stabbing
// blades, impact surfaces and the marker components the mod looks up, as plain components holding real state.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    /// <summary>The root of a player rig: the parts below it.</summary>
    public class RigManager : MonoBehaviour
    {
        public Il2CppSLZ.VRMK.Avatar avatar;
        public PhysicsRig physicsRig;
        public ControllerRig controllerRig;
        public RemapRig remapRig;
        public Health health;
        /// <summary>The seat the player sits in, null when standing.</summary>
        public Seat activeSeat;
    }

    /// <summary>
    /// The player's physical body. The methods switch its state; the torso, knee and feet bodies are dynamic (forces move
    /// them), held up by the rig while standing (no gravity) and falling when ragdolled.
    /// </summary>
    public class PhysicsRig : MonoBehaviour
    {
        public Transform m_pelvis, m_head;
        public PhysTorso torso;
        public GameObject knee, feet;
        public Rigidbody rbKnee, rbFeet;
        public Hand leftHand, rightHand;

        public bool ragdolled;
        public bool ballLocoEnabled = true;
        public bool physicalLegs;

        private IEnumerable<Rigidbody> Bodies()
        {
            if (torso != null)
                foreach (var rb in new[] { torso.rbPelvis, torso.rbSpine, torso.rbChest, torso.rbNeck, torso.rbHead })
                    yield return rb;
            yield return rbKnee;
            yield return rbFeet;
        }

        /// <summary>Lets the body go limp: its rigidbodies fall under gravity.</summary>
        public void RagdollRig()
        {
            ragdolled = true;
            foreach (var rb in Bodies())
                if (rb != null) { rb.isKinematic = false; rb.useGravity = true; }
        }

        public void DisableBallLoco() => ballLocoEnabled = false;

        public void PhysicalLegs() => physicalLegs = true;

        /// <summary>Gives control back to the locomotion that drives the rig.</summary>
        public void TurnOnRig() => ballLocoEnabled = true;

        /// <summary>Back on its feet: the rigidbodies are held up by the rig again and at rest.</summary>
        public void UnRagdollRig()
        {
            ragdolled = false;
            physicalLegs = false;
            foreach (var rb in Bodies())
            {
                if (rb == null) continue;
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                rb.isKinematic = false;
                rb.useGravity = false;
            }
        }
    }

    /// <summary>The torso's rigidbodies.</summary>
    public class PhysTorso : Il2CppObjectBase
    {
        public Rigidbody rbHead, rbNeck, rbChest, rbSpine, rbPelvis;
    }

    public class Health : MonoBehaviour
    {
        public float max_Health = 100f;
        public float curr_Health = 100f;

        public void TAKEDAMAGE(float damage) => curr_Health = Mathf.Max(0f, curr_Health - damage);
    }

    public class Hand : MonoBehaviour
    {
        /// <summary>What the hand holds, null when empty.</summary>
        public GameObject m_CurrentAttachedGO;
        public Rigidbody rb;
        public Transform palmPositionTransform;
    }

    /// <summary>A VR controller; its inputs are what the launcher or a test sets.</summary>
    public class BaseController : MonoBehaviour
    {
        public Vector2 thumbStickAxis;
        public bool primaryInteractionButton, aButton, bButton;

        public Vector2 GetThumbStickAxis() => thumbStickAxis;
        public bool GetPrimaryInteractionButton() => primaryInteractionButton;
        public bool GetAButton() => aButton;
        public bool GetBButton() => bButton;
    }

    public class ControllerRig : MonoBehaviour
    {
        public BaseController leftController, rightController;
        public Transform vrRoot;

        /// <summary>The locomotion axis: the left stick.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector2 GetPrimaryAxis() => leftController != null ? leftController.GetThumbStickAxis() : new Vector2(0f, 0f);
    }

    public class RemapRig : MonoBehaviour
    {
        /// <summary>0 standing up to 1 fully crouched.</summary>
        public float crouchAmount;

        /// <summary>While the crouch input is held, crouch deeper at crouchRate per second.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CrouchHold(float crouchRate, bool crouchInput)
        {
            if (crouchInput) crouchAmount = Mathf.Clamp01(crouchAmount + crouchRate * Time.deltaTime);
        }
    }

    public class Gun : MonoBehaviour
    {
        public const float Damage = 30f, Range = 200f;

        public Transform firePointTransform;
        /// <summary>Shots fired so far.</summary>
        public int shotsFired;

        /// <summary>
        /// One shot: a ray from the fire point along its forward; the nearest solid collider that is not part of this gun
        /// takes the hit through the ImpactProperties above it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fire()
        {
            shotsFired++;
            Transform from = firePointTransform != null ? firePointTransform : transform;
            Vector3 origin = from.position, dir = from.forward;
            RaycastHit best = default;
            Collider bestCol = null;
            foreach (RaycastHit hit in Physics.RaycastAll(origin, dir, Range, ~0, QueryTriggerInteraction.Ignore))
            {
                Collider col = hit.collider;
                if (col == null || col.isTrigger || col.GetComponentInParent<Gun>() == this) continue;
                if (bestCol == null || hit.distance < best.distance) { best = hit; bestCol = col; }
            }
            if (bestCol == null) return;
            var surface = bestCol.GetComponentInParent<ImpactProperties>();
            if (surface == null) return;
            surface.ReceiveAttack(new Attack
            {
                collider = bestCol, origin = origin, direction = dir, normal = best.normal, damage = Damage,
                attackType = AttackType.Piercing,
            });
        }
    }

    public class Magazine : MonoBehaviour { }

    public class Seat : MonoBehaviour { }

    public class Atv : MonoBehaviour { }

    /// <summary>A grabbable object's grip host; attached while a hand holds something of it.</summary>
    public class InteractableHost : MonoBehaviour
    {
        public bool IsAttached
        {
            get
            {
                foreach (Hand hand in FindObjectsOfType<Hand>())
                {
                    GameObject held = hand.m_CurrentAttachedGO;
                    if (held != null && held.GetComponentInParent<InteractableHost>(true) == this) return true;
                }
                return false;
            }
        }
    }

    /// <summary>A surface that takes hits: its surface data card and the last attack it received.</summary>
    public class ImpactProperties : MonoBehaviour
    {
        public enum DecalType { FromSurfaceData, None }

        public DataCardReference<SurfaceDataCard> SurfaceDataCard;
        public DecalType decalType;
        /// <summary>The card SetupSurfaceData resolved, null when the reference is missing or unknown.</summary>
        public SurfaceDataCard surfaceData;
        public Attack lastAttack;
        public int attacksReceived;

        public void SetupSurfaceData() => surfaceData = SurfaceDataCard?.Resolve();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveAttack(Attack attack)
        {
            lastAttack = attack;
            attacksReceived++;
        }
    }

    /// <summary>A blade. Its stab points stick into what they hit through joints.</summary>
    public class StabSlash : MonoBehaviour
    {
        /// <summary>A blade's joint into a stabbed object.</summary>
        public class StabJoint : Il2CppObjectBase
        {
            public Collider collider;
            public ConfigurableJoint joint;
        }

        public class StabPoint : Il2CppObjectBase
        {
            private readonly StabSlash _slash;
            public readonly List<StabJoint> stabJoints = new();

            public StabPoint(StabSlash slash) { _slash = slash; }

            /// <summary>Sticks the blade into the hit object: a locked joint from the blade to its rigidbody (none: the world).</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void SpawnStab(Collision c)
            {
                if (c == null || c.collider == null || _slash == null) return;
                Rigidbody blade = _slash.GetComponentInParent<Rigidbody>();
                if (blade == null) return;
                var joint = blade.gameObject.AddComponent<ConfigurableJoint>();
                joint.autoConfigureConnectedAnchor = true;
                joint.connectedBody = c.rigidbody;
                Vector3 at = c.contactCount > 0 ? c.GetContact(0).point : c.collider.ClosestPoint(blade.position);
                joint.anchor = blade.transform.InverseTransformPoint(at);
                joint.axis = Vector3.forward;
                joint.xMotion = ConfigurableJointMotion.Locked;
                joint.yMotion = ConfigurableJointMotion.Locked;
                joint.zMotion = ConfigurableJointMotion.Locked;
                joint.angularXMotion = ConfigurableJointMotion.Locked;
                joint.angularYMotion = ConfigurableJointMotion.Locked;
                joint.angularZMotion = ConfigurableJointMotion.Locked;
                stabJoints.Add(new StabJoint { collider = c.collider, joint = joint });
            }

            /// <summary>Pulls the blade out of stab <paramref name="index"/>: its joint goes (now or at frame end).</summary>
            public void UnStab(int index, bool immediate)
            {
                if (index < 0 || index >= stabJoints.Count) return;
                ConfigurableJoint joint = stabJoints[index].joint;
                stabJoints.RemoveAt(index);
                if (joint == null) return;
                if (immediate) DestroyImmediate(joint);
                else Destroy(joint);
            }
        }

        /// <summary>The blade meets something: each stab point sticks into it (the engine calls this).</summary>
        private void OnCollisionEnter(Collision collision)
        {
            foreach (StabPoint point in stabPoints) point.SpawnStab(collision);
        }

        private Il2CppReferenceArray<StabPoint> _points;
        private int _pointsOf;

        /// <summary>The blade's stab points (one, at the blade), made for this very component (copies get their own).</summary>
        public Il2CppReferenceArray<StabPoint> stabPoints
        {
            get
            {
                if (_points == null || _pointsOf != GetInstanceID())
                {
                    _points = new Il2CppReferenceArray<StabPoint>(new[] { new StabPoint(this) });
                    _pointsOf = GetInstanceID();
                }
                return _points;
            }
        }
    }
}

namespace Il2CppSLZ.Marrow.SDKExtras
{
    /// <summary>The SDK extras namespace; nothing in it is used.</summary>
    public static class SDKExtrasNamespace { }
}

namespace Il2CppSLZ.Marrow.VirtualEnvironment
{
    /// <summary>The virtual environment namespace; nothing in it is used.</summary>
    public static class VirtualEnvironmentNamespace { }
}
