/*
 * Builds a sealed sword from the game's melee sword when the mod loads, and registers it with
 * REPOLib. Its model is fifteen separate pieces, and four forms decide which pieces show and what
 * each one wears. The sword's battery handling is replaced by a patch on the host: when the charge
 * is empty, TryUnbox refills it and moves the sword one form up. Send records the new form under
 * the item's instance name and broadcasts it, and Apply then swaps the pieces, resizes the
 * colliders, scales the damage and launches the pieces that came off. BuildAndRegister must run
 * before any copy exists, because every instance reads the static materials, offset and bounds it
 * fills.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LimbusCompanyItems;

// The Hod Lævateinn melee weapon.

[DefaultExecutionOrder(200)]
internal class Laevateinn : MonoBehaviour
{
    internal const string PrefabName = "Item Laevateinn";
    internal const string DisplayName = "Lævateinn";
    private static Vector3 meshOffset; // moves a mesh onto the item pivot
    /// <summary>
    /// Built once and shared by every copy; each instance copies only hot, so it can change its
    /// glow on its own.
    /// </summary>
    private static Material dark, sheet, hot, gold;
    private enum M { None, Dark, Sheet, Hot, Gold }
    /// <summary>
    /// Key in StatsManager's dictionaryOfDictionaries; the inner map goes from item instance name
    /// to form.
    /// </summary>
    private const string FormsKept = "limbusLaevForm";
    /// <summary>
    /// Made on first use by HotMine and destroyed in OnDestroy.
    /// </summary>
    private Material hotMine;
    /// <summary>
    /// Uniform scale for every piece mesh, also used by ToItem and by the hurt collider width in
    /// Shape.
    /// </summary>
    private const float Size = 1.2f;
    /// <summary>
    /// The first Shape call records the hurt collider's original transform, on the prefab during
    /// build, so later calls scale from it instead of compounding.
    /// </summary>
    private static bool baseHurtSaved;
    private static Vector3 baseHurtScale, baseHurtPos;
    /// <summary>
    /// 0 is fully sealed and 3 is the bare blade; it indexes the States rows, Glow, LightPower,
    /// formBounds and LaevDamage.
    /// </summary>
    private int form;
    private PhotonView view;
    private ItemBattery battery;
    private ItemAttributes attributes;
    private PhysGrabObject grab;
    private Light glow;
    private HurtCollider[] hurts;
    /// <summary>
    /// Read in Init before any Apply, so every form multiplies the sword's original damage.
    /// </summary>
    private int[] baseDamage, basePlayerDamage;
    private readonly Dictionary<string, Transform> parts = new Dictionary<string, Transform>();
    /// <summary>
    /// Host only; set once the saved form has been checked, so the restore happens a single time.
    /// </summary>
    private bool sent;
    /// <summary>
    /// Random offset that keeps each sword's flicker out of step with the others.
    /// </summary>
    private float seed;
    /// <summary>
    /// Init runs from both Start and LaevFormRPC, and an RPC can arrive first.
    /// </summary>
    private bool inited;

    // the pieces of the model; per form the material each one shows, None hides it
    private static readonly string[] PartNames = { "Hilt", "Blade", "Chains",
        "Case_TopBlock", "Case_TopPlate", "Case_Collar", "Case_EndCap",
        "Case_Lower_1", "Case_Lower_2", "Case_Lower_3", "Case_Lower_4",
        "Core_FrontPlate", "Core_GlowTop", "Core_Lower", "Core_EndCap" };
    /// <summary>
    /// Four entries per piece, one per form. Case_TopBlock, for example, is dark when sealed, hot
    /// in form 1 and gone from form 2 on; at form 3 only the Hilt and Blade remain.
    /// </summary>
    private static readonly Dictionary<string, M[]> States = new Dictionary<string, M[]> {
        ["Hilt"]            = new[] { M.Dark,  M.Dark,  M.Dark,  M.Dark  },
        ["Blade"]           = new[] { M.None,  M.None,  M.None,  M.Hot   },
        ["Chains"]          = new[] { M.Gold,  M.None,  M.None,  M.None  },
        ["Case_TopBlock"]   = new[] { M.Dark,  M.Hot,   M.None,  M.None  },
        ["Case_TopPlate"]   = new[] { M.Dark,  M.Hot,   M.None,  M.None  },
        ["Case_Collar"]     = new[] { M.Dark,  M.Sheet, M.None,  M.None  },
        ["Case_EndCap"]     = new[] { M.Dark,  M.Sheet, M.None,  M.None  },
        ["Case_Lower_1"]    = new[] { M.Dark,  M.Sheet, M.None,  M.None  },
        ["Case_Lower_2"]    = new[] { M.Dark,  M.Sheet, M.None,  M.None  },
        ["Case_Lower_3"]    = new[] { M.Dark,  M.Sheet, M.None,  M.None  },
        ["Case_Lower_4"]    = new[] { M.Dark,  M.Sheet, M.None,  M.None  },
        ["Core_FrontPlate"] = new[] { M.None,  M.None,  M.Sheet, M.None  },
        ["Core_GlowTop"]    = new[] { M.None,  M.None,  M.Hot,   M.None  },
        ["Core_Lower"]      = new[] { M.None,  M.None,  M.Sheet, M.None  },
        ["Core_EndCap"]     = new[] { M.None,  M.None,  M.Sheet, M.None  },
    };
    /// <summary>
    /// Form 0 gets zero, so a fully sealed sword neither lights up nor glows.
    /// </summary>
    private static readonly float[] Glow = { 0f, 1.0f, 1.6f, 2.6f }; // emission per form
    private static readonly float[] LightPower = { 0f, 1.2f, 2.2f, 3.6f };

    // Mesh axes (+Z up) turned to item axes (+Y up).
    private static readonly Quaternion Turn = Quaternion.Euler(0, 180, 0) * Quaternion.LookRotation(Vector3.up, Vector3.forward);
    /// <summary>
    /// Filled in BuildAndRegister; the light, equip cube, icon, colliders and the origin of flying
    /// pieces all read it.
    /// </summary>
    private static readonly Bounds[] formBounds = new Bounds[4]; // per form: the bounds of the shown pieces, chains left out

    internal static void BuildAndRegister()
    {
        // based on the game's sword
        var baseItem = Resources.Load<GameObject>("Items/Item Melee Sword");
        // A missing base item stops the build with an exception.
        if (!baseItem) throw new System.Exception("Base item \"Items/Item Melee Sword\" not found. The game may have been updated.");
        var baseAttr = baseItem.GetComponent<ItemAttributes>();
        var baseData = baseAttr ? baseAttr.item : null;
        if (!baseData) throw new System.Exception("\"Items/Item Melee Sword\" has no Item asset.");

        var obj = Instantiate(baseItem, Loot.Holder(PrefabName).transform);
        obj.name = PrefabName;

        var healthyMesh = obj.transform.Find("Mesh Healthy");
        var brokenMesh = obj.transform.Find("Mesh Broken");
        // origMat is null when the sword has no healthy mesh, and it is passed on to MakeMaterial
        // as it is.
        var origMat = healthyMesh ? healthyMesh.GetComponent<MeshRenderer>().sharedMaterial : null;

        dark = Metal(Assets.MakeMaterial(origMat, "Lævateinn sealed", Assets.LoadTexture("laev_dark_albedo"), 0.55f), 0.3f);
        sheet = Metal(Assets.MakeMaterial(origMat, "Lævateinn metal", Assets.LoadTexture("laev_sheet_albedo"), 0.55f), 0.3f);
        hot = Assets.MakeMaterial(origMat, "Lævateinn hot", Assets.LoadTexture("laev_sheet_albedo"), 0.5f);
        var glowTex = Assets.LoadTexture("laev_emit_albedo");
        // The texture is set under whichever emission property name the shader has.
        if (hot.HasProperty("_EmissionTexture")) hot.SetTexture("_EmissionTexture", glowTex);
        if (hot.HasProperty("_EmissionMap")) hot.SetTexture("_EmissionMap", glowTex);
        hot.EnableKeyword("_EMISSION");
        gold = Metal(Assets.MakeMaterial(origMat, "Lævateinn chains", Assets.LoadPalette("laev_chains_albedo"), 0.7f), 0.35f);

        // same world spot the game's weapons are gripped at, the model hangs on this one
        var grabTarget = obj.transform.Find("Force Grab Point");
        var hilt = Assets.LoadMesh("laev_hilt");
        // The grab point minus the turned, scaled hilt center, so the hilt center lands on the
        // grip. If the hilt center comes out at (0, 0.1, 0) and the grab point is at (0, -0.41,
        // 0), the offset is (0, -0.51, 0). Without a grab point, the same value is used as the
        // grab point.
        meshOffset = (grabTarget ? grabTarget.localPosition : new Vector3(0f, -0.41f, 0f))
                   - Turn * (hilt.bounds.center * Size);

        var partParent = new GameObject("Laevateinn Parts").transform;
        partParent.SetParent(obj.transform, false);
        var pieceBounds = new Dictionary<string, Bounds>(); // each mesh, in the shared space everything else uses
        // Every piece gets the same position, rotation and scale, so meshes modelled in one shared
        // space stay lined up.
        foreach (var p in PartNames)
        {
            var go = new GameObject(p);
            go.transform.SetParent(partParent, false);
            go.transform.localPosition = meshOffset;
            go.transform.localRotation = Turn;
            go.transform.localScale = Vector3.one * Size;
            var mesh = Assets.LoadMesh("laev_" + p.ToLowerInvariant());
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = Mat(States[p][0]);
            var on = States[p][0] != M.None;
            go.SetActive(on);
            // The mesh box is carried over through its eight corners, because a turned box is no
            // longer axis aligned. The bits of i pick each corner's sign: i = 5 gives (+, -, +).
            var m = mesh.bounds; var corners = new Bounds(ToItem(m.center), Vector3.zero);
            for (int i=0;i<8;i++) corners.Encapsulate(ToItem(m.center + Vector3.Scale(m.extents,
                new Vector3((i&1)==0?-1:1,(i&2)==0?-1:1,(i&4)==0?-1:1))));
            pieceBounds[p] = corners;
        }
        for (int f = 0; f < 4; f++)
        {
            bool first = true; Bounds box = default;
            // Unites the pieces shown in form f, leaving out the chains. The Hilt shows in every
            // form, so no box stays empty.
            foreach (var p in PartNames) if (States[p][f] != M.None && p != "Chains") { if (first) { box = pieceBounds[p]; first = false; } else box.Encapsulate(pieceBounds[p]); }
            formBounds[f] = box;
        }

        // mesh that comes with the item, not used here
        foreach (var t in new[] { healthyMesh, brokenMesh }) if (t)
            foreach (var r in t.GetComponentsInChildren<Renderer>(true)) r.enabled = false;

        var lamp = new GameObject("Laevateinn Light").AddComponent<Light>();
        lamp.transform.SetParent(obj.transform, false);
        // Sits at the center of the bare-blade form; it starts at zero intensity, and Update sets
        // its brightness.
        lamp.transform.localPosition = formBounds[3].center;
        lamp.type = LightType.Point; lamp.color = new Color(1f, 0.45f, 0.12f);
        lamp.range = 3.5f;
        lamp.intensity = 0f;
        lamp.shadows = LightShadows.None;

        // Running Shape on the prefab also records the original hurt collider transform before any
        // copy exists.
        Shape(obj.transform, 0);

        // fit the equip cube to the sealed form
        var cube = obj.transform.Find("ItemEquipCube");
        // Fitted to form 0 only; Shape never moves it later.
        if (cube) { cube.localPosition = formBounds[0].center;
            cube.localScale = new Vector3(formBounds[0].size.x * 0.8f, formBounds[0].size.y, 0.06f); }

        Loot.FrameIcon(obj, formBounds[0], 0f, 1.15f);

        var item = Object.Instantiate(baseData);
        item.name = PrefabName;
        item.itemName = DisplayName;
        item.itemNameLocalized = null;
        item.description = "A sword of overwhelming heat, boxed in seals. Use up a charge and a seal comes off.";
        item.maxAmountInShop = 1; // one per shop
        if (!Plugin.LaevEnabled.Value) item.maxAmountInShop = 0;

        // The value asset is copied so the price multiplier leaves the sword's own value alone. A
        // min of 1000 at a price setting of 2 gives 2000.
        var value = Object.Instantiate(baseData.value);
        value.name = "Value - Lævateinn";
        value.valueMin = baseData.value.valueMin * Plugin.LaevPrice.Value;
        value.valueMax = baseData.value.valueMax * Plugin.LaevPrice.Value;
        item.value = value;

        Object.DontDestroyOnLoad(item);
        Object.DontDestroyOnLoad(value);
        obj.GetComponent<ItemAttributes>().item = item;

        var melee = obj.GetComponent<ItemMelee>(); // held pointing up, not turned
        if (melee) { melee.turnWeapon = false; melee.customRotation = Quaternion.identity; melee.orientationOffset = Vector3.zero; }

        // The component is added to the prefab itself, so every spawned copy runs Init through
        // Start.
        obj.AddComponent<Laevateinn>();

        // REPOLib's null return is treated as failure.
        if (Items.RegisterItem(obj.GetComponent<ItemAttributes>()) == null)
            throw new System.Exception("REPOLib refused to register it (see REPOLib errors above).");
        Plugin.Log.LogInfo($"{DisplayName}: {value.valueMin:0}-{value.valueMax:0} (the sword's x{Plugin.LaevPrice.Value}); " +
            $"damage per form x{Plugin.LaevDamage[0].Value}/x{Plugin.LaevDamage[1].Value}/x{Plugin.LaevDamage[2].Value}/x{Plugin.LaevDamage[3].Value} of the sword's.");
    }

    private static Material Metal(Material m, float metal)
    {
        // Shaders without _Metallic leave the material as it is; the same material is returned for
        // chaining.
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metal);
        return m;
    }

    /// <summary>
    /// None maps to null; Apply never assigns a material for None.
    /// </summary>
    private static Material Mat(M m) => m switch { M.Gold => gold, M.Hot => hot, M.Sheet => sheet, M.Dark => dark, _ => null };

    // fits the colliders and swing point to a form
    private static void Shape(Transform root, int f)
    {
        var b = formBounds[f];
        var sb = root.Find("Semi Box Collider");
        if (sb) { sb.localPosition = b.center; sb.localScale = new Vector3(b.size.x * 0.8f, b.size.y, Mathf.Max(0.05f, b.size.z * 0.8f)); }
        var scale = b.max.y / 0.63f;
        var hc = root.Find("Hurt Collider Rotation/Hurt Collider");
        if (hc) { if (!baseHurtSaved) { baseHurtScale = hc.localScale; baseHurtPos = hc.localPosition; baseHurtSaved = true; }
            hc.localScale = Vector3.Scale(baseHurtScale, new Vector3(Size, scale, Size));
            hc.localPosition = Vector3.Scale(baseHurtPos, new Vector3(1, scale, 1)); }
        var sp = root.Find("Swing Point"); if (sp) sp.localPosition = new Vector3(0, b.max.y * 0.85f, 0);
    }

    /// <summary>
    /// Applies the same scale, turn and offset each piece transform uses, so the bounds match where
    /// the pieces are drawn.
    /// </summary>
    private static Vector3 ToItem(Vector3 m) => Turn * (m * Size) + meshOffset;

    /// <summary>
    /// Returns null when there is no StatsManager; otherwise it creates the inner map on first use.
    /// Only Send writes to it.
    /// </summary>
    private static Dictionary<string, int> SavedForm()
    {
        var stats = StatsManager.instance;
        if (!stats) return null;
        if (!stats.dictionaryOfDictionaries.ContainsKey(FormsKept))
            stats.dictionaryOfDictionaries.Add(FormsKept, new Dictionary<string, int>());
        return stats.dictionaryOfDictionaries[FormsKept];
    }

    private static bool IsHost => SemiFunc.IsMasterClientOrSingleplayer();

    private void Start() => Init();

    /// <summary>
    /// Damages are recorded before Apply scales them, the pieces are mapped by child name, and form
    /// 0 is applied without a burst.
    /// </summary>
    private void Init()
    {
        if (inited) return;
        inited = true;
        view = GetComponent<PhotonView>();
        battery = GetComponent<ItemBattery>();
        attributes = GetComponent<ItemAttributes>();
        grab = GetComponent<PhysGrabObject>();
        var lightT = transform.Find("Laevateinn Light");
        glow = lightT ? lightT.GetComponent<Light>() : null;
        hurts = GetComponentsInChildren<HurtCollider>(true);
        baseDamage = new int[hurts.Length];
        basePlayerDamage = new int[hurts.Length];
        for (int i = 0; i < hurts.Length; i++) { baseDamage[i] = hurts[i].enemyDamage; basePlayerDamage[i] = hurts[i].playerDamage; }
        foreach (Transform t in transform.Find("Laevateinn Parts")) parts[t.name] = t;
        seed = Random.value * 100f;
        Apply(0, false);
    }

    private void OnDestroy()
    {
        if (hotMine) Object.Destroy(hotMine);
    }

    // this item's own copy of the hot material, so its glow can change alone
    private Material HotMine()
    {
        // Stays null if hot was never built.
        if (!hotMine) hotMine = hot ? new Material(hot) : null;
        return hotMine;
    }

    private void Update()
    {
        // Waits until the item has an instance name and the level is generated, then checks once.
        // A different saved form is sent without a burst, so nothing flies and no sound plays.
        if (IsHost && !sent && attributes && !string.IsNullOrEmpty(attributes.instanceName) && LevelGenerator.Instance && LevelGenerator.Instance.Generated)
        {
            sent = true;
            var saved = SavedForm();
            if (saved != null && saved.TryGetValue(attributes.instanceName, out var f) && f != form) Send(f, false);
        }
        if (glow)
        {
            // Roughly 0.8 to 1.05. At form 2 the light gets 2.2 times LaevLight times that value.
            var flicker = 0.85f + 0.15f * Mathf.PerlinNoise(seed, Time.time * 7f) + 0.05f * Mathf.Sin(Time.time * 31f + seed);
            glow.intensity = LightPower[form] * Plugin.LaevLight.Value * flicker;
            // hotMine exists only once Apply has shown a Hot piece, which first happens at form 1.
            if (form > 0 && hotMine && hotMine.HasProperty("_EmissionColor"))
                hotMine.SetColor("_EmissionColor", Color.white * Glow[form] * Plugin.LaevGlow.Value * (0.9f + 0.1f * flicker));
        }
    }

    /// <summary>
    /// Host only. It returns false at form 3, which leaves the game's own empty-battery handling to
    /// run.
    /// </summary>
    internal bool TryUnbox()
    {
        if (!IsHost || form >= 3) return false;
        if (battery) battery.SetBatteryLife(100);
        Send(form + 1, true);
        return true;
    }

    private void Send(int f, bool burst)
    {
        var saved = SavedForm();
        // The form is recorded before the broadcast, so a later restore finds the newest value.
        if (saved != null && attributes && !string.IsNullOrEmpty(attributes.instanceName)) saved[attributes.instanceName] = f;
        if (SemiFunc.IsMultiplayer() && view) view.RPC("LaevFormRPC", RpcTarget.All, f, burst);
        else LaevFormRPC(f, burst, default);
    }

    [PunRPC]
    public void LaevFormRPC(int f, bool burst, PhotonMessageInfo info = default)
    {
        // Local calls carry no sender; networked calls are accepted only when they come from the
        // master client.
        if (info.Sender != null && !SemiFunc.MasterOnlyRPC(info)) return;
        Init();
        // Forms outside 0 to 3 are ignored, since they would index past the tables.
        if (f < 0 || f > 3) return;
        Apply(f, burst);
    }

    private void Apply(int f, bool burst)
    {
        // The old form decides which pieces fly: those shown before and hidden now. Going from 0
        // to 1, the Chains go from Gold to None and fly off, while the case pieces only change
        // material.
        var before = form;
        form = f;
        foreach (var kv in parts)
        {
            var m = States[kv.Key][f];
            if (burst && m == M.None && States[kv.Key][before] != M.None && kv.Value.gameObject.activeSelf) Fly(kv.Value);
            kv.Value.gameObject.SetActive(m != M.None);
            if (m != M.None) kv.Value.GetComponent<MeshRenderer>().sharedMaterial = m == M.Hot ? HotMine() : Mat(m);
        }
        Shape(transform, f);
        for (int i = 0; i < hurts.Length; i++) if (hurts[i])
        {
            // Always multiplies the recorded base, so repeated Applies never compound. A base of
            // 50 with a multiplier of 1.5 gives 75.
            hurts[i].enemyDamage = Mathf.RoundToInt(baseDamage[i] * Plugin.LaevDamage[f].Value);
            hurts[i].playerDamage = Mathf.RoundToInt(basePlayerDamage[i] * Plugin.LaevDamage[f].Value);
        }
        // Plays laev_unseal1 to laev_unseal3 only on an upward burst.
        if (burst && f > before && f >= 1) Assets.Play(Assets.LoadSound("laev_unseal" + f), transform, 1f, 25f);
        if (burst)
        {
            var shake = GameDirector.instance ? GameDirector.instance.CameraImpact : null;
            if (shake) shake.ShakeDistance(4f, 2f, 10f, transform.position, 0.3f);
            Plugin.Log.LogDebug($"[Laevateinn] unboxed to form {f + 1}");
        }
    }

    // a piece that comes off flies away as a loose body that hurts enemies
    private void Fly(Transform part)
    {
        var piece = new GameObject("Laevateinn Piece " + part.name);
        piece.SetActive(false);
        piece.transform.SetPositionAndRotation(part.position, part.rotation);
        piece.transform.localScale = part.lossyScale;
        var filter = part.GetComponent<MeshFilter>();
        piece.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
        piece.AddComponent<MeshRenderer>().sharedMaterial = part.GetComponent<MeshRenderer>().sharedMaterial;
        var bounds = filter.sharedMesh.bounds;
        var col = piece.AddComponent<BoxCollider>();
        col.center = bounds.center;
        col.size = Vector3.Max(bounds.size, Vector3.one * 0.02f);
        var rb = piece.AddComponent<Rigidbody>();
        rb.mass = 0.6f;
        rb.interpolation = RigidbodyInterpolation.Interpolate;
        rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;

        var hurtGo = new GameObject("Hurt");
        hurtGo.transform.SetParent(piece.transform, false);
        var hurtBox = hurtGo.AddComponent<BoxCollider>();
        hurtBox.center = bounds.center;
        // Slightly larger than the solid box, so enemies are hit before the piece comes to rest
        // against them.
        hurtBox.size = Vector3.Max(bounds.size * 1.15f, Vector3.one * 0.06f);
        var hurt = hurtGo.AddComponent<HurtCollider>();
        hurt.playerLogic = true;
        hurt.playerKill = false;
        // Players take only knockback; enemies take LaevPieceDamage, at most once a second, for
        // 1.5 seconds.
        hurt.playerDamage = 0;
        hurt.playerDamageCooldown = 1f;
        hurt.playerHitForce = Plugin.LaevKnock.Value;
        hurt.playerTumbleForce = Plugin.LaevKnock.Value;
        hurt.playerTumbleTime = 0.5f;
        hurt.enemyLogic = true;
        hurt.enemyDamage = Plugin.LaevPieceDamage.Value;
        hurt.enemyKill = true;
        hurt.enemyStun = false;
        hurt.enemyDamageCooldown = 1f;
        hurt.enemyHitForce = Plugin.LaevKnock.Value * 0.5f;
        hurt.physLogic = false;
        hurt.hasTimer = true;
        hurt.timer = 1.5f;
        hurt.destroyOnTimerEnd = false;
        var holder = grab && grab.playerGrabbing.Count > 0 ? grab.playerGrabbing[0].playerAvatar : null;
        // The first grabber is ignored, so a piece doesn't strike its holder as it leaves the
        // sword; Unignore lifts this after 0.3 s.
        if (holder) hurt.ignorePlayers.Add(holder);
        piece.SetActive(true);

        var from = transform.TransformPoint(formBounds[0].center);
        var dir = piece.transform.TransformPoint(bounds.center) - from;
        // Aims outward from the sealed form's center, with an upward bias and random spread; a
        // piece sitting on the center picks a random direction.
        dir = (dir.sqrMagnitude < 0.0001f ? Random.onUnitSphere : dir.normalized) + Vector3.up * 0.6f + Random.insideUnitSphere * 0.4f;
        // Adds the sword's own velocity, so pieces keep up with a moving swing.
        rb.linearVelocity = (grab && grab.rb ? grab.rb.linearVelocity : Vector3.zero) + dir.normalized * Plugin.LaevFlySpeed.Value;
        rb.angularVelocity = Random.insideUnitSphere * 12f;
        if (holder) piece.AddComponent<Unignore>().Set(hurt, holder, 0.3f);
        piece.AddComponent<Fade>();
    }

    // an empty charge takes off a seal instead of the usual battery handling
    [HarmonyPatch(typeof(ItemMelee), "BatteryCheckLogic")]
    internal static class BatteryPatch
    {
        private static bool Prefix(ItemMelee __instance)
        {
            // Only the host may break a seal; clients keep the game's logic.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return true;
            var laev = __instance.GetComponent<Laevateinn>();
            if (!laev) return true;
            var battery = laev.battery;
            if (!battery || battery.batteryLife > 0f) return true;
            // The original is skipped only when a seal actually came off.
            return !laev.TryUnbox();
        }
    }

    // lets the holder be hit by the piece again after a short time
    private class Unignore : MonoBehaviour
    {
        private HurtCollider h;
        private PlayerAvatar p;
        private float at;

        /// <summary>
        /// t is in seconds from now.
        /// </summary>
        internal void Set(HurtCollider hc, PlayerAvatar pl, float t) { h = hc; p = pl; at = Time.time + t; }

        private void Update()
        {
            if (Time.time < at) return;
            if (h) h.ignorePlayers.Remove(p);
            // Removes only this component; the piece itself stays.
            Object.Destroy(this);
        }
    }

    // shrinks the piece away after a while
    private class Fade : MonoBehaviour
    {
        private float t;
        private Vector3 s;

        private void Start() => s = transform.localScale;

        private void Update()
        {
            t += Time.deltaTime;
            // Full size for 6 s, then it shrinks linearly over 0.8 s, so at t = 6.4 it is half
            // size.
            if (t > 6f) transform.localScale = s * Mathf.Max(0f, 1f - (t - 6f) / 0.8f);
            if (t > 6.8f) Object.Destroy(gameObject);
        }
    }
}
