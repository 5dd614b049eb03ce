// Stand-in for Timeline: small types of the recording namespaces: a pose as saved in takes, a take's properties, the
// visuals of playback copies, and the tracker of items a recorded rig carried.
using System.Collections.Generic;
using Timeline.Serialization.Binary;
using UnityEngine;

namespace Timeline.WorldRecording.Serializables
{
    /// <summary>A position and rotation as a recorder stores and saves them.</summary>
    public struct SerializableTransform
    {
        public Vector3 position;
        public Quaternion rotation;

        public SerializableTransform(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public const int Size = 28;

        public static SerializableTransform World(Transform t) => new(t.position, t.rotation);
        public static SerializableTransform Local(Transform t) => new(t.localPosition, t.localRotation);

        /// <summary>This pose expressed in the space of <paramref name="anchor"/>.</summary>
        public static SerializableTransform RelativeTo(Transform anchor, Vector3 position, Quaternion rotation) =>
            new(anchor.InverseTransformPoint(position), Quaternion.Inverse(anchor.rotation) * rotation);

        public static SerializableTransform Lerp(SerializableTransform a, SerializableTransform b, float t) =>
            new(Vector3.Lerp(a.position, b.position, t), Quaternion.Slerp(a.rotation, b.rotation, t));

        public void ApplyWorld(Transform t) => t.SetPositionAndRotation(position, rotation);

        public void ApplyLocal(Transform t)
        {
            t.localPosition = position;
            t.localRotation = rotation;
        }

        public void Write(BinaryStream stream)
        {
            stream.WriteVector3(position);
            stream.WriteQuaternion(rotation);
        }

        public static SerializableTransform Read(BinaryStream stream) => new(stream.ReadVector3(), stream.ReadQuaternion());
    }
}

namespace Timeline.WorldRecording.Properties
{
    /// <summary>What a take is: its length in seconds and how many recorders it holds.</summary>
    public class TakeProperties
    {
        public float length;
        public int recorderCount;
    }
}

namespace Timeline.WorldRecording.Extras.Visual
{
    /// <summary>Makes playback copies: shown or hidden, and posed by the replay rather than pushed by physics.</summary>
    public static class PlaybackVisuals
    {
        /// <summary>Turns every rigidbody under the copy kinematic, so only the replay moves it.</summary>
        public static void MakeReplica(GameObject copy)
        {
            if (copy == null) return;
            foreach (Rigidbody rb in copy.GetComponentsInChildren<Rigidbody>(true))
            {
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                rb.isKinematic = true;
            }
        }

        public static void SetShown(GameObject copy, bool shown)
        {
            if (copy != null && copy.activeSelf != shown) copy.SetActive(shown);
        }
    }
}

namespace Timeline.WorldRecording.Extras
{
    /// <summary>The items a recorded rig carried on its body (holstered under avatar bones), and their copies on a clone.</summary>
    public class RigmanagerExtrasTracker
    {
        /// <summary>One carried item: the bone it hung from (path under the avatar), its pose there, and its source.</summary>
        internal class Item
        {
            public string bonePath;
            public string name;
            public Serializables.SerializableTransform localPose;
            public GameObject source;
        }

        internal readonly List<Item> items = new();

        /// <summary>The copies hung on the clone's bones while it plays.</summary>
        public List<GameObject> spawnedObjects = new();

        internal void DestroySpawned()
        {
            foreach (GameObject go in spawnedObjects)
                if (go != null) Object.Destroy(go);
            spawnedObjects.Clear();
        }
    }
}
