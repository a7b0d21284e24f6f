/*
 * Builds a small valuable that the player can spin. It clones an existing small valuable, attaches
 * a dial and a needle model, and registers the result as loot. At runtime, a held copy shows a
 * spin prompt and sends a spin request on the interact key. Only the master client, or the single
 * player, rolls the outcome. It then tells every client to animate the needle and scale both the
 * original and the current value by 1.5 or 0.5. The spinning flag rejects further requests and
 * spins until the animation ends.
 */
using System.Collections;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LimbusCompanyItems;

internal class ChanceAndChoice : MonoBehaviour
{
    internal const string LootName = "Valuable Chance and Choice";
    internal const string DisplayName = "Chance & Choice";

    private const string Dial = "chance_dial";
    private const string Needle = "chance_needle";
    /// <summary>
    /// Length of the needle animation in seconds; Spin eases over exactly this span.
    /// </summary>
    private const float SpinTime = 1.8f;
    /// <summary>
    /// Uniform model scale; the collider bounds below are multiplied by the same factor so the box
    /// matches the scaled meshes.
    /// </summary>
    private const float Scale = 2.15f;

    private PhysGrabObject grab;
    private ValuableObject vo;
    private PhotonView view;
    private Transform needle;
    private bool spinning;
    /// <summary>
    /// Starts far in the past, so the first press is never caught by the half-second debounce in
    /// Update.
    /// </summary>
    private float pressedAt = -9f;
    /// <summary>
    /// Prompt text cache, built once on the first read of Hint.
    /// </summary>
    private static string hint;

    internal static void BuildAndRegister()
    {
        GameObject go = Loot.CloneValuable(new[] { Loot.SolidSmall, Loot.Small[0] },
            LootName, out Material baseMat, out BoxCollider col);

        GameObject model = new GameObject("Chance Model") { layer = go.layer };
        model.transform.SetParent(go.transform, false);
        model.transform.localScale = Vector3.one * Scale;

        GameObject dial = new GameObject("Dial") { layer = go.layer };
        dial.transform.SetParent(model.transform, false);
        dial.AddComponent<MeshFilter>().sharedMesh = Assets.LoadMesh(Dial);
        Material mat = Assets.MakeMaterial(baseMat, DisplayName,
            Assets.LoadTexture("chance_dial_albedo"), 0.45f);
        if (mat.HasProperty("_FresnelAmount")) mat.SetFloat("_FresnelAmount", 0f);
        dial.AddComponent<MeshRenderer>().sharedMaterial = mat;

        GameObject needle = new GameObject("Needle") { layer = go.layer };
        needle.transform.SetParent(model.transform, false);
        // The needle starts turned 180 degrees, which Spin reads back through localEulerAngles on
        // the first spin.
        needle.transform.localRotation = Quaternion.Euler(0f, -180f, 0f);
        needle.AddComponent<MeshFilter>().sharedMesh = Assets.LoadMesh(Needle);
        Material nm = Assets.MakeMaterial(baseMat, "Chance & Choice Needle",
            Assets.LoadPalette("chance_needle_albedo"), 0.5f);
        if (nm.HasProperty("_Metallic")) nm.SetFloat("_Metallic", 0.6f);
        needle.AddComponent<MeshRenderer>().sharedMaterial = nm;

        // The collider must wrap both meshes. Mesh bounds are unscaled, so center and size are
        // multiplied by Scale to match the model; for example, a 0.2-unit dial becomes 0.43.
        Bounds b = Assets.LoadMesh(Dial).bounds;
        b.Encapsulate(Assets.LoadMesh(Needle).bounds);
        b = new Bounds(b.center * Scale, b.size * Scale);
        Loot.FitBox(col, b);

        Loot.SetValue(go, ValuableVolume.Type.Small,
            Plugin.ChanceValueMin.Value, Plugin.ChanceValueMax.Value, DisplayName);

        go.AddComponent<ChanceAndChoice>();
        Loot.Feel(go, strength: "Default");
        Loot.Register(go, Plugin.ChanceSpawns.Value);
    }

    private static string Hint => hint ??= "Chance & Choice - Spin <color=#FFFFFF>[" +
        SemiFunc.InputDisplayReplaceTags("[interact]", "<u><b>", "</b></u>") + "]</color>";

    private void Start()
    {
        grab = GetComponent<PhysGrabObject>();
        vo = GetComponent<ValuableObject>();
        view = GetComponent<PhotonView>();
        needle = transform.Find("Chance Model/Needle");
    }

    private void Update()
    {
        Tell.Tick();
        // Only the local holder, and only while no spin runs, sees the prompt or can send a
        // request.
        if (spinning || !grab || !grab.grabbedLocal) return;
        if (ItemInfoUI.instance && Tell.ShowingNow == null)
            ItemInfoUI.instance.ItemInfoText(null, Hint, false);
        // A press within 0.5 seconds of the last accepted one is ignored.
        if (!SemiFunc.InputDown(InputKey.Interact) || Time.time < pressedAt + 0.5f) return;
        pressedAt = Time.time;
        if (SemiFunc.IsMultiplayer() && view)
            view.RPC(nameof(ChanceAskRPC), RpcTarget.MasterClient);
        else
            ChanceAskRPC();
    }

    [PunRPC]
    private void ChanceAskRPC()
    {
        // Requests that reach any other client are dropped, so exactly one machine rolls the
        // outcome.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || spinning || !vo) return;
        // Even odds: a win scales by 1.5 and a loss by 0.5, so 1000 becomes 1500 or 500.
        bool win = Random.value < 0.5f;
        float mult = win ? 1.5f : 0.5f;
        float current = Mathf.Round(vo.dollarValueCurrent * mult);
        float original = Mathf.Round(vo.dollarValueOriginal * mult);
        // A win stops the needle in the 120 to 240 degree arc and a loss in the -60 to 60 arc, so
        // the two outcomes rest in separate halves of the dial.
        float angle = win ? Random.Range(120f, 240f) : Random.Range(-60f, 60f);
        if (SemiFunc.IsMultiplayer() && view)
            view.RPC(nameof(ChanceSpinRPC), RpcTarget.All, win, angle, current, original);
        else
            ChanceSpinRPC(win, angle, current, original);
    }

    [PunRPC]
    private void ChanceSpinRPC(bool win, float angle, float current, float original, PhotonMessageInfo info = default)
    {
        // Local calls have no sender and pass; networked calls must come from the master client.
        if (info.Sender != null && !SemiFunc.MasterOnlyRPC(info)) return;
        if (spinning) return;
        spinning = true;
        StartCoroutine(Spin(win, angle, current, original));
    }

    private IEnumerator Spin(bool win, float angle, float current, float original)
    {
        // The needle's visible angle is negated back into the positive-degree space used for the
        // target; with no needle, the start is assumed to be 180.
        float from = needle ? -needle.localEulerAngles.y : 180f;
        // Four full turns are added, then whole turns until at least three turns separate start
        // and stop. For example, from 300 with angle 150, the target is 1590, which already clears
        // 1380.
        float to = angle + 1440f;
        while (to < from + 1080f) to += 360f;
        for (float t = 0f; t < SpinTime; t += Time.deltaTime)
        {
            // Cubic ease-out, fast at first and slowing to rest; at t = 0.9 s, e = 1 - 0.5³ =
            // 0.875.
            float e = 1f - Mathf.Pow(1f - t / SpinTime, 3f);
            if (needle) needle.localRotation = Quaternion.Euler(0f, -Mathf.Lerp(from, to, e), 0f);
            yield return null;
        }
        // Snaps to the exact landing angle, because the loop ends before e reaches 1.
        if (needle) needle.localRotation = Quaternion.Euler(0f, -angle, 0f);
        float mult = win ? 1.5f : 0.5f;
        if (vo)
        {
            // Every client applies the multiplier to its own values and rounds to whole dollars.
            // For example, 333 at 0.5 gives 166.5, and Mathf.Round returns the even 166.
            vo.dollarValueOriginal = Mathf.Round(vo.dollarValueOriginal * mult);
            vo.dollarValueCurrent = Mathf.Round(vo.dollarValueCurrent * mult);
            current = vo.dollarValueCurrent;
        }
        if (SemiFunc.IsMasterClientOrSingleplayer())
            Plugin.Log.LogDebug($"{DisplayName}: {(win ? "150%" : "50%")}, now worth ${current:0}.");
        spinning = false;
    }
}
