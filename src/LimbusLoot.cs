/*
 * Builds two medium valuables from a cloned medium valuable, each with its own mesh, textured
 * material and fitted collider, and registers them as loot. The urn patches the round director's
 * haul check. When an urn is in the haul, the host raises each haul item's current value once by
 * the configured percentage and adds the gain to the current haul. The effigy keeps a static list
 * of live effigies. A single persistent ticker checks each frame whether the local player holds
 * one, and adds or removes a sprint bonus to match.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LimbusCompanyItems;

internal static class GiftLoot
{
    private const string Medium = "Valuables/03 Medium/Valuable Manor Vase";

    /// <summary>
    /// The texture name is the mesh name plus "_albedo". Metallic is set only when metal is
    /// positive, so the effigy's 0 keeps the cloned material's value.
    /// </summary>
    private static GameObject Build(string name, string mesh, float smooth, float metal, int min, int max)
    {
        GameObject go = Loot.CloneValuable(new[] { Medium, "Valuables/03 Medium/Valuable Manor Bottle" },
            "Valuable " + name, out Material baseMat, out BoxCollider col);
        Mesh m = Assets.LoadMesh(mesh);
        Material mat = Assets.MakeMaterial(baseMat,
            name, Assets.LoadTexture(mesh + "_albedo"), smooth);
        if (metal > 0f && mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", metal);
        if (mat.HasProperty("_FresnelAmount")) mat.SetFloat("_FresnelAmount", 0f);

        GameObject model = new GameObject(name + " Model") { layer = go.layer };
        model.transform.SetParent(go.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = m;
        model.AddComponent<MeshRenderer>().sharedMaterial = mat;
        Loot.FitBox(col, m.bounds);
        Loot.SetValue(go, ValuableVolume.Type.Medium, min, max, name);
        return go;
    }

    internal static void BuildUrn()
    {
        GameObject go = Build("Golden Urn", "goldenurn", 0.75f, 0.6f,
            Plugin.UrnValueMin.Value, Plugin.UrnValueMax.Value);
        go.AddComponent<GoldenUrn>();
        Loot.Feel(go, strength: "Strong");
        Loot.Register(go, Plugin.UrnSpawns.Value);
    }

    internal static void BuildEffigy()
    {
        GameObject go = Build("Ancient Effigy", "ancienteffigy", 0.1f, 0f,
            Plugin.EffigyValueMin.Value, Plugin.EffigyValueMax.Value);
        go.AddComponent<AncientEffigy>();
        Loot.Feel(go, strength: "Strong");
        Loot.Register(go, Plugin.EffigySpawns.Value);
    }
}

internal class GoldenUrn : MonoBehaviour
{
    /// <summary>
    /// Valuables already raised. The set persists across haul checks so repeat checks never
    /// compound the boost, and destroyed entries are pruned each time.
    /// </summary>
    private static readonly HashSet<ValuableObject> boosted = new HashSet<ValuableObject>();

    // The whole haul is worth more. We raise each value we counted, once.
    [HarmonyPatch(typeof(RoundDirector), "HaulCheck")]
    internal static class HaulPatch
    {
        private static void Postfix(RoundDirector __instance)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            bool urn = false;
            foreach (GameObject o in __instance.dollarHaulList)
                if (o && o.GetComponent<GoldenUrn>()) { urn = true; break; }
            if (!urn) return;

            // The boost is a percentage: 25 gives 1.25, so a 400 item becomes 500.
            float mult = 1f + Plugin.UrnBoost.Value / 100f;
            boosted.RemoveWhere(v => !v);
            int added = 0;
            foreach (GameObject o in __instance.dollarHaulList)
            {
                ValuableObject vo = o ? o.GetComponent<ValuableObject>() : null;
                if (!vo || boosted.Contains(vo)) continue;
                boosted.Add(vo);
                float was = vo.dollarValueCurrent;
                float now = Mathf.Round(was * mult);
                vo.dollarValueCurrent = now;
                // The gain uses truncated values; for example, going from 399.6 to 500 adds 500 -
                // 399 = 101.
                added += (int)now - (int)was;
                // Other clients receive the new value; the host has already set its own.
                if (SemiFunc.IsMultiplayer() && vo.photonView)
                    vo.photonView.RPC("DollarValueSetRPC", RpcTarget.Others, now);
            }
            // Only items raised in this pass contribute, so the haul grows by exactly their gains.
            __instance.currentHaul += added;
            Plugin.Log.LogDebug($"Golden Urn: the haul is worth {Plugin.UrnBoost.Value}% more (+${added}).");
        }
    }
}

internal class AncientEffigy : MonoBehaviour
{
    private static readonly List<AncientEffigy> All = new List<AncientEffigy>();

    /// <summary>
    /// One hidden object that survives scene loads and does the per-frame sprint bookkeeping for
    /// every effigy.
    /// </summary>
    internal class Ticker : MonoBehaviour
    {
        private static Ticker instance;
        /// <summary>
        /// Records which controller received the bonus and how much. A different controller resets
        /// the amount to zero, because none of the bonus was given to it.
        /// </summary>
        private static PlayerController given;
        private static int amount;

        internal static void Ensure()
        {
            if (instance) return;
            GameObject go = new GameObject("LimbusCompanyItems Effigy");
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            instance = go.AddComponent<Ticker>();
        }

        /// <summary>
        /// A negative n removes bonus. All three fields move together, so current, upgraded and
        /// original sprint speed stay consistent.
        /// </summary>
        private static void Add(PlayerController pc, int n)
        {
            pc.SprintSpeed += n;
            pc.SprintSpeedUpgrades += n;
            pc.playerOriginalSprintSpeed += n;
        }

        private void Update()
        {
            All.RemoveAll(e => !e);
            PlayerController pc = PlayerController.instance;
            PlayerAvatar p = PlayerAvatar.instance;
            bool held = false;
            // A dead or missing local player counts as not holding, so the bonus is withdrawn.
            if (pc && p && !p.deadSet)
                foreach (AncientEffigy e in All)
                    if (e.HeldByMe) { held = true; break; }
            // The target bonus, never below zero, is applied as a delta, so unchanged frames do
            // nothing. With a bonus of 3, picking up adds 3 and dropping adds -3.
            int want = held ? Mathf.Max(0, HostSettings.EffigyBonus) : 0;
            if (given != pc) { amount = 0; given = pc; }
            if (pc && want != amount)
            {
                Add(pc, want - amount);
                amount = want;
            }
        }
    }

    private PhysGrabObject grab;

    private void Start()
    {
        grab = GetComponent<PhysGrabObject>();
        // Registers this effigy and makes sure the ticker exists; OnDestroy unregisters it, and
        // the ticker also prunes destroyed entries.
        All.Add(this);
        Ticker.Ensure();
    }

    private void OnDestroy() => All.Remove(this);

    /// <summary>
    /// True when the local client grabs it, or when any grabber on it belongs to the local avatar.
    /// </summary>
    private bool HeldByMe
    {
        get
        {
            if (!grab) return false;
            if (grab.grabbedLocal) return true;
            PlayerAvatar me = PlayerAvatar.instance;
            foreach (PhysGrabber g in grab.playerGrabbing)
                if (g && me && g.playerAvatar == me) return true;
            return false;
        }
    }
}
