/*
 * Builds a melee item at load time by cloning the game's whip prefab. The clone gets the sword's
 * melee and hurt-collider settings and a fluid child holding hidden meshes for nine solid forms.
 * While the game runs, the host rolls a form when the item is grabbed and broadcasts it, so every
 * client switches hitbox, blade collider, sounds, mass and damage together. BuildAndRegister must
 * run first: it fills the static meshOffset, formBounds, formSounds and copied melee settings that
 * SetForm reads on every instance. A thrust goes from the holder to the host, which broadcasts it;
 * only the host applies the push and the timed damage boost.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Photon.Pun;
using REPOLib.Modules;
namespace LimbusCompanyItems;
// REPO's whip, given the sword's melee settings and made into a gold tube. The tube is empty until it is grabbed.
// Then the fluid takes a random form, and that form's own mesh sets the hitbox, the reach and the weight. While
// holding a rapier, a stiletto or the lance, the interact key thrusts in the direction the player is looking. The
// whip form alone swings with the whip's own logic.
[DefaultExecutionOrder(200)]
internal class Caduceus : MonoBehaviour
{
    internal const string PrefabName = "Item Caduceus";
    internal const string DisplayName = "Caduceus";

    // The forms, the whip last; the solid forms are the ones before it.
    internal static readonly string[] Forms = { "Hatchet", "Stiletto", "BastardSword", "Rapier", "Hammer", "Greatsword", "Lance", "Scythe", "Spork", "Whip" };
    // Default multipliers for each solid form.
    internal static readonly float[,] Defaults = { { 0.9f, 0.7f, 0.9f }, { 0.5f, 0.4f, 0.4f }, { 1f, 1f, 1f }, { 0.7f, 0.6f, 0.5f }, { 1.3f, 1.6f, 2f }, { 1.6f, 1.8f, 1.4f }, { 1.1f, 1.5f, 1.2f }, { 1.2f, 1.3f, 1f }, { 0.3f, 0.3f, 0.3f } };
    /// <summary>
    /// Indices into Forms. Whip = 9 is also the number of solid forms, which is why loops run below
    /// Whip and why per-form data such as Defaults rows and formBounds entries is only read below
    /// it.
    /// </summary>
    private const int Whip = 9, Stiletto = 1, Rapier = 3, Lance = 6, Scythe = 7, Hammer = 4, Spork = 8;

    // Turns the meshes' own axes into the item's.
    static readonly Quaternion Turn = Quaternion.Euler(0f, 90f, 0f) * Quaternion.Euler(-90f, 0f, 0f);
    // Where the grip sits along the mesh's own axis, in model units.
    const float GripInModel = -0.105f;
    // Where the meshes sit on the item, and each solid form's bounds in the item's own space.
    static Vector3 meshOffset;
    /// <summary>
    /// Only the first Whip slots are filled by BuildAndRegister; the whip's slot keeps a default
    /// Bounds and is never read, since every reader stops below Whip.
    /// </summary>
    static readonly Bounds[] formBounds = new Bounds[Forms.Length];
    // Each form's four sounds: swing loop, swing, hit, dink, in that order.
    static readonly Sound[][] formSounds = new Sound[Forms.Length][];
    // REPO's own sword's and whip's melee settings, copied once.
    static Dictionary<FieldInfo, object> swordMelee, whipMelee;
    // REPO's sword's own hurt collider, kept so a changed form's hitbox can be built out of that same proportion.
    static Vector3 swordHurtLocal, swordHurtScale;
    /// <summary>
    /// One buffer reused by every Clear call on every instance; an overlap query sees at most its
    /// 32 slots.
    /// </summary>
    static readonly Collider[] overlaps = new Collider[32];

    PhysGrabObject grab;
    ItemMelee melee;
    ItemMeleeWhip whip;
    PhotonView view;
    Rigidbody rb;
    HurtCollider hurt;
    /// <summary>
    /// Found by name in Init; the fluid's Bud and Spike are the names BuildAndRegister gave them.
    /// </summary>
    Transform hurtT, blade, swingPoint, bud, spike;
    /// <summary>
    /// Only the solid forms get a piece; the whip form draws through the lash renderers instead.
    /// </summary>
    readonly Transform[] pieces = new Transform[Forms.Length];
    Renderer[] lash;
    // The hurt collider's numbers as REPO built them; each form's own are those times its slider's.
    int baseDamage, basePlayerDamage;
    float baseEnemyForce, baseEnemyTorque, basePhysForce, basePhysTorque, baseTumble;
    // The weights before any form's multiplier.
    float baseMass, baseMassOriginal;
    /// <summary>
    /// Set on the first Update that has a rigidbody; ApplyMass does nothing until then, so the base
    /// mass is read before any multiplier touches it.
    /// </summary>
    bool started;
    bool inited;
    // The current form, the piece shown, the last roll and the form waiting for room; how far the piece has
    // grown; grab and input timing.
    int form = -1, shown = -1, lastRoll = -1, pending = -1;
    float grow;
    bool wasHeld;
    /// <summary>
    /// Starts at -9 so that the first press already clears the 0.25 s gap.
    /// </summary>
    float heldSince, pressedAt = -9f;
    // The blade collider's full size for the current form.
    Vector3 bladeFullPos, bladeFullScale;
    float bladeBottom;
    /// <summary>
    /// cooldownUntil is set on every client by the thrust broadcast; thrustUntil only matters on
    /// the host, where it ends the boosted damage.
    /// </summary>
    float cooldownUntil, thrustUntil;
    /// <summary>
    /// Impulses still to apply in FixedUpdate; each thrust sets two.
    /// </summary>
    int pushSteps;
    Vector3 pushDir;

    // ---------- build ----------

    // The blade in its resting stub; full size waits until a form sets its length.
    static void Rest(Transform blade)
    {
        // A small box just below the mesh origin, so a form-less or whip item keeps only a token
        // blade collider.
        blade.localPosition = meshOffset + new Vector3(0, -0.03f, 0);
        blade.localScale = new Vector3(0.025f, 0.05f, 0.025f);
    }

    // The scythe's mesh is turned half around; every other mesh takes Turn.
    static Quaternion TurnFor(string mesh) => mesh == "rien_scythe" ? Quaternion.Euler(0f, 180f, 0f) * Turn : Turn;

    // One hidden mesh under the fluid, placed at meshOffset.
    static Transform Piece(Transform parent, string name, string mesh, Material mat)
    {
        GameObject p = new GameObject(name);
        p.transform.SetParent(parent, false);
        p.transform.localPosition = meshOffset;
        p.transform.localRotation = TurnFor(mesh);
        p.AddComponent<MeshFilter>().sharedMesh = Assets.LoadMesh(mesh);
        p.AddComponent<MeshRenderer>().sharedMaterial = mat;
        // Starts hidden; Animate shows it once its grow value passes 0.01.
        p.SetActive(false);
        return p.transform;
    }

    // Another item's sounds, with all their settings, played through our own sources.
    static Sound[] CopySounds(Sound[] from, Sound[] ours)
    {
        // Returns an array as long as from, so ours must be at least that long; both are four
        // entries here.
        if (from == null) return null;
        Sound[] a = new Sound[from.Length];
        for (int i = 0; i < from.Length; i++)
        {
            // A missing sound in the source falls back to this item's own sound at that slot.
            if (from[i] == null) { a[i] = ours[i]; continue; }
            Sound s = new Sound();
            foreach (FieldInfo f in typeof(Sound).GetFields(BindingFlags.Instance | BindingFlags.Public))
                if (f.Name != "Source" && f.Name != "LowPassIgnoreColliders" && f.Name != "onLoopComplete") f.SetValue(s, f.GetValue(from[i]));
            // Plays through this item's own AudioSource, or none if this item had no sound at that
            // slot.
            s.Source = ours[i] != null ? ours[i].Source : null;
            a[i] = s;
        }
        return a;
    }

    // Every public writable value-type setting on a component, to be copied onto another.
    static Dictionary<FieldInfo, object> Values(Component c)
    {
        Dictionary<FieldInfo, object> d = new Dictionary<FieldInfo, object>();
        foreach (FieldInfo f in c.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            if (f.FieldType.IsValueType && !f.IsInitOnly) d[f] = f.GetValue(c);
        return d;
    }
    static void Apply(Component c, Dictionary<FieldInfo, object> d)
    {
        foreach (KeyValuePair<FieldInfo, object> kv in d)
            if (kv.Key.Name != "currentState") kv.Key.SetValue(c, kv.Value);
    }

    // ---------- the game's own calls ----------

    bool Host { get { return SemiFunc.IsMasterClientOrSingleplayer(); } }
    /// <summary>
    /// Init is also called from CaduceusFormRPC, so a form message that lands before Start still
    /// finds its references; the inited flag makes the second call do nothing.
    /// </summary>
    void Start() { Init(); }

    void Init()
    {
        if (inited) return; inited = true;
        grab = GetComponent<PhysGrabObject>();
        melee = GetComponent<ItemMelee>();
        whip = GetComponent<ItemMeleeWhip>();
        view = GetComponent<PhotonView>();
        rb = GetComponent<Rigidbody>();
        hurtT = transform.Find("Hurt Collider Rotation/Hurt Collider");
        hurt = hurtT ? hurtT.GetComponent<HurtCollider>() : null;
        // These values are the sword's, written onto this collider in BuildAndRegister, and serve
        // as the 1x base that SetDamage scales.
        if (hurt) { baseDamage = hurt.enemyDamage; basePlayerDamage = hurt.playerDamage; baseEnemyForce = hurt.enemyHitForce; baseEnemyTorque = hurt.enemyHitTorque; basePhysForce = hurt.physHitForce; basePhysTorque = hurt.physHitTorque; baseTumble = hurt.playerTumbleForce; }
        blade = transform.Find("Caduceus Blade Collider");
        swingPoint = transform.Find("Swing Point");
        Transform f = transform.Find("Caduceus Fluid");
        bud = f.Find("Bud"); spike = f.Find("Spike");
        // Matches the names Piece gave each solid form's mesh.
        for (int i = 0; i < Whip; i++) pieces[i] = f.Find(Forms[i]);
        Transform w = transform.Find("Whip");
        lash = w ? w.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
        bud.gameObject.SetActive(true);
        // Starts with no form: whip logic off, sword melee settings, blade at rest, nothing shown.
        SetForm(-1, true);
    }

    void Update()
    {
        Tell.Tick();
        // A mass of zero or less is replaced by 0.1 so the form multipliers have a base to scale.
        if (!started && rb) { started = true; baseMass = rb.mass > 0f ? rb.mass : 0.1f; baseMassOriginal = grab ? grab.massOriginal : baseMass; ApplyMass(); }
        if (Host && grab)
        {
            bool held = grab.grabbed;
            // A new grab only rolls; the form is sent later. A release sends -1 at once, so every
            // client goes back to the empty tube.
            if (held && !wasHeld) { pending = Roll(); heldSince = Time.time; }
            else if (!held && wasHeld) { pending = -1; Send(-1); }
            wasHeld = held;
            // The rolled form waits 0.3 s after the grab and until its full bounds are free of
            // other colliders, checked again each frame while held, so a long form does not appear
            // inside a wall.
            if (held && pending >= 0 && Time.time > heldSince + 0.3f && Clear(pending)) { Send(pending); pending = -1; }
            // Ends the thrust boost 0.45 s after it began by putting damage back to 1x.
            if (thrustUntil > 0f && Time.time > thrustUntil) { thrustUntil = 0f; SetDamage(form, 1f); }
        }
        // Runs on every client, so each one grows and shrinks the pieces itself from the broadcast
        // form.
        Animate();
        // Only the local holder of a rapier, stiletto or lance sees the hint and can thrust.
        if (grab && grab.grabbedLocal && Thrusts(form))
        {
            if (ItemInfoUI.instance && Tell.ShowingNow == null) ItemInfoUI.instance.ItemInfoText(null, Hint);
            // Needs both the thrust cooldown from the last broadcast and 0.25 s since the last
            // press.
            if (SemiFunc.InputDown(InputKey.Interact) && Time.time >= cooldownUntil && Time.time >= pressedAt + 0.25f)
            {
                pressedAt = Time.time;
                // A client asks the host; the host or a single player calls the handler directly.
                if (SemiFunc.IsMultiplayer() && view) view.RPC("CaduceusThrustAskRPC", RpcTarget.MasterClient); else CaduceusThrustAskRPC();
            }
        }
    }

    /// <summary>
    /// Built on first use and cached in a static field shared by all instances.
    /// </summary>
    static string hint; static string Hint { get { return hint ?? (hint = "Caduceus - Thrust <color=#FFFFFF>[" + SemiFunc.InputDisplayReplaceTags("[interact]", "<u><b>", "</b></u>") + "]</color>"); } }

    int Roll()
    {
        // Worked example: with ten forms and lastRoll 3, a roll of 3 adds 1 to 9 and wraps,
        // landing on 4 to 9 or 0 to 2, never 3. Each of the other nine forms ends up equally
        // likely.
        int n = UnityEngine.Random.Range(0, Forms.Length);
        if (n == lastRoll && Forms.Length > 1) n = (n + UnityEngine.Random.Range(1, Forms.Length)) % Forms.Length;
        lastRoll = n; return n;
    }

    bool Clear(int n)
    {
        // No form and the whip need no room and always pass.
        if (n < 0 || n >= Whip) return true;
        Bounds b = formBounds[n];
        // The query box's lower edge is lifted to at least 0.06 above the mesh origin, so the part
        // near the hand is not tested.
        float floor = meshOffset.y + 0.06f;
        Vector3 lo = new Vector3(b.min.x, Mathf.Max(b.min.y, floor), b.min.z);
        // Centre and half size of the trimmed box in item space; each half size is kept at 0.01 or
        // more.
        Vector3 c = (lo + b.max) * 0.5f, e = (b.max - lo) * 0.5f;
        // Tests all layers, ignores triggers, and turns the box with the item.
        int k = Physics.OverlapBoxNonAlloc(transform.TransformPoint(c), Vector3.Max(e, Vector3.one * 0.01f), overlaps, transform.rotation, ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < k; i++)
        {
            Collider o = overlaps[i]; if (!o) continue;
            if (o.transform.IsChildOf(transform)) continue;
            // The item's own colliders and any player's colliders do not block; the first other
            // collider does.
            if (o.GetComponentInParent<PlayerAvatar>() || o.GetComponentInParent<PlayerController>() || o.GetComponentInParent<PlayerTumble>()) continue;
            return false;
        }
        return true;
    }

    void Send(int n)
    {
        // RpcTarget.All includes the host, so every machine applies the form through the same
        // handler.
        if (SemiFunc.IsMultiplayer() && view) view.RPC("CaduceusFormRPC", RpcTarget.All, n);
        else CaduceusFormRPC(n);
    }

    [PunRPC] public void CaduceusFormRPC(int n, PhotonMessageInfo info = default)
    {
        // A direct local call has no sender and skips the check; over the network, only messages
        // from the master client are taken.
        if (info.Sender != null && !SemiFunc.MasterOnlyRPC(info)) return;
        // Accepts -1 for no form and 0 to 9 for the forms.
        if (n < -1 || n >= Forms.Length) return;
        Init();
        SetForm(n, false);
    }

    void SetForm(int n, bool instant)
    {
        form = n;
        bool whipping = n == Whip;
        if (whip) whip.enabled = whipping;
        foreach (Renderer r in lash) if (r) r.enabled = whipping;
        // Swaps between the whip's and the sword's copied melee settings, leaving each one's
        // currentState untouched.
        if (melee) Apply(melee, whipping ? whipMelee : swordMelee);
        Sound[] sd = n >= 0 ? formSounds[n] : null;
        // Each of the four sounds is replaced only where the form has one; -1 keeps the current
        // sounds.
        if (melee && sd != null) { melee.soundSwingLoop = sd[0] ?? melee.soundSwingLoop; melee.soundSwing = sd[1] ?? melee.soundSwing; melee.soundHit = sd[2] ?? melee.soundHit; melee.soundDink = sd[3] ?? melee.soundDink; }
        // The whip swings as logic only.
        if (melee && whipping) melee.swingLogicOnly = true;
        if (spike) spike.gameObject.SetActive(n >= 0);
        if (n >= 0 && n < Whip)
        {
            Bounds b = formBounds[n];
            float bottom = meshOffset.y, length = b.max.y;
            // Worked example: with meshOffset.y at -0.09 and a form whose bounds reach 0.61, span
            // is 0.70. The hurt collider is then centred at 0.26 and stretched to 0.735 tall.
            float span = Mathf.Max(0.05f, length - bottom);
            // The sword's hitbox stretched along the form's reach, wider for the scythe and the hammer.
            float f = n == Scythe ? 1.6f : n == Hammer ? 1.3f : 1f;
            // The x and z of the sword's hurt-collider position and scale are kept, times f; only
            // the height follows the form.
            if (hurtT) { hurtT.localPosition = new Vector3(swordHurtLocal.x * f, bottom + span * 0.5f, swordHurtLocal.z * f); hurtT.localScale = new Vector3(swordHurtScale.x * f, span * 1.05f, swordHurtScale.z * f); }
            // The blade collider takes the form's length and grows into it.
            if (blade) { bladeFullPos = new Vector3(b.center.x, bottom + span * 0.5f, b.center.z); bladeFullScale = new Vector3(Mathf.Max(0.02f, b.size.x), span, Mathf.Max(0.02f, b.size.z)); bladeBottom = bottom; BladeGrow(instant ? 1f : 0.05f); }
            // The swing point sits near the tip.
            if (swingPoint) swingPoint.localPosition = new Vector3(0f, bottom + span * 0.85f, 0f);
            SetDamage(n, 1f);
        }
        else if (blade) Rest(blade);
        ApplyMass();
        // A new form hides the old piece at once and restarts the grow. A non-instant -1 keeps
        // shown, so Animate shrinks the old piece before clearing it.
        if (n >= 0) { if (shown >= 0 && shown < Whip && pieces[shown]) pieces[shown].gameObject.SetActive(false); shown = n; grow = instant ? 1f : 0f; }
        else if (instant) { if (shown >= 0 && shown < Whip && pieces[shown]) pieces[shown].gameObject.SetActive(false); shown = -1; grow = 0f; }
        Plugin.Log.LogDebug("[Caduceus] form " + (n < 0 ? "none" : Forms[n]));
    }

    void ApplyMass()
    {
        if (!rb || !started) return;
        // The whip and no form weigh 1x. Both masses are scaled from their captured bases, so
        // repeated calls never compound.
        float w = form >= 0 && form < Whip ? Plugin.CaduceusWeight[form].Value : 1f;
        rb.mass = baseMass * w;
        if (grab) grab.massOriginal = baseMassOriginal * w;
    }

    void SetDamage(int n, float k)
    {
        if (!hurt || n < 0 || n >= Whip) return;
        // k scales damage only; knockback always uses its slider alone.
        float d = Plugin.CaduceusDamage[n].Value * k, p = Plugin.CaduceusKnockback[n].Value;
        // Worked example: a base enemy damage of 40 with a slider of 0.5 gives 20, and a thrust
        // multiplier of 2 gives 40; results go through Mathf.RoundToInt.
        hurt.enemyDamage = Mathf.RoundToInt(baseDamage * d);
        hurt.playerDamage = Mathf.RoundToInt(basePlayerDamage * d);
        hurt.enemyHitForce = baseEnemyForce * p; hurt.enemyHitTorque = baseEnemyTorque * p;
        hurt.physHitForce = basePhysForce * p; hurt.physHitTorque = basePhysTorque * p;
        hurt.playerTumbleForce = baseTumble * p;
    }

    void Animate()
    {
        bool on = form >= 0 && form < Whip;
        // The bud shows only with no form and once any previous piece has shrunk to 0.02 or less.
        if (bud) bud.gameObject.SetActive(form < 0 && (shown < 0 || shown >= Whip || grow <= 0.02f));
        // With the whip or nothing shown there is no piece to animate.
        if (shown < 0 || shown >= Whip) { if (form < 0) shown = -1; return; }
        Transform p = pieces[shown];
        if (!p) return;
        // Grows out with a small overshoot, and shrinks back faster.
        grow = Mathf.MoveTowards(grow, on && form == shown ? 1f : 0f, Time.deltaTime / (on ? 0.35f : 0.2f));
        p.gameObject.SetActive(grow > 0.01f);
        // Worked example: at grow 0.8, EaseOutBack gives about 1.046, so the length axis briefly
        // overshoots. The width is clamped to 1, so it does not.
        float s = grow >= 1f ? 1f : EaseOutBack(grow);
        float sc = Mathf.Lerp(0.25f, 1f, Mathf.Clamp01(s));
        p.localScale = new Vector3(sc, sc, s);
        // The blade collider grows with the piece.
        if (on && form == shown) BladeGrow(Mathf.Clamp01(grow));
        else if (grow <= 0f && form != shown) { p.gameObject.SetActive(false); shown = form; grow = 0f; }
    }

    void BladeGrow(float k)
    {
        // Does nothing with no form or the whip, so a resting blade is never resized.
        if (!blade || form < 0 || form >= Whip) return;
        k = Mathf.Max(0.05f, k);
        float len = bladeFullScale.y * k;
        // Worked example: at k 0.5 and span 0.7 the blade is 0.35 long, its centre sits 0.175
        // above bladeBottom, and its width is 65% of full.
        blade.localScale = new Vector3(bladeFullScale.x * Mathf.Lerp(0.3f, 1f, k), len, bladeFullScale.z * Mathf.Lerp(0.3f, 1f, k));
        // Held by where the game holds it, grows away from the grip.
        blade.localPosition = new Vector3(bladeFullPos.x, bladeBottom + len * 0.5f, bladeFullPos.z);
    }

    /// <summary>
    /// Back easing: returns 0 at 0 and 1 at 1, and goes above 1 in between.
    /// </summary>
    static float EaseOutBack(float x) { const float c = 1.70158f; x = x - 1f; return 1f + (c + 1f) * x * x * x + c * x * x; }

    static bool Thrusts(int f) { return f == Rapier || f == Stiletto || f == Lance; }

    [PunRPC] public void CaduceusThrustAskRPC()
    {
        // Runs only on the host, which checks its own cooldown and the current form before
        // broadcasting.
        if (!Host || Time.time < cooldownUntil || !Thrusts(form)) return;
        if (SemiFunc.IsMultiplayer() && view) view.RPC("CaduceusThrustRPC", RpcTarget.All);
        else CaduceusThrustRPC();
    }

    [PunRPC] public void CaduceusThrustRPC(PhotonMessageInfo info = default)
    {
        if (info.Sender != null && !SemiFunc.MasterOnlyRPC(info)) return;
        // The cooldown is set on every client, at least 0.2 s, so the holder's own key check uses
        // the same timing.
        cooldownUntil = Time.time + Mathf.Max(0.2f, Plugin.CaduceusThrustCooldown.Value);
        if (!Host || !grab || !rb) return;
        PhysGrabber g = grab.playerGrabbing.Count > 0 ? grab.playerGrabbing[0] : null;
        // Pushes where the first grabber is looking, or along the item's up axis if no grabber
        // avatar is found.
        pushDir = g && g.playerAvatar ? g.playerAvatar.PlayerVisionTarget.VisionTransform.forward : transform.up;
        pushSteps = 2; thrustUntil = Time.time + 0.45f;
        // The lance has its own thrust multiplier; the rapier and stiletto share the rapier's.
        SetDamage(form, form == Lance ? Plugin.CaduceusLanceThrust.Value : Plugin.CaduceusRapierThrust.Value);
        grab.OverrideGrabStrength(0.15f, 0.3f); grab.OverrideKnockOutOfGrabDisable(0.5f);
        if (melee) melee.ForceSwing(0.45f);
    }

    void FixedUpdate()
    {
        // Two impulses along the push direction, half of the configured push each.
        if (pushSteps <= 0 || !rb || rb.isKinematic) return;
        pushSteps--;
        // Worked example: with mass 2 and a push of 3, each impulse is 3, giving 1.5 m/s each and
        // 3 m/s in all. The push value is thus the total speed change, whatever the mass.
        rb.AddForce(pushDir * (rb.mass * Mathf.Max(0f, Plugin.CaduceusThrustPush.Value) / 2f), ForceMode.Impulse);
    }

    // ---------- building it ----------

    internal static void BuildAndRegister()
    {
        GameObject whipP = Resources.Load<GameObject>("Items/Item Melee Whip");
        GameObject swordP = Resources.Load<GameObject>("Items/Item Melee Sword");
        // Throws so a missing base prefab stops the item from registering at all.
        if (!whipP || !swordP) throw new Exception("\"Items/Item Melee Whip\" or \"Items/Item Melee Sword\" not found. The game may have been updated.");
        Item template = whipP.GetComponent<ItemAttributes>()?.item;
        if (!template) throw new Exception("\"Items/Item Melee Whip\" has no Item asset.");

        // The item is a copy of the whip, so it starts with the whip's components, colliders and
        // lash.
        GameObject c = UnityEngine.Object.Instantiate(whipP, Loot.Holder(PrefabName).transform);
        c.name = PrefabName;
        ItemMelee cm = c.GetComponent<ItemMelee>();
        ItemMelee sm = swordP.GetComponent<ItemMelee>();
        // Both are captured before the sword's settings are put on the copy, so whipMelee holds
        // the whip's own values.
        whipMelee = Values(cm); swordMelee = Values(sm);
        Apply(cm, swordMelee);
        // ours are the copy's own whip sounds; the sword's are copied so that they play through
        // ours' sources.
        Sound[] ours = Sounds(cm), theirsSword = CopySounds(Sounds(sm), ours);
        Sound[] theirsHammer = SoundsAt(new[] { "Items/Item Melee Sledge Hammer", "Items/Item Melee Sledgehammer" }) ?? theirsSword;
        Sound[] theirsSpork = SoundsAt(new[] { "Items/Item Melee Frying Pan" }) ?? theirsSword;
        // The whip keeps its own sounds, the hammer and spork borrow from other prefabs, and the
        // other forms use the sword's.
        for (int i = 0; i < Forms.Length; i++) formSounds[i] = i == Whip ? ours : i == Hammer ? theirsHammer : i == Spork ? theirsSpork : theirsSword;

        // The sword's hurt collider settings on the whip's own hurt collider, switched on and unrotated.
        Transform whipHurt = c.transform.Find("Hurt Collider Rotation/Hurt Collider");
        Transform swordHurt = swordP.transform.Find("Hurt Collider Rotation/Hurt Collider");
        if (!whipHurt || !swordHurt) throw new Exception("No hurt collider on the whip or the sword.");
        Apply(whipHurt.GetComponent<HurtCollider>(), Values(swordHurt.GetComponent<HurtCollider>()));
        whipHurt.parent.gameObject.SetActive(true); whipHurt.gameObject.SetActive(true);
        // No offset or turn on the parent, so SetForm's sizes line up with the item's own axes.
        whipHurt.parent.localPosition = Vector3.zero; whipHurt.parent.localRotation = Quaternion.identity;
        swordHurtLocal = swordHurt.localPosition; swordHurtScale = swordHurt.localScale;

        // The whip's healthy and broken meshes become the tube, in materials made from the sword's.
        Transform meshT = c.transform.Find("Mesh Healthy"), brokenT = c.transform.Find("Mesh Broken");
        Transform swordT = swordP.transform.Find("Mesh Healthy");
        // Falls back to the whip mesh's material when the sword's cannot be found.
        var swordMat = swordT && swordT.GetComponent<MeshRenderer>() ? swordT.GetComponent<MeshRenderer>().sharedMaterial : (meshT ? meshT.GetComponent<MeshRenderer>().sharedMaterial : null);
        Material tubeMat = Assets.MakeMaterial(swordMat, DisplayName, Assets.LoadPalette("rien_base_albedo"), 0.75f);
        if (tubeMat.HasProperty("_Metallic")) tubeMat.SetFloat("_Metallic", 0.3f);
        // The fluid's material: brightened, with a fresnel rim.
        Material fluid = Assets.MakeMaterial(swordMat, "Caduceus fluid", Assets.LoadPalette("rien_hatchet_albedo"), 0.93f);
        if (fluid.HasProperty("_Metallic")) fluid.SetFloat("_Metallic", 0.15f);
        foreach (string p in new[] { "_BaseColor", "_Color", "_AlbedoColor" }) if (fluid.HasProperty(p)) fluid.SetColor(p, new Color(1.6f, 1.7f, 2.2f));
        if (fluid.HasProperty("_FresnelAmount")) fluid.SetFloat("_FresnelAmount", 0.55f);
        if (fluid.HasProperty("_FresnelColor")) fluid.SetColor("_FresnelColor", new Color(0.32f, 0.38f, 0.55f));
        // A greyed copy of the tube's material for the broken mesh.
        Material broken = new Material(tubeMat); broken.name = "Caduceus (broken)";
        foreach (string p in new[] { "_BaseColor", "_Color", "_AlbedoColor" }) if (broken.HasProperty(p)) broken.SetColor(p, new Color(0.45f, 0.45f, 0.45f));

        Transform gp = c.transform.Find("Force Grab Point");
        Vector3 fg = gp ? gp.localPosition : new Vector3(0, -0.195f, 0);
        // Turn maps the mesh's z axis to the item's up, so the model's grip point lands on the
        // grab point. With the default grab point at -0.195, meshOffset is (0, -0.09, 0).
        meshOffset = fg - Turn * new Vector3(0, 0, GripInModel);
        Mesh mesh = Assets.LoadMesh("rien_base");
        foreach (var pr in new[] { new { t = meshT, m = tubeMat }, new { t = brokenT, m = broken } })
        {
            if (!pr.t) continue;
            pr.t.localPosition = meshOffset; pr.t.localRotation = Turn; pr.t.localScale = Vector3.one;
            pr.t.GetComponent<MeshFilter>().sharedMesh = mesh;
            pr.t.GetComponent<MeshRenderer>().sharedMaterial = pr.m;
            // Hides every renderer under the two meshes' children, leaving only the tube drawn.
            foreach (Transform ch in pr.t) foreach (Renderer r in ch.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        }

        // The fluid: the bud, the spike and one hidden piece per solid form, each form's bounds taken in the
        // item's own space; the whip under them in the same material.
        Transform ft = new GameObject("Caduceus Fluid").transform;
        ft.SetParent(c.transform, false);
        Piece(ft, "Bud", "rien_bud", fluid); Piece(ft, "Spike", "rien_spike", fluid);
        for (int i = 0; i < Whip; i++)
        {
            Transform p = Piece(ft, Forms[i], "rien_" + Forms[i].ToLowerInvariant(), fluid);
            Bounds mb = p.GetComponent<MeshFilter>().sharedMesh.bounds;
            Bounds ib = new Bounds(ToItem(mb.center, p.localRotation), Vector3.zero);
            // The eight corners of the mesh's local box, each axis sign picked by a bit of k, are
            // turned into item space. The result is an axis-aligned box around the turned mesh,
            // taken at full scale.
            for (int k = 0; k < 8; k++) ib.Encapsulate(ToItem(mb.center + Vector3.Scale(mb.extents, new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1)), p.localRotation));
            formBounds[i] = ib;
        }
        Transform whp = c.transform.Find("Whip");
        if (whp) { whp.localPosition = meshOffset;
            foreach (SemiTentacle st in whp.GetComponentsInChildren<SemiTentacle>(true)) st.material = fluid;
            // The lash's tentacles and every renderer material under it use the fluid material.
            foreach (Renderer r in whp.GetComponentsInChildren<Renderer>(true)) { Material[] mm = r.sharedMaterials; for (int k = 0; k < mm.Length; k++) mm[k] = fluid; r.sharedMaterials = mm; } }
        // The upright colliders move down to the grab point's height.
        foreach (string n in new[] { "Semi Capsule Collider", "Semi Box Collider (2)" })
        {
            Transform col = c.transform.Find(n);
            // Also zeroes their x and z.
            if (col) col.localPosition = new Vector3(0, fg.y, 0);
        }
        // A copy of the box collider becomes the blade's collider, resting until a form is set.
        Transform wall = c.transform.Find("Semi Box Collider (2)");
        if (wall)
        {
            // The copy keeps the wall's collider, with its mesh renderers hidden.
            GameObject b = UnityEngine.Object.Instantiate(wall.gameObject, c.transform); b.name = "Caduceus Blade Collider";
            foreach (MeshRenderer mr in b.GetComponentsInChildren<MeshRenderer>(true)) mr.enabled = false;
            Rest(b.transform);
        }

        // Centred on the grip point, since meshOffset.y plus GripInModel equals the grab point's
        // height, and 0.24 tall.
        Bounds box = new Bounds(meshOffset + new Vector3(0, GripInModel, 0), new Vector3(0.05f, 0.24f, 0.05f));
        Transform pickup = c.transform.Find("ItemEquipCube");
        if (pickup) { pickup.localPosition = box.center; pickup.localScale = new Vector3(0.08f, box.size.y, 0.08f); }
        Loot.FrameIcon(c, box, 0f, 1.15f);

        Item item = UnityEngine.Object.Instantiate(template);
        item.name = PrefabName;
        item.itemName = DisplayName;
        item.itemNameLocalized = null;
        item.maxAmountInShop = 1;
        item.description = "A gold tube of black fluid. Take hold of it and the fluid becomes a weapon, never the same one twice in a row on purpose.";
        if (!Plugin.CaduceusEnabled.Value) item.maxAmountInShop = 0;
        Value val = UnityEngine.Object.Instantiate(template.value);
        val.name = "Value - Caduceus";
        // Both price bounds are the whip's times the slider; for example, a slider of 1.5 makes
        // each 1.5 times the whip's.
        val.valueMin = template.value.valueMin * Plugin.CaduceusPrice.Value;
        val.valueMax = template.value.valueMax * Plugin.CaduceusPrice.Value;
        item.value = val;
        // Keeps the copied Item and Value assets across scene loads.
        UnityEngine.Object.DontDestroyOnLoad(item); UnityEngine.Object.DontDestroyOnLoad(val);
        c.GetComponent<ItemAttributes>().item = item;
        // Added to the prefab, so every spawned copy carries it and runs Init on Start.
        c.AddComponent<Caduceus>();
        if (Items.RegisterItem(c.GetComponent<ItemAttributes>()) == null) throw new Exception("REPOLib refused to register it (see REPOLib errors above).");

        HurtCollider swordHurtCollider = swordHurt.GetComponent<HurtCollider>();
        float bmass = swordP.GetComponent<Rigidbody>() ? swordP.GetComponent<Rigidbody>().mass : 0f;
        Plugin.Log.LogInfo($"{DisplayName}: {val.valueMin:0}-{val.valueMax:0} (the whip's x{Plugin.CaduceusPrice.Value}). REPO's sword: enemy damage {swordHurtCollider.enemyDamage}, " +
            $"player damage {swordHurtCollider.playerDamage}, enemy hit force {swordHurtCollider.enemyHitForce}, phys hit force {swordHurtCollider.physHitForce}, mass {bmass}.");
        for (int i = 0; i < Whip; i++)
            Plugin.Log.LogInfo($"  {Forms[i]}: enemy damage {Mathf.RoundToInt(swordHurtCollider.enemyDamage * Plugin.CaduceusDamage[i].Value)}, weight x{Plugin.CaduceusWeight[i].Value}, " +
                $"knockback x{Plugin.CaduceusKnockback[i].Value}, reach {formBounds[i].max.y - meshOffset.y:0.00} m past the handle");

        // The first prefab found among the paths lends its sounds; none found leaves the sword's.
        Sound[] SoundsAt(string[] paths)
        {
            // Tries the paths in order and copies the first melee item's sounds through this
            // item's own sources.
            foreach (string path in paths)
            {
                GameObject prefab = Resources.Load<GameObject>(path);
                ItemMelee im = prefab ? prefab.GetComponent<ItemMelee>() : null;
                if (im) return CopySounds(Sounds(im), ours);
            }
            Plugin.Log.LogWarning("Caduceus: no sounds at " + string.Join(" / ", paths) + "; using the sword's.");
            return null;
        }

        static Sound[] Sounds(ItemMelee im)
        {
            if (!im) return null;
            // Always in the order swing loop, swing, hit, dink, which SetForm relies on.
            return new[] { im.soundSwingLoop, im.soundSwing, im.soundHit, im.soundDink };
        }
    }

    /// <summary>
    /// Applies the same turn and offset that Piece gives a mesh, at scale 1, so a point in mesh
    /// space lands in item space.
    /// </summary>
    static Vector3 ToItem(Vector3 m, Quaternion q) { return q * m + meshOffset; }
}
