/*
 * Builds a carryable stall valuable once at load time, then lets the player holding it step inside
 * and answer a three-question terminal. Control starts in the local Update on interact and goes to
 * StallInRPC on the Master Client, which broadcasts StallTakeRPC so every client records the
 * occupant, ignores collisions and swings the door. Answers sent through Answer reach
 * StallAnswersRPC on the Master Client, which broadcasts StallOutcomeRPC to apply the upgrade or
 * the blast and release the player. The health cost is stored per Steam id in a dictionary inside
 * StatsManager, and a Harmony postfix on GetPlayerMaxHealth subtracts it whenever the game asks
 * for maximum health. In single player each RPC method is called directly instead of being sent.
 */
using System.Reflection;
using UnityEngine;
using HarmonyLib;
using TMPro;
using BepInEx.Logging;
using Photon.Pun;
using REPOLib.Modules;
using System.Collections.Generic;
using System.Collections;
using System;

namespace LimbusCompanyItems {
    // A tall stall valuable. Interacting while holding it puts the player inside, the door swings, and a terminal asks yes/no questions.
    // Three yes upgrades their grab strength for good at the cost of some maximum health. Three no and it explodes. Anything else does nothing.
    internal class SurgeryStall: MonoBehaviour {
        /// <summary>
        /// LootName names the cloned root object; DisplayName is what players see and also prefixes
        /// the hint, log lines and material names.
        /// </summary>
        internal const string LootName = "Valuable Surgery Stall";
        internal const string DisplayName = "Have You Become Strong?";
        /// <summary>
        /// Mesh names handed to Assets.LoadMesh for the body, display, monitor and door pieces.
        /// </summary>
        const string Mesh = "surgerystall";
        const string DisplayMesh = "surgerystall_display";
        const string MonitorMesh = "surgerystall_monitor";
        const string DoorMesh = "surgerystall_door";
        // The door rests closed and swings DoorOpen degrees around the vertical line through this hinge point.
        static readonly Vector3 Hinge = new Vector3(-0.4698f, 0, -0.522f); // in the model's coordinates
        /// <summary>
        /// One full swing is open for DoorTime, a 0.7 s pause, then shut for DoorTime: 0.4 + 0.7 +
        /// 0.4 = 1.5 s.
        /// </summary>
        const float DoorOpen = 100f;
        const float DoorTime = 0.4f;
        // Health taken off each player by the stall, keyed by Steam id and kept among the game's stats dictionaries.
        internal const string Surgeries = "limbusSurgery";
        const int MinHealth = 10; // maximum health is never taken below this
        /// <summary>
        /// The same offset is used for the model, the centre of the fitted collider and the
        /// explosion point, so they all line up.
        /// </summary>
        const float Forward = 0.59f; // how far forward the model sits from the object's origin
        internal static PrefabRef Prefab;
        internal static readonly Vector3 PlaceHalf = new Vector3(0.6f, 1.46f, 0.58f);
        /// <summary>
        /// Inside and Outside are in the stall's own space and go through TransformPoint on each
        /// use, so they follow the stall however it is moved or turned; Inside's z equals Forward,
        /// the model's centre, and Outside is about a metre further out.
        /// </summary>
        static readonly Vector3 Inside = new Vector3(0, 0.18f, 0.59f);
        static readonly Vector3 Outside = new Vector3(0, 0.1f, 1.64f);
        /// <summary>
        /// Static, so every stall shares the two display materials made in BuildAndRegister; Update
        /// switches between them to make the display blink.
        /// </summary>
        static Material segOff, segOn;
        // What the monitor shows.
        const string Idle = "DO YOU LOVE THE CITY YOU LIVE IN?";
        PhysGrabObject grab;
        PhotonView view;
        TMP_Text monitor;            // the little screen above the door
        Transform doorHinge;         // the door, which swings open when somebody steps in and again when they're done
        /// <summary>
        /// Kept so a new swing can stop one still running rather than having two coroutines fight
        /// over the door.
        /// </summary>
        Coroutine swinging;
        static HingeAudio doorSounds; // borrowed from the first hinge found in the level
        MeshRenderer display;

        /// <summary>
        /// Everything below builds the prefab once; the child objects are created before
        /// SurgeryStall is added and before Register, and Start later finds them by the exact names
        /// given here, so renaming any of them leaves that piece unwired.
        /// </summary>
        internal static void BuildAndRegister() {
            GameObject root = Loot.CloneValuable(Loot.Big, LootName, out Material baseMat, out BoxCollider box);
            Loot.Mass(root, 6f);
            GameObject model = new GameObject("Stall Model") { layer = root.layer };
            model.transform.SetParent(root.transform, false);
            // The model is turned 180 degrees about the vertical axis and pushed Forward along z,
            // so its door faces the object's local forward.
            model.transform.localRotation = Quaternion.Euler(0, 180f, 0);
            model.transform.localPosition = new Vector3(0, 0, Forward);
            model.AddComponent<MeshFilter>().sharedMesh = Assets.LoadMesh(Mesh);
            model.AddComponent<MeshRenderer>().sharedMaterial = Assets.MakeMaterial(baseMat, DisplayName, Assets.LoadTexture("surgerystall_albedo"), 0.35f);

            GameObject hinge = new GameObject("Stall Door Hinge") { layer = root.layer };
            hinge.transform.SetParent(model.transform, false);
            hinge.transform.localPosition = Hinge;
            GameObject door = new GameObject("Stall Door") { layer = root.layer };
            door.transform.SetParent(hinge.transform, false);
            // Undoes the hinge offset so the door mesh lands exactly where it would without the
            // hinge.
            door.transform.localPosition = -Hinge;
            door.AddComponent<MeshFilter>().sharedMesh = Assets.LoadMesh(DoorMesh);
            door.AddComponent<MeshRenderer>().sharedMaterial = Assets.MakeMaterial(baseMat, DisplayName + " Door", Assets.LoadTexture("surgerystall_door_albedo"), 0.35f);

            GameObject disp = new GameObject("Stall Display") { layer = root.layer };
            disp.transform.SetParent(model.transform, false);
            disp.AddComponent<MeshFilter>().sharedMesh = Assets.LoadMesh(DisplayMesh);
            Texture2D dispTex = Assets.LoadTexture("surgerystall_display_albedo");
            segOff = Assets.MakeMaterial(baseMat, DisplayName + " Display", dispTex, 0.6f);
            segOn = Assets.MakeMaterial(baseMat, DisplayName + " Display On", dispTex, 0.6f);
            // The emission texture is set under both property names because the shader may use
            // either; HasProperty skips the one it lacks, and only segOn gets the brightened
            // emission colour, so it glows while segOff stays dark.
            foreach (string prop in new string[] { "_EmissionTexture", "_EmissionMap" })
                if (segOn.HasProperty(prop)) segOn.SetTexture(prop, dispTex);
            if (segOn.HasProperty("_EmissionColor")) segOn.SetColor("_EmissionColor", Color.white * 2.5f);
            segOn.EnableKeyword("_EMISSION");
            disp.AddComponent<MeshRenderer>().sharedMaterial = segOff;

            GameObject mon = new GameObject("Stall Monitor") { layer = root.layer };
            mon.transform.SetParent(model.transform, false);
            mon.AddComponent<MeshFilter>().sharedMesh = Assets.LoadMesh(MonitorMesh);
            Texture2D monTex = Assets.LoadTexture("surgerystall_monitor_albedo");
            Material monMat = Assets.MakeMaterial(baseMat, DisplayName + " Monitor", monTex, 0.7f);
            // Same emission setup as the display, with a dimmer colour so the monitor glows
            // steadily.
            foreach (string prop in new string[] { "_EmissionTexture", "_EmissionMap" })
                if (monMat.HasProperty(prop)) monMat.SetTexture(prop, monTex);
            if (monMat.HasProperty("_EmissionColor")) monMat.SetColor("_EmissionColor", Color.white * 0.8f);
            monMat.EnableKeyword("_EMISSION");
            mon.AddComponent<MeshRenderer>().sharedMaterial = monMat;

            GameObject lightObj = new GameObject("Stall Monitor Light");
            lightObj.transform.SetParent(model.transform, false);
            lightObj.transform.localPosition = new Vector3(0, 1.48f, 0.25f);
            Light light = lightObj.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 1.3f;
            light.intensity = 0.7f;
            light.color = new Color(0.45f, 1f, 0.55f);
            light.shadows = LightShadows.None;

            // TextMeshPro needs a RectTransform; font, size and material are set later in
            // SetUpMonitor when the stall starts.
            GameObject text = new GameObject("Stall Monitor Text", typeof(RectTransform)) { layer = root.layer };
            text.transform.SetParent(model.transform, false);
            text.transform.localPosition = new Vector3(0, 1.479f, 0.392f);
            text.AddComponent<TextMeshPro>().text = Idle;

            // The box is 2.92 m tall centred at 1.46 m, so its bottom sits at the object's origin,
            // and its centre is pushed Forward like the model.
            Loot.FitBox(box, new Bounds(new Vector3(0, 1.46f, Forward), new Vector3(1.18f, 2.92f, 1.12f)));
            Loot.SetValue(root, ValuableVolume.Type.Tall, Plugin.StallValueMin.Value, Plugin.StallValueMax.Value, DisplayName);
            Loot.Feel(root, null, "Strong+", null);
            root.AddComponent<SurgeryStall>();
            // Prefab stays null until this has run; PlaceForTest reports that case instead of
            // spawning.
            Prefab = Loot.Register(root, Plugin.StallSpawns.Value);
        }

        internal static string SpawnForTest() {
            return Placer.PlaceForTest(Prefab, PlaceHalf, DisplayName);
        }

        [HarmonyPatch]
        internal static class Patches {
            [HarmonyPostfix, HarmonyPatch(typeof(StatsManager), "Start")]
            static void Start() {
                Dict();
            }
            [HarmonyPostfix, HarmonyPatch(typeof(StatsManager), nameof(StatsManager.GetPlayerMaxHealth))]
            static void MaxHealth(string _steamID, ref int __result) {
                Dictionary<string, int> d = Dict();
                int n;
                if (d == null || _steamID == null || !d.TryGetValue(_steamID, out n) || n <= 0) return;
                // Never below the game's own floor.
                __result = Mathf.Max(-90, __result - n);
            }
        }

        /// <summary>
        /// Blocks new entries and answers; every client sets it on an explosion outcome, and the
        /// Master Client also sets it in Remove.
        /// </summary>
        bool gone;                   // set once it has exploded
        /// <summary>
        /// The occupant, which every client holds once StallTakeRPC arrives; null means the stall
        /// is empty.
        /// </summary>
        PlayerAvatar inside;
        /// <summary>
        /// All the stall's colliders, inactive ones included, cached for Ignore.
        /// </summary>
        Collider[] mine;
        /// <summary>
        /// Filled by Hint on first use and then reused.
        /// </summary>
        static string hint;
        /// <summary>
        /// Shared by every stall's monitor and built only once in SetUpMonitor.
        /// </summary>
        static Material monitorMat;
        /// <summary>
        /// The monitor text area in metres; SetUpMonitor hides the text if it lays out more than
        /// 1.2 times larger.
        /// </summary>
        const float ScreenW = 0.26f;
        const float ScreenH = 0.18f;
        /// <summary>
        /// Restarts the swing from wherever the door currently is; does nothing if the door was not
        /// found.
        /// </summary>
        void SwingDoor() {
            if (!doorHinge) return;
            if (swinging != null) StopCoroutine(swinging);
            swinging = StartCoroutine(Swing());
        }
        /// <summary>
        /// Sounds play when opening starts and when closing ends; clearing swinging at the end
        /// marks the door as idle.
        /// </summary>
        IEnumerator Swing() {
            DoorSound(true);
            yield return Turn(DoorOpen);   // open
            yield return new WaitForSeconds(0.7f); // long enough to see what's inside it
            yield return Turn(0);          // and shut
            DoorSound(false);
            swinging = null;
        }
        IEnumerator Turn(float to) {
            // Starts from the current angle, so an interrupted swing carries on from where it
            // stopped. A reading of 350 becomes -10, so the door lerps from -10 to 100 instead of
            // going the long way round from 350.
            float from = doorHinge.localEulerAngles.y;
            if (from > 180) from -= 360;   // eulerAngles comes back between 0 and 360
            for (float t = 0; t < DoorTime; t += Time.deltaTime) {
                if (!doorHinge) yield break;
                doorHinge.localRotation = Quaternion.Euler(0, Mathf.Lerp(from, to, Mathf.SmoothStep(0, 1, t / DoorTime)), 0);
                yield return null;
            }
            // The loop usually ends just short of DoorTime, so the exact target angle is set once
            // it finishes; the door may have been destroyed meanwhile.
            if (doorHinge) doorHinge.localRotation = Quaternion.Euler(0, to, 0);
        }
        /// <summary>
        /// Built once by Explode and shared by all stalls, surviving scene loads.
        /// </summary>
        static ParticleScriptExplosion boom;

        // The door sounds are borrowed from whatever hinge is in the level.
        void DoorSound(bool open) {
            // The lookup repeats on each call until a hinge is found; being static, the first one
            // found serves every stall afterwards.
            if (!doorSounds) {
                PhysGrabHinge h = UnityEngine.Object.FindAnyObjectByType<PhysGrabHinge>();
                if (h) doorSounds = h.hingeAudio;
            }
            if (!doorSounds) return;
            // Any exception from playing the sound is swallowed, so the swing carries on without
            // sound.
            try                         { (open ? doorSounds.Open : doorSounds.Close).Play(doorHinge ? doorHinge.position : transform.position, 1f, 1f, 1f, 1f); }
            catch (Exception)           { }
        }

        void Start() {
            // The paths must match the names given in BuildAndRegister; a missing piece leaves its
            // field null, and each user of these fields checks for that.
            grab = GetComponent<PhysGrabObject>();
            view = GetComponent<PhotonView>();
            Transform d = transform.Find("Stall Model/Stall Display");
            display = d ? d.GetComponent<MeshRenderer>() : null;
            doorHinge = transform.Find("Stall Model/Stall Door Hinge");
            Transform m = transform.Find("Stall Model/Stall Monitor Text");
            monitor = m ? m.GetComponent<TMP_Text>() : null;
            SetUpMonitor();
            mine = GetComponentsInChildren<Collider>(true);
        }

        /// <summary>
        /// Built on first use and cached, so the interact key shown in the prompt is fixed from
        /// then on.
        /// </summary>
        static string Hint => hint ??= DisplayName + " <color=#FFFFFF>[" + SemiFunc.InputDisplayReplaceTags("[interact]", "<u><b>", "</b></u>") + "]</color>";

        static bool IsHost => SemiFunc.IsMasterClientOrSingleplayer();

        void Update() {
            Tell.Tick();
            // The interact prompt while it's held here and nobody is inside.
            if (grab && grab.grabbedLocal && !inside && ItemInfoUI.instance && Tell.ShowingNow == null)
                ItemInfoUI.instance.ItemInfoText(null, Hint, false);
            // Entering needs a running level, the stall held by this client, a living local
            // player, nobody already inside and no explosion yet; the client sends its own
            // avatar's ViewID (-1 without one) for the Master Client to check.
            if (!inside && !gone && SemiFunc.RunIsLevel() && grab && grab.grabbedLocal && SemiFunc.InputDown(InputKey.Interact) &&
                PlayerAvatar.instance && !PlayerAvatar.instance.deadSet) {
                int who = PlayerAvatar.instance.photonView ? PlayerAvatar.instance.photonView.ViewID : -1;
                if (SemiFunc.IsMultiplayer() && view) view.RPC(nameof(StallInRPC), RpcTarget.MasterClient, who);
                else StallInRPC(who);
            }
            // The display blinks while somebody is inside.
            if (display) display.sharedMaterial = inside && Mathf.Repeat(Time.time, 0.8f) < 0.5f ? segOn : segOff;
            if (!inside) return;
            // An occupant that was destroyed, died or was disabled is released with Let(false), so
            // the door does not swing and nobody is teleported.
            if (!inside.gameObject || inside.deadSet || (!inside.isActiveAndEnabled && !inside.deadSet)) {
                Let(false);
                return;
            }
            // Hold runs here and in FixedUpdate so the local player is pinned both before
            // rendering and before each physics step.
            if (inside.isLocal) Hold();
        }

        void FixedUpdate() {
            if (inside && inside.isLocal && !inside.deadSet) Hold();
        }

        [PunRPC]
        public void StallInRPC(int who, PhotonMessageInfo info = default) {
            if (!IsHost || inside || gone || !SemiFunc.RunIsLevel()) return;
            PlayerAvatar p = WhoIs(who);
            if (!p || p.deadSet || p.isDisabled) return;
            if (info.Sender != null && p.photonView && p.photonView.Owner != info.Sender) return;
            if (SemiFunc.IsMultiplayer() && view) view.RPC(nameof(StallTakeRPC), RpcTarget.All, who);
            else StallTakeRPC(who);
        }

        // The answers are judged on the Master Client, where each player's answers arrive.

        [PunRPC]
        public void StallAnswersRPC(bool a, bool b, bool c, PhotonMessageInfo info = default) {
            // Only the owner of the occupant's avatar is accepted. Three yes gives 1, three no
            // gives 2, anything else 0; for example yes, no, yes gives 0, which is what the
            // terminal failure path sends.
            if (!IsHost || !inside || gone) return;
            if (info.Sender != null && inside.photonView && inside.photonView.Owner != info.Sender) return;
            int result = a && b && c ? 1 : (!a && !b && !c ? 2 : 0); // three in a row one way is all there is to it
            int who = inside.photonView ? inside.photonView.ViewID : -1;
            Plugin.Log.LogDebug(DisplayName + ": " + (result == 1 ? "surgery" : (result == 2 ? "it explodes" : "mixed answers, nothing")) + ".");
            if (SemiFunc.IsMultiplayer() && view) view.RPC(nameof(StallOutcomeRPC), RpcTarget.All, who, result);
            else StallOutcomeRPC(who, result);
            // Only the Master Client removes the stall; clients learn of the explosion through
            // StallOutcomeRPC.
            if (result == 2) StartCoroutine(Remove());
        }

        // After exploding, the Master Client removes the stall once the blast has had a moment.
        IEnumerator Remove() {
            // Set at once so no one can step in during the 0.3 s before the object is destroyed.
            gone = true;
            yield return new WaitForSeconds(0.3f);
            if (grab) grab.DestroyPhysGrabObject();
        }

        // Every client learns who stepped in.

        [PunRPC]
        public void StallTakeRPC(int who, PhotonMessageInfo info = default) {
            // A networked call is accepted only from the Master Client; the direct single player
            // call has no sender and passes.
            if (info.Sender != null && !SemiFunc.MasterOnlyRPC(info)) return;
            PlayerAvatar p = WhoIs(who);
            if (!p) return;
            inside = p;
            // Collisions are ignored first, so the pinned player does not push against the stall's
            // own colliders.
            Ignore(p, true);
            // Resets the monitor to its idle question for the new occupant.
            ShowProgress(0, 0);
            SwingDoor();
            if (p.isLocal) {
                // Let go of the stall if it's still held.
                if (PhysGrabber.instance && PhysGrabber.instance.grabbed && grab && PhysGrabber.instance.grabbedPhysGrabObject == grab)
                    PhysGrabber.instance.ReleaseObject(grab.photonView ? grab.photonView.ViewID : -1, 0.5f);
                try                                         { SurgeryTerminal.Open(this); }
                // If the terminal can't be built, mixed answers are sent so the player is let out with nothing changed.
                catch (Exception e)                         { Plugin.Log.LogError(DisplayName + ": the terminal couldn't open: " + e); SurgeryTerminal.Close(); Answer(true, false, true); return; }
                SurgeryTerminal.Sound(m => m.soundWindowPopUp, 0.6f);
            }
        }

        [PunRPC]
        public void StallOutcomeRPC(int who, int outcome, PhotonMessageInfo info = default) {
            if (info.Sender != null && !SemiFunc.MasterOnlyRPC(info)) return;
            PlayerAvatar p = WhoIs(who);
            // Every client runs Operate for outcome 1, so each updates its own copy of the stored
            // cost and of the player's maximum health.
            if (outcome == 1 && p) Operate(p);
            if (outcome == 2) {
                gone = true;
                // The blast is centred 1.3 m up in the middle of the model and shown on every
                // client.
                Explode(transform.TransformPoint(new Vector3(0, 1.3f, Forward)), 1.6f, Plugin.StallBlastDamage.Value, 80);
            }
            // After an explosion the door is not swung and the player is not moved out; otherwise
            // the door swings and the local occupant is placed outside.
            Let(outcome != 2);
        }

        // One point of grab strength, paid for with maximum health. The cost is stored with the stats so the game keeps applying it.
        static void Operate(PlayerAvatar p) {
            // A player without a Steam id gets nothing, neither the upgrade nor the cost.
            string steamId = SemiFunc.PlayerGetSteamID(p);
            if (string.IsNullOrEmpty(steamId)) return;
            if (PunManager.instance) PunManager.instance.UpgradePlayerGrabStrength(steamId, 1);
            // A negative cost setting counts as zero; the stored cost adds up over repeat visits,
            // so a cost of 10 taken twice stores 20.
            int cost = Mathf.Max(0, HostSettings.StallHealthCost);
            Dictionary<string, int> d = Dict();
            if (d != null) {
                int had;
                d[steamId] = (d.TryGetValue(steamId, out had) ? had : 0) + cost;
            }
            PlayerHealth health = p.playerHealth;
            if (!health) return;
            // Example: a maximum of 100 with a cost of 25 becomes 75, while a maximum of 20 with
            // the same cost stops at MinHealth, 10.
            health.maxHealth = Mathf.Max(MinHealth, health.maxHealth - cost);
            // Only the player's own client clamps current health to the new maximum, records it in
            // StatsManager and sends the new values to the other clients.
            if (p.isLocal) {
                if (health.health > health.maxHealth) health.health = health.maxHealth;
                if (StatsManager.instance) StatsManager.instance.SetPlayerHealth(steamId, health.health, false);
                if (SemiFunc.IsMultiplayer() && health.photonView)
                    health.photonView.RPC("UpdateHealthRPC", RpcTarget.Others, health.health, health.maxHealth, true, false);
            }
        }

        void Let(bool stepOut) {
            // inside is cleared first so Update and FixedUpdate stop pinning the player before it
            // is moved out.
            PlayerAvatar p = inside;
            inside = null;
            if (monitor) monitor.text = Idle;
            if (stepOut) SwingDoor(); // closed again behind whoever's leaving it
            if (!p) return;
            Ignore(p, false);
            if (p.isLocal) {
                SurgeryTerminal.Close();
                // The local player, if alive, is placed at Outside with its velocity cleared, so
                // it does not keep any push from being pinned.
                if (stepOut && !p.deadSet) {
                    Vector3 at = transform.TransformPoint(Outside);
                    PlayerController c = PlayerController.instance;
                    if (c) {
                        c.transform.position = at;
                        if (c.rb) {
                            c.rb.position = at;
                            c.rb.linearVelocity = Vector3.zero;
                        }
                    }
                }
            }
        }

        // Collisions between the stall and the player are turned off while they're inside, and back on afterwards.

        void Ignore(PlayerAvatar p, bool on) {
            // Every collider of the stall is paired with every collider of the player, adding the
            // local controller's when the player is local; destroyed colliders are skipped.
            if (mine == null) mine = GetComponentsInChildren<Collider>(true);
            var theirs = new List<Collider>(p.GetComponentsInChildren<Collider>(true));
            if (p.isLocal && PlayerController.instance) theirs.AddRange(PlayerController.instance.GetComponentsInChildren<Collider>(true));
            foreach (var a in mine)
            foreach (var b in theirs)
                if (a && b) Physics.IgnoreCollision(a, b, on);
        }

        // Keeps the local player pinned inside, unable to move, turn or aim.
        void Hold() {
            PlayerController c = PlayerController.instance;
            if (!c) return;
            // The controller and the avatar rigidbodies are both moved to the same point with
            // velocity zeroed; then movement speed, turning and camera aim are overridden, which
            // keeps the player still while inside.
            Vector3 at = transform.TransformPoint(Inside);
            c.transform.position = at;
            if (c.rb) {
                c.rb.position = at;
                c.rb.linearVelocity = Vector3.zero;
            }
            PlayerAvatar avatar = c.playerAvatarScript;
            if (avatar && avatar.rb) {
                avatar.rb.position = at;
                avatar.transform.position = at;
            }
            c.OverrideSpeed(0f, 0.2f, -1f);
            c.OverrideDisableTurn(0.2f, false);
            if (CameraAim.Instance) CameraAim.Instance.OverrideAimStop();
        }

        [PunRPC]
        public void StallProgressRPC(int answered, int yes, PhotonMessageInfo info = default) {
            // Only the owner of the occupant's avatar may update the progress; an unsent call has
            // no sender and passes.
            if (info.Sender != null && inside && inside.photonView && inside.photonView.Owner != info.Sender) return;
            ShowProgress(answered, yes);
        }

        // Gives the monitor text a font and material that can be seen in the world, and hides it if that fails or it won't fit.
        void SetUpMonitor() {
            if (!monitor) return;
            // The chat's font is preferred, with the TextMeshPro default as a fallback.
            TMP_FontAsset font = ChatUI.instance && ChatUI.instance.chatText ? ChatUI.instance.chatText.font : null;
            if (!font) font = TMP_Settings.defaultFontAsset;
            // The material is built once and shared: it copies the font's material, or a new one
            // from the shader, forces a distance field shader and points it at the font atlas.
            if (!monitorMat && font && font.atlasTexture) {
                Shader shader = Shader.Find("TextMeshPro/Distance Field") ?? Shader.Find("TextMeshPro/Mobile/Distance Field");
                if (shader) {
                    monitorMat = new Material(font.material ? font.material : new Material(shader)) { shader = shader };
                    monitorMat.name = "Surgery Stall Monitor Text";
                    monitorMat.SetTexture("_MainTex", font.atlasTexture);
                }
            }
            if (!font || !monitorMat) {
                monitor.gameObject.SetActive(false);
                Plugin.Log.LogWarning(DisplayName + ": no text shader for the monitor; it stays blank.");
                return;
            }
            monitor.font = font;
            monitor.fontSharedMaterial = monitorMat;
            RectTransform rect = monitor.rectTransform;
            rect.localScale = Vector3.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(ScreenW, ScreenH);
            monitor.enableWordWrapping = true;
            monitor.overflowMode = TextOverflowModes.Truncate;
            monitor.alignment = TextAlignmentOptions.Center;
            monitor.color = new Color(0.4f, 1f, 0.5f);
            monitor.margin = Vector4.zero;
            // Auto sizing between 0.01 and 0.5 lets the question shrink to fit the 0.26 by 0.18 m
            // area.
            monitor.enableAutoSizing = true;
            monitor.fontSizeMin = 0.01f;
            monitor.fontSizeMax = 0.5f;
            monitor.ForceMeshUpdate(false, false);
            Vector3 size = monitor.textBounds.size;
            // Text larger than 0.312 by 0.216 m, which is 1.2 times the area, did not fit and is
            // hidden.
            if (size.x > ScreenW * 1.2f || size.y > ScreenH * 1.2f) {
                monitor.gameObject.SetActive(false);
                Plugin.Log.LogWarning(string.Format("{0}: monitor text came out {1:0.00} x {2:0.00} m; hidden.", DisplayName, size.x, size.y));
            }
        }

        void ShowProgress(int answered, int yes) {
            if (!monitor) return;
            monitor.text = Idle;
        }

        /// <summary>
        /// In multiplayer the progress is broadcast to every client, this one included; in single
        /// player it is shown directly.
        /// </summary>
        internal void Progress(int answered, int yes) {
            if (SemiFunc.IsMultiplayer() && view) {
                view.RPC(nameof(StallProgressRPC), RpcTarget.All, answered, yes);
                return;
            }
            ShowProgress(answered, yes);
        }

        /// <summary>
        /// Answers always go to the Master Client, which judges them in StallAnswersRPC.
        /// </summary>
        internal void Answer(bool a, bool b, bool c) {
            if (SemiFunc.IsMultiplayer() && view) {
                view.RPC(nameof(StallAnswersRPC), RpcTarget.MasterClient, a, b, c);
                return;
            }
            StallAnswersRPC(a, b, c);
        }

        void OnDestroy() {
            // If the stall is destroyed with someone inside, collisions are restored and the local
            // occupant's terminal is closed.
            if (inside) {
                Ignore(inside, false);
                if (inside.isLocal) SurgeryTerminal.Close();
            }
        }

        static PlayerAvatar WhoIs(int viewId) {
            // A negative id is what callers send when an avatar has no PhotonView, and it means no
            // player.
            if (viewId < 0) return null;
            PhotonView v = PhotonView.Find(viewId);
            return v ? v.GetComponent<PlayerAvatar>() : null;
        }

        static void Explode(Vector3 at, float size, int damage, int enemyDamage) {
            // The first call copies every instance field from the rubber duck prefab's explosion
            // onto a new component kept alive across scenes; without that prefab or component no
            // explosion happens.
            if (!boom) {
                GameObject duck = Resources.Load<GameObject>("Items/Item Rubber Duck");
                ParticleScriptExplosion e = duck ? duck.GetComponentInChildren<ParticleScriptExplosion>(true) : null;
                if (!e) return;
                GameObject host = new GameObject("LimbusCompanyItems Explosions");
                UnityEngine.Object.DontDestroyOnLoad(host);
                boom = host.AddComponent<ParticleScriptExplosion>();
                foreach (FieldInfo f in typeof(ParticleScriptExplosion).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                    f.SetValue(boom, f.GetValue(e));
            }
            boom.Spawn(at, size, damage, enemyDamage, 1.5f, false, false, 1f, 0f);
        }

        // The per-player health cost, kept among the game's stats dictionaries.

        internal static Dictionary<string, int> Dict() {
            StatsManager sm = StatsManager.instance;
            if (!sm) return null;
            if (!sm.dictionaryOfDictionaries.ContainsKey(Surgeries)) sm.dictionaryOfDictionaries.Add(Surgeries, new Dictionary<string, int>());
            return sm.dictionaryOfDictionaries[Surgeries];
        }

        internal static class Placer {
            /// <summary>
            /// Host-only test placement that returns a message instead of throwing: the wrong role,
            /// no player, no registered prefab or no floor each get their own reply.
            /// </summary>
            internal static string PlaceForTest(PrefabRef prefab, Vector3 half, string label) {
                if (prefab == null) return label + " isn't registered";
                if (!SemiFunc.IsMasterClientOrSingleplayer()) return "Only the host can place " + label;
                PlayerAvatar player = PlayerAvatar.instance;
                if (!player) return "Join a level first";
                Physics.SyncTransforms();
                Transform cam = Camera.main ? Camera.main.transform : player.transform;
                int mask = LayerMask.GetMask("Default");
                // Up against a wall ahead if there is one within reach, otherwise a little in front of the player.
                Vector3 dir = cam.forward; dir.y = 0;
                // Looking straight up or down flattens the camera direction to nothing, so the
                // player's facing is used instead; it is normalised in both cases.
                if (dir.sqrMagnitude < 0.0001f) dir = player.transform.forward; dir.Normalize();
                Vector3 at; Quaternion rot;
                // A ray from 0.6 m above the player's feet, up to 8 m on the Default layer, counts
                // only near-vertical surfaces as walls; the stall then faces away from the wall
                // and sits 5 cm off it.
                if (Physics.Raycast(player.transform.position + Vector3.up * 0.6f, dir, out RaycastHit fwd, 8f, mask, QueryTriggerInteraction.Ignore) &&
                    Mathf.Abs(fwd.normal.y) < 0.3f) {
                    Vector3 faceUs = fwd.normal; faceUs.y = 0; faceUs.Normalize();
                    rot = Quaternion.LookRotation(faceUs);
                    at = fwd.point + faceUs * 0.05f;
                } else {
                    // No wall within reach; a little ahead of the player instead (the floor check below has the final say).
                    rot = Quaternion.LookRotation(-dir);
                    at = player.transform.position + dir * 1.2f;
                }
                // The floor ray starts 1 m above the player's height and reaches 3 m down; the
                // stall spawns 3 cm above the hit.
                if (!Physics.Raycast(new Vector3(at.x, player.transform.position.y + 1f, at.z), Vector3.down, out RaycastHit down, 3f, mask, QueryTriggerInteraction.Ignore))
                    return "No floor there for " + label;
                Valuables.SpawnValuable(prefab, down.point + Vector3.up * 0.03f, rot);
                return string.Format("Placed {0} {1:0.0} m away", label, Vector3.Distance(down.point, player.transform.position));
            }
        }
    }
}
