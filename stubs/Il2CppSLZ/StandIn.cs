// Stand-in for Il2CppSLZ.Marrow: what the game itself does and the launcher/tests play: loading the asset warehouse
// with crates and data cards, and building a full player rig (skinned humanoid avatar, physics rig, controllers).
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.VRMK;
using UnityEngine;

namespace Il2CppSLZ.StandIn
{
    /// <summary>The game's asset loading: registered crates and cards; AssetWarehouse.Instance is null before MakeReady.</summary>
    public static class Warehouse
    {
        public static void MakeReady() => AssetWarehouse.Ready = true;

        /// <summary>Installs a spawnable crate whose asset is <paramref name="prefab"/>.</summary>
        public static SpawnableCrate AddSpawnable(string barcode, GameObject prefab)
        {
            var crate = new SpawnableCrate { Barcode = new Barcode(barcode), Prefab = prefab };
            lock (AssetWarehouse.Shared.Crates) AssetWarehouse.Shared.Crates[barcode] = crate;
            return crate;
        }

        /// <summary>Installs a surface data card under <paramref name="barcode"/>.</summary>
        public static SurfaceDataCard AddDataCard(string barcode)
        {
            var card = new SurfaceDataCard();
            lock (AssetWarehouse.Shared.DataCards) AssetWarehouse.Shared.DataCards[barcode] = card;
            return card;
        }
    }

    /// <summary>Builds player rigs as the game has them.</summary>
    public static class Rigs
    {
        /// <summary>The layer of the physics rig's colliders.</summary>
        public const int PlayerLayer = 8;
        public const float AvatarHeight = 1.76f;

        private static readonly string[] Fingers = { "Thumb", "Index", "Middle", "Ring", "Little" };
        private static readonly string[] Segments = { "Proximal", "Intermediate", "Distal" };

        /// <summary>
        /// A player standing at <paramref name="position"/> facing +z: "[RigManager]" with Health; "Avatar" (Avatar,
        /// Animator, a humanoid skeleton in T-pose named as HumanBodyBones, a skinned "Body" mesh); "PhysicsRig" (torso,
        /// knee, feet and hand rigidbodies with colliders on layer 8; the hands kinematic, the rest standing); "ControllerRig" (VRRoot with two
        /// controllers); "RemapRig".
        /// </summary>
        public static RigManager CreatePlayer(Vector3 position)
        {
            var root = new GameObject("[RigManager]");
            root.transform.position = position;
            var rig = root.AddComponent<RigManager>();
            rig.health = root.AddComponent<Health>();
            rig.avatar = BuildAvatar(root.transform);
            rig.physicsRig = BuildPhysicsRig(root.transform);
            rig.controllerRig = BuildControllerRig(root.transform);
            rig.remapRig = Child(root.transform, "RemapRig", Vector3.zero, 0).AddComponent<RemapRig>();
            return rig;
        }

        private static GameObject Child(Transform parent, string name, Vector3 local, int layer)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            return go;
        }

        // ---- avatar -----------------------------------------------------------------------------------------------

        /// <summary>A bone: its parent, its start and end in avatar space, and its half thickness.</summary>
        private readonly record struct Bone(string Name, string Parent, Vector3 Pos, Vector3 End, float R);

        private static List<Bone> Skeleton()
        {
            var b = new List<Bone>
            {
                new("Hips", null, new(0f, 1.00f, 0f), new(0f, 1.10f, 0f), 0.13f),
                new("Spine", "Hips", new(0f, 1.10f, 0f), new(0f, 1.24f, 0f), 0.12f),
                new("Chest", "Spine", new(0f, 1.24f, 0f), new(0f, 1.36f, 0f), 0.13f),
                new("UpperChest", "Chest", new(0f, 1.36f, 0f), new(0f, 1.49f, 0f), 0.14f),
                new("Neck", "UpperChest", new(0f, 1.49f, 0f), new(0f, 1.60f, 0f), 0.05f),
                new("Head", "Neck", new(0f, 1.60f, 0f), new(0f, AvatarHeight, 0f), 0.09f),
            };
            foreach (var (s, side) in new[] { (-1f, "Left"), (1f, "Right") })
            {
                Vector3 At(float x, float y, float z) => new(s * x, y, z);
                b.Add(new(side + "Shoulder", "UpperChest", At(0.04f, 1.45f, 0f), At(0.17f, 1.45f, 0f), 0.05f));
                b.Add(new(side + "UpperArm", side + "Shoulder", At(0.17f, 1.45f, 0f), At(0.45f, 1.45f, 0f), 0.045f));
                b.Add(new(side + "LowerArm", side + "UpperArm", At(0.45f, 1.45f, 0f), At(0.71f, 1.45f, 0f), 0.04f));
                b.Add(new(side + "Hand", side + "LowerArm", At(0.71f, 1.45f, 0f), At(0.79f, 1.45f, 0f), 0.035f));
                for (int f = 0; f < Fingers.Length; f++)
                {
                    bool thumb = f == 0;
                    float x = thumb ? 0.74f : 0.79f, y = thumb ? 1.43f : 1.45f, z = 0.045f - 0.02f * f + (thumb ? 0f : 0.005f);
                    float len = f == 4 ? 0.02f : 0.025f;
                    string parent = side + "Hand";
                    foreach (string seg in Segments)
                    {
                        string name = side + Fingers[f] + seg;
                        b.Add(new(name, parent, At(x, y, z), At(x + len, y, z), 0.009f));
                        parent = name;
                        x += len;
                    }
                }
                b.Add(new(side + "UpperLeg", "Hips", At(0.09f, 0.94f, 0f), At(0.09f, 0.52f, 0f), 0.065f));
                b.Add(new(side + "LowerLeg", side + "UpperLeg", At(0.09f, 0.52f, 0f), At(0.09f, 0.08f, 0f), 0.05f));
                b.Add(new(side + "Foot", side + "LowerLeg", At(0.09f, 0.08f, 0f), At(0.09f, 0.02f, 0.13f), 0.045f));
                b.Add(new(side + "Toes", side + "Foot", At(0.09f, 0.02f, 0.13f), At(0.09f, 0.02f, 0.20f), 0.035f));
            }
            return b;
        }

        private static Avatar BuildAvatar(Transform rigRoot)
        {
            GameObject go = Child(rigRoot, "Avatar", Vector3.zero, 0);
            var avatar = go.AddComponent<Avatar>();
            avatar.animator = go.AddComponent<Animator>();
            avatar.height = AvatarHeight;

            List<Bone> skeleton = Skeleton();
            var byName = new Dictionary<string, (Transform t, Vector3 pos)>();
            var bones = new Transform[skeleton.Count];
            for (int i = 0; i < skeleton.Count; i++)
            {
                Bone b = skeleton[i];
                (Transform t, Vector3 pos) parent = b.Parent == null ? (go.transform, Vector3.zero) : byName[b.Parent];
                bones[i] = Child(parent.t, b.Name, b.Pos - parent.pos, 0).transform;
                byName[b.Name] = (bones[i], b.Pos);
            }

            GameObject body = Child(go.transform, "Body", Vector3.zero, 0);
            var skin = body.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = BuildMesh(skeleton, bones, body.transform);
            skin.bones = bones;
            skin.rootBone = bones[0];
            skin.sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            return avatar;
        }

        /// <summary>A box around each bone, skinned fully to it; bind poses from the skeleton as built.</summary>
        private static Mesh BuildMesh(List<Bone> skeleton, Transform[] bones, Transform meshSpace)
        {
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uv = new List<Vector2>();
            var tris = new List<int>();
            var weights = new List<BoneWeight>();
            var binds = new Matrix4x4[bones.Length];
            Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
            for (int i = 0; i < skeleton.Count; i++)
            {
                Bone b = skeleton[i];
                // Along the bone the box spans start to end; across it, the half thickness each way.
                Vector3 min = Vector3.Min(b.Pos, b.End), max = Vector3.Max(b.Pos, b.End);
                for (int k = 0; k < 3; k++)
                    if (max[k] - min[k] < 1e-4f) { min[k] -= b.R; max[k] += b.R; }
                Vector3 center = (min + max) * 0.5f, half = (max - min) * 0.5f;
                for (int a = 0; a < 3; a++)
                    for (int sign = -1; sign <= 1; sign += 2)
                    {
                        Vector3 n = axes[a] * sign;
                        Vector3 u = axes[(a + 1) % 3] * half[(a + 1) % 3], v = axes[(a + 2) % 3] * half[(a + 2) % 3];
                        Vector3 c = center + n * half[a];
                        int first = verts.Count;
                        verts.AddRange(new[] { c - u - v, c + u - v, c + u + v, c - u + v });
                        uv.AddRange(new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) });
                        for (int q = 0; q < 4; q++)
                        {
                            normals.Add(n);
                            weights.Add(new BoneWeight { boneIndex0 = i, weight0 = 1f });
                        }
                        // (u x v) points along +axis: that winding faces +axis, the reverse faces -axis.
                        tris.AddRange(sign > 0
                            ? new[] { first, first + 1, first + 2, first, first + 2, first + 3 }
                            : new[] { first, first + 2, first + 1, first, first + 3, first + 2 });
                    }
                binds[i] = bones[i].worldToLocalMatrix * meshSpace.localToWorldMatrix;
            }
            var mesh = new Mesh { name = "PlayerBody" };
            mesh.vertices = verts.ToArray();
            mesh.normals = normals.ToArray();
            mesh.uv = uv.ToArray();
            mesh.triangles = tris.ToArray();
            mesh.boneWeights = weights.ToArray();
            mesh.bindposes = binds;
            mesh.RecalculateBounds();
            return mesh;
        }

        // ---- physics rig ------------------------------------------------------------------------------------------

        private static Rigidbody Body(Transform parent, string name, Vector3 local, float mass, float radius, float length)
        {
            GameObject go = Child(parent, name, local, PlayerLayer);
            var rb = go.AddComponent<Rigidbody>();
            rb.mass = mass;
            rb.isKinematic = true;
            if (length <= 2f * radius)
                go.AddComponent<SphereCollider>().radius = radius;
            else
            {
                var capsule = go.AddComponent<CapsuleCollider>();
                capsule.direction = 0;   // across the body (x)
                capsule.radius = radius;
                capsule.height = length;
                capsule.center = Vector3.zero;
            }
            return rb;
        }

        private static PhysicsRig BuildPhysicsRig(Transform rigRoot)
        {
            GameObject go = Child(rigRoot, "PhysicsRig", Vector3.zero, PlayerLayer);
            var physics = go.AddComponent<PhysicsRig>();
            Transform t = go.transform;
            physics.torso = new PhysTorso
            {
                rbPelvis = Body(t, "Pelvis", new Vector3(0f, 1.00f, 0f), 12f, 0.13f, 0.32f),
                rbSpine = Body(t, "Spine", new Vector3(0f, 1.16f, 0f), 8f, 0.12f, 0.30f),
                rbChest = Body(t, "Chest", new Vector3(0f, 1.34f, 0f), 12f, 0.14f, 0.36f),
                rbNeck = Body(t, "Neck", new Vector3(0f, 1.52f, 0f), 2f, 0.05f, 0f),
                rbHead = Body(t, "Head", new Vector3(0f, 1.68f, 0f), 5f, 0.10f, 0f),
            };
            physics.m_pelvis = physics.torso.rbPelvis.transform;
            physics.m_head = physics.torso.rbHead.transform;
            physics.rbKnee = Body(t, "Knee", new Vector3(0f, 0.50f, 0f), 10f, 0.09f, 0f);
            physics.rbFeet = Body(t, "Feet", new Vector3(0f, 0.10f, 0f), 8f, 0.10f, 0f);
            physics.knee = physics.rbKnee.gameObject;
            physics.feet = physics.rbFeet.gameObject;
            physics.leftHand = BuildHand(t, "Hand (left)", -1f);
            physics.rightHand = BuildHand(t, "Hand (right)", 1f);
            physics.UnRagdollRig();
            return physics;
        }

        private static Hand BuildHand(Transform parent, string name, float side)
        {
            Rigidbody rb = Body(parent, name, new Vector3(side * 0.76f, 1.45f, 0f), 1f, 0.05f, 0f);
            var hand = rb.gameObject.AddComponent<Hand>();
            hand.rb = rb;
            hand.palmPositionTransform = Child(rb.transform, "PalmCenter", new Vector3(side * 0.02f, -0.02f, 0f), PlayerLayer).transform;
            return hand;
        }

        private static ControllerRig BuildControllerRig(Transform rigRoot)
        {
            GameObject go = Child(rigRoot, "ControllerRig", Vector3.zero, 0);
            var controllers = go.AddComponent<ControllerRig>();
            controllers.vrRoot = Child(go.transform, "VRRoot", Vector3.zero, 0).transform;
            controllers.leftController = Child(controllers.vrRoot, "LeftController", new Vector3(-0.76f, 1.45f, 0f), 0)
                .AddComponent<BaseController>();
            controllers.rightController = Child(controllers.vrRoot, "RightController", new Vector3(0.76f, 1.45f, 0f), 0)
                .AddComponent<BaseController>();
            return controllers;
        }
    }
}
