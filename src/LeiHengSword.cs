/*
 * Builds a sword item once at registration and then drives each spawned copy at run time. The
 * build clones the game's melee sword prefab, swaps in the chambered mesh and its materials,
 * resizes the colliders from the mesh's bounds, and clones the Item and Value assets with the
 * configured price before registering with REPOLib. At run time the local holder's interact press
 * goes to the master client, which broadcasts IgniteRPC. Every client then plays the sound, the
 * shake and six shot effects, while the host also starts the push steps, the damage window, the
 * loose-grip window and a forced swing. Update later ends the damage window and FixedUpdate
 * applies the loosening and impulses. The static meshOffset is written by BuildAndRegister and
 * read by every ToItem call, so registration must run before any copy spawns.
 */
using Photon.Pun;
using System;
using UnityEngine;

namespace LimbusCompanyItems;

/// <summary>Lei Heng Sword from Limbus Company: a sword with six chambers loaded in its spine.
/// Hold it and press [interact] (F by default) to ignite the chambers. Everyone gets the sound, a
/// camera shake and a shot burst at every chamber. The host also pushes the blade, forces a swing
/// and raises its damage for a moment. The cooldown comes from the config.</summary>
[DefaultExecutionOrder(200)]
internal class LeiHengSword : MonoBehaviour
{
    /// <summary>
    /// Used as the holder name, the prefab name and the Item asset name.
    /// </summary>
    internal const string PrefabName = "Item Tanglecleaver";
    internal const string DisplayName = "Tanglecleaver";
    private const string Mesh = "leiheng";
    private const string IgniteSound = "leiheng_ignite";
    /// <summary>
    /// Stays at zero until BuildAndRegister sets it, so ToItem gives wrong positions before that.
    /// </summary>
    private static Vector3 meshOffset;   // mesh local position: puts the grip on the grab point

    // Mesh local -> wielded prefab local (the grip's own axis, which ItemMelee treats as forward).
    private static readonly Quaternion Turn = Quaternion.LookRotation(Vector3.up, Vector3.back);

    // Where on the mesh a hand meets the grip (toward the pommel, z negative).
    private static readonly Vector3 GripInMesh = new Vector3(0f, -0.022f, -0.364f);
    private const float Size = 1.2f;    // in-hand scale of the mesh; the game's sword is 1.0

    // Chamber tops in mesh metres, hand end first: where the shots and their flashes come from.
    // ToItem maps them along the blade.
    private static readonly Vector3[] ChamberTops = { new(0, 0.0122f, 0.08f), new(0, 0.0075f, 0.188f), new(0, 0.0048f, 0.2976f),
        new(0, 0.0073f, 0.4056f), new(0, 0.0181f, 0.524f), new(0, 0.0425f, 0.6424f) };

    /// <summary>A mesh point in the wielded prefab's local space (where ItemMelee's blade collider sits).</summary>
    private static Vector3 ToItem(Vector3 m) => Turn * (m * Size) + meshOffset;
    /// <summary>
    /// Components cached in Start; the prefab these copies come from has them all, but each use
    /// still checks for null.
    /// </summary>
    private PhysGrabObject grab;
    private ItemMelee melee;
    private float looseUntil;                     // while set, the grip's forced rotation is off
    private PhotonView view;
    private Rigidbody rb;                         // pushed by the host after an ignite
    private HurtCollider[] hurts;                 // every hurt volume on it
    /// <summary>
    /// Each hurt collider's enemyDamage as read in Start, index-matched to hurts, so
    /// SetDamage(false) can restore it.
    /// </summary>
    private int[] baseDamage;
    /// <summary>
    /// pressedAt starts well in the past so the first press always clears the 0.25 s debounce.
    /// </summary>
    private float cooldownUntil, pressedAt = -9f;
    /// <summary>
    /// Set only on the host, so only the host ever pushes the rigidbody.
    /// </summary>
    private int pushSteps;                        // FixedUpdate steps left to push the chambers
    private float damageUntil;                    // when the raised damage ends
    private const int PushSteps = 3;
    private static string hint;

    /// <summary>Builds the sword from the game's melee sword with its own mesh and materials,
    /// registers it as an item through REPOLib. Throws if any asset that should be there isn't.</summary>
    internal static void BuildAndRegister()
    {
        // Real steel blade + grip in the game's own materials
        GameObject def = Resources.Load<GameObject>("Items/Item Melee Sword") ?? throw new Exception("Base item \"Items/Item Melee Sword\" not found. The game may have been updated.");
        // Fails fast if the base prefab or its Item is missing instead of building a half-made
        // item.
        Item baseItem = def.GetComponent<ItemAttributes>()?.item ?? throw new Exception("\"Items/Item Melee Sword\" has no Item asset.");

        // Parented under the Loot holder named after the prefab; the clone is what gets
        // registered, and the base sword stays as it was.
        GameObject prefab = UnityEngine.Object.Instantiate(def, Loot.Holder(PrefabName).transform);
        prefab.name = PrefabName;

        // Either child may be absent; metal is then null, and the mesh loop below skips whatever
        // is missing.
        Transform steel = prefab.transform.Find("Mesh Healthy"), jam = prefab.transform.Find("Mesh Broken");
        Material metal = steel ? steel.GetComponent<MeshRenderer>().sharedMaterial : null;   // the game's chrome

        // RecalculateTangents gives the normal and metal maps usable tangents on the loaded mesh.
        Mesh blade = Assets.LoadMesh(Mesh); blade.RecalculateTangents();
        Texture2D red = Assets.LoadTexture("leiheng_albedo");
        red.anisoLevel = 4;
        Material wound = Assets.MakeMaterial(metal, DisplayName, red, 0.5f); Metal(wound);

        // The broken mesh gets the same material, darkened
        Material dull = new Material(wound) { name = "Tanglecleaver (broken)" };
        // Darkens whichever colour property the shader has, so one loop serves several shaders.
        foreach (string p in new[] { "_BaseColor", "_Color", "_AlbedoColor" })
            if (dull.HasProperty(p)) dull.SetColor(p, new Color(0.45f, 0.45f, 0.45f));

        // Put the mesh's grip on the prefab's grab point
        Vector3 pos = prefab.transform.Find("Force Grab Point") is Transform fg ? fg.localPosition : new Vector3(0, -0.41f, 0);
        // Solves for the offset that lands the grip on the grab point. Turn maps mesh (x, y, z) to
        // item (x, z, -y), so the scaled grip (0, -0.0264, -0.4368) becomes (0, -0.4368, 0.0264),
        // and with the fallback point (0, -0.41, 0) the offset is (0, 0.0268, -0.0264).
        meshOffset = pos - Turn * (GripInMesh * Size);

        var pieces = new[] { (steel, wound), (jam, dull) };
        foreach (var (t, mat) in pieces)
            if (t)
            {
                // Both meshes get the same transform as ToItem, so the colliders, the chambers and
                // the visible blade line up.
                t.localPosition = meshOffset;
                t.localRotation = Turn;
                t.localScale = Vector3.one * Size;
                t.GetComponent<MeshFilter>().sharedMesh = blade;
                t.GetComponent<MeshRenderer>().sharedMaterial = mat;
            }

        // Bounding box of the blade in the prefab's frame (the eight corners of the mesh's
        // bounds carried through the same mapping)
        Bounds aabb = blade.bounds;
        // Starts at the mapped centre with zero size; a mesh-space box turned by Turn is not
        // axis-aligned, so all eight corners are added below.
        Bounds box = new Bounds(ToItem(aabb.center), Vector3.zero);
        // The three low bits of i pick each corner's sign per axis: i = 5 (binary 101) gives (+x,
        // -y, +z), and 0 to 7 cover all eight.
        for (int i = 0; i < 8; i++)
            box.Encapsulate(ToItem(aabb.center + Vector3.Scale(aabb.extents,
                new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));

        if (prefab.transform.Find("Semi Box Collider") is Transform col)
        {
            col.localPosition = box.center;
            // Narrowed to 80% in x and z, and z never goes below 0.05 so a thin blade still gets a
            // solid physics box.
            col.localScale = new Vector3(box.size.x * 0.8f, box.size.y, Mathf.Max(0.05f, box.size.z * 0.8f));
        }
        if (prefab.transform.Find("ItemEquipCube") is Transform eq)
        {
            eq.localPosition = box.center;
            // Same footprint as the collider but with a fixed 0.06 depth.
            eq.localScale = new Vector3(box.size.x * 0.8f, box.size.y, 0.06f);
        }

        // Stretch the hurt volume along the longer blade
        float s = box.max.y / 0.63f;
        if (prefab.transform.Find("Hurt Collider Rotation/Hurt Collider") is Transform hurt)
        {
            hurt.localScale = Vector3.Scale(hurt.localScale, new Vector3(Size, s, 1.1f));
            hurt.localPosition = Vector3.Scale(hurt.localPosition, new Vector3(1, s, 1));
        }
        if (prefab.transform.Find("Swing Point") is Transform sp)
            sp.localPosition = new Vector3(0, box.max.y * 0.85f, 0);

        // Frames the icon camera on the same computed box.
        Loot.FrameIcon(prefab, box, 0f, 1.15f);

        // The Item and Value are cloned, so the base sword's shop entry and price are untouched.
        Item item = UnityEngine.Object.Instantiate(baseItem);
        item.name = PrefabName;
        item.itemName = DisplayName;
        item.itemNameLocalized = null;
        item.maxAmountInShop = 1;
        // With the item turned off in the config it is still registered but never stocked in the
        // shop.
        if (!Plugin.LeiHengEnabled.Value) item.maxAmountInShop = 0;
        item.description = "A red dao with six chambers loaded in its spine. Set them off and the blade cuts by itself.";

        Value value = UnityEngine.Object.Instantiate(baseItem.value);
        value.name = "Value - Tanglecleaver";
        // Both bounds are scaled by the config factor: a factor of 2 doubles the sword's price
        // range.
        value.valueMin = baseItem.value.valueMin * Plugin.LeiHengPrice.Value;
        value.valueMax = baseItem.value.valueMax * Plugin.LeiHengPrice.Value;
        item.value = value;

        // These are runtime-created assets with no scene, and they must outlive scene loads just
        // as the registered prefab refers to them.
        UnityEngine.Object.DontDestroyOnLoad(item);
        UnityEngine.Object.DontDestroyOnLoad(value);

        prefab.GetComponent<ItemAttributes>().item = item;
        var melee = prefab.GetComponent<ItemMelee>();
        // The mesh transforms already carry Turn, so the melee's own turning, rotation and
        // orientation offset are cleared so they don't rotate it again.
        if (melee) { melee.turnWeapon = false; melee.customRotation = Quaternion.identity; melee.orientationOffset = Vector3.zero; }
        prefab.AddComponent<LeiHengSword>();
        // A null return is treated as a failed registration and turned into an exception.
        if (REPOLib.Modules.Items.RegisterItem(prefab.GetComponent<ItemAttributes>()) == null)
            throw new Exception("REPOLib refused to register it (see REPOLib errors above).");
        Plugin.Log.LogInfo($"{DisplayName}: {value.valueMin:0}-{value.valueMax:0} (the sword's x{Plugin.LeiHengPrice.Value}).");
    }

    /// <summary>Puts the metal and smoothness maps on whichever properties the shader has.</summary>
    private static void Metal(Material mat)
    {
        // Both textures are loaded up front even if the shader takes neither.
        Texture2D metalMap = Assets.LoadTexture("leiheng_metal"), smooth = Assets.LoadTexture("leiheng_smooth");
        // Each block runs only when the shader exposes that property, so one material can match
        // more than one block.
        if (mat.HasProperty("_MetallicTexture"))
        {
            mat.SetTexture("_MetallicTexture", metalMap);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 1f);
        }
        if (mat.HasProperty("_SmoothnessTexture"))
        {
            mat.SetTexture("_SmoothnessTexture", smooth);
            foreach (string prop in new[] { "_Smoothness", "_Glossiness" }) if (mat.HasProperty(prop)) mat.SetFloat(prop, 1f);
        }
        if (mat.HasProperty("_MetallicGlossMap"))                       // Built-in Standard: R = metallic, A = smoothness
        {
            mat.SetTexture("_MetallicGlossMap", metalMap);
            mat.EnableKeyword("_METALLICGLOSSMAP");
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 1f);
            // A scale of 1 leaves the map's smoothness unscaled.
            if (mat.HasProperty("_GlossMapScale")) mat.SetFloat("_GlossMapScale", 1f);   // use the map's smoothness as it is
        }
        // Reports which metal slot took effect, or that none did.
        Plugin.Log.LogDebug($"Tanglecleaver: shader {mat.shader.name}; metal map on " +
            (mat.HasProperty("_MetallicTexture") ? "_MetallicTexture" : mat.HasProperty("_MetallicGlossMap") ? "_MetallicGlossMap" : "nothing (no metal property)"));
    }

    /// <summary>Physics, damage and ignite checks run on the master client (or in singleplayer).</summary>
    private static bool IsHost => SemiFunc.IsMasterClientOrSingleplayer();

    /// <summary>
    /// Built once on first use and cached for every copy, so the key shown is the binding at that
    /// time.
    /// </summary>
    private static string Hint => hint ??= $"Tanglecleaver - Ignite <color=#FFFFFF>[{SemiFunc.InputDisplayReplaceTags("[interact]", "<u><b>", "</b></u>")}]</color>";

    private void Start()
    {
        grab = GetComponent<PhysGrabObject>();
        melee = GetComponent<ItemMelee>();
        view = GetComponent<PhotonView>();
        rb = GetComponent<Rigidbody>();
        // true also collects hurt colliders on inactive children, so they get boosted and restored
        // too.
        hurts = GetComponentsInChildren<HurtCollider>(true);
        baseDamage = new int[hurts.Length];
        for (int i = 0; i < hurts.Length; i++) baseDamage[i] = hurts[i].enemyDamage;
    }

    /// <summary>Ends the raised damage, shows the ignite prompt while held, and reads the ignite key.</summary>
    private void Update()
    {
        // Ticks every frame on every copy, held or not.
        Tell.Tick();
        // Host only; a damageUntil of 0 means no window is open, and resetting it first makes the
        // restore run once.
        if (IsHost && damageUntil > 0f && Time.time > damageUntil) { damageUntil = 0f; SetDamage(false); }
        if (!grab || !grab.grabbedLocal) return;
        // Shows the prompt only when Tell.ShowingNow is null, so the prompt gives way to it.
        if (ItemInfoUI.instance && Tell.ShowingNow == null) ItemInfoUI.instance.ItemInfoText(null, Hint);
        if (!SemiFunc.InputDown(InputKey.Interact)) return;
        // Ignite works only in a level, the shop or the arena.
        if (!(SemiFunc.RunIsLevel() || SemiFunc.RunIsShop() || SemiFunc.RunIsArena())) return;
        // The local cooldown is set by IgniteRPC on every client; the 0.25 s debounce stops repeat
        // requests before that RPC has arrived.
        if (Time.time < cooldownUntil || Time.time < pressedAt + 0.25f) return;
        pressedAt = Time.time;
        // Non-hosts ask the master, and the master also checks its own cooldown in AskRPC.
        if (SemiFunc.IsMultiplayer() && view) view.RPC(nameof(AskRPC), RpcTarget.MasterClient);
        else AskRPC();
    }

    /// <summary>Host: run the ignition on everyone.</summary>
    [PunRPC]
    public void AskRPC()
    {
        // The host's cooldown check is the one that counts, so a client with a stale cooldown
        // still can't ignite twice.
        if (!IsHost || Time.time < cooldownUntil) return;
        if (SemiFunc.IsMultiplayer() && view) view.RPC(nameof(IgniteRPC), RpcTarget.All);
        else IgniteRPC();
    }

    /// <summary>
    /// Runs on every client. Effects happen everywhere, while damage, push, loosening and the swing
    /// are set only on the host.
    /// </summary>
    [PunRPC]
    public void IgniteRPC(PhotonMessageInfo info = default)
    {
        // A direct call passes the default info, whose Sender is null, so the check is skipped; a
        // networked call must come from the master.
        if (info.Sender != null && !SemiFunc.MasterOnlyRPC(info)) return;
        // The cooldown never falls below 0.3 s, whatever the config says.
        cooldownUntil = Time.time + Mathf.Max(0.3f, Plugin.LeiHengCooldown.Value);
        Assets.Play(Assets.LoadSound(IgniteSound), transform, Plugin.LeiHengVolume.Value, 25f);
        var shake = GameDirector.instance ? GameDirector.instance.CameraImpact : null;
        if (shake) shake.ShakeDistance(3f, 2f, 10f, transform.position, 0.25f);
        foreach (Vector3 chamber in ChamberTops)
            Shot.Fire(transform, ToItem(chamber), Turn * Vector3.up);
        if (!IsHost) return;
        pushSteps = PushSteps;
        // The damage window is the same 0.6 s passed to ForceSwing below.
        damageUntil = Time.time + 0.6f;
        // The loose window lasts at least 0.1 s.
        looseUntil = Time.time + Mathf.Max(0.1f, Plugin.LeiHengLoose.Value);
        SetDamage(true);
        if (melee) melee.ForceSwing(0.6f);
        Plugin.Log.LogDebug($"[Tanglecleaver] ignite: push {Plugin.LeiHengPush.Value} by the host, damage {Plugin.LeiHengDamage.Value}, " +
            $"swinging={(melee ? melee.IsSwinging().ToString() : "no melee")}, held={(grab && grab.grabbed)}");
    }

    /// <summary>Loosens the grip's hold while the ignite lasts and pushes the blade down at every
    /// chamber for a few steps after it.</summary>
    private void FixedUpdate()
    {
        if (melee)
        {
            // loose is true while the window is open; usesForceRotation is switched off for
            // that time.
            bool loose = looseUntil > 0f && Time.time < looseUntil;
            melee.usesForceRotation = !loose;
            // The weak torque override is applied again on every physics step while the window is
            // open.
            if (loose && grab) grab.OverrideTorqueStrength(0.02f, 0.1f);
            // Runs once when the window closes; clearing looseUntil stops the log from repeating.
            if (!loose && looseUntil > 0f)
            {
                looseUntil = 0f;
                Plugin.Log.LogDebug("[Tanglecleaver] hold restored");
            }
        }
        // Nothing is pushed while the rigidbody is kinematic; any remaining steps are kept for
        // later.
        if (pushSteps <= 0 || !rb || rb.isKinematic) return;
        pushSteps--;
        // A push value of 0 or less gives zero force, so only the effects play.
        float total = rb.mass * Mathf.Max(0f, Plugin.LeiHengPush.Value);   // 0 = shot only
        var down = transform.TransformDirection(Turn * Vector3.down);
        // The total is spread over six chambers and three steps. With mass 2 and push 9, total =
        // 18 and each = 1, and the 18 impulses together add 18, which is mass times push.
        float each = total / (ChamberTops.Length * PushSteps);
        foreach (Vector3 chamber in ChamberTops)
            rb.AddForceAtPosition(down * each, transform.TransformPoint(ToItem(chamber)), ForceMode.Impulse);
        if (pushSteps == 0)
            Plugin.Log.LogDebug($"[Tanglecleaver] push done: spin {rb.angularVelocity.magnitude:0.0} rad/s, speed {rb.linearVelocity.magnitude:0.0} m/s");
    }

    private void SetDamage(bool slash)
    {
        for (int i = 0; i < hurts.Length; i++)
            if (hurts[i]) hurts[i].enemyDamage = slash ? Mathf.Max(baseDamage[i], Plugin.LeiHengDamage.Value) : baseDamage[i];
    }

    /// <summary>One chamber's shot: a flash, sparks, smoke and a short light.</summary>
    private static class Shot
    {
        /// <summary>
        /// Created on the first Fire and then shared by every shot from every sword.
        /// </summary>
        private static Material flash, spark, smoke;

        internal static void Fire(Transform sword, Vector3 local, Vector3 upLocal)
        {
            var movable = new GameObject("Lei Heng Shot");
            // The shot object is not parented to the sword, so its effects stay where they were
            // fired while the sword moves.
            movable.transform.SetPositionAndRotation(sword.TransformPoint(local), Quaternion.LookRotation(sword.TransformDirection(upLocal)));
            if (!flash) { flash = Fx.Mat("leiheng_flash"); spark = Fx.Mat("leiheng_spark"); smoke = Smoke(); }
            Burst(movable.transform, "Flash", flash, 1, 0.07f, new Vector2(0.12f, 0.2f), 0f, 0f, 0f, ParticleSystemRenderMode.Billboard, Color.white);
            Burst(movable.transform, "Sparks", spark, 14, 0.35f, new Vector2(0.012f, 0.02f), 5f, 10f, 22f, ParticleSystemRenderMode.Stretch, new Color(1f, 0.8f, 0.45f), gravity: 1.2f);
            Burst(movable.transform, "Smoke", smoke, 5, 1.4f, new Vector2(0.06f, 0.12f), 0.4f, 1.2f, 15f, ParticleSystemRenderMode.Billboard, new Color(0.75f, 0.72f, 0.7f, 0.7f), 3f, -0.05f);
            var light = movable.AddComponent<Light>();
            light.type = LightType.Point; light.color = new Color(1f, 0.65f, 0.3f); light.range = 2.5f;
            light.intensity = 3f; light.shadows = LightShadows.None;
            movable.AddComponent<Fade>().light = light;
            // 1.8 s outlasts the longest particle, the smoke at 1.4 s, so every burst finishes
            // before the object goes.
            UnityEngine.Object.Destroy(movable, 1.8f);
        }

        private static void Burst(Transform parent, string name, Material mat, int count, float life, Vector2 size, float speedMin, float speedMax, float cone, ParticleSystemRenderMode mode, Color colour, float grow = 1f, float gravity = 0f)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            // A newly added system may already be playing, and Unity won't set duration on a
            // playing system, so it is stopped and cleared first.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.duration = 0.1f; main.loop = false; main.playOnAwake = false;  // one tick of emission, then done
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.7f, life);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speedMin, speedMax);
            main.startSize = new ParticleSystem.MinMaxCurve(size.x, size.y);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = colour;
            main.gravityModifier = gravity;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Capped at the burst size, so each system holds exactly one burst of particles.
            main.maxParticles = count;
            var emission = ps.emission;
            // No continuous emission: a single burst of count particles at time 0.
            emission.rateOverTime = 0f; emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });
            var shape = ps.shape;
            // A cone of 0 turns the shape off, so the flash comes from one point.
            shape.enabled = cone > 0f; shape.shapeType = ParticleSystemShapeType.Cone; shape.angle = cone; shape.radius = 0.004f;
            var color = ps.colorOverLifetime;              // fades out over its life
            color.enabled = true;
            var fade = new Gradient();
            fade.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.6f, 0.4f), new GradientAlphaKey(0f, 1f) });
            color.color = fade;
            // Only the smoke passes a grow value, so only it gets a size curve from 1x to 3x over
            // its life.
            if (grow != 1f) { var growth = ps.sizeOverLifetime; growth.enabled = true; growth.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, grow)); }
            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = mat; renderer.renderMode = mode;
            // Stretched sparks lengthen with their speed.
            if (mode == ParticleSystemRenderMode.Stretch) { renderer.velocityScale = 0.03f; renderer.lengthScale = 2f; }
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
            ps.Play();
        }

        /// <summary>An alpha-blended particle material for the smoke.</summary>
        private static Material Smoke()
        {
            // Tries each shader in order and takes the first one found.
            var mat = new Material(Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Sprites/Default"));
            mat.name = "Lei Heng Smoke";
            mat.mainTexture = Assets.LoadTexture("leiheng_smoke");
            // The blend settings are written only when the shader has a _Mode property; other
            // shaders keep their defaults.
            if (mat.HasProperty("_Mode")) { mat.SetFloat("_Mode", 2); mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha); mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha); mat.SetFloat("_ZWrite", 0); mat.EnableKeyword("_ALPHABLEND_ON"); mat.SetOverrideTag("RenderType", "Transparent"); }
            mat.renderQueue = 3000;   // transparent queue
            return mat;
        }

        private class Fade : MonoBehaviour
        {
            internal Light light;
            private float t;
            /// <summary>
            /// Intensity drops linearly from 3 to 0 over 0.12 s: at t = 0.06 it is 1.5, and it
            /// stays at 0 after that until the object is destroyed.
            /// </summary>
            private void Update() { t += Time.deltaTime; if (light) light.intensity = Mathf.Max(0f, 3f * (1f - t / 0.12f)); }
        }
    }
}
