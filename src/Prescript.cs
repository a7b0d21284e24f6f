/*
 * Builds a holdable beeper valuable and runs its timed tasks across the network. On the host,
 * Update waits until the beeper is first held. Pick then draws a task kind, and Send pushes it
 * through PrescriptGiveRPC to every client, tagged with a serial number. The host judges through
 * HostCheck each frame and through the static event methods that the Harmony hooks call. Each
 * client's LocalCheck watches its own player and reports through Met and PrescriptMetRPC. Resolve
 * scales the worth, and PrescriptEndRPC clears the serial everywhere, so a report or verdict
 * carrying an earlier serial is dropped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LimbusCompanyItems;

/*
 * The Great Magicked Beeper. While it is held it gives out a prescript, a task to fulfil near
 * it within five minutes. A fulfilled prescript multiplies the beeper's worth by 1.4, one that
 * is not fulfilled by 0.95.
 *
 * The host picks the prescript and judges most of them, from the game's own state and events:
 * the players and how far they are from the beeper, the valuables, the monsters, the drones,
 * the mines, the grenades, the health packs. What only the local player's game knows (crouching,
 * stamina, turning round, a fall or a pan hit) is checked there and reported to the host.
 */
internal class Prescript : MonoBehaviour
{
    internal const string LootName = "Valuable Great Magicked Beeper";
    internal const string DisplayName = "Great Magicked Beeper";

    /// <summary>
    /// Each kind crosses the network as its int value, so every client needs the same order. Pick
    /// draws from 0 up to AllButX inclusive, so a kind placed after AllButX is never given out.
    /// </summary>
    private enum K
    {
        Jump, CrouchStill, Crawl, OutOfStamina, StandStill, SayFaithful,
        Tumble, OverHead, DropAll, TurnAround,
        PickUpRich, DamageValuable, IntoTruck, Extract,
        GrabPlayer, MeleeMonster, ThrowFar, HealthPack, FallDamage, SayMonsterName, BreakValuable,
        DuckAt, MineStand, PanHit,
        TranqBat, StunGrenadeAt, FeatherDroneOn,
        RideCart, FillCart,
        ZeroGMonster,
        KillX, XDies, KillMonster, GrenadeKill, LoseHalf, ReviveX,
        MonsterGrab, BreakRich,
        KillXHeldY, AllButX,
    }

    private const string Mesh = "prescriptbeeper";
    private const float Near = 10f;    // the room it is "near" is this much across
    private const float Limit = 300f;  // five minutes, and then it rules on what it has
    /// <summary>
    /// Resolve applies these to both the current and the original worth, rounded. A beeper at
    /// $2,000 goes to $2,800 when fulfilled and to $1,900 when not.
    /// </summary>
    private const float Win = 1.4f, Lose = 0.95f; // what a fulfilled prescript is paid of worth
    private const float ModelScale = 2.08f; // match Valuable Museum Car with the clip visible
    /// <summary>
    /// Counts prescripts on the host across all beepers. It is raised before each send, so the
    /// first serial is 1 and 0 stays free to mean nothing is running.
    /// </summary>
    private static int serialHost;

    // ------------------------------------------------------------------ the make

    internal static void BuildAndRegister()
    {
        // how it sits in your hand comes from a valuable that sits in a hand right
        var go = Loot.CloneValuable(
            new[] { Loot.SolidSmall, Loot.Small[0] },
            LootName, out var baseMat, out var box);

        // a model child, so the physics collider and the mesh can be scaled apart
        var model = new GameObject("Beeper Model") { layer = go.layer };
        // With false the child keeps its local values, so the model sits at the root's origin and
        // differs from it only by its own scale.
        model.transform.SetParent(go.transform, false);
        model.transform.localScale = Vector3.one * ModelScale;

        var mesh = Assets.LoadMesh(Mesh);
        model.AddComponent<MeshFilter>().sharedMesh = mesh;
        var bodyMat = Assets.MakeMaterial(baseMat, DisplayName,
            Assets.LoadTexture("prescriptbeeper_albedo"), 0.45f);
        // Only a shader that has this property gets the zero value; any other material is left as
        // made.
        if (bodyMat.HasProperty("_FresnelAmount")) bodyMat.SetFloat("_FresnelAmount", 0f); // the neutral rim
        model.AddComponent<MeshRenderer>().sharedMaterial = bodyMat;

        // the screen, on its own child; it lights itself
        var screen = new GameObject("Beeper Screen") { layer = go.layer };
        screen.transform.SetParent(model.transform, false);
        screen.AddComponent<MeshFilter>().sharedMesh = Assets.LoadMesh("prescriptbeeper_screen");
        var screenTex = Assets.LoadTexture("prescriptbeeper_screen_albedo");
        var screenMat = Assets.MakeMaterial(baseMat, "Great Magicked Beeper screen", screenTex, 0.6f);
        if (screenMat.HasProperty("_FresnelAmount")) screenMat.SetFloat("_FresnelAmount", 0f);
        // the emission texture goes under whichever of the two names the shader has
        foreach (var emissive in new[] { "_EmissionTexture", "_EmissionMap" })
            if (screenMat.HasProperty(emissive)) screenMat.SetTexture(emissive, screenTex);
        // an emission colour and the keyword, or the emission texture is not used at all
        if (screenMat.HasProperty("_EmissionColor")) screenMat.SetColor("_EmissionColor", Color.white * 1.4f);
        screenMat.EnableKeyword("_EMISSION");
        screen.AddComponent<MeshRenderer>().sharedMaterial = screenMat;

        // the clip, with its faux copper
        var clip = new GameObject("Beeper Clip") { layer = go.layer };
        clip.transform.SetParent(model.transform, false);
        var clipMesh = Assets.LoadMesh("prescriptbeeper_clip");
        clip.AddComponent<MeshFilter>().sharedMesh = clipMesh;
        var clipMat = Assets.MakeMaterial(baseMat, "Great Magicked Beeper clip",
            Assets.LoadTexture("prescriptbeeper_clip_albedo"), 0.75f);
        // Half metallic, and only when the shader has that property.
        if (clipMat.HasProperty("_Metallic")) clipMat.SetFloat("_Metallic", 0.5f);
        clip.AddComponent<MeshRenderer>().sharedMaterial = clipMat;

        // the text the game shows over it, SemiWorldText
        go.AddComponent<SemiWorldText>().widthMultiplier = 2.5f;

        // Size the collider to the body and the clip together, at the model's scale.
        var body = mesh.bounds;
        // The body's bounds grow to take in the clip's, in mesh space, before any scaling.
        body.Encapsulate(clipMesh.bounds);
        // Centre and size are both multiplied by ModelScale, because the model child is scaled but
        // the collider sits on the root. A mesh 0.1 tall becomes a box about 0.208 tall.
        body = new Bounds(body.center * ModelScale, body.size * ModelScale);
        Loot.FitBox(box, body);

        Loot.SetValue(go, ValuableVolume.Type.Small,
            Plugin.PrescriptValueMin.Value, Plugin.PrescriptValueMax.Value, DisplayName);

        // The component is added after the visuals and the collider are built, and registration
        // comes last, so every spawned copy carries the behaviour.
        go.AddComponent<Prescript>();
        Loot.Feel(go, null, "Default", null);
        Loot.Register(go, Plugin.PrescriptSpawns.Value);
    }

    // when the next prescript is given out; below zero until the beeper is first held
    private float nextAt = -1f;

    // every object of a kind, so each shared scan is ONE FindObjectsByType call rather than
    // one per beeper per frame, and each call's result kept a half second
    private static readonly Dictionary<Type, (float when, Object[] all)> scans = new();

    /// <summary>
    /// Returns every live object of type T. The list is refreshed at most every half second per
    /// type and is shared by all beepers, but each call still builds a fresh filtered array.
    /// </summary>
    private static T[] Scan<T>() where T : Object
    {
        // The cached result is replaced when there is none, when it is more than 0.5 s old, or
        // when the clock reads earlier than its stamp.
        if (!scans.TryGetValue(typeof(T), out var s) || Time.time > s.when + 0.5f || Time.time < s.when)
        {
            s = (Time.time, Object.FindObjectsByType<T>(FindObjectsSortMode.None));
            scans[typeof(T)] = s;
        }
        // a destroyed object kept from an earlier scan reads as null to Unity: leave it out
        return Array.FindAll((T[])s.all, o => o);
    }

    // every beeper there is
    private static readonly List<Prescript> all = new();

    private PhysGrabObject grab;
    private ValuableObject vo;
    private PhotonView view;
    private RoomVolumeCheck rooms;

    private int serial;           // tags a prescript, so a late packet for the last one is ignored
    private K kind;
    private PlayerAvatar px, py;  // whoever the prescript names, if it names anyone
    private string text;
    /// <summary>
    /// startedAt is the clock that Update measures the five-minute limit against.
    /// </summary>
    private float endsAt, startedAt;

    // the text bubble over the beeper, typed out a letter at a time
    private WorldSpaceUITTS bubble;
    private string bubbleText;       // what the typewriter has to show
    private float bubbleStart;       // where the typing began, so the red is timed to the END of it
    private float bubbleUntil;

    private bool bubbleRed;          // a FAILED text turns red once it is typed out
    private const float TypeSpeed = 28f; // characters a second

    private void Start()
    {
        grab = GetComponent<PhysGrabObject>();
        vo = GetComponent<ValuableObject>();
        view = GetComponent<PhotonView>();
        rooms = GetComponent<RoomVolumeCheck>();
        // Joins the static list that the hooks and HostActive walk. OnDestroy takes the beeper out
        // again, so the list holds no destroyed beepers.
        all.Add(this);
    }

    private void OnDestroy() { all.Remove(this); }

    /// <summary>
    /// A prescript runs exactly while serial is non-zero: PrescriptGiveRPC sets it and
    /// PrescriptEndRPC zeroes it.
    /// </summary>
    private bool Active => serial != 0;
    /// <summary>
    /// The grab object's centre point when there is one, otherwise the transform. Every nearness
    /// test measures from here.
    /// </summary>
    private Vector3 Pos => grab ? grab.centerPoint : transform.position;

    /// <summary>Within the room, whoever the prescript is about.</summary>
    private bool NearMe(Vector3 p) => Vector3.Distance(p, Pos) <= Near;
    /// <summary>
    /// False for a missing or disabled avatar, so such a player never counts as near.
    /// </summary>
    private bool NearMe(PlayerAvatar p) =>
        p && !p.isDisabled && NearMe(AvatarPos(p));

    /// <summary>
    /// A missing avatar sits at positive infinity, so any distance to it fails the Near test. The
    /// local player's position comes from PlayerController rather than from the avatar.
    /// </summary>
    private static Vector3 AvatarPos(PlayerAvatar p) =>
        !p ? Vector3.positiveInfinity :
        p.isLocal && PlayerController.instance ? PlayerController.instance.transform.position :
        p.transform.position;
    private static bool Dead(PlayerAvatar p) => p && (p.deadSet || p.isDisabled);

    private static List<PlayerAvatar> Players => SemiFunc.PlayerGetList();
    // the game's own name for a player
    private static string Name(PlayerAvatar p) => p ? SemiFunc.PlayerGetName(p) : "someone";
    /// <summary>
    /// True only in a level run while the game director is in its Main state. Outside that the host
    /// neither hands out nor judges prescripts.
    /// </summary>
    private static bool InLevel =>
        SemiFunc.RunIsLevel() && GameDirector.instance &&
        GameDirector.instance.currentState == GameDirector.gameState.Main;

    /// <summary>
    /// Every client drives its own bubble and, while a prescript runs, its own local checks.
    /// Everything after the early return is the host's alone.
    /// </summary>
    private void Update()
    {
        Bubble();
        if (Active) LocalCheck(); // the local player's doings, on their own game, every frame

        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        // vo is required because Resolve rewrites its worth.
        if (!InLevel || !vo) return;
        if (!Active)
        {
            // nothing running: the first prescript comes 1.5 seconds after the beeper is
            // first held, the next ones when the wait after the last has run out
            if (nextAt < 0f) { if (grab && grab.grabbed) nextAt = Time.time + 1.5f; else return; }
            // nextAt stays negative, and the method returns above, until the beeper is first held.
            // After that it moves only when a prescript ends or Pick finds nothing possible.
            if (Time.time >= nextAt) Pick();
            return;
        }

        // HostCheck may already have resolved and cleared the serial, which is why Active is
        // tested again before the time limit.
        HostCheck(); // this is the judge
        // With Limit at 300, a prescript given at 100 s fails on the first frame past 400 s unless
        // it is met first.
        if (Active && Time.time - startedAt > Limit) Resolve(false); // five minutes is the whole test
    }

    // -------------------------------------------------------------- giving out

    private void Pick()
    {
        // Only enabled avatars reach Possible, which also filters out the dead for most kinds.
        var players = Players.FindAll(p => p && !p.isDisabled);
        // Up to 40 random draws, and repeats are possible. A kind whose conditions do not hold
        // right now is simply drawn again.
        for (int tries = 0; tries < 40; tries++)
        {
            // The int overload of Range excludes its upper end, hence the +1 that lets AllButX be
            // drawn.
            var k = (K)UnityEngine.Random.Range(0, (int)K.AllButX + 1);
            PlayerAvatar x = null, y = null;
            if (!Possible(k, players, ref x, ref y)) continue;
            serialHost++;
            Send(serialHost, k, x, y);
            return;
        }
        // After 40 failed draws the next attempt comes 10 seconds later.
        nextAt = Time.time + 10f; // nothing fit right now: try again shortly
    }

    /// <summary>
    /// Says whether kind k can be given now and writes the named players into x and y. Returning a
    /// PlayerAvatar yields true only when that avatar exists.
    /// </summary>
    private bool Possible(K k, List<PlayerAvatar> players, ref PlayerAvatar x, ref PlayerAvatar y)
    {
        // living comes from the enabled list, while dead is read from the full list, so a disabled
        // dead player can still be named for a revive.
        var living = players.FindAll(p => !p.deadSet);
        var dead = Players.FindAll(p => p && p.deadSet);
        // Picks one at random, or null from an empty list.
        PlayerAvatar Any(List<PlayerAvatar> l) => l.Count > 0 ? l[UnityEngine.Random.Range(0, l.Count)] : null;
        switch (k)
        {
            case K.SayFaithful: case K.DuckAt: case K.PanHit:
            case K.StunGrenadeAt: case K.FeatherDroneOn:
            case K.KillX: case K.XDies: x = Any(living); return x;
            case K.GrabPlayer:
                // Two living players are needed: x does the grabbing, and y is drawn from the
                // others, so x and y never match.
                if (living.Count < 2) return false;
                { var chosen = Any(living); x = chosen; y = Any(living.FindAll(p => p != chosen)); }
                return x && y;
            case K.KillXHeldY:
                // Three living players are needed, because OnDeath accepts only a holder who is
                // neither x nor y.
                if (living.Count < 3) return false;
                { var chosen = Any(living); x = chosen; y = Any(living.FindAll(p => p != chosen)); }
                return x && y;
            case K.AllButX:
                // Someone besides x has to die, so at least two living players are needed.
                if (living.Count < 2) return false;
                x = Any(living); return x;
            // Fails when nobody is dead, because Any then returns null.
            case K.ReviveX: x = Any(dead); return x;
            case K.RideCart:
                // One player rides and another pushes, so two living players and any cart are
                // needed.
                if (living.Count < 2) return false;
                return Object.FindObjectsOfType<PhysGrabCart>().Length > 0;
            case K.FillCart: return Object.FindObjectsOfType<PhysGrabCart>().Length > 0;
            case K.MeleeMonster: case K.SayMonsterName:
            case K.TranqBat: case K.ZeroGMonster: case K.KillMonster: case K.GrenadeKill:
            case K.MonsterGrab:
                // Any spawned enemy will do here; whether one is near the beeper is tested only
                // when judging.
                return EnemyDirector.instance && EnemyDirector.instance.enemiesSpawned.Count > 0;
            case K.PickUpRich: // only if there is such a valuable to pick up
                // The beeper itself is left out, so its own worth never qualifies.
                return Array.Exists(Object.FindObjectsOfType<ValuableObject>(),
                    v => v != vo && v.dollarValueCurrent > 5000f);
            case K.BreakRich: // the same, at the higher bar
                return Array.Exists(Object.FindObjectsOfType<ValuableObject>(),
                    v => v != vo && v.dollarValueCurrent > 10000f);
            // Kinds with no listed need are always possible.
            default: return true;
        }
    }

    /// <summary>
    /// Runs PrescriptGiveRPC on every client in multiplayer, and calls it directly otherwise. The
    /// direct call leaves info at its default, so the sender check is skipped.
    /// </summary>
    private void Send(int s, K k, PlayerAvatar x, PlayerAvatar y)
    {
        // avatars cross the wire as their photon view ids; 0 for nobody
        int xv = x && x.photonView ? x.photonView.ViewID : 0;
        int yv = y && y.photonView ? y.photonView.ViewID : 0;
        if (SemiFunc.IsMultiplayer() && view)
            view.RPC("PrescriptGiveRPC", RpcTarget.All, s, (int)k, xv, yv);
        else
            PrescriptGiveRPC(s, (int)k, xv, yv);
    }

    private static PlayerAvatar ByView(int id)
    {
        // 0 stands for nobody.
        if (id == 0) return null;
        // In single player every non-zero id maps to the one local avatar, the only one there is.
        if (!SemiFunc.IsMultiplayer()) return PlayerAvatar.instance;
        // An id that finds no view, or a view with no avatar, gives null, and Name then shows
        // "someone".
        var pv = PhotonView.Find(id);
        return pv ? pv.GetComponent<PlayerAvatar>() : null;
    }

    [PunRPC]
    private void PrescriptGiveRPC(int s, int k, int xView, int yView, PhotonMessageInfo info = default)
    {
        // Only the master client may give a prescript. A call with no sender is the direct local
        // call from Send.
        if (info.Sender != null && !SemiFunc.MasterOnlyRPC(info)) return;

        // From here on Active is true, and reports carrying any other serial are ignored.
        serial = s;
        kind = (K)k;
        px = ByView(xView);
        py = ByView(yView);
        // Each client builds the text from the names its own game resolves.
        text = Text(kind, Name(px), Name(py));
        endsAt = Time.time + Limit;
        startedAt = Time.time;
        // Both record sets are cleared, so nothing seen during an earlier prescript counts toward
        // this one.
        ResetLocal();
        ResetHost();

        // The sound and the bubble play on every client; only the host writes the log line.
        Assets.Play(Assets.LoadSound("prescript_beep"), transform, 1f, 30f);
        // the whole prescript in the bubble, long enough to be read; the host also logs it
        Say("PRESCRIPT: " + text, 9f);
        if (SemiFunc.IsMasterClientOrSingleplayer())
            Plugin.Log.LogDebug($"{DisplayName}: prescript \"{text}\"");
    }

    [PunRPC]
    private void PrescriptMetRPC(int s)
    {
        // Dropped unless this is the host and the serial is the one still running. A late or
        // repeated report therefore cannot resolve twice, or resolve the next prescript.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || s != serial || !Active) return;
        Resolve(true); // a player says they have done it
    }

    /// <summary>The local player believes they have fulfilled it: tell the host.</summary>
    private void Met()
    {
        if (!Active) return;
        // On the host the check is its own verdict. A client sends at most one report per
        // prescript, because only ResetLocal clears localSent.
        if (SemiFunc.IsMasterClientOrSingleplayer()) { Resolve(true); return; }
        if (localSent) return;
        localSent = true;
        if (view) view.RPC("PrescriptMetRPC", RpcTarget.MasterClient, serial);
    }

    private void Resolve(bool met)
    {
        // Does nothing once the prescript has ended, or when there is no valuable to rewrite.
        if (!Active || !vo) return;
        float f = met ? Win : Lose;
        // Both worths use the same factor and are rounded to whole dollars: 1,234 fulfilled gives
        // 1,727.6, which rounds to 1,728.
        float current = Mathf.Round(vo.dollarValueCurrent * f);
        float original = Mathf.Round(vo.dollarValueOriginal * f);

        // The host works out the new values once and sends them, so every client sets the same
        // numbers rather than multiplying on its own.
        if (SemiFunc.IsMultiplayer() && view)
            view.RPC("PrescriptEndRPC", RpcTarget.All, serial, met, current, original);
        else
            PrescriptEndRPC(serial, met, current, original);

        // Only the host runs Resolve, so only the host's nextAt matters. The next prescript waits
        // 30 to 60 seconds.
        nextAt = Time.time + UnityEngine.Random.Range(30f, 60f); // the wait before the next one
        Plugin.Log.LogDebug($"{DisplayName}: {(met ? "fulfilled" : "not fulfilled")}, now worth ${current:0}.");
    }

    [PunRPC]
    private void PrescriptEndRPC(int s, bool met, float current, float original,
        PhotonMessageInfo info = default)
    {
        // The same master-only rule as the give call.
        if (info.Sender != null && !SemiFunc.MasterOnlyRPC(info)) return;
        if (s != serial) return; // the last one, or one already dealt with

        // Clearing the serial ends the prescript here, stops LocalCheck, and makes any later
        // report for it a mismatch.
        serial = 0;
        if (vo) { vo.dollarValueOriginal = original; vo.dollarValueCurrent = current; }
        Assets.Play(Assets.LoadSound("prescript_beep"), transform, 1f, 30f);
        // The failure text types out white and turns red afterwards, in Bubble.
        if (met) Say("SUCCESS", 5f);
        else Say("FAILED", 6f, red: true);
    }

    private void Say(string line, float seconds, bool red = false)
    {
        // Replaces any bubble already shown. The typewriter fields are set before the bubble is
        // made, and when none can be made, Bubble returns early.
        if (bubble) Destroy(bubble.gameObject);
        bubble = null; bubbleText = line; bubbleRed = red;
        bubbleStart = Time.time; // the typewriter's clock starts HERE, every time
        bubbleUntil = Time.time + seconds;
        var st = GetComponent<SemiWorldText>();
        // Without the world text component or the UI parent, no bubble is made.
        if (!st || !WorldSpaceUIParent.instance) return;
        // An exception from the game's WorldText is logged at debug level and leaves the beeper
        // without a bubble; it does not leave Say.
        try
        {
            bubble = WorldSpaceUIParent.instance.WorldText(st, line, seconds);
            if (!bubble) return;
            // a little above the beeper, not in the hand that holds it
            bubble.offsetPosition = Vector3.up * 0.22f;
            // The world and follow positions both start at the offset point, so the first frame
            // already shows the bubble there.
            bubble.worldPosition = bubble.followPosition =
                st.transform.position + bubble.offsetPosition;
            // empty until the typewriter shows the letters
            bubble.text.maxVisibleCharacters = 0;
        }
        catch (Exception e)
        {
            Plugin.Log.LogDebug($"{DisplayName}: no text bubble ({e.Message})");
            bubble = null;
        }
    }

    /// <summary>The typewriter, every frame: how many letters the text shows, and for how
    /// long it lasts. Failure goes red, but only once the last letter is typed.</summary>
    private void Bubble()
    {
        // Runs on every client. It stops once there is no bubble, or once bubbleText has been
        // cleared at the end of its time.
        if (!bubble || bubbleText == null) return;

        // The letter count grows at 28 a second from bubbleStart and stops at the full length:
        // after 0.1 s, floor(2.8) shows 2 letters.
        int shown = Mathf.Min(bubbleText.Length, Mathf.FloorToInt((Time.time - bubbleStart) * TypeSpeed));
        bubble.text.maxVisibleCharacters = shown;
        // The game's own timer is held at the time left, never below zero.
        bubble.displayTimer = Mathf.Max(0f, bubbleUntil - Time.time);

        if (bubbleRed)
        {
            // The fade starts when the last letter is due and lasts 0.4 s. FAILED has 6 letters,
            // which take about 0.21 s, so the text is fully red about 0.61 s after Say.
            float fall = Mathf.Clamp01((Time.time - bubbleStart - bubbleText.Length / TypeSpeed) / 0.4f);
            var c = Color.Lerp(Color.white, new Color(1f, 0.12f, 0.12f), fall);
            // While red is on, the whole text is rebuilt inside a colour tag every frame.
            bubble.text.text = "<color=#" + ColorUtility.ToHtmlStringRGB(c) + ">" + bubbleText + "</color>";
        }
        if (Time.time > bubbleUntil) bubbleText = null; // all gone: stop driving the bubble
    }

    // -------------------------------------------------------------- the records

    private readonly Dictionary<PlayerAvatar, bool> wasDead = new();
    /// <summary>
    /// holder keeps each object's latest holder even after it is let go, and prevHolder keeps the
    /// one before that. releasedAt stamps when a let-go was first seen.
    /// </summary>
    private readonly Dictionary<PhysGrabObject, PlayerAvatar> holder = new();
    private readonly Dictionary<PhysGrabObject, PlayerAvatar> prevHolder = new();
    private readonly Dictionary<PhysGrabObject, float> releasedAt = new();
    /// <summary>
    /// Whether each mine was going off at the last look, for the rising edge in MineStand.
    /// </summary>
    private readonly Dictionary<ItemMine, bool> mineWas = new();

    // where an item was when its holder let go, or a throw loses its origin
    private readonly Dictionary<PhysGrabObject, Vector3> releasedFrom = new();
    /// <summary>
    /// Each player's position on the last host frame they were alive; OnDeath measures a death from
    /// here.
    /// </summary>
    private readonly Dictionary<PlayerAvatar, Vector3> lastAlivePos = new();

    // a valuable damaged near the beeper, judged a moment later, once a break would have shown
    private PhysGrabObject damaged;
    /// <summary>
    /// damagedAt is the time of the latest qualifying hit, so each new hit pushes the verdict
    /// later.
    /// </summary>
    private float damagedAt;

    /// <summary>
    /// On the host, records who is already dead, so only deaths after the prescript starts count as
    /// rising edges.
    /// </summary>
    private void ResetHost()
    {
        wasDead.Clear();
        lastAlivePos.Clear();
        holder.Clear(); prevHolder.Clear(); releasedAt.Clear(); releasedFrom.Clear(); mineWas.Clear();
        damaged = null;
        // A zero scanAt makes the next Track rescan at once instead of walking a list left from
        // before.
        scanAt = 0f;
        foreach (var p in Players)
            if (p) { wasDead[p] = p.deadSet; lastAlivePos[p] = AvatarPos(p); }
    }

    /// <summary>
    /// Runs on the host every frame a prescript is active. It first finds the death and revive
    /// edges of every player, then tests the running kind.
    /// </summary>
    private void HostCheck()
    {
        var players = Players;
        foreach (var p in players)
        {
            if (!p) continue;
            bool dead = p.deadSet;
            // A player not yet recorded reads as not having been dead.
            wasDead.TryGetValue(p, out bool before);
            // Written before the death edge is tested, so on the frame of a death the stored
            // position is still from the frame before.
            if (!dead) lastAlivePos[p] = AvatarPos(p);
            if (dead && !before) OnDeath(p); // a rising edge, so every way of dying counts
            // the revive this prescript names: a falling edge of the same
            if (!dead && before && kind == K.ReviveX && p == px && NearMe(p)) { Resolve(true); return; }
            wasDead[p] = dead;
        }

        // OnDeath may have resolved the prescript during the loop.
        if (!Active) return;
        switch (kind)
        {
            case K.PickUpRich:
                foreach (var o in Scan<ValuableObject>())
                {
                    // Needs a valuable other than the beeper, worth more than $5,000, held by
                    // anyone, with its centre within Near of the beeper.
                    if (o == vo || o.dollarValueCurrent <= 5000f) continue;
                    var g = o.GetComponent<PhysGrabObject>();
                    if (g && g.playerGrabbing.Count > 0 && NearMe(g.centerPoint))
                    { Resolve(true); return; }
                }
                break;
            case K.DamageValuable: // ANY damage to a valuable, short of breaking one
                if (damaged && Time.time > damagedAt + 1f) // a moment: a break and the hit in the same blow must both arrive
                {
                    // A valuable that broke in that blow is dead by now and does not count. Either
                    // way the mark is cleared.
                    if (!damaged.dead) Resolve(true);
                    damaged = null;
                }
                break;
            case K.IntoTruck: // it knows its own trigger volumes
                if (rooms && rooms.inTruck) Resolve(true);
                break;
            case K.FillCart: // three valuables IN a cart that is somewhere near
                foreach (var cart in Scan<PhysGrabCart>())
                {
                    if (!NearMe(cart.transform.position)) continue;
                    // Only items that carry a ValuableObject are counted, and each near cart is
                    // counted on its own, not added to another.
                    int n = 0;
                    foreach (var item in cart.itemsInCart)
                        if (item && item.GetComponent<ValuableObject>()) n++;
                    if (n >= 3) { Resolve(true); return; }
                }
                break;
            case K.RideCart:
                foreach (var p in players)
                {
                    if (!p || p.deadSet || !NearMe(p)) continue;
                    // The rider must be alive and near, and Riding finds the cart under them. That
                    // cart passes when it moves faster than 0.5 and someone other than the rider
                    // has a hand on it.
                    var cart = Riding(p);
                    if (!cart) continue;
                    var co = cart.GetComponent<PhysGrabObject>();
                    if (!co || !co.rb) continue;
                    // MOVING, and with SOMEONE ELSE's hand on it
                    if (co.rb.velocity.magnitude > 0.5f &&
                        co.playerGrabbing.Exists(g => g && g.playerAvatar && g.playerAvatar != p))
                    { Resolve(true); return; }
                }
                break;
            case K.ZeroGMonster: // the drone holding a monster near here
                foreach (var d in Scan<ItemDrone>())
                {
                    // Only a drone whose magnet is on, holding an enemy object within Near, and
                    // carrying the zero-gravity component passes.
                    if (!d.magnetActive) continue;
                    var po = d.magnetTargetPhysGrabObject;
                    if (po && po.isEnemy && NearMe(po.centerPoint) &&
                        d.GetComponent<ItemDroneZeroGravity>())
                    { Resolve(true); return; }
                }
                break;
            case K.MineStand: // a mine going off under the player who set it off
                foreach (var mine in Scan<ItemMine>())
                {
                    // Triggering and Triggered both count as going off. The result is stored for
                    // the next frame's edge.
                    bool now = mine.state == ItemMine.States.Triggering || mine.state == ItemMine.States.Triggered;
                    // A mine with no entry reads false, so a mine first seen while already going
                    // off also counts as an edge.
                    mineWas.TryGetValue(mine, out bool was);
                    mineWas[mine] = now;
                    // The player who set it off must be near the beeper, not merely near the mine.
                    if (now && !was && mine.triggeredPlayerAvatar && NearMe(mine.triggeredPlayerAvatar))
                    { Resolve(true); return; }
                }
                break;
            case K.ThrowFar: case K.DuckAt: case K.KillXHeldY:
                // Track runs only for these three kinds, so holder records are kept only while one
                // of them is active.
                Track();
                // a valuable, far from where it was let go
                if (kind == K.ThrowFar)
                    foreach (var kv in releasedAt)
                    {
                        // Track writes releasedFrom together with every releasedAt entry, so
                        // indexing it here finds the key.
                        var po = kv.Key;
                        // Distance is horizontal only: released at (0,0,0) and now at (6,3,8)
                        // gives a flat 10, which meets Near. The throw must also start near the
                        // beeper, within 5 s, and the valuable must now be loose.
                        if (po && Time.time - kv.Value <= 5f && po.GetComponent<ValuableObject>()
                            && po.playerGrabbing.Count <= 0
                            && NearMe(releasedFrom[po])
                            && Flat(po.centerPoint - releasedFrom[po]) >= Near)
                        { Resolve(true); return; }
                    }
                // the duck, on the fly, ~1.3m of their eyes
                if (kind == K.DuckAt && px && NearMe(px))
                    foreach (var kv in releasedAt)
                    {
                        var po = kv.Key;
                        // Needs a duck let go within the last 3 s whose last holder was not x,
                        // centred within 1.3 of a point 0.9 above x's position.
                        if (po && Time.time - kv.Value <= 3f
                            && po.GetComponent<ItemRubberDuck>() // ONLY a duck
                            && (!holder.TryGetValue(po, out var h) || h != px)
                            && Vector3.Distance(po.centerPoint, AvatarPos(px) + Vector3.up * 0.9f) < 1.3f)
                        { Resolve(true); return; }
                    }
                break;
            case K.FeatherDroneOn: // that player held by a feather drone
                // x must be near the beeper before any drone is looked at.
                if (!px || !NearMe(px)) break;
                foreach (var d in Scan<ItemDrone>())
                {
                    if (!d.magnetActive || !d.GetComponent<ItemDroneFeather>()) continue;
                    // Counts a feather drone aimed at x, or one whose magnet holds x's tumble
                    // object.
                    if (d.playerAvatarTarget == px
                        || (d.magnetTargetPhysGrabObject
                        && d.magnetTargetPhysGrabObject
                            .GetComponent<PlayerTumble>()?.playerAvatar == px))
                    { Resolve(true); return; }
                }
                break;
            case K.AllButX: // everyone dead but them
                // Everyone else must be deadSet. Null entries are passed over, but a disabled
                // player who is not deadSet still blocks it.
                if (px && !px.deadSet && NearMe(px) && players.TrueForAll(p => !p || p == px || p.deadSet))
                    Resolve(true);
                break;
        }
    }

    private static float Flat(Vector3 v)
    {
        // Drops the height, so a throw up or down a level is judged by ground distance.
        v.y = 0f;
        return v.magnitude;
    }

    // who holds what, sampled from every physics object, so a drop is seen however it happened
    private PhysGrabObject[] tracked = Array.Empty<PhysGrabObject>();
    /// <summary>
    /// tracked and scanAt are the physics-object list that Track walks and the time of its next
    /// refresh.
    /// </summary>
    private float scanAt;

    private void Track()
    {
        // New objects join at the next half-second refresh; destroyed ones fail the null test
        // below.
        if (Time.time > scanAt) { scanAt = Time.time + 0.5f; tracked = Object.FindObjectsOfType<PhysGrabObject>(); }
        foreach (var o in tracked)
        {
            // Players and enemies are physics objects too, and are left out.
            if (!o || o.isPlayer || o.isEnemy) continue;
            // The holder is the avatar of the last entry in the grabbing list, or null when there
            // is none or that entry is gone.
            var h = o.playerGrabbing.Count > 0 && o.playerGrabbing[o.playerGrabbing.Count - 1]
                ? o.playerGrabbing[o.playerGrabbing.Count - 1].playerAvatar : null;
            holder.TryGetValue(o, out var prev);
            if (h && h != prev)
            {
                if (prev) prevHolder[o] = prev; // the one before, for "held by X when Y died"
                // A new holder cancels any pending release.
                holder[o] = h; releasedAt.Remove(o);
            }
            // Only the first frame of a let-go is stamped, so the time and place are where the
            // object left the hand, not where it has flown to.
            if (!h && prev && !releasedAt.ContainsKey(o))
            { releasedAt[o] = Time.time; releasedFrom[o] = o.centerPoint; }
            if (h) releasedAt.Remove(o);
        }
    }

    private void OnDeath(PlayerAvatar p)
    {
        if (!Active) return;

        // With no entry, at stays the zero vector.
        lastAlivePos.TryGetValue(p, out var at);

        // near where they were last alive, not where the body ends up
        bool nearDeath = NearMe(at);

        // KillX and XDies are judged alike: any death of x near the beeper counts, whatever caused
        // it.
        if ((kind == K.KillX || kind == K.XDies) && p == px && nearDeath)
        {
            Resolve(true);
            return;
        }
        // x must die near the beeper while a third player holds an object whose holder just before
        // them was y, within 6 of where x died.
        if (kind == K.KillXHeldY && p == px && nearDeath)
            foreach (var kv in holder)
            {
                var o = kv.Key;
                var h = kv.Value;
                // holder keeps only the latest holder per object, so y must be the prevHolder, the
                // one just before the current holder.
                if (!o || !h || h == px || h == py
                    || o.playerGrabbing.Count == 0 // still held
                    || !prevHolder.TryGetValue(o, out var before) || before != py
                    || Vector3.Distance(AvatarPos(h), at) >= 6f)
                    continue;
                Resolve(true);
                return;
            }
    }

    /// <summary>
    /// Yields nothing on clients, so the hooks judge only on the host. It walks a copy, so the list
    /// may change while a beeper resolves.
    /// </summary>
    private static IEnumerable<Prescript> HostActive()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) yield break;
        foreach (var o in all.ToArray()) { if (o && o.Active) yield return o; }
    }

    // ---- the game's own events

    internal static void Jumped(PlayerAvatar p)
    {
        foreach (var o in HostActive()) if (o.kind == K.Jump && o.NearMe(p)) o.Resolve(true);
    }

    internal static void Said(PlayerAvatar p, string message)
    {
        if (string.IsNullOrEmpty(message)) return;
        string said = message.ToLowerInvariant();
        foreach (var o in HostActive())
        {
            // The faithful line must come from x. A monster name may come from anyone near, naming
            // any spawned enemy that is also near the beeper.
            if (o.kind == K.SayFaithful && p == o.px && o.NearMe(p)
                && said.Contains("i am faithful")) o.Resolve(true);
            else if (o.kind == K.SayMonsterName && o.NearMe(p) && EnemyDirector.instance)
                foreach (var e in EnemyDirector.instance.enemiesSpawned)
                    if (e && e.Spawned && e.Enemy && !string.IsNullOrEmpty(e.enemyName)
                        && o.NearMe(e.Enemy.CenterTransform ? e.Enemy.CenterTransform.position : e.Enemy.transform.position)
                        && said.Contains(e.enemyName.ToLowerInvariant())) { o.Resolve(true); break; }
        }
    }

    internal static void Broke(PhysGrabObjectImpactDetector d, float valueLost)
    {
        // Counts only a valuable that lost some worth; the beeper's own damage is excluded below.
        if (valueLost <= 0f || !d || !d.isValuable) return;
        var po = d.GetComponent<PhysGrabObject>(); if (!po) return;
        // The hit is marked, not judged: HostCheck waits a second to see whether it broke.
        foreach (var o in HostActive())
            if (o.kind == K.DamageValuable && o.grab && po != o.grab
                && o.NearMe(po.centerPoint)) { o.damaged = po; o.damagedAt = Time.time; }
    }

    // `valueBefore` is the worth the valuable had before it was smashed, read in the Prefix below
    internal static void Destroyed(PhysGrabObjectImpactDetector d, float valueBefore)
    {
        if (!d || !d.isValuable) return;
        var po = d.GetComponent<PhysGrabObject>(); if (!po) return;

        // Any destroyed valuable near the beeper, other than the beeper itself, fulfils
        // BreakValuable. BreakRich also needs more than $10,000 before the smash.
        foreach (var o in HostActive())
            if (po != o.grab && o.NearMe(po.centerPoint)
                && (o.kind == K.BreakValuable || (o.kind == K.BreakRich && valueBefore > 10000f)))
                o.Resolve(true);
    }

    /// <summary>An extraction point near the beeper is taking its haul: if there is any
    /// haul other than the beeper itself, a valuable has been extracted.</summary>
    internal static void Extracting(ExtractionPoint e)
    {
        // Reads RoundDirector's haul list, which the extraction hooks reach before it is emptied.
        // Any entry other than this beeper's own object counts.
        if (!e || !RoundDirector.instance) return;
        foreach (var o in HostActive())
            if (o.kind == K.Extract && o.NearMe(e.transform.position))
                foreach (var g in RoundDirector.instance.dollarHaulList)
                    if (g && g != o.gameObject) { o.Resolve(true); break; }
    }

    // the last grenade to go off, for a monster that dies of it
    private static float lastGrenadeAt = -9f;
    /// <summary>
    /// lastGrenadeAt starts at -9, so a monster death in the first seconds cannot match a grenade
    /// that never went off.
    /// </summary>
    private static Vector3 lastGrenadePos;

    /// <summary>An enemy was hurt here: by a melee weapon someone holds close by, or, for
    /// the tranq prescript, while stunned and with a baseball bat close by.</summary>
    internal static void EnemyHurt(EnemyHealth h)
    {
        var en = h ? h.GetComponent<Enemy>() : null;
        if (!en) return;
        var at = en.CenterTransform ? en.CenterTransform.position : en.transform.position;
        foreach (var o in HostActive())
            if (o.NearMe(at))
            {
                // MeleeMonster needs any held melee item within 4. TranqBat also needs the enemy
                // stunned and the held item's name to contain Baseball.
                if (o.kind == K.MeleeMonster && MeleeNear(at, null)) o.Resolve(true);
                else if (o.kind == K.TranqBat && en.IsStunned() && MeleeNear(at, "Baseball"))
                    o.Resolve(true);
            }
    }

    /// <summary>
    /// With named null any melee item passes; otherwise the object's name must contain it. The item
    /// must be held, with its centre closer than 4 to at.
    /// </summary>
    private static bool MeleeNear(Vector3 at, string named)
    {
        foreach (var mi in Scan<ItemMelee>())
            if (named == null || mi.name.Contains(named))
            {
                var po = mi.GetComponent<PhysGrabObject>();
                if (po && po.playerGrabbing.Count > 0 && Vector3.Distance(po.centerPoint, at) < 4f)
                    return true;
            }
        return false;
    }

    /// <summary>A monster died here, whatever killed it; for the grenade prescript, a
    /// grenade must have gone off close by just before.</summary>
    internal static void EnemyDied(EnemyHealth h)
    {
        var en = h ? h.GetComponent<Enemy>() : null;
        if (!en) return;
        var at = en.CenterTransform ? en.CenterTransform.position : en.transform.position;
        foreach (var o in HostActive())
            if (o.NearMe(at))
            {
                // Any cause of death passes KillMonster. GrenadeKill needs a grenade that went off
                // under 2 s before and within 8 of the monster.
                if (o.kind == K.KillMonster) o.Resolve(true);
                else if (o.kind == K.GrenadeKill && Time.time - lastGrenadeAt < 2f
                    && Vector3.Distance(lastGrenadePos, at) < 8f) o.Resolve(true);
            }
    }

    /// <summary>A grenade went off. A stun grenade counts for the named player when it goes
    /// off close to them and they were not the last to hold it.</summary>
    internal static void GrenadeWentOff(ItemGrenade gr)
    {
        if (!gr) return;
        // Every grenade is recorded for GrenadeKill before the stun test.
        lastGrenadeAt = Time.time;
        lastGrenadePos = gr.transform.position;
        // Only a grenade whose object name contains Stun goes on to the named-player check.
        if (!gr.name.Contains("Stun")) return;
        var po = gr.GetComponent<PhysGrabObject>();
        // x must be near the beeper, must not be the grenade's last grabber, and must be within 4
        // of the blast.
        foreach (var o in HostActive())
            if (o.kind == K.StunGrenadeAt && o.px && o.NearMe(o.px)
                && (po ? po.lastPlayerGrabbing : null) != o.px
                && Vector3.Distance(gr.transform.position, AvatarPos(o.px)) < 4f)
                o.Resolve(true);
    }

    /// <summary>A health pack was used near the beeper.</summary>
    internal static void HealthPackUsed(ItemHealthPack pack)
    {
        if (!pack) return;
        // Judged by where the pack is, not by who used it.
        foreach (var o in HostActive())
            if (o.kind == K.HealthPack && o.NearMe(pack.transform.position)) o.Resolve(true);
    }

    // ============================================================ LOCAL player

    /// <summary>What the local player's own game has seen of the running prescript.</summary>
    private bool localSent, hadSomething;
    /// <summary>
    /// since counts the seconds a condition has held unbroken, turned sums signed degrees, and
    /// lastYaw is the heading from the last frame.
    /// </summary>
    private float since, turned, lastYaw;
    /// <summary>
    /// Health when the prescript began, for LoseHalf.
    /// </summary>
    private int startHealth;

    private void ResetLocal()
    {
        localSent = false;
        since = 0f;
        hadSomething = false;
        turned = 0f;
        fellHurt = false;
        panHit = false;
        // The starting yaw is the current heading, so the first frame adds no turn.
        lastYaw = PlayerController.instance ? PlayerController.instance.transform.eulerAngles.y : 0f;
        var pa = PlayerAvatar.instance;
        // 100 when there is no health to read.
        startHealth = pa && pa.playerHealth ? pa.playerHealth.health : 100;
    }

    // --- the fall and the frying pan: each a REAL hit on the local player ---
    private bool fellHurt, panHit;

    /// <summary>`PlayerTumble.BreakImpact` cost the local player health.</summary>
    internal static void LocalFell()
    {
        // Marks every active fall-damage beeper; LocalCheck uses up the mark on the next frame.
        foreach (var p in all)
            if (p && p.Active && p.kind == K.FallDamage) p.fellHurt = true;
    }

    /// <summary>`HurtCollider.PlayerHurt` resolved as the pan hitting the local player.</summary>
    internal static void LocalHitByPan()
    {
        // Only beepers whose x is the local player are marked, since the pan must hit x.
        foreach (var p in all)
            if (p && p.Active && p.kind == K.PanHit && p.px == PlayerAvatar.instance)
                p.panHit = true;
    }

    private void LocalCheck()
    {
        var pa = PlayerAvatar.instance;
        var pc = PlayerController.instance;
        // Nothing more happens once the player is dead or a report has been sent for this
        // prescript.
        if (!pa || !pc || pa.deadSet || localSent) return;

        // Nearness is measured from the local controller, the same way AvatarPos reads the local
        // player.
        bool near = NearMe(pc.transform.position);
        float dt = Time.deltaTime;

        switch (kind)
        {
            case K.CrouchStill:
                // Any frame away, standing, or moving resets the count. Ten seconds must pass
                // unbroken.
                since = near && (pa.isCrouching || pa.isCrawling) && !pa.isMoving ? since + dt : 0f;
                if (since >= 10f) Met();
                break;
            case K.Crawl:
                since = near && pa.isCrawling ? since + dt : 0f;
                if (since >= 5f) Met();
                break;
            case K.OutOfStamina:
                // the bar at its floor WHILE sprinting
                if (near && pc.EnergyCurrent <= 1f && (pa.isSprinting || pc.sprinting)) Met();
                break;
            case K.StandStill:
                // Thirty seconds without moving; moving or leaving resets the count.
                since = near && !pa.isMoving ? since + dt : 0f;
                if (since >= 30f) Met();
                break;
            case K.Tumble:
                if (near && pa.isTumbling) Met();
                break;
            case K.OverHead:
                // Passes when the local grabber holds the beeper with its centre more than 0.15
                // above the camera for five seconds unbroken.
                var pg = PhysGrabber.instance;
                var cam = Camera.main;
                bool held = pg && pg.grabbed && pg.grabbedPhysGrabObject == grab
                    && cam && Pos.y > cam.transform.position.y + 0.15f;
                since = held ? since + dt : 0f;
                if (since >= 5f) Met();
                break;
            case K.DropAll:
                // Holding something or having anything in the inventory arms the check. It passes
                // on the first later frame with empty hands and inventory near the beeper, so
                // someone who never held anything never passes.
                if ((PhysGrabber.instance && PhysGrabber.instance.grabbed) || HasInventory()) hadSomething = true;
                else if (hadSomething && near) Met();
                break;
            case K.TurnAround: // three whole turns, either way round
                var yaw = pc.transform.eulerAngles.y;
                // DeltaAngle gives the signed shortest step, so 350 to 10 adds 20, not -340, and
                // turning back subtracts. The yaw is tracked even when away, so coming back adds
                // no jump.
                if (near) turned += Mathf.DeltaAngle(lastYaw, yaw);
                lastYaw = yaw;
                // 1080 degrees is three full turns, of either sign.
                if (Mathf.Abs(turned) >= 1080f) Met();
                break;
            case K.GrabPlayer: // the named player holding the other one
                // Only x's own game judges this one.
                if (pa != px) break;
                var grabber = PhysGrabber.instance;
                var grabbed = grabber && grabber.grabbed && grabber.grabbedPhysGrabObject
                    ? grabber.grabbedPhysGrabObject.GetComponent<PlayerTumble>() : null;
                // x must hold y's tumble object near the beeper for five seconds unbroken.
                since = near && grabbed && grabbed.playerAvatar == py ? since + dt : 0f;
                if (since >= 5f) Met();
                break;
            case K.FallDamage:
                if (fellHurt && near) Met();
                // The mark is cleared every frame, so a fall away from the beeper is dropped, not
                // kept for later.
                fellHurt = false;
                break;
            case K.PanHit:
                if (panHit && near) Met();
                panHit = false;
                break;
            case K.MonsterGrab:
                var ptp = pa.tumble;
                if (near && ptp && ptp.CocoonHeld()) Met();
                break;
            case K.LoseHalf:
                var ph = pa.playerHealth;
                // maxHealth / 2 is integer division: with a maximum of 100, a drop of 50 from
                // startHealth passes.
                if (ph && near && startHealth - ph.health >= ph.maxHealth / 2) Met();
                else if (ph && ph.health > startHealth) startHealth = ph.health; // healing back up resets it
                break;
        }
    }

    private static bool HasInventory()
    {
        var inv = Inventory.instance;
        if (!inv) return false;
        // Any slot holding an item counts.
        foreach (var slot in inv.inventorySpots)
            if (slot && slot.CurrentItem) return true;
        return false;
    }

    private static PhysGrabCart Riding(PlayerAvatar p)
    {
        if (p.isLocal && PlayerController.instance)
        {
            var g = PlayerController.instance.CollisionGrounded;
            if (!g || !g.physRiding) return null;
            // the ridden object by its view id, and only without one by what is close by
            var pv = SemiFunc.IsMultiplayer() ? PhotonView.Find(g.physRidingID) : null;
            if (pv) return pv.GetComponent<PhysGrabCart>();
            foreach (var c in Scan<PhysGrabCart>())
                if (Vector3.Distance(c.transform.position, AvatarPos(p)) < 1.5f) return c;
            return null;
        }
        // other players: what the game syncs about their riding
        if (!p.clientPhysRiding || !p.clientPhysRidingObject) return null;
        // Null when the ridden object is not a cart.
        return p.clientPhysRidingObject.GetComponent<PhysGrabCart>();
    }

    // ================================================================ patches

    [HarmonyPatch]
    internal static class Hooks
    {
        /// <summary>
        /// Every hook returns at once when no beeper exists, and the static methods it calls act
        /// only on the host's active beepers.
        /// </summary>
        [HarmonyPatch(typeof(PlayerAvatar), "JumpRPC"), HarmonyPostfix]
        private static void Jump(PlayerAvatar __instance)
        {
            if (all.Count > 0) Prescript.Jumped(__instance);
        }

        [HarmonyPatch(typeof(PlayerAvatar), "ChatMessageSpeak"), HarmonyPostfix]
        private static void Chat(PlayerAvatar __instance, string _message)
        {
            if (all.Count > 0) Prescript.Said(__instance, _message);
        }

        [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "Break")]
        [HarmonyPostfix]
        private static void Break(PhysGrabObjectImpactDetector __instance, float valueLost)
        {
            if (all.Count > 0) Prescript.Broke(__instance, valueLost);
        }

        // `valueBefore` is read in the Prefix, before the object is destroyed; -1 marks an
        // object that was already dead, so it is not counted twice
        [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "DestroyObject"), HarmonyPrefix]
        private static void DestroyBefore(PhysGrabObjectImpactDetector __instance, out float __state)
        {
            // The worth is the larger of original and current, read before destruction can change
            // it.
            var v = __instance ? __instance.GetComponent<ValuableObject>() : null;
            var item = __instance ? __instance.GetComponent<PhysGrabObject>() : null;
            __state = v ? Mathf.Max(v.dollarValueOriginal, v.dollarValueCurrent) : 0f;
            // -1 marks an object that was already dead before this call.
            if (item && item.dead) __state = -1f;
        }

        [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "DestroyObject"), HarmonyPostfix]
        private static void DestroyAfter(PhysGrabObjectImpactDetector __instance, float __state)
        {
            if (all.Count == 0 || __state < 0f) return;
            var item = __instance ? __instance.GetComponent<PhysGrabObject>() : null;
            // Counted only when this call is what left the object dead, so each valuable is
            // reported once.
            if (item && item.dead) Prescript.Destroyed(__instance, __state);
        }

        /// <summary>
        /// A prefix, so the haul list still holds the items about to be taken.
        /// </summary>
        [HarmonyPatch(typeof(ExtractionPoint), "DestroyTheFirstPhysObjectsInHaulList")]
        [HarmonyPrefix] private static void ExtractOne(ExtractionPoint __instance)
        { if (all.Count > 0) Prescript.Extracting(__instance); }

        [HarmonyPatch(typeof(ExtractionPoint), "DestroyAllPhysObjectsInHaulList")]
        [HarmonyPrefix] private static void ExtractAll(ExtractionPoint __instance)
        { if (all.Count > 0) Prescript.Extracting(__instance); }

        [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
        [HarmonyPostfix]
        private static void Hurt(EnemyHealth __instance)
        { if (all.Count > 0) Prescript.EnemyHurt(__instance); }

        [HarmonyPatch(typeof(EnemyHealth), "Death")]
        [HarmonyPostfix]
        private static void Death(EnemyHealth __instance)
        { if (all.Count > 0) Prescript.EnemyDied(__instance); }

        [HarmonyPatch(typeof(ItemGrenade), "TickEndRPC")]
        [HarmonyPrefix]
        private static void Grenade(ItemGrenade __instance)
        {
            // A prefix, and on the host only, so the blast is recorded before the grenade's own
            // end code runs.
            if (all.Count > 0 && SemiFunc.IsMasterClientOrSingleplayer()) Prescript.GrenadeWentOff(__instance);
        }

        [HarmonyPatch(typeof(ItemHealthPack), "UsedRPC")]
        [HarmonyPostfix]
        private static void Pack(ItemHealthPack __instance)
        {
            if (all.Count > 0) Prescript.HealthPackUsed(__instance);
        }

        [HarmonyPatch(typeof(PlayerTumble), "BreakImpact"), HarmonyPrefix]
        private static void FallBefore(PlayerTumble __instance, out int __state)
        {
            // -1 when the health cannot be read; the postfix then skips.
            __state = __instance && __instance.playerAvatar && __instance.playerAvatar.playerHealth
                ? __instance.playerAvatar.playerHealth.health : -1;
        }

        [HarmonyPatch(typeof(PlayerTumble), "BreakImpact"), HarmonyPostfix]
        private static void FallAfter(PlayerTumble __instance, int __state)
        {
            if (all.Count == 0 || __state < 0 || !__instance.playerAvatar
                || !__instance.playerAvatar.isLocal) return;
            // Only a loss of health during the impact counts, and only for the local player.
            if (__instance.playerAvatar.playerHealth.health < __state) Prescript.LocalFell();
        }

        [HarmonyPatch(typeof(HurtCollider), "PlayerHurt"), HarmonyPostfix]
        private static void HitPlayer(HurtCollider __instance, PlayerAvatar _player)
        {
            // any hurt collider under a frying pan
            if (all.Count == 0 || !_player || !_player.isLocal || !__instance) return;
            var melee = __instance.GetComponentInParent<ItemMelee>();
            // The pan is recognised by the melee object's name.
            if (melee && melee.name.Contains("Frying Pan")) Prescript.LocalHitByPan();
        }
    }

    // ============================================================ the prescripts

    private static string Text(K k, string x, string y)
    {
        switch (k)
        {
            case K.Jump: return "Jump once.";
            case K.CrouchStill: return "Crouch for 10 seconds without moving.";
            case K.Crawl: return "Crawl for 5 seconds.";
            case K.OutOfStamina: return "Sprint until you are out of stamina.";
            case K.StandStill: return "Stand still for 30 seconds.";
            case K.SayFaithful: return $"{x} must say \"I am faithful\" in chat.";
            case K.Tumble: return "Tumble once.";
            case K.OverHead: return "Hold the beeper above your head for 5 seconds.";
            case K.DropAll: return "Drop everything you are holding.";
            case K.TurnAround: return "Turn around three times.";
            case K.PickUpRich: return "Pick up a valuable worth more than $5,000.";
            case K.DamageValuable: return "Damage a valuable, but do not break it.";
            case K.FillCart: return "Fill the cart with 3 or more valuables.";
            case K.IntoTruck: return "Carry the beeper into the truck.";
            case K.Extract: return "Extract one valuable.";
            case K.GrabPlayer: return $"{x} must grab {y} for 5 seconds.";
            case K.RideCart: return "Ride the cart while another player pushes it.";
            case K.MeleeMonster: return "Hit a monster with a melee weapon.";
            case K.ThrowFar: return $"Throw a valuable {(int)Near} metres or more.";
            case K.HealthPack: return "Heal with a health pack.";
            case K.FallDamage: return "Take fall damage.";
            case K.SayMonsterName: return "Say a nearby monster's name in chat.";
            case K.BreakValuable: return "Break a valuable all the way.";
            case K.DuckAt: return $"Throw a Rubber Duck at {x}.";
            case K.MineStand: return "Detonate a mine while standing on it.";
            case K.PanHit: return $"Hit {x} with a Frying Pan.";
            case K.TranqBat: return "Tranq a monster, then hit it with a Baseball Bat.";
            case K.StunGrenadeAt: return $"Throw a Stun Grenade at {x}.";
            case K.FeatherDroneOn: return $"Use a Feather Drone on {x}.";
            case K.ZeroGMonster: return "Use a Zero Gravity Drone on a monster.";
            case K.KillX: return $"Kill {x}.";
            case K.XDies: return $"{x} must die.";
            case K.KillMonster: return "Kill a monster.";
            case K.GrenadeKill: return "Kill a monster with a grenade.";
            case K.LoseHalf: return "Lose half your health.";
            case K.ReviveX: return $"Revive {x}.";
            case K.MonsterGrab: return "Let a monster grab you.";
            case K.BreakRich: return "Break a valuable worth more than $10,000.";
            case K.KillXHeldY: return $"Kill {x} while holding an item {y} last held.";
            case K.AllButX: return $"Everyone except {x} must die.";
            // A kind without a case here shows an ellipsis.
            default: return "...";
        }
    }
}
