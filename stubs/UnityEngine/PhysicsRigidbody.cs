// Stand-in for UnityEngine: Rigidbody keeping its state (no simulation). Forces and torques change velocity and
// angular velocity by their ForceMode with the body's mass and an inertia from its colliders; position and rotation
// move the transform (not the dynamic bodies below it); the body sleeps once it has been still for a while.
using System;

namespace UnityEngine
{
    public enum ForceMode
    {
        Force = 0,
        Impulse = 1,
        VelocityChange = 2,
        Acceleration = 5,
    }

    public enum RigidbodyInterpolation
    {
        None = 0,
        Interpolate = 1,
        Extrapolate = 2,
    }

    public enum CollisionDetectionMode
    {
        Discrete = 0,
        Continuous = 1,
        ContinuousDynamic = 2,
        ContinuousSpeculative = 3,
    }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
    }

    public class Rigidbody : Component
    {
        /// <summary>Mass-normalised kinetic energy below which a body may fall asleep.</summary>
        private const float SleepThreshold = 0.005f;
        /// <summary>Game seconds a body must stay below the threshold (and unwoken) before it sleeps.</summary>
        private const float SleepDelay = 0.4f;
        /// <summary>The engine's default cap on angular speed, rad/s.</summary>
        private const float MaxAngularVelocity = 7f;

        private Vector3 m_Velocity, m_AngularVelocity;
        private float m_Mass = 1f;
        private float m_WokenAt = Time.time;

        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public RigidbodyInterpolation interpolation { get; set; }
        public float maxDepenetrationVelocity { get; set; } = 1e32f;
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public bool detectCollisions { get; set; } = true;

        public float mass
        {
            get => m_Mass;
            set => m_Mass = Math.Clamp(value, 1e-7f, 1e9f);
        }

        public Vector3 velocity
        {
            get => m_Velocity;
            set { m_Velocity = value; WakeUp(); }
        }

        public Vector3 angularVelocity
        {
            get => m_AngularVelocity;
            set { m_AngularVelocity = Vector3.ClampMagnitude(value, MaxAngularVelocity); WakeUp(); }
        }

        /// <summary>The body's position: its transform's. Dynamic bodies below it keep theirs (each has its own pose).</summary>
        public Vector3 position
        {
            get => transform.position;
            set { var below = DynamicBelow(); transform.position = value; Restore(below); WakeUp(); }
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set { var below = DynamicBelow(); transform.rotation = value; Restore(below); WakeUp(); }
        }

        /// <summary>The world poses of the non-kinematic bodies in this body's hierarchy, less this one.</summary>
        private (Transform t, Vector3 p, Quaternion r)[] DynamicBelow()
        {
            var list = new System.Collections.Generic.List<(Transform, Vector3, Quaternion)>();
            if (m_GameObject != null)
                foreach (Rigidbody rb in m_GameObject.GetComponentsInChildren<Rigidbody>(true))
                    if (rb != this && !rb.isKinematic) list.Add((rb.transform, rb.transform.position, rb.transform.rotation));
            return list.ToArray();
        }

        private static void Restore((Transform t, Vector3 p, Quaternion r)[] poses)
        {
            foreach (var (t, p, r) in poses) t.SetPositionAndRotation(p, r);
        }

        public void MovePosition(Vector3 position) => this.position = position;
        public void MoveRotation(Quaternion rot) => rotation = rot;

        /// <summary>Volume-weighted centre of the solid colliders that belong to this body; its position without any.</summary>
        public Vector3 worldCenterOfMass
        {
            get
            {
                Vector3 sum = Vector3.zero; float volume = 0f;
                foreach (Shape s in SolidShapes())
                {
                    float v = MathF.Max(s.Volume(), 1e-9f);
                    sum += s.Bounds().center * v;
                    volume += v;
                }
                return volume > 0f ? sum / volume : transform.position;
            }
        }

        public bool IsSleeping() => Energy() < SleepThreshold && Time.time - m_WokenAt >= SleepDelay;

        public void WakeUp() => m_WokenAt = Time.time;

        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            velocity = m_Velocity + LinearChange(force, mode);
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position) => AddForceAtPosition(force, position, ForceMode.Force);

        /// <summary>The force at the centre of mass plus the torque it makes about it.</summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
        {
            if (isKinematic) return;
            Vector3 torque = Vector3.Cross(position - worldCenterOfMass, force);
            velocity = m_Velocity + LinearChange(force, mode);
            AddTorque(torque, mode);
        }

        public void AddTorque(Vector3 torque) => AddTorque(torque, ForceMode.Force);

        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            if (isKinematic) return;
            Vector3 change = torque;
            if (mode == ForceMode.Force || mode == ForceMode.Impulse)
            {
                Vector3 inertia = Inertia();
                change = new Vector3(torque.x / inertia.x, torque.y / inertia.y, torque.z / inertia.z);
            }
            if (mode == ForceMode.Force || mode == ForceMode.Acceleration) change *= Time.fixedDeltaTime;
            angularVelocity = m_AngularVelocity + change;
        }

        /// <summary>The velocity of a world point moving with the body.</summary>
        public Vector3 GetPointVelocity(Vector3 worldPoint) =>
            m_Velocity + Vector3.Cross(m_AngularVelocity, worldPoint - worldCenterOfMass);

        private Vector3 LinearChange(Vector3 force, ForceMode mode) => mode switch
        {
            ForceMode.Force => force * (Time.fixedDeltaTime / m_Mass),
            ForceMode.Acceleration => force * Time.fixedDeltaTime,
            ForceMode.Impulse => force / m_Mass,
            _ => force,
        };

        private float Energy() => 0.5f * (m_Velocity.sqrMagnitude + m_AngularVelocity.sqrMagnitude);

        /// <summary>
        /// Principal moments (world axes) of a solid box of this body's mass filling its colliders' bounds; a unit
        /// inertia without colliders.
        /// </summary>
        private Vector3 Inertia()
        {
            bool any = false;
            var b = new Bounds();
            foreach (Shape s in SolidShapes())
            {
                if (!any) { b = s.Bounds(); any = true; }
                else b.Encapsulate(s.Bounds());
            }
            if (!any) return Vector3.one;
            Vector3 z = b.size;
            float k = m_Mass / 12f;
            const float floor = 1e-6f;
            return new Vector3(MathF.Max(k * (z.y * z.y + z.z * z.z), floor), MathF.Max(k * (z.x * z.x + z.z * z.z), floor),
                MathF.Max(k * (z.x * z.x + z.y * z.y), floor));
        }

        /// <summary>The live, non-trigger colliders in this body's hierarchy whose attached rigidbody is this one.</summary>
        private System.Collections.Generic.IEnumerable<Shape> SolidShapes()
        {
            if (m_GameObject == null) yield break;
            foreach (Collider c in m_GameObject.GetComponentsInChildren<Collider>())
                if (c.IsLive && !c.isTrigger && c.attachedRigidbody == this && c.TryShape(out Shape s))
                    yield return s;
        }
    }
}
