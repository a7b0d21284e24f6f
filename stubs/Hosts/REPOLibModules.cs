// Stand-in for REPOLib.Modules: registering shop items, level-loot valuables and spawn-only network
// prefabs. What was registered is kept, in order, for the host to list and look up.
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace REPOLib.Modules;

public class PrefabRef
{
    public string ResourcePath { get; }
    public GameObject Prefab { get; }
    internal PrefabRef(string path, GameObject prefab) { ResourcePath = path; Prefab = prefab; }
}

public static class NetworkPrefabs
{
    internal static readonly ManualLogSource Log = new("REPOLib");
    internal static readonly Dictionary<string, PrefabRef> prefabs = new();
    /// Every network prefab by its id ("Items/...", "Valuables/..."), in registration order.
    public static IReadOnlyDictionary<string, PrefabRef> Prefabs => prefabs;

    public static PrefabRef RegisterNetworkPrefab(string prefabId, GameObject prefab)
    {
        if (!prefab || prefabs.ContainsKey(prefabId))
        {
            Log.LogError($"Failed to register network prefab \"{prefabId}\": {(prefab ? "the id is taken" : "no prefab")}.");
            return null;
        }
        return prefabs[prefabId] = new PrefabRef(prefabId, prefab);
    }
}

public static class Items
{
    internal static readonly List<ItemAttributes> items = new();
    /// The shop items, in registration order.
    public static IReadOnlyList<ItemAttributes> RegisteredItems => items;

    public static PrefabRef RegisterItem(ItemAttributes itemAttributes)
    {
        if (!itemAttributes || !itemAttributes.item)
        {
            NetworkPrefabs.Log.LogError("Failed to register item: it has no item.");
            return null;
        }
        var r = NetworkPrefabs.RegisterNetworkPrefab("Items/" + itemAttributes.gameObject.name, itemAttributes.gameObject);
        if (r != null) items.Add(itemAttributes);
        return r;
    }
}

public static class Valuables
{
    internal static readonly List<GameObject> valuables = new();
    /// The valuables levels place, in registration order.
    public static IReadOnlyList<GameObject> RegisteredValuables => valuables;

    public static PrefabRef RegisterValuable(GameObject valuable)
    {
        if (!valuable || !valuable.GetComponent<ValuableObject>())
        {
            NetworkPrefabs.Log.LogError($"Failed to register valuable {(valuable ? valuable.name : "null")}: it has no ValuableObject.");
            return null;
        }
        var r = NetworkPrefabs.RegisterNetworkPrefab("Valuables/" + valuable.name, valuable);
        if (r != null) valuables.Add(valuable);
        return r;
    }

    /// Places one copy of a registered valuable in the level.
    public static GameObject SpawnValuable(PrefabRef prefabRef, Vector3 position, Quaternion rotation) =>
        Object.Instantiate(prefabRef.Prefab, position, rotation);
}
