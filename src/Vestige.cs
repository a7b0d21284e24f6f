/*
 * Builds the Vestiges: one small valuable cloned from a small vanilla valuable, with its own mesh
 * and albedo, registered as loot. The prefab carries one Value asset per tier. Each spawned copy
 * draws its tier on the host, by the configured weights, in Awake and hands that tier's Value to
 * its ValuableObject, which then draws the worth within it as it does for any valuable. Clients
 * are sent the host's worth as usual.
 */
using UnityEngine;

namespace LimbusCompanyItems;

// Ahead of the ValuableObject, so the tier is in place before it draws.
[DefaultExecutionOrder(-100)]
internal class Vestige : MonoBehaviour
{
    internal const string LootName = "Valuable Vestige";
    internal const string DisplayName = "Vestige";
    private const string Mesh = "vestige";

    /// <summary>
    /// One Value per tier, made by BuildAndRegister on the prefab; serialised, so every spawned
    /// copy keeps them.
    /// </summary>
    [SerializeField] private Value[] tiers;

    internal static void BuildAndRegister()
    {
        GameObject go = Loot.CloneValuable(Loot.Small, LootName, out Material baseMat, out BoxCollider col);
        Mesh m = Assets.LoadMesh(Mesh);
        GameObject model = new GameObject("Vestige Model") { layer = go.layer };
        model.transform.SetParent(go.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = m;
        Material mat = Assets.MakeMaterial(baseMat, DisplayName, Assets.LoadTexture(Mesh + "_albedo"), 0.4f);
        if (mat.HasProperty("_FresnelAmount")) mat.SetFloat("_FresnelAmount", 0f);
        model.AddComponent<MeshRenderer>().sharedMaterial = mat;
        Loot.FitBox(col, m.bounds);

        // The prefab's own range spans every tier, lowest to highest; each copy narrows it to one.
        int n = Plugin.VestigeMin.Length;
        Loot.SetValue(go, ValuableVolume.Type.Small, Plugin.VestigeMin[0].Value, Plugin.VestigeMax[n - 1].Value, DisplayName);
        Vestige v = go.AddComponent<Vestige>();
        v.tiers = new Value[n];
        for (int i = 0; i < n; i++)
        {
            Value t = ScriptableObject.CreateInstance<Value>();
            t.name = $"Value - {DisplayName} tier {i + 1}";
            t.valueMin = Plugin.VestigeMin[i].Value;
            t.valueMax = Mathf.Max(Plugin.VestigeMin[i].Value, Plugin.VestigeMax[i].Value);
            Object.DontDestroyOnLoad(t);
            v.tiers[i] = t;
        }
        Loot.Feel(go, strength: "Default");
        Loot.Register(go, Plugin.VestigeSpawns.Value);
    }

    private void Awake()
    {
        // Only the host draws; clients take the worth it sends.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || tiers == null || tiers.Length == 0) return;
        ValuableObject vo = GetComponent<ValuableObject>();
        if (!vo) return;
        int tier = Mathf.Min(Tier(), tiers.Length - 1);
        vo.valuePreset = tiers[tier];
        Plugin.Log.LogDebug($"{DisplayName}: tier {tier + 1}.");
    }

    /// <summary>
    /// A tier picked by weight. With 40, 25, 18, 11 and 6, a roll of 70 passes 40 and 65 and lands
    /// in tier 2 (65 to 83); a weight below zero counts as zero.
    /// </summary>
    private static int Tier()
    {
        float total = 0f;
        foreach (Fixed<float> w in Plugin.VestigeWeight) total += Mathf.Max(0f, w.Value);
        float roll = Random.Range(0f, total);
        for (int i = 0; i < Plugin.VestigeWeight.Length - 1; i++)
            if ((roll -= Mathf.Max(0f, Plugin.VestigeWeight[i].Value)) < 0f) return i;
        return Plugin.VestigeWeight.Length - 1;
    }
}
