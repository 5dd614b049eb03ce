// Stand-in for Il2CppSLZ.Marrow: entities and their bodies, pooled objects, the asset warehouse with its crates and
// data cards, attacks, AI brains and the avatar.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Il2CppSLZ.Marrow.Interaction
{
    /// <summary>A physical game object; its bodies are the objects under it that carry (or carried) a rigidbody.</summary>
    public class MarrowEntity : MonoBehaviour
    {
        private List<MarrowBody> _bodies;
        private int _bodiesOf;

        public Il2CppReferenceArray<MarrowBody> Bodies
        {
            get
            {
                if (_bodies == null || _bodiesOf != GetInstanceID()) { _bodies = new List<MarrowBody>(); _bodiesOf = GetInstanceID(); }
                _bodies.RemoveAll(b => !b.Alive);
                foreach (Rigidbody rb in GetComponentsInChildren<Rigidbody>(true))
                    if (rb.GetComponentInParent<MarrowEntity>(true) == this && !_bodies.Exists(b => b.Holds(rb.gameObject)))
                        _bodies.Add(new MarrowBody(rb));
                return new Il2CppReferenceArray<MarrowBody>(_bodies.ToArray());
            }
        }
    }

    /// <summary>One body of an entity. Its rigidbody can be taken away and given back with the same settings.</summary>
    public class MarrowBody : Il2CppObjectBase
    {
        private readonly GameObject _go;
        private float _mass;
        private bool _kinematic, _gravity;

        internal MarrowBody(Rigidbody rb)
        {
            _go = rb.gameObject;
            Remember(rb);
        }

        internal bool Alive => _go != null;
        internal bool Holds(GameObject go) => _go == go;

        private void Remember(Rigidbody rb)
        {
            _mass = rb.mass;
            _kinematic = rb.isKinematic;
            _gravity = rb.useGravity;
        }

        public bool HasRigidbody => _go != null && _go.GetComponent<Rigidbody>() != null;

        public void CreateRigidbody()
        {
            if (_go == null || HasRigidbody) return;
            var rb = _go.AddComponent<Rigidbody>();
            rb.mass = _mass;
            rb.isKinematic = _kinematic;
            rb.useGravity = _gravity;
        }

        public void DestroyRigidbody()
        {
            Rigidbody rb = _go != null ? _go.GetComponent<Rigidbody>() : null;
            if (rb == null) return;
            Remember(rb);
            UnityEngine.Object.DestroyImmediate(rb);
        }
    }
}

namespace Il2CppSLZ.Marrow.Pool
{
    /// <summary>Marks an object spawned from a crate.</summary>
    public class Poolee : MonoBehaviour
    {
        public SpawnableCrate SpawnableCrate;
    }
}

namespace Il2CppSLZ.Marrow.Warehouse
{
    /// <summary>The registry of installed crates and data cards; Instance is null until the game has loaded it.</summary>
    public class AssetWarehouse : Il2CppObjectBase
    {
        internal static readonly AssetWarehouse Shared = new();
        internal static bool Ready;
        internal readonly Dictionary<string, Crate> Crates = new();
        internal readonly Dictionary<string, Il2CppObjectBase> DataCards = new();

        public static AssetWarehouse Instance => Ready ? Shared : null;

        public bool TryGetCrate(Barcode barcode, out Crate crate)
        {
            crate = null;
            lock (Crates) return barcode != null && Crates.TryGetValue(barcode.ID, out crate);
        }

        internal Il2CppObjectBase DataCard(string barcode)
        {
            lock (DataCards) return barcode != null && DataCards.TryGetValue(barcode, out var card) ? card : null;
        }
    }

    public class Barcode : Il2CppObjectBase
    {
        public Barcode(string id) { ID = id ?? ""; }
        public string ID { get; }
        public override string ToString() => ID;
    }

    public class Crate : Il2CppObjectBase
    {
        public Barcode Barcode { get; internal set; }
    }

    /// <summary>A crate with a prefab to spawn.</summary>
    public class SpawnableCrate : Crate
    {
        internal GameObject Prefab;

        /// <summary>Hands the crate's prefab (null when it is gone) to the callback.</summary>
        public void LoadAsset(Action<GameObject> loadCallback) => loadCallback?.Invoke(Prefab != null ? Prefab : null);
    }

    public class SurfaceDataCard : Il2CppObjectBase { }

    /// <summary>A reference to a data card by barcode; valid while the warehouse holds such a card.</summary>
    public class DataCardReference<T> : Il2CppObjectBase where T : class
    {
        private readonly string _barcode;

        public DataCardReference(string barcode) { _barcode = barcode; }

        public bool IsValid() => Resolve() != null;

        internal T Resolve() => AssetWarehouse.Instance?.DataCard(_barcode) as T;
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    public enum AttackType { None, Blunt, Piercing, Slicing, Stabbing }
}

namespace Il2CppSLZ.Marrow.Combat
{
    /// <summary>One hit: what was hit, from where, which way, how hard and how.</summary>
    public class Attack : Il2CppObjectBase
    {
        public Collider collider;
        public Vector3 origin, direction, normal;
        public float damage;
        public AttackType attackType;
    }
}

namespace Il2CppSLZ.Marrow.AI
{
    public class AIBrain : MonoBehaviour { }
}

namespace Il2CppSLZ.VRMK
{
    /// <summary>A character model: its humanoid animator and its height in metres.</summary>
    public class Avatar : MonoBehaviour
    {
        public Animator animator;
        public float height;
    }
}
