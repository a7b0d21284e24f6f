/*
 * Builds a small valuable out of two mirrored shoe meshes. At runtime it lets the local holder
 * press interact to ask the host to put the shoes on. The host checks the request and broadcasts
 * WearRPC. Every client then hides the pair, turns off its colliders, hangs worn shoe copies, eye
 * swirls and a spiral ribbon mesh from the wearer's cosmetic parents, and tints the pupils. While
 * the shoes are worn, only the wearer's own client steers movement, camera and chat lines towards
 * a chosen player or monster, while the host pins the rigidbody to the wearer's feet and decides
 * when to broadcast TakeOffRPC. ClearLooks undoes every visual change, and a static list of live
 * pairs stops one player wearing two.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace LimbusCompanyItems
{
    // Pink Shoes: a small valuable. Whoever puts them on is charmed. The shoes walk
    // them towards the nearest player, or else the nearest monster, while they say
    // pick-up lines. Their pupils turn pink under spinning swirls and a ribbon winds
    // round their body until the shoes come off.
    internal class PinkShoes : MonoBehaviour
    {
        /// <summary>
        /// LootName is handed to CloneValuable as the new valuable's name. DisplayName is what the
        /// item text, the value registration and the material name use.
        /// </summary>
        internal const string LootName = "Valuable Pink Shoes";
        internal const string DisplayName = "Pink Shoes";
        /// <summary>
        /// The same mesh key is loaded for the pair on the ground and for each shoe fitted to a
        /// wearer.
        /// </summary>
        private const string Mesh = "pinkshoe";

        /// <summary>
        /// Size scales every shoe on all three axes and the collider box. The right shoe gets +Size
        /// on x and the left -Size, which mirrors it.
        /// </summary>
        private const float Size = 1.3f;        // big shoes
        private const float HeelToLeg = 0.0715f; // how far forward of the leg the shoe sits

        /// <summary>
        /// This is a flat distance: under it Drive treats a player target as close. Monster targets
        /// use 1.45 instead.
        /// </summary>
        private const float HugDistance = 0.95f; // close enough to stop in front of a player
        /// <summary>
        /// A new Color is built on every read. Chat lines, tinted pupils and, at 0.6 strength,
        /// their emission all use it.
        /// </summary>
        private static Color Pink => new Color(1f, 0.35f, 0.7f, 1f);

        /// <summary>
        /// Both materials are static and are built once in BuildAndRegister, then shared by every
        /// pair. Shoe reads material, so registration must run before any shoe is made, including
        /// those made by Fit.
        /// </summary>
        private static Material material;
        private static Material ribbonMaterial;

        internal static void BuildAndRegister()
        {
            // The prefab comes back together with the source renderer and the collider that the
            // steps below reuse.
            var prefab = Loot.CloneValuable(Loot.Small, LootName, out var source, out var collider);

            var texture = Assets.LoadPalette("pinkshoe_albedo");
            material = Assets.MakeMaterial(source, DisplayName, texture, 0.75f);
            // Each property is checked first, because the shader taken from the source may not
            // have it.
            if (material.HasProperty("_FresnelAmount"))
            {
                material.SetFloat("_FresnelAmount", 0f);
            }
            // A smoothness map made from the albedo: strongly red pixels shine,
            // everything else stays matte.
            if (material.HasProperty("_SmoothnessTexture"))
            {
                var pixels = texture.GetPixels32();
                for (int i = 0; i < pixels.Length; i++)
                {
                    // The difference is taken as an int, so a greener pixel gives a negative
                    // number rather than wrapping. Example: r 200, g 60 gives 140, over 80, so 255
                    // (shiny); r 120, g 100 gives 20, so 25 (matte).
                    byte m = pixels[i].r - pixels[i].g > 80 ? (byte)255 : (byte)25;
                    pixels[i] = new Color32(m, m, m, 255);
                }
                // No mipmaps and point filtering keep the mask's hard edges on the palette's own
                // texels.
                var mask = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false)
                {
                    name = "pinkshoe_smoothness",
                    wrapMode = TextureWrapMode.Repeat,
                    filterMode = FilterMode.Point
                };
                mask.SetPixels32(pixels);
                mask.Apply();
                material.SetTexture("_SmoothnessTexture", mask);
            }
            // A plain pink material for the ribbon worn round the body. It has its own
            // material rather than the shoes' one, and it is opaque.
            var band = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = "pinkshoes_ribbon", filterMode = FilterMode.Point };
            band.SetPixel(0, 0, new Color(1f, 0.45f, 0.75f));
            band.Apply();
            ribbonMaterial = Assets.MakeMaterial(source, "Pink Shoes Ribbon", band, 0.6f);
            if (ribbonMaterial.HasProperty("_FresnelAmount"))
            {
                ribbonMaterial.SetFloat("_FresnelAmount", 0f);
            }
            // The render type is forced to opaque on the ribbon's material only, not on the shoes'
            // one.
            ribbonMaterial.SetOverrideTag("RenderType", "Opaque");

            var model = new GameObject("Pink Shoes Model") { layer = prefab.layer };
            model.transform.SetParent(prefab.transform, false);
            // side 1 makes the right shoe at x +0.0754 with positive scale. Side -1 makes the left
            // shoe at -0.0754, mirrored by the negative x scale in Shoe.
            foreach (float side in new[] { 1f, -1f })
            {
                var shoe = Shoe(model.transform, side);
                shoe.transform.localPosition = new Vector3(0.0754f * side, 0f, 0f);
                shoe.layer = prefab.layer;
            }

            // The box is 0.21 x 0.084 x 0.24 times 1.3, which is about 0.273 x 0.109 x 0.312,
            // centred 0.0546 up so it sits on the floor.
            Loot.FitBox(collider, new Bounds(new Vector3(0f, 0.0546f, 0f), new Vector3(0.21f, 0.084f, 0.24f) * Size));
            // The value range comes from the plugin's configuration entries at registration time.
            Loot.SetValue(prefab, ValuableVolume.Type.Small, Plugin.PinkValueMin.Value, Plugin.PinkValueMax.Value, DisplayName);
            // The component is added to the prefab, so every spawned copy runs its own Start,
            // Update and RPC handlers.
            prefab.AddComponent<PinkShoes>();
            // The configured PinkSpawns value is passed as it stands.
            Loot.Register(prefab, Plugin.PinkSpawns.Value);
        }

        /// <summary>
        /// Makes one shoe with the shared mesh and material. With a null parent, as Fit passes, it
        /// starts at the scene root. A negative side makes the x scale negative, mirroring the mesh
        /// into a left shoe.
        /// </summary>
        private static GameObject Shoe(Transform parent, float side)
        {
            var go = new GameObject(side > 0f ? "Pink Shoe R" : "Pink Shoe L");
            go.transform.SetParent(parent, false);
            go.transform.localScale = new Vector3(side * Size, Size, Size);
            go.AddComponent<MeshFilter>().sharedMesh = Assets.LoadMesh(Mesh);
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
            return go;
        }

        /// <summary>
        /// These are cached in Start and refilled by Parts when an RPC arrives first.
        /// </summary>
        private PhysGrabObject grab;
        private PhotonView view;
        private Collider[] colliders;

        // The renderers of the pair itself, which are hidden while the shoes are worn.
        private Renderer[] pairRenderers;

        // The player wearing this pair.
        private PlayerAvatar wearer;
        /// <summary>
        /// worn is kept apart from wearer. A destroyed wearer makes the Unity reference compare as
        /// null while worn stays true, which is how Update notices the wearer vanished and calls
        /// Abandoned.
        /// </summary>
        private bool worn;
        /// <summary>
        /// ShouldComeOff reads this for its one-second grace before tumbles count.
        /// </summary>
        private float woreAt;      // when they were put on
        /// <summary>
        /// Filled on the first read of Hint and reused after that.
        /// </summary>
        private static string hint;

        // Where the wearer's feet were and which way they faced. The host keeps these up to date.
        private Vector3 lastFeet;
        /// <summary>
        /// lastFacing starts as forward so LookRotation never gets a zero vector before FixedUpdate
        /// has run. A zero lastFeet means no position has been recorded yet, which TakeOff and
        /// Abandoned both check.
        /// </summary>
        private Vector3 lastFacing = Vector3.forward;

        // Every pair on the level, used to tell whether a player already wears one.
        private static readonly List<PinkShoes> All = new List<PinkShoes>();

        // What the shoes walk the wearer towards: a player first, else the nearest monster.
        private PlayerAvatar target;
        /// <summary>
        /// enemy and enemyParent are set together in Pick. The parent is what Alive checks, and
        /// enemyName is kept for chat lines and logs.
        /// </summary>
        private Enemy enemy;
        private EnemyParent enemyParent;
        private string enemyName;
        /// <summary>
        /// charmed holds whether the last check found a target. Pick and Drive act on its changes:
        /// falling for someone shortens the wait for a line, and losing everyone calls LetGo.
        /// </summary>
        private bool charmed;
        /// <summary>
        /// Drive counts these timers down by deltaTime. Zero makes the step run on the next frame,
        /// which is how WearRPC and Pick force an immediate re-pick or re-path.
        /// </summary>
        private float pickIn;     // how long until the target is chosen again
        private float pathIn;     // how long until the way is found again
        private float lineIn;     // how long until the next line
        private const string FirstLine = "Oh... they fit perfectly.";
        /// <summary>
        /// Path always appends the goal last, so after any Path call the list has at least one
        /// entry, and corner indexes into it.
        /// </summary>
        private readonly List<Vector3> corners = new List<Vector3>();
        private int corner;
        private NavMeshPath path;
        /// <summary>
        /// stuckFor adds up time spent nearly still. sidestepFor is the time left in a sideways
        /// step, and sidestep is its side, -1 or 1.
        /// </summary>
        private float stuckFor;
        private float sidestepFor;
        private float sidestep = 1f;

        /// <summary>
        /// {name} is replaced in Drive with the target's name, or with "you" when the name is
        /// empty.
        /// </summary>
        private static readonly string[] Lines =
        {
            "Hey {name}, are you a valuable? Because I'd carry you all the way to extraction.",
            "{name}, are you the taxman? Because you just took everything from me.",
            "{name}, is your health low? Because you made my heart drop.",
            "{name}, you must be a monster, because I can't stop running towards you.",
            "Hold still, {name}. I just want one little hug. Or forty.",
            "{name}, are you an extraction point? I'd stand next to you forever.",
            "{name}, you make my little servos go clippity-cloppity.",
            "Do you believe in love at first scan, {name}, or should I walk past again?",
            "{name}, let's go dancing. These shoes won't let me stop anyway.",
            "{name}, pink is my favourite colour now. It's actually my only colour now.",
            "Don't run, {name}! I only want to wrap you up in ribbons. Lovingly.",
            "{name}, you're worth more than every valuable on this map.",
            "{name}, call me the shop, because I've got everything you need.",
            "{name}, my eyes are spinning and it's all because of you.",
            "Clippity-cloppity, {name}, here I come!",
            "{name}, are you a cart? Because I want to ride with you.",
            "Is it hot in here or is it just {name}'s cooling fan?",
            "{name}, you're so cute I forgot how to walk. Oh wait, the shoes are doing it.",
            "{name}, I'd give you my last upgrade.",
            "Don't mind me, {name}. I'll just be right here. Very right here.",
            "{name}, did it hurt when you fell out of the truck?",
            "{name}, I'd tumble for you. I can't right now, but I would.",
        };

        // A shoe worn on a player and the things it follows.
        private class Foot
        {
            public GameObject shoe;
            public Transform anchor;     // the cosmetic parent it hangs from
            public Renderer reference;   // the renderer whose visibility it copies
            /// <summary>
            /// Captured right after reparenting, so LateUpdate can put the shoe back there every
            /// frame.
            /// </summary>
            public Vector3 local;        // where it sits under the anchor
        }
        private readonly List<Foot> feet = new List<Foot>();
        /// <summary>
        /// These objects, the swirls and the ribbon, are destroyed by ClearLooks.
        /// </summary>
        private readonly List<GameObject> extras = new List<GameObject>();
        /// <summary>
        /// Pieces whose visibility Show syncs each LateUpdate. The list only points at objects
        /// already held in extras.
        /// </summary>
        private readonly List<(GameObject go, Renderer reference)> follow = new List<(GameObject, Renderer)>();
        /// <summary>
        /// Each tinted renderer with its original materials, which ClearLooks puts back.
        /// </summary>
        private readonly List<(Renderer renderer, Material[] original)> tinted = new List<(Renderer, Material[])>();

        // The controller's sprint and crouch toggles, kept off while the shoes walk the wearer.
        private static readonly AccessTools.FieldRef<PlayerController, bool> ToggleSprint = AccessTools.FieldRefAccess<PlayerController, bool>("toggleSprint");
        /// <summary>
        /// FieldRefAccess gives by-reference access to the private fields, so Drive can assign
        /// false through them every frame.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerController, bool> ToggleCrouch = AccessTools.FieldRefAccess<PlayerController, bool>("toggleCrouch");

        // The swirls over the eyes, turned a little every frame.
        private readonly List<Transform> swirls = new List<Transform>();

        /// <summary>
        /// The model child is found by the name BuildAndRegister gave it. Registration in All is
        /// guarded so a pair appears only once.
        /// </summary>
        private void Start()
        {
            grab = GetComponent<PhysGrabObject>();
            view = GetComponent<PhotonView>();
            colliders = GetComponentsInChildren<Collider>(true);
            var model = transform.Find("Pink Shoes Model");
            pairRenderers = model ? model.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
            if (!All.Contains(this))
            {
                All.Add(this);
            }
        }

        /// <summary>
        /// Singleplayer counts as host, so host-only logic also runs offline.
        /// </summary>
        private static bool IsHost => SemiFunc.IsMasterClientOrSingleplayer();

        // Whether a player already wears a pair.
        private static bool Shod(PlayerAvatar p)
        {
            // Destroyed pairs are pruned first. A null player is never shod.
            All.RemoveAll(s => !s);
            return p && All.Exists(s => s.wearer == p);
        }

        /// <summary>
        /// Online with a view, PutOnRPC, the case flagged by toMaster, goes only to the master
        /// client, and every other RPC goes to all clients, the sender included. Offline the
        /// handler is called directly with default info, whose null Sender passes the master-only
        /// check. Any name other than the two becomes TakeOffRPC, and args[0] must be an int view
        /// ID.
        /// </summary>
        private void Send(string rpc, params object[] args)
        {
            var toMaster = rpc == "PutOnRPC";
            if (GameManager.Multiplayer() && view)
            {
                view.RPC(rpc, toMaster ? RpcTarget.MasterClient : RpcTarget.All, args);
            }
            else if (rpc == "WearRPC")
            {
                WearRPC((int)args[0]);
            }
            else if (rpc == "PutOnRPC")
            {
                PutOnRPC((int)args[0]);
            }
            else
            {
                TakeOffRPC();
            }
        }

        private static string Hint
        {
            // The bound interact key is looked up once and then reused for every later hint.
            get => hint ?? (hint = "Pink Shoes <color=#FFFFFF>[" + SemiFunc.InputDisplayReplaceTags("[interact]", "<u><b>", "</b></u>") + "]</color>");
        }

        /// <summary>
        /// Runs on every client for every pair. Tell.Tick runs before the grab check, so it ticks
        /// even on a pair without a grab object.
        /// </summary>
        private void Update()
        {
            Tell.Tick();
            if (!grab)
            {
                return;
            }

            // After Abandoned, wearer is still null, so the same frame goes on into the loose
            // branch below.
            if (worn && !wearer)
            {
                // The wearer is gone, so the shoes are loose again.
                Abandoned();
            }

            if (!wearer)
            {
                // The check is for the local player, so someone who already wears a pair sees only
                // the name and cannot put on another.
                var shod = Shod(PlayerAvatar.instance);
                // The item text is written only while Tell is showing nothing.
                if (grab.grabbedLocal && ItemInfoUI.instance && Tell.ShowingNow == null)
                {
                    ItemInfoUI.instance.ItemInfoText(null, shod ? DisplayName : Hint);
                }

                if (!shod && grab.grabbedLocal && SemiFunc.RunIsLevel() && PlayerAvatar.instance && PlayerAvatar.instance.photonView
                    && PlayerController.instance && PlayerController.instance.InputDisableTimer <= 0f && SemiFunc.InputDown(InputKey.Interact))
                {
                    // This only asks the host. Nothing changes locally until WearRPC comes back.
                    Send("PutOnRPC", PlayerAvatar.instance.photonView.ViewID);
                }
                return;
            }

            // These 0.2 second overrides are renewed every frame, so they hold while the shoes are
            // worn and lapse shortly after.
            grab.OverrideGrabDisable(0.2f);
            grab.OverrideIndestructible(0.2f);

            // Nobody may hold the shoes while they are worn.
            if (grab.grabbedLocal && PhysGrabber.instance)
            {
                PhysGrabber.instance.ReleaseObject(view ? view.ViewID : -1);
            }

            // The host decides when the shoes come off.
            if (IsHost && ShouldComeOff())
            {
                TakeOff();
            }

            // wearer is tested again because offline TakeOff clears it at once, through the direct
            // call in Send.
            if (wearer && wearer.isLocal)
            {
                Drive();
                if (charmed)
                {
                    LoveScreen.Charmed();
                }
            }
        }

        // The shoes come off when the wearer is dead, disabled or gone. After the first
        // second they also come off when the wearer tumbles without having chosen to.
        private bool ShouldComeOff()
        {
            // Called only while wearer is set. Example: a tumble 0.5 s after putting the shoes on
            // is ignored. At 1.2 s the same tumble takes them off unless the tumble component
            // reports player input, and a missing tumble component counts as not chosen.
            if (wearer.deadSet || wearer.isDisabled || !wearer.gameObject.activeInHierarchy)
            {
                return true;
            }
            if (Time.time - woreAt < 1f)
            {
                return false;
            }
            return wearer.isTumbling && (!wearer.tumble || !wearer.tumble.isPlayerInputTriggered);
        }

        // The host keeps the object at the wearer's feet. It is then in the right
        // place when the shoes come off.
        private void FixedUpdate()
        {
            // Host only. The other clients see the object move through its own network sync.
            if (!wearer || !IsHost || !grab || !grab.rb)
            {
                return;
            }

            // No update while the wearer is dead or disabled, so lastFeet keeps the last living
            // position.
            if (wearer.deadSet || wearer.isDisabled)
            {
                return;
            }

            lastFeet = wearer.transform.position;
            lastFacing = Flat(wearer.transform.forward);
            // The kinematic override is renewed every physics step and the body rides 0.1 above
            // the feet.
            grab.OverrideKinematic(0.2f);
            grab.rb.MovePosition(wearer.transform.position + Vector3.up * 0.1f);
            grab.rb.MoveRotation(Quaternion.LookRotation(lastFacing));
        }

        /// <summary>
        /// Host only. The drop point is read before Send because offline TakeOffRPC runs at once
        /// and clears wearer.
        /// </summary>
        private void TakeOff()
        {
            if (!wearer)
            {
                return;
            }

            var feet = lastFeet != Vector3.zero ? lastFeet : wearer.transform.position;
            Send("TakeOffRPC");

            // Put down where the feet were and tossed a little the way they faced.
            if (!grab || !grab.rb)
            {
                return;
            }

            // Ends the kinematic override FixedUpdate was renewing, so the body falls at once. The
            // toss is 0.5 up and 0.3 along the facing, then 1.5 m/s up plus 1 m/s forward.
            grab.OverrideKinematic(0f);
            grab.rb.isKinematic = false;
            grab.Teleport(feet + Vector3.up * 0.5f + lastFacing * 0.3f, Quaternion.LookRotation(lastFacing));
            grab.rb.linearVelocity = Vector3.up * 1.5f + lastFacing;
        }

        /// <summary>
        /// Example: (3, 5, 4) becomes (0.6, 0, 0.8). A vertical or zero vector falls back to
        /// forward.
        /// </summary>
        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward;
        }

        // Host: a player asks to put these on.
        [PunRPC]
        public void PutOnRPC(int playerViewID, PhotonMessageInfo info = default)
        {
            // Host only, and ignored while already worn. The player must be found, active, alive,
            // not tumbling, have a view and not be shod before WearRPC goes to everyone.
            if (!IsHost || wearer)
            {
                return;
            }

            var player = SemiFunc.PlayerAvatarGetFromPhotonID(playerViewID);
            if (player && !player.isDisabled && !player.deadSet && !player.isTumbling && player.photonView && !Shod(player))
            {
                Send("WearRPC", playerViewID);
            }
        }

        // Everyone: that player now wears the shoes. The pair is hidden and the shoes,
        // the swirls and the ribbon are put on them.
        [PunRPC]
        public void WearRPC(int playerViewID, PhotonMessageInfo info = default)
        {
            // A null Sender means a direct local call; otherwise the RPC must come from the master
            // client.
            if (info.Sender != null && !SemiFunc.MasterOnlyRPC(info))
            {
                return;
            }

            var player = SemiFunc.PlayerAvatarGetFromPhotonID(playerViewID);
            // Duplicates and late arrivals are dropped, so a second WearRPC cannot steal the pair.
            if (!player || wearer || Shod(player))
            {
                return;
            }

            wearer = player;
            worn = true;
            woreAt = Time.time;
            // Cleared so the host's next FixedUpdate records a fresh position for this wearer.
            lastFeet = Vector3.zero;
            Parts();
            foreach (var c in colliders)
            {
                if (c)
                {
                    c.enabled = false;
                }
            }
            foreach (var r in pairRenderers)
            {
                if (r)
                {
                    r.enabled = false;
                }
            }

            // Only the wearer's client sets up steering. Forcing pickIn and pathIn to zero makes
            // Drive choose at once, and if Pick finds someone it cuts lineIn from 4 to 1.5.
            if (player.isLocal)
            {
                if (PhysGrabber.instance && grab && grab.grabbedLocal)
                {
                    PhysGrabber.instance.ReleaseObject(view ? view.ViewID : -1);
                }
                Say(FirstLine);
                lineIn = 4f;
                // Choose a target and find the way at once.
                pathIn = 0f;
                pickIn = 0f;
                target = null;
                enemy = null;
                charmed = false;
            }
            Plugin.Log.LogDebug($"Pink Shoes: {player.playerName} put them on.");
            // Leftover pieces are cleared before new ones are fitted, so repeated wears never
            // stack.
            ClearLooks();
            Fit(player, SemiFunc.CosmeticType.FEET, 1f);         // right foot
            Fit(player, SemiFunc.CosmeticType.FOOTLEFT, -1f);    // left foot
            Eyes(player);
            Ribbon(player);
        }

        // Everyone: the shoes are taken off. The wearer looks like themselves again and the
        // pair is shown. The host stops holding the object kinematic.
        [PunRPC]
        public void TakeOffRPC(PhotonMessageInfo info = default)
        {
            // Same sender rule as WearRPC. Only the wearer's client releases camera and controls.
            if (info.Sender != null && !SemiFunc.MasterOnlyRPC(info))
            {
                return;
            }

            if (!wearer)
            {
                return;
            }

            Plugin.Log.LogDebug($"Pink Shoes: they came off {wearer.playerName}.");
            if (wearer.isLocal)
            {
                LetGo();
            }
            wearer = null;
            worn = false;
            ClearLooks();
            Parts();
            foreach (var c in colliders)
            {
                if (c)
                {
                    c.enabled = true;
                }
            }
            foreach (var r in pairRenderers)
            {
                if (r)
                {
                    r.enabled = true;
                }
            }
            if (IsHost && grab)
            {
                grab.OverrideKinematic(0f);
            }
        }

        // The wearer is gone, so the shoes are dropped where their feet were.
        private void Abandoned()
        {
            // Runs on every client that sees the wearer vanish while worn. Target and charm state
            // stay as they were. Only the host drops the body, and only when a position was
            // recorded, with no toss velocity.
            worn = false;
            ClearLooks();
            Parts();
            foreach (var c in colliders)
            {
                if (c)
                {
                    c.enabled = true;
                }
            }
            foreach (var r in pairRenderers)
            {
                if (r)
                {
                    r.enabled = true;
                }
            }
            if (IsHost && grab && grab.rb)
            {
                grab.OverrideKinematic(0f);
                grab.rb.isKinematic = false;
                if (lastFeet != Vector3.zero)
                {
                    grab.Teleport(lastFeet + Vector3.up * 0.5f, Quaternion.LookRotation(lastFacing));
                }
            }
        }

        // An RPC can arrive before Start.
        private void Parts()
        {
            // Both lookups match Start's, so colliders and renderers are found however the calls
            // are ordered.
            if (colliders == null)
            {
                colliders = GetComponentsInChildren<Collider>(true);
            }
            if (pairRenderers == null)
            {
                var m = transform.Find("Pink Shoes Model");
                pairRenderers = m ? m.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
            }
        }

        /// <summary>
        /// Leaves All and restores looks, so a destroyed pair leaves no pieces or tinted pupils
        /// behind.
        /// </summary>
        private void OnDestroy()
        {
            All.Remove(this);
            if (wearer && wearer.isLocal)
            {
                LetGo();
            }
            ClearLooks();
        }

        // Let go of the camera and the controller, so they are free again.
        private void LetGo()
        {
            // AimTargetSoftReset gets this gameObject, the same owner Drive passes when it sets
            // the aim.
            Entranced.Release();
            if (CameraAim.Instance)
            {
                CameraAim.Instance.AimTargetSoftReset(gameObject);
            }
        }

        // A random wait before the next line, within the configured range.
        private static float NextLine()
        {
            // If the configured maximum is below the minimum, the range collapses to the minimum.
            // Example: min 8, max 5 always gives 8.
            return Random.Range(Plugin.PinkLineMin.Value, Mathf.Max(Plugin.PinkLineMin.Value, Plugin.PinkLineMax.Value));
        }

        // The wearer says the line in a possessed chat bubble.
        private static void Say(string text)
        {
            var chat = ChatManager.instance;
            if (!chat)
            {
                return;
            }
            // The single line is wrapped in its own schedule start and end on the chat manager.
            chat.PossessChatScheduleStart(10);
            chat.PossessChat(ChatManager.PossessChatID.LovePotion, text, 1f, Pink, 0f);
            chat.PossessChatScheduleEnd();
        }

        // A player who is still in play.
        private static bool Alive(PlayerAvatar p)
        {
            // A null, disabled, dead or inactive player is not in play.
            return p && !p.isDisabled && !p.deadSet && p.gameObject.activeInHierarchy;
        }

        // A monster on the level that is still alive.
        private static bool Alive(EnemyParent ep)
        {
            // A monster without health, or without a health component, counts as alive while
            // spawned and active.
            return ep && ep.Spawned && ep.Enemy && ep.Enemy.gameObject.activeInHierarchy
                && (!ep.Enemy.HasHealth || !ep.Enemy.Health || !ep.Enemy.Health.dead);
        }

        // Where a monster is: its middle, not its feet.
        private static Vector3 Where(Enemy e)
        {
            return e.CenterTransform ? e.CenterTransform.position : e.transform.position;
        }

        // The shoes head for the nearest player in range first. Only when there is none do
        // they head for the nearest monster.
        private bool HasTarget => target || enemy;

        /// <summary>
        /// Distances are compared squared against range squared, so no roots are taken. Example:
        /// range 10 starts best at 100, and a player 6 m away (36) beats one 8 m away (64). On
        /// equal distances the later player in the list wins.
        /// </summary>
        private void Pick(PlayerAvatar me)
        {
            float range = Plugin.PinkCharmRange.Value;
            var from = me.transform.position;

            PlayerAvatar nearest = null;
            var best = range * range;
            foreach (var p in SemiFunc.PlayerGetList())
            {
                if (Alive(p) && p != me)
                {
                    float d = (p.transform.position - from).sqrMagnitude;
                    if (d <= best)
                    {
                        best = d;
                        nearest = p;
                    }
                }
            }

            // Drop targets that are gone and switch to a player who is nearer.
            if (target && !Alive(target))
            {
                target = null;
            }
            if (enemy && !Alive(enemyParent))
            {
                enemy = null;
            }
            // A chosen player stays the target even out of range, until they stop being alive or a
            // strictly nearer in-range player appears. A player in range always replaces a monster
            // target.
            if (nearest && nearest != target && (!target || (nearest.transform.position - from).sqrMagnitude < (target.transform.position - from).sqrMagnitude))
            {
                target = nearest;
                enemy = null;
                pathIn = 0f;
            }
            // Monsters are searched only when there is neither a player nor a living monster
            // target, so a monster stays chosen until it dies or a player comes in range.
            if (!target && !enemy && EnemyDirector.instance && EnemyDirector.instance.enemiesSpawned != null)
            {
                // Otherwise the nearest living monster in range.
                EnemyParent chase = null;
                var bestEnemy = range * range;
                foreach (var e in EnemyDirector.instance.enemiesSpawned)
                {
                    if (!Alive(e))
                    {
                        continue;
                    }
                    float d = (Where(e.Enemy) - from).sqrMagnitude;
                    if (d <= bestEnemy)
                    {
                        bestEnemy = d;
                        chase = e;
                    }
                }
                if (chase)
                {
                    enemy = chase.Enemy;
                    enemyParent = chase;
                    enemyName = chase.enemyName;
                    pathIn = 0f;
                }
            }

            // Falling for someone brings the next line forward to 1.5 s. Losing everyone releases
            // the controls.
            var nowCharmed = HasTarget;
            if (nowCharmed && !charmed)
            {
                Plugin.Log.LogDebug($"Pink Shoes: {me.playerName} fell for {(target ? target.playerName : enemyName)}.");
                lineIn = 1.5f;
            }
            if (!nowCharmed && charmed)
            {
                LetGo();
            }
            charmed = nowCharmed;
        }

        /// <summary>
        /// Runs only on the wearer's client, each frame. While disabled, dead or tumbling, the
        /// controls are released, but charmed and the targets are kept for later.
        /// </summary>
        private void Drive()
        {
            var me = wearer;
            var pc = PlayerController.instance;
            if (!pc || me.isDisabled || me.deadSet || me.isTumbling)
            {
                Entranced.Release();
                return;
            }

            // The target is chosen again every second; aliveness is checked every frame below.
            if ((pickIn -= Time.deltaTime) <= 0f)
            {
                pickIn = 1f;
                Pick(me);
            }
            if (target && !Alive(target))
            {
                target = null;
            }
            if (enemy && !Alive(enemyParent))
            {
                enemy = null;
            }

            if (!HasTarget)
            {
                // Nobody in range, so let go of the wearer.
                if (charmed)
                {
                    LetGo();
                    charmed = false;
                }
                return;
            }

            var feet = me.transform.position;
            var goal = target ? target.transform.position : Where(enemy);
            // Monster targets stop at 1.45 because the monster's centre, not its feet, is
            // measured.
            var stopAt = target ? HugDistance : 1.45f; // a monster is bigger than a player, so stop further off

            // Find the way there, round anything in between.
            if ((pathIn -= Time.deltaTime) <= 0f)
            {
                pathIn = 0.5f;
                Path(feet, goal);
            }
            // Corners within 0.5 m flat are skipped, but never the last, which is the goal Path
            // appended.
            while (corner < corners.Count - 1 && FlatDist(feet, corners[corner]) < 0.5f)
            {
                corner++;
            }
            var point = corner < corners.Count ? corners[corner] : goal;

            // When close and on the same level, head straight for them.
            var dist = FlatDist(feet, goal);
            // Example: a player 2 m away and 0.5 m higher counts as same level, so the wearer
            // heads straight at them and ignores the path.
            var sameLevel = Mathf.Abs(goal.y - feet.y) < (target ? 1.2f : 2f);
            if (dist < 3f && sameLevel)
            {
                point = goal;
            }

            var dir = Flat(point - feet);
            var close = dist < stopAt && sameLevel;

            // When close, sway from side to side in front of them at a slower pace.
            float speed = 1f;
            if (close)
            {
                var side = Vector3.Cross(Vector3.up, dir);
                // The direction mixes 0.6 forward with 0.8 sideways times sin(7t), then
                // normalises, so the sway repeats about every 0.9 s at 0.6 speed.
                dir = (dir * 0.6f + side * Mathf.Sin(Time.time * 7f) * 0.8f).normalized;
                speed = 0.6f;
            }
            else
            {
                // Barely moving while still a way off means they are stuck against something.
                // Step sideways for a moment, to a random side.
                var speedNow = pc.rb ? new Vector3(pc.rb.linearVelocity.x, 0, pc.rb.linearVelocity.z).magnitude : 1f;
                if (sidestepFor > 0f)
                {
                    sidestepFor -= Time.deltaTime;
                    // Adding the perpendicular to the heading turns the step 45 degrees to the
                    // chosen side.
                    dir = (dir + Vector3.Cross(Vector3.up, dir) * sidestep).normalized;
                }
                else
                {
                    // Time is added only while slower than 0.25 m/s. After 1.5 s the wearer steps
                    // sideways for 0.8 s to a random side and the way is found again.
                    if (speedNow < 0.25f && ((stuckFor += Time.deltaTime) > 1.5f))
                    {
                        stuckFor = 0f;
                        sidestepFor = 0.8f;
                        sidestep = Random.value < 0.5f ? -1f : 1f;
                        pathIn = 0f;
                    }
                    if (speedNow >= 0.25f)
                    {
                        stuckFor = 0f;
                    }
                }
            }

            // The world direction is turned into the controller's own space. Its x strafes and its
            // z drives forward, given to MoveY.
            var move = pc.transform.InverseTransformDirection(dir);
            Entranced.MoveX = move.x * speed;
            Entranced.MoveY = move.z * speed;
            // Sprinting needs a positive run distance, not being close, and being further away
            // than that distance.
            Entranced.Sprint = !close && Plugin.PinkRunDistance.Value > 0f && dist > Plugin.PinkRunDistance.Value;
            Entranced.Keep();
            // The speed multiplier lasts 0.2 s and is renewed every frame, as are the two toggles
            // kept off.
            pc.MoveMult(Plugin.PinkWalkSpeed.Value, 0.2f);
            ToggleSprint(pc) = false;
            ToggleCrouch(pc) = false;

            // While far away, look a little ahead along the way. Close up, look at the
            // target's eyes, or a little above the target's position.
            if (CameraAim.Instance)
            {
                Vector3 gaze;
                if (dist > 3f)
                {
                    // Far away, the gaze is 1.4 above the feet at the next point, pushed 2 m
                    // further along the heading.
                    gaze = new Vector3(point.x, feet.y + 1.4f, point.z) + dir * 2f;
                }
                else
                {
                    gaze = target && target.PlayerVisionTarget && target.PlayerVisionTarget.VisionTransform
                        ? target.PlayerVisionTarget.VisionTransform.position
                        : goal + Vector3.up * 0.3f;
                }
                // This gameObject is passed as the owner that LetGo later resets.
                CameraAim.Instance.AimTargetSoftSet(gaze, 0.25f, 3f, 3f, gameObject, 50);
            }

            if ((lineIn -= Time.deltaTime) <= 0f)
            {
                lineIn = NextLine();
                var name = target ? target.playerName : enemyName;
                // An empty or null name becomes "you", and every {name} in the line is replaced.
                Say(Lines[Random.Range(0, Lines.Length)].Replace("{name}", string.IsNullOrEmpty(name) ? "you" : name));
            }
        }

        /// <summary>
        /// Height is ignored. Example: (0, 5, 0) to (3, 0, 4) is 5.
        /// </summary>
        private static float FlatDist(Vector3 a, Vector3 b)
        {
            a.y = b.y = 0;
            return Vector3.Distance(a, b);
        }

        // Fill in the way round anything in between.
        private void Path(Vector3 from, Vector3 to)
        {
            // Both ends are snapped to the navmesh within 2.5 m. Example: a three-corner path
            // gives [start, c1, end, goal] with corner 1. With no path the list is just [goal]
            // with corner 0.
            corners.Clear();
            corner = 0;
            path ??= new NavMeshPath();
            if (NavMesh.SamplePosition(from, out var here, 2.5f, NavMesh.AllAreas)
                && NavMesh.SamplePosition(to, out var there, 2.5f, NavMesh.AllAreas)
                && NavMesh.CalculatePath(here.position, there.position, NavMesh.AllAreas, path)
                && path.status != NavMeshPathStatus.PathInvalid)
            {
                corners.AddRange(path.corners);
                if (corners.Count > 1)
                {
                    corner = 1; // the first is where they are standing
                }
            }
            corners.Add(to); // and straight there if there is no path
        }

        /// <summary>
        /// Runs on every client. Each shoe is put back at its fitted spot, then lifted if below the
        /// feet. Example: a shoe at y 0.95 over feet at 1.0 is raised by 0.05.
        /// </summary>
        private void LateUpdate()
        {
            if (!wearer)
            {
                return;
            }

            // Each shoe goes back where it was fitted, and never below the wearer's feet.
            foreach (var foot in feet)
            {
                if (!foot.shoe)
                {
                    continue;
                }

                var t = foot.shoe.transform;
                t.localPosition = foot.local;
                var floor = wearer.transform.position.y;
                if (t.position.y < floor)
                {
                    t.position += Vector3.up * (floor - t.position.y);
                }
                Show(foot.shoe, foot.reference, foot.anchor);
            }

            // A piece's own parent serves as its anchor, so it hides when that parent goes
            // inactive.
            foreach (var f in follow)
            {
                Show(f.go, f.reference, f.go ? f.go.transform.parent : null);
            }

            // The swirls spin.
            foreach (var t in swirls)
            {
                if (t)
                {
                    // The swirl's local z faces into the pupil, so this turns it in place at 200
                    // degrees a second.
                    t.Rotate(0f, 0f, -200f * Time.deltaTime, Space.Self);
                }
            }
        }

        // A piece is shown only while its anchor is there and the renderer it copies is
        // shown. It also takes that renderer's layer and shadow setting.
        private static void Show(GameObject go, Renderer reference, Transform anchor)
        {
            // A piece takes the reference's layer, so it is drawn or culled with it. The swirl is
            // told apart only by the name Eyes gives it, so renaming either breaks this.
            if (!go)
            {
                return;
            }
            // Without a reference renderer, the anchor being active is enough.
            var on = anchor && (reference ? reference.enabled && reference.gameObject.activeInHierarchy : anchor.gameObject.activeInHierarchy);
            if (go.activeSelf != on)
            {
                go.SetActive(on);
            }

            if (!on || !reference)
            {
                return;
            }

            go.layer = reference.gameObject.layer;
            var mr = go.GetComponent<MeshRenderer>();
            if (mr && go.name != "Pink Shoes Swirl" && mr.shadowCastingMode != reference.shadowCastingMode)
            {
                mr.shadowCastingMode = reference.shadowCastingMode;
            }
            if (mr && go.name == "Pink Shoes Swirl")
            {
                // The swirl casts no shadow of its own. It is hidden where the eye is
                // drawn as a shadow only.
                mr.enabled = reference.shadowCastingMode != ShadowCastingMode.ShadowsOnly;
            }
        }

        // Remove everything put on the wearer and give their eyes back their own materials.
        private void ClearLooks()
        {
            // Safe to call again: the lists are emptied, so a second call does nothing. follow is
            // only cleared, because its objects are destroyed through extras.
            foreach (var foot in feet)
            {
                if (foot.shoe)
                {
                    Object.Destroy(foot.shoe);
                }
            }
            feet.Clear();
            foreach (var e in extras)
            {
                if (e)
                {
                    // The ribbon's mesh is made anew for each wear, so it goes with its object.
                    if (e.name == "Pink Shoes Ribbon")
                    {
                        Object.Destroy(e.GetComponent<MeshFilter>().sharedMesh);
                    }
                    Object.Destroy(e);
                }
            }
            extras.Clear();
            follow.Clear();
            swirls.Clear();
            // Destroy the pink copies and put the original materials back.
            foreach (var (renderer, original) in tinted)
            {
                if (renderer)
                {
                    foreach (var m in renderer.sharedMaterials)
                    {
                        // The suffix matches the one Tint adds, so only the pink copies are
                        // destroyed and never the originals.
                        if (m && m.name.EndsWith("(Pink Shoes)"))
                        {
                            Object.Destroy(m);
                        }
                    }
                    renderer.sharedMaterials = original;
                }
            }
            tinted.Clear();
        }

        // Every mesh renderer and skinned mesh renderer in the given cosmetic slots of a player.
        private static List<Renderer> SlotMeshes(PlayerCosmetics cos, params SemiFunc.CosmeticType[] slots)
        {
            // Each slot's first matching parent is used. Inactive children are included, and
            // renderers other than mesh and skinned mesh are dropped.
            var meshes = new List<Renderer>();
            if (!cos || cos.cosmeticParents == null)
            {
                return meshes;
            }
            foreach (var slot in slots)
            {
                var part = cos.cosmeticParents.Find(x => x.cosmeticType == slot);
                if (part?.baseMeshes != null)
                {
                    foreach (var t in part.baseMeshes)
                    {
                        if (t)
                        {
                            meshes.AddRange(t.GetComponentsInChildren<Renderer>(true));
                        }
                    }
                }
            }
            meshes.RemoveAll(r => !(r is MeshRenderer || r is SkinnedMeshRenderer));
            return meshes;
        }

        // The eight corners of each of those meshes' bounds, in world space.
        private static IEnumerable<Vector3> Corners(List<Renderer> meshes)
        {
            // Corners are produced lazily from each mesh's local bounds through the renderer's
            // transform, so a skinned mesh's bone pose is not counted.
            foreach (var r in meshes)
            {
                Mesh mesh;
                if (r is SkinnedMeshRenderer skinned)
                {
                    mesh = skinned.sharedMesh;
                }
                else
                {
                    mesh = r.GetComponent<MeshFilter>()?.sharedMesh;
                }
                if (!mesh)
                {
                    continue;
                }
                var b = mesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // The three low bits of i pick max or min for x, y and z. Example: i = 5,
                    // binary 101, gives max x, min y, max z.
                    yield return r.transform.TransformPoint(new Vector3(
                        (i % 2 == 0) ? b.min.x : b.max.x,
                        (i / 2 % 2 == 0) ? b.min.y : b.max.y,
                        (i / 4 == 0) ? b.min.z : b.max.z));
                }
            }
        }

        // Put a shoe on the wearer, hung from one of their cosmetic parents. It stands on the
        // ground under the middle of that leg, a little forward, and then moves with the parent.
        private void Fit(PlayerAvatar p, SemiFunc.CosmeticType type, float side)
        {
            // Without the cosmetic parent the shoe is skipped with a warning, and the rest of the
            // look is still fitted.
            PlayerCosmetics cos = p.playerCosmetics;
            var parent = cos && cos.cosmeticParents != null
                ? cos.cosmeticParents.Find(x => x.cosmeticType == type)?.parent
                : null;
            if (!parent)
            {
                Plugin.Log.LogWarning($"Pink Shoes: {p.name} has no {type} attachment point.");
                return;
            }

            var rightFoot = type == SemiFunc.CosmeticType.FEET;
            // FEET measures the LEGLOWERLEFT and LEGLEFT meshes; the other foot measures the
            // right-hand leg slots.
            var meshes = rightFoot
                ? SlotMeshes(cos, SemiFunc.CosmeticType.LEGLOWERLEFT, SemiFunc.CosmeticType.LEGLEFT) // where the leg is
                : SlotMeshes(cos, SemiFunc.CosmeticType.LEGLOWERRIGHT, SemiFunc.CosmeticType.LEGRIGHT);

            // Across the body: a little to its side, or the middle of the leg if it can be measured.
            var forward = Flat(p.playerAvatarVisuals ? p.playerAvatarVisuals.transform.forward : p.transform.forward);
            var right = Vector3.Cross(Vector3.up, forward); // the wearer's right
            // The default margin is 0.07 along the wearer's right for FEET and 0.07 the other way
            // for FOOTLEFT.
            var margin = 0.07f * (rightFoot ? 1f : -1f);
            if (meshes.Count > 0)
            {
                float front = float.MaxValue, back = float.MinValue;
                foreach (var x in Corners(meshes))
                {
                    // Signed distance of each corner along the right side from the avatar's
                    // origin. Example: a span from 0.02 to 0.14 gives mid 0.08, used as the
                    // margin. A span from 0.1 to 0.5 gives 0.3, over 0.2, so the default stays.
                    var d = Vector3.Dot(x - p.transform.position, right);
                    front = Mathf.Min(front, d);
                    back = Mathf.Max(back, d);
                }
                var mid = (front + back) / 2f;
                if (Mathf.Abs(mid) < 0.2f)
                {
                    margin = mid;
                }
            }
            // Example: a parent 0.05 ahead gives depth 0.1215. A parent 0.4 ahead gives 0.4715,
            // over 0.3, so depth falls back to 0.0715.
            var depth = Vector3.Dot(parent.position - p.transform.position, forward) + HeelToLeg;
            // An attachment point far from the leg is ignored.
            if (Mathf.Abs(depth) > 0.3f)
            {
                depth = HeelToLeg;
            }
            // The height is the avatar's origin, so the shoe starts on the ground under the leg.
            var at = p.transform.position + right * margin + forward * depth;

            var shoe = Shoe(null, side);
            shoe.name = "Pink Shoe (worn) " + type;
            shoe.transform.SetPositionAndRotation(at, Quaternion.LookRotation(forward));
            // The world pose is kept while reparenting. The local position read next is what
            // LateUpdate keeps restoring.
            shoe.transform.SetParent(parent, true); // moves with the cosmetic parent
            // The first leg mesh is the visibility reference. Without one, Show goes by the anchor
            // alone.
            var foot = new Foot { shoe = shoe, anchor = parent, reference = meshes.Count > 0 ? meshes[0] : null, local = shoe.transform.localPosition };
            feet.Add(foot);
            Show(foot.shoe, foot.reference, foot.anchor); // right from the first frame
        }

        // The pupils turn pink, and a spinning swirl is laid over each of them.
        private void Eyes(PlayerAvatar p)
        {
            // Without eye visuals, neither pupil is tinted or swirled.
            var visuals = p.playerAvatarVisuals ? p.playerAvatarVisuals.playerEyes : null;
            if (!visuals)
            {
                Plugin.Log.LogWarning($"Pink Shoes: {p.name} has no eyes to swirl.");
                return;
            }
            // Each pupil is paired with its eye, and a missing pupil is skipped.
            foreach (var (pupil, eye) in new[] { (visuals.pupilLeft, visuals.eyeLeft), (visuals.pupilRight, visuals.eyeRight) })
            {
                if (!pupil)
                {
                    continue;
                }

                var meshes = new List<Renderer>(pupil.GetComponentsInChildren<Renderer>(true));
                meshes.RemoveAll(r => !(r is MeshRenderer || r is SkinnedMeshRenderer));
                if (meshes.Count == 0)
                {
                    Plugin.Log.LogWarning($"Pink Shoes: {p.name}'s pupil \"{pupil.name}\" has no model.");
                    continue;
                }

                // Every pupil renderer gets pink copies of its materials while the shoes are
                // worn. The originals are kept so they can be put back.
                var bounds = meshes[0].bounds;
                // The originals are recorded before the copies are assigned, so ClearLooks can
                // always put back what was there. Null material slots stay null.
                foreach (var m in meshes)
                {
                    bounds.Encapsulate(m.bounds);
                    var original = m.sharedMaterials;
                    tinted.Add((m, original));
                    var colored = new Material[original.Length];
                    for (int i = 0; i < original.Length; i++)
                    {
                        colored[i] = original[i] ? Tint(original[i]) : null;
                    }
                    m.sharedMaterials = colored;
                }

                // The direction the pupil looks out of the eye. Without one, the way the body faces.
                var along = eye ? pupil.position - eye.position : Vector3.zero;
                var forward = along.sqrMagnitude > 1e-8f ? along.normalized
                    : p.playerAvatarVisuals.transform.forward;
                // The bounds' half size is projected on the look direction. Example: extents
                // (0.02, 0.02, 0.01) looking along z reach 0.01, so the swirl sits 0.012 out from
                // the centre.
                var reach = Mathf.Abs(Vector3.Dot(bounds.extents, new Vector3(Mathf.Abs(forward.x), Mathf.Abs(forward.y), Mathf.Abs(forward.z))));
                // The largest side plus 15%, then clamped to 0.01..0.2 m. Example: a 0.03 m pupil
                // gets a 0.0345 m swirl.
                var size = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z)) * 1.15f; // just over the pupil

                var spiral = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                spiral.name = "Pink Shoes Swirl";
                // The primitive's collider is removed so the swirl never blocks anything on the
                // face.
                var col = spiral.GetComponent<Collider>();
                if (col)
                {
                    Object.Destroy(col);
                }
                spiral.GetComponent<MeshRenderer>().sharedMaterial = Fx.Mat("pinkshoes_swirl");
                spiral.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off; // floats over the eye
                // Placed just in front of the pupil's surface, facing back at it.
                spiral.transform.SetPositionAndRotation(bounds.center + forward * (reach + 0.002f), Quaternion.LookRotation(-forward));
                // Slightly larger than the pupil, within limits.
                spiral.transform.localScale = Vector3.one * Mathf.Clamp(size, 0.01f, 0.2f);
                // The world pose is kept, so the swirl follows the pupil with the offset and size
                // set above.
                spiral.transform.SetParent(pupil, true); // on the eye, moving with it
                extras.Add(spiral);
                swirls.Add(spiral.transform); // and turned a little each frame
                // The first pupil renderer is the reference, so Show hides the swirl wherever that
                // eye is hidden or drawn as a shadow only.
                follow.Add((spiral, meshes[0]));
                Plugin.Log.LogDebug($"Pink Shoes: swirled {p.name}'s pupil \"{pupil.name}\" ({meshes.Count} renderers, shader {(meshes[0].sharedMaterial ? meshes[0].sharedMaterial.shader.name : "none")}, size {size:F3} m).");
            }
        }

        // A copy of the material in pink: every colour except emission and fresnel, white
        // base textures, and a pink glow.
        private static Material Tint(Material m)
        {
            // The copy's name ends in the suffix ClearLooks looks for when destroying copies.
            var copy = new Material(m) { name = m.name + " (Pink Shoes)" };
            var shader = copy.shader;
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                var name = shader.GetPropertyName(i);
                var type = shader.GetPropertyType(i);
                // Every colour property whose name lacks Emission and Fresnel becomes pink, tint
                // and specular colours included.
                if (type == ShaderPropertyType.Color && !name.Contains("Emission") && !name.Contains("Fresnel"))
                {
                    copy.SetColor(name, Pink);
                }
                // A white base texture, so the pink is not darkened by the original one.
                if (type == ShaderPropertyType.Texture && (name == "_BaseTexture" || name == "_MainTex" || name == "_AlbedoTexture" || name == "_BaseMap"))
                {
                    copy.SetTexture(name, Texture2D.whiteTexture);
                }
            }
            // A pink glow, so the pupils stay pink in the dark.
            if (copy.HasProperty("_EmissionColor"))
            {
                // 0.6 times Pink is (0.6, 0.21, 0.42, 0.6). The keyword is enabled on the copy
                // only.
                copy.SetColor("_EmissionColor", Pink * 0.6f);
                copy.EnableKeyword("_EMISSION");
            }
            if (copy.HasProperty("_EmissionTexture"))
            {
                copy.SetTexture("_EmissionTexture", Texture2D.whiteTexture);
            }
            return copy;
        }

        /// <summary>
        /// Builds a two-sided spiral band mesh of three turns in the UPPER_TORSO parent's space,
        /// hangs it there, and registers it for cleanup and visibility.
        /// </summary>
        private void Ribbon(PlayerAvatar p)
        {
            PlayerCosmetics cos = p.playerCosmetics;
            var parent = cos && cos.cosmeticParents != null
                ? cos.cosmeticParents.Find(x => x.cosmeticType == SemiFunc.CosmeticType.UPPER_TORSO)?.parent
                : null;
            if (!parent)
            {
                Plugin.Log.LogWarning($"Pink Shoes: {p.name} has no body attachment point.");
                return;
            }

            // The ribbon is sized to the body's own meshes where there are any: their girth,
            // their middle and their height. Otherwise it uses a semibot's size round the
            // attachment point.
            var meshes = SlotMeshes(cos,
                SemiFunc.CosmeticType.BODYTOP, SemiFunc.CosmeticType.BODYBOTTOM);
            var visuals = p.playerAvatarVisuals ? p.playerAvatarVisuals.transform : p.transform;
            var fwd = Flat(visuals.forward);
            var right = Vector3.Cross(Vector3.up, fwd);
            var centre = parent.position;
            var rx = 0.17f; // front to back
            var rz = 0.2f;  // across
            // A point on the ellipse round the body at the given angle. Angle 0 is rz out to the
            // wearer's right.
            Vector3 Edge(float angle) => right * Mathf.Cos(angle) * rz + fwd * Mathf.Sin(angle) * rx;
            // The body's height, around the attachment point.
            var low = parent.position.y - 0.3f;
            var high = parent.position.y + 0.2f;
            if (meshes.Count > 0)
            {
                float fb0 = float.MaxValue, fb1 = float.MinValue, lr0 = float.MaxValue, lr1 = float.MinValue, y0 = float.MaxValue, y1 = float.MinValue;
                foreach (var x in Corners(meshes))
                {
                    // World corners are projected onto the flat forward and right axes. Since
                    // those are horizontal and at right angles, the rebuilt centre is a horizontal
                    // point, of which only x and z are used.
                    var fb = Vector3.Dot(x, fwd);
                    var lr = Vector3.Dot(x, right);
                    fb0 = Mathf.Min(fb0, fb);
                    fb1 = Mathf.Max(fb1, fb);
                    lr0 = Mathf.Min(lr0, lr);
                    lr1 = Mathf.Max(lr1, lr);
                    y0 = Mathf.Min(y0, x.y);
                    y1 = Mathf.Max(y1, x.y);
                }
                centre = fwd * ((fb0 + fb1) / 2f) + right * ((lr0 + lr1) / 2f);
                rx = (fb1 - fb0) / 2f;
                rz = (lr1 - lr0) / 2f;
                low = y0;
                high = y1;
            }

            var pitch = high - low;
            // Any size outside 0.1..1.5 m tall or 0.03..0.6 m half-width falls back to the
            // defaults. Example: a body mesh 0.4 m across gives rz 0.2, which passes.
            if (pitch < 0.1f || pitch > 1.5f || rx < 0.03f || rx > 0.6f || rz < 0.03f || rz > 0.6f)
            {
                Plugin.Log.LogWarning($"Pink Shoes: {p.name}'s body measured oddly ({rz * 2f:F2} x {rx * 2f:F2} x {pitch:F2} m), using a semibot's size.");
                centre = parent.position;
                rx = 0.17f;
                rz = 0.2f;
                low = parent.position.y - 0.3f;
                high = parent.position.y + 0.2f;
                pitch = high - low;
            }

            rx = rx * 1.1f; // 10% wider, so it sits outside the body
            rz = rz * 1.1f; // 10% wider, so it sits outside the body

            // Three turns round the body, from just above its lowest point to just below its highest.
            float bottom = low + pitch * 0.12f, top = high - pitch * 0.12f;
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var tris = new List<int>();
            // 220 steps make 221 pairs of vertices per face, so 442 vertices and 440 triangles per
            // face and 884 vertices in all.
            const float turns = 3f;
            // Which way the first step of the band winds, seen from outside.
            var start = Edge(0f);
            var above = start + Vector3.up * 0.06f;
            var ahead = Edge(turns * Mathf.PI * 2f / 220f) + Vector3.up * ((top - bottom) / 220f);
            // The cross product of the upward edge and the first forward step, checked against the
            // right axis, shows whether the default winding faces outward at angle 0. If not, both
            // faces swap winding.
            var inverted = Vector3.Dot(Vector3.Cross(above - start, ahead - start), right) < 0f;
            // Both faces of the band: first the outside, then the inside.
            for (int pass = 0; pass < 2; pass++)
            {
                int first = verts.Count;
                for (int i = 0; i <= 220; i++)
                {
                    float t = (float)i / 220;
                    float a = t * turns * Mathf.PI * 2;
                    float b = Mathf.Lerp(bottom, top, t);
                    // A 4% ripple, three bumps per turn.
                    float flare = 1 + 0.04f * Mathf.Sin(a * 3); // a slight ripple in its girth
                    var along = right * Mathf.Cos(a) * rz * flare + fwd * Mathf.Sin(a) * rx * flare;
                    var axisPoint = new Vector3(centre.x, b, centre.z);
                    // For the ellipse (rz cos a, rx sin a), the outward normal lies along (cos a /
                    // rz, sin a / rx), which stays square to the band even when the radii differ.
                    var outward = (right * Mathf.Cos(a) / rz + fwd * Mathf.Sin(a) / rx).normalized;
                    var halfWidth = Vector3.up * 0.03f; // half the band's width
                    var lower = axisPoint + along - halfWidth;
                    // The two edges are 0.06 m apart.
                    var upper = axisPoint + along + halfWidth;
                    // Into the attachment point's own space.
                    verts.Add(parent.InverseTransformPoint(lower));
                    verts.Add(parent.InverseTransformPoint(upper));
                    // The inside face reuses the same positions with flipped normals.
                    var normal = parent.InverseTransformDirection(pass == 0 ? outward : -outward);
                    normals.Add(normal);
                    normals.Add(normal);
                }
                for (int i = 0; i < 220; i++)
                {
                    int q = first + i * 2;
                    // The outside face and the inside face wind opposite ways, so each is seen
                    // from its own side whatever the inverted check gave.
                    if ((pass == 0) != inverted)
                    {
                        tris.Add(q); tris.Add(q + 1); tris.Add(q + 2);
                        tris.Add(q + 1); tris.Add(q + 3); tris.Add(q + 2);
                    }
                    else
                    {
                        tris.Add(q); tris.Add(q + 2); tris.Add(q + 1);
                        tris.Add(q + 1); tris.Add(q + 2); tris.Add(q + 3);
                    }
                }
            }

            var mesh = new Mesh { name = "Pink Shoes Ribbon" };
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetTriangles(tris, 0);
            var uv = new Vector2[verts.Count];
            for (int i = 0; i < uv.Length; i++)
            {
                // Every vertex samples the same spot, so the band shows the single-pixel ribbon
                // colour throughout.
                uv[i] = new Vector2(0.5f, 0.5f); // the band's own - pink the whole way round
            }
            mesh.uv = uv;
            mesh.RecalculateBounds();
            var go = new GameObject("Pink Shoes Ribbon");
            // worldPositionStays is false, leaving an identity local transform, so the
            // parent-space vertices land where they were measured.
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = ribbonMaterial;
            extras.Add(go);
            // The first body mesh, if any, is the visibility reference; otherwise Show goes by the
            // parent alone.
            follow.Add((go, meshes.Count > 0 ? meshes[0] : null));
            Show(go, meshes.Count > 0 ? meshes[0] : null, parent); // right from the first frame
            Plugin.Log.LogDebug($"Pink Shoes: ribbon round {p.name}: body {rz * 2f:F2} x {rx * 2f:F2} m, {bottom - p.transform.position.y:F2} to {top - p.transform.position.y:F2} m up, on \"{parent.name}\".");
        }
    }
}
