// Stand-in for UnityEngine: joints keeping their settings (no simulation). currentForce is the force the joint's
// locked linear axes would need to pull its two anchors together within one fixed step.
namespace UnityEngine
{
    public enum ConfigurableJointMotion
    {
        Locked = 0,
        Limited = 1,
        Free = 2,
    }

    public enum JointProjectionMode
    {
        None = 0,
        PositionAndRotation = 1,
    }

    public enum RotationDriveMode
    {
        XYAndZ = 0,
        Slerp = 1,
    }

    public struct SoftJointLimit
    {
        public float limit { get; set; }
    }

    public struct JointDrive
    {
        public float positionSpring { get; set; }
        public float positionDamper { get; set; }
        public float maximumForce { get; set; }
    }

    public class Joint : Component
    {
        private Rigidbody m_ConnectedBody;
        private Vector3 m_Anchor, m_ConnectedAnchor;
        private bool m_AutoConfigure = true, m_ConnectedAnchorSet;

        public Vector3 axis { get; set; } = Vector3.right;
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
        public bool enableCollision { get; set; }
        public bool enablePreprocessing { get; set; } = true;

        public Rigidbody connectedBody
        {
            get => m_ConnectedBody;
            set { m_ConnectedBody = value; AutoConfigure(); }
        }

        /// <summary>The anchor in this body's local space.</summary>
        public Vector3 anchor
        {
            get => m_Anchor;
            set { m_Anchor = value; AutoConfigure(); }
        }

        /// <summary>
        /// The anchor in the connected body's local space (world space without one). While auto-configured it is set,
        /// whenever the anchor or the connected body changes, to where the anchor is at that moment.
        /// </summary>
        public Vector3 connectedAnchor
        {
            get
            {
                if (!m_ConnectedAnchorSet) AutoConfigure();
                return m_ConnectedAnchor;
            }
            set { m_ConnectedAnchor = value; m_ConnectedAnchorSet = true; }
        }

        public bool autoConfigureConnectedAnchor
        {
            get => m_AutoConfigure;
            set { m_AutoConfigure = value; AutoConfigure(); }
        }

        private void AutoConfigure()
        {
            if (!m_AutoConfigure || transform == null) return;
            Vector3 world = transform.TransformPoint(m_Anchor);
            m_ConnectedAnchor = Object.IsAlive(m_ConnectedBody) ? m_ConnectedBody.transform.InverseTransformPoint(world) : world;
            m_ConnectedAnchorSet = true;
        }

        /// <summary>
        /// The force (world space, on this body) that closes the gap between the two anchors and stops their relative
        /// motion along the locked axes in one fixed step, for the bodies' reduced mass.
        /// </summary>
        public Vector3 currentForce
        {
            get
            {
                Transform t = transform;
                if (t == null) return Vector3.zero;
                Rigidbody own = GetComponent<Rigidbody>();
                Rigidbody other = Object.IsAlive(m_ConnectedBody) ? m_ConnectedBody : null;
                float m1 = Dynamic(own) ? own.mass : 0f, m2 = Dynamic(other) ? other.mass : 0f;
                float mass = m1 > 0f && m2 > 0f ? m1 * m2 / (m1 + m2) : m1 + m2;
                if (mass <= 0f) return Vector3.zero;

                Vector3 a = t.TransformPoint(m_Anchor);
                Vector3 b = other != null ? other.transform.TransformPoint(connectedAnchor) : connectedAnchor;
                Vector3 va = own != null ? own.GetPointVelocity(a) : Vector3.zero;
                Vector3 vb = other != null ? other.GetPointVelocity(b) : Vector3.zero;
                float dt = Time.fixedDeltaTime > 0f ? Time.fixedDeltaTime : 0.02f;
                Vector3 need = ((b - a) / dt + (vb - va)) * (mass / dt);

                Vector3 x = axis.sqrMagnitude > 1e-12f ? axis.normalized : Vector3.right;
                Vector3 y = Vector3.ProjectOnPlane(SecondaryAxis, x);
                if (y.sqrMagnitude < 1e-12f) y = Vector3.ProjectOnPlane(Mathf.Abs(x.y) < 0.9f ? Vector3.up : Vector3.forward, x);
                y = y.normalized;
                Vector3 z = Vector3.Cross(x, y);
                Quaternion r = t.rotation;
                Vector3 force = Vector3.zero;
                if (LinearLocked(0)) force += Vector3.Project(need, r * x);
                if (LinearLocked(1)) force += Vector3.Project(need, r * y);
                if (LinearLocked(2)) force += Vector3.Project(need, r * z);
                return force;
            }
        }

        private static bool Dynamic(Rigidbody rb) => Object.IsAlive(rb) && !rb.isKinematic;

        private protected virtual Vector3 SecondaryAxis => Vector3.up;

        /// <summary>Whether linear motion along joint axis i (0 = axis, 1 = secondary, 2 = their cross) is held.</summary>
        private protected virtual bool LinearLocked(int i) => true;
    }

    public class FixedJoint : Joint
    {
    }

    public class ConfigurableJoint : Joint
    {
        public Vector3 secondaryAxis { get; set; } = Vector3.up;
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;
        public SoftJointLimit lowAngularXLimit { get; set; }
        public SoftJointLimit highAngularXLimit { get; set; }
        public SoftJointLimit angularYLimit { get; set; }
        public SoftJointLimit angularZLimit { get; set; }
        public JointDrive slerpDrive { get; set; } = new JointDrive { maximumForce = float.MaxValue };
        public RotationDriveMode rotationDriveMode { get; set; }
        public JointProjectionMode projectionMode { get; set; }
        public float projectionDistance { get; set; } = 0.1f;
        public Quaternion targetRotation { get; set; } = Quaternion.identity;

        private protected override Vector3 SecondaryAxis => secondaryAxis;

        /// <summary>Locked axes, and limited ones (their linear limit is zero, so they hold like locked ones).</summary>
        private protected override bool LinearLocked(int i) =>
            (i == 0 ? xMotion : i == 1 ? yMotion : zMotion) != ConfigurableJointMotion.Free;
    }
}
