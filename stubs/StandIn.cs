// Stand-in only: the few calls with which tests and the host example drive the stand-in game
// (reset, frames, a level, players, monsters, spawning, grabbing, keys, a room).
using System.Collections.Generic;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

public static class StandIn
{
    public enum Kind { Level, Shop, Arena }
    static GameObject level;
    static int players;

    /// An empty world at time 0: no patches, offline, nothing registered, no keys held, no game
    /// singletons.
    public static void Reset()
    {
        EngineLoop.Reset();
        new HarmonyLib.Harmony("standin").UnpatchAll();
        PhotonNetwork.Leave();
        NetworkPrefabs.prefabs.Clear();
        Items.items.Clear();
        Valuables.valuables.Clear();
        BepInEx.Logging.ManualLogSource.Errors.Clear();
        GamePrefabs.missing.Clear();
        SemiFunc.held.Clear();
        SemiFunc.down.Clear();
        PlayerAvatar.instance = null;
        PlayerController.instance = null;
        PhysGrabber.instance = null;
        EnemyDirector.instance = null;
        players = 0;
    }

    /// One frame; keys pressed with Press are down during it.
    public static void Frame(float dt = 1f / 60)
    {
        EngineLoop.Step(dt);
        SemiFunc.down.Clear();
    }

    public static void Run(float seconds)
    {
        for (float t = 0f; t < seconds - 1e-4f; t += 1f / 60) Frame();
    }

    /// Reseeds UnityEngine.Random, so the draws that follow repeat.
    public static void Seed(int seed) => UnityEngine.Random.rng = new System.Random(seed);

    /// The game has no prefab at this path (until the next Reset), as if an update had removed it.
    public static void Missing(string path) => GamePrefabs.missing.Add(path);

    /// Down (and held) for the next frame only.
    public static void Press(InputKey key) => SemiFunc.down.Add(key);

    public static void Hold(InputKey key, bool on = true)
    {
        if (on) SemiFunc.held.Add(key); else SemiFunc.held.Remove(key);
    }

    /// A one-machine room where this machine is the master, or a client of a master elsewhere.
    public static void Room(bool master = true) => PhotonNetwork.Join(master);
    public static void Offline() => PhotonNetwork.Leave();

    /// A generated, running level (or the shop or arena) with a floor at y = 0: a new one replaces
    /// the last; the run's managers and the UI are made once.
    public static void Level(Kind kind = Kind.Level)
    {
        if (!RunManager.instance)
        {
            var m = new GameObject("Managers");
            Object.DontDestroyOnLoad(m);
            var run = m.AddComponent<RunManager>();
            run.levels.Add(Asset("Level"));
            run.levelShop = Asset("Shop");
            run.levelArena = Asset("Arena");
            m.AddComponent<StatsManager>();
            m.AddComponent<PunManager>();
            m.AddComponent<AudioManager>();
            m.AddComponent<ChatManager>();
            m.AddComponent<ItemInfoUI>();
            m.AddComponent<WorldSpaceUIParent>();
            m.AddComponent<MenuManager>();
            m.AddComponent<PostProcessing>();
            var hud = new GameObject("HUD Canvas", typeof(RectTransform));
            hud.transform.SetParent(m.transform, false);
            hud.AddComponent<HUDCanvas>();
        }
        RunManager r = RunManager.instance;
        r.levelCurrent = kind == Kind.Shop ? r.levelShop : kind == Kind.Arena ? r.levelArena : r.levels[0];

        if (level) Object.DestroyImmediate(level);
        level = new GameObject("Level");
        level.AddComponent<LevelGenerator>().Generated = true;
        level.AddComponent<GameDirector>().currentState = GameDirector.gameState.Main;
        level.AddComponent<RoundDirector>();
        level.AddComponent<EnemyDirector>();
        var floor = new GameObject("Floor");
        floor.transform.SetParent(level.transform, false);
        floor.transform.position = Vector3.down * 0.5f;
        floor.AddComponent<BoxCollider>().size = new Vector3(100f, 1f, 100f);
    }

    static Level Asset(string name)
    {
        var l = ScriptableObject.CreateInstance<Level>();
        l.name = name;
        return l;
    }

    /// A player standing at `at`, facing +z: the local one (PlayerAvatar/PlayerController/
    /// PhysGrabber.instance, the main camera) or another in the room.
    public static PlayerAvatar Player(bool local = true, Vector3 at = default, string name = null)
    {
        int n = ++players;
        name ??= local ? "Player" : "Player " + n;
        var go = new GameObject(name);
        go.SetActive(false);
        go.transform.position = at;
        var body = go.AddComponent<BoxCollider>();
        body.center = new Vector3(0f, 0.8f, 0f);
        body.size = new Vector3(0.6f, 1.6f, 0.6f);
        var rb = go.AddComponent<Rigidbody>();
        rb.isKinematic = true;
        var view = go.AddComponent<PhotonView>();
        view.Owner = local ? PhotonNetwork.LocalPlayer : new Photon.Realtime.Player(100 + n, name);

        var a = go.AddComponent<PlayerAvatar>();
        a.photonView = view;
        a.playerName = name;
        a.steamID = "7656" + n;
        a.isLocal = local;
        a.rb = rb;
        a.playerHealth = go.AddComponent<PlayerHealth>();
        a.playerHealth.playerAvatar = a;
        a.playerHealth.photonView = view;
        a.physGrabber = go.AddComponent<PhysGrabber>();
        a.physGrabber.playerAvatar = a;
        a.tumble = Child(go.transform, "Tumble", Vector3.up * 0.8f).gameObject.AddComponent<PlayerTumble>();
        a.tumble.playerAvatar = a;

        Transform cam = Child(go.transform, "Camera", Vector3.up * 1.5f);
        a.localCamera = cam.gameObject.AddComponent<PlayerLocalCamera>();
        a.PlayerVisionTarget = go.AddComponent<PlayerVisionTarget>();
        a.PlayerVisionTarget.VisionTransform = cam;

        Transform vis = Child(go.transform, "Visuals", Vector3.zero);
        a.playerAvatarVisuals = vis.gameObject.AddComponent<PlayerAvatarVisuals>();
        var eyes = a.playerAvatarVisuals.playerEyes = Child(vis, "Eyes", new Vector3(0f, 1.45f, 0.15f)).gameObject.AddComponent<PlayerEyes>();
        eyes.eyeLeft = Child(eyes.transform, "Eye Left", Vector3.right * -0.08f);
        eyes.eyeRight = Child(eyes.transform, "Eye Right", Vector3.right * 0.08f);
        eyes.pupilLeft = Mesh(eyes.eyeLeft, "Pupil", Vector3.forward * 0.04f, Vector3.one * 0.03f);
        eyes.pupilRight = Mesh(eyes.eyeRight, "Pupil", Vector3.forward * 0.04f, Vector3.one * 0.03f);
        a.playerCosmetics = vis.gameObject.AddComponent<PlayerCosmetics>();
        // The game names the legs from the viewer's side: the LEFT slots are on the body's right (+x).
        Slot(a, SemiFunc.CosmeticType.UPPER_TORSO, new Vector3(0f, 1.1f, 0f), Vector3.zero);
        Slot(a, SemiFunc.CosmeticType.BODYTOP, new Vector3(0f, 1.1f, 0f), new Vector3(0.4f, 0.35f, 0.34f));
        Slot(a, SemiFunc.CosmeticType.BODYBOTTOM, new Vector3(0f, 0.8f, 0f), new Vector3(0.38f, 0.3f, 0.32f));
        Slot(a, SemiFunc.CosmeticType.LEGLEFT, new Vector3(0.1f, 0.48f, 0f), new Vector3(0.12f, 0.3f, 0.12f));
        Slot(a, SemiFunc.CosmeticType.LEGRIGHT, new Vector3(-0.1f, 0.48f, 0f), new Vector3(0.12f, 0.3f, 0.12f));
        Slot(a, SemiFunc.CosmeticType.LEGLOWERLEFT, new Vector3(0.1f, 0.18f, 0f), new Vector3(0.1f, 0.3f, 0.1f));
        Slot(a, SemiFunc.CosmeticType.LEGLOWERRIGHT, new Vector3(-0.1f, 0.18f, 0f), new Vector3(0.1f, 0.3f, 0.1f));
        Slot(a, SemiFunc.CosmeticType.FEET, new Vector3(0.1f, 0.05f, 0.03f), Vector3.zero);
        Slot(a, SemiFunc.CosmeticType.FOOTLEFT, new Vector3(-0.1f, 0.05f, 0.03f), Vector3.zero);

        if (local)
        {
            cam.gameObject.tag = "MainCamera";
            cam.gameObject.AddComponent<Camera>();
            cam.gameObject.AddComponent<CameraAim>();
            var c = go.AddComponent<PlayerController>();
            c.playerAvatarScript = a;
            c.rb = rb;
            c.CollisionGrounded = go.AddComponent<PlayerCollisionGrounded>();
            PlayerAvatar.instance = a;
            PlayerController.instance = c;
            PhysGrabber.instance = a.physGrabber;
        }
        go.SetActive(true);
        return a;
    }

    static Transform Child(Transform parent, string name, Vector3 local)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = local;
        return t;
    }

    /// A model piece (a scaled sphere, with the default material and no collider).
    static Transform Mesh(Transform parent, string name, Vector3 local, Vector3 size)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        Object.DestroyImmediate(go.GetComponent<Collider>());
        go.name = name;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        go.transform.localScale = size;
        return go.transform;
    }

    static void Slot(PlayerAvatar a, SemiFunc.CosmeticType type, Vector3 local, Vector3 mesh)
    {
        var p = new PlayerCosmetics.CosmeticParent { cosmeticType = type, parent = Child(a.playerAvatarVisuals.transform, type.ToString(), local) };
        if (mesh != Vector3.zero) p.baseMeshes.Add(Mesh(p.parent, type + " Mesh", Vector3.zero, mesh));
        a.playerCosmetics.cosmeticParents.Add(p);
    }

    /// A monster standing at `at`, spawned (in EnemyDirector's list) with 100 health.
    public static EnemyParent Enemy(string name = "Monster", Vector3 at = default)
    {
        if (!EnemyDirector.instance) new GameObject("Enemy Director").AddComponent<EnemyDirector>();
        var root = new GameObject(name);
        root.transform.position = at;
        var ep = root.AddComponent<EnemyParent>();
        ep.enemyName = name;
        Transform t = Child(root.transform, "Enemy", Vector3.zero);
        var box = t.gameObject.AddComponent<BoxCollider>();
        box.center = Vector3.up;
        box.size = new Vector3(1f, 2f, 1f);
        ep.Enemy = t.gameObject.AddComponent<Enemy>();
        ep.Enemy.Health = t.gameObject.AddComponent<EnemyHealth>();
        ep.Enemy.CenterTransform = Child(t, "Center", Vector3.up);
        EnemyDirector.instance.enemiesSpawned.Add(ep);
        return ep;
    }

    /// A copy of a prefab (a game path such as "Items/Item Melee Sword", or a registered item's or
    /// valuable's id or name) at `at`, awake and live in the level.
    public static GameObject Spawn(string prefab, Vector3 at)
    {
        GameObject p = Resources.Load<GameObject>(prefab);
        if (!p)
            foreach (var r in NetworkPrefabs.Prefabs.Values)
                if (r.ResourcePath == prefab || r.Prefab.name == prefab) { p = r.Prefab; break; }
        if (!p) throw new KeyNotFoundException("No prefab " + prefab);
        return Object.Instantiate(p, at, Quaternion.identity);
    }

    /// The player's grabber takes hold of the object (letting go of what it held), as a grab does.
    public static void Grab(PlayerAvatar player, GameObject obj) => player.physGrabber.Grab(obj.GetComponent<PhysGrabObject>());

    /// The player (by default the local one) lets go of what it holds.
    public static void Release(PlayerAvatar player = null) => (player ? player : PlayerAvatar.instance).physGrabber.ReleaseObject(-1);

    /// The item goes into (or, with on false, out of) the player's inventory: equipped, carried.
    public static void Equip(PlayerAvatar player, GameObject obj, bool on = true)
    {
        var e = obj.GetComponent<ItemEquippable>();
        if (!on) { e.Unequip(); return; }
        if (player.physGrabber.grabbedPhysGrabObject == obj.GetComponent<PhysGrabObject>()) player.physGrabber.ReleaseObject(-1);
        e.Equip(player);
    }
}
