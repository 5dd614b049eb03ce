using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Wiggles;

// Loads a Marrow asset through AssetWarehouse and hands the prefab GameObject to a callback.
// Returns false if the barcode is unknown or the crate can't be loaded.
internal static class CrateAsset
{
    internal static bool Load(string barcode, System.Action<GameObject> done)
    {
        var warehouse = AssetWarehouse.Instance;
        // Returns false when the warehouse is not ready yet, as well as for an unknown barcode.
        if (warehouse == null || !warehouse.TryGetCrate(new Barcode(barcode), out Crate crate) || crate == null)
            return false;
        // Only spawnable crates have a prefab to load; other crate types return false.
        var spawnable = crate.TryCast<SpawnableCrate>();
        if (spawnable == null)
            return false;
        // Wrapping the callback means an exception in the caller's code is logged with the barcode
        // instead of escaping into the asset loader.
        System.Action<GameObject> finish = go =>
        {
            try { done(go); }
            catch (System.Exception e) { IxvaVel.Log.Warning($"Loading {barcode} failed: {e.Message}"); }
        };
        spawnable.LoadAsset(finish);
        return true;
    }
}
