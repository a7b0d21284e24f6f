// Stand-in for R.E.P.O.'s Resources prefabs: the items and valuables src/ builds on, made in code
// with the children and components the game's have, kept dormant under a hidden inactive root.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

public static class GamePrefabs
{
    static GameObject root;
    static readonly Dictionary<string, Object> presets = new();

    /// <summary>
    /// Each entry builds a new prefab object every time Build asks for its path, whereas
    /// Resources.Load gives back the same loaded asset on every call for one path.
    /// </summary>
    static readonly Dictionary<string, Func<GameObject>> make = new()
    {
        ["Items/Item Health Pack Small"] = HealthPack,
        ["Items/Item Upgrade Player Grab Strength"] = () => Grabbable("Item Upgrade Player Grab Strength", 0.5f, Vector3.one * 0.3f, Asset("Strength Upgrade", 1500, 2000)).gameObject,
        ["Items/Item Melee Sword"] = () => Melee("Item Melee Sword", false),
        ["Items/Item Melee Whip"] = () => Melee("Item Melee Whip", true),
        ["Items/Item Rubber Duck"] = Duck,
        ["Valuables/02 Small/Valuable Museum Car"] = () => Valuable("Valuable Museum Car", ValuableVolume.Type.Small, 1000, 2500, "Light", "Fragile", "Metal", new Vector3(0.3f, 0.15f, 0.15f)),
        ["Valuables/03 Medium/Valuable Manor Vase"] = () => Valuable("Valuable Manor Vase", ValuableVolume.Type.Medium, 2000, 4000, "Medium", "Fragile", "Glass", new Vector3(0.35f, 0.6f, 0.35f)),
        ["Valuables/04 Big/Valuable Manor Television"] = () => Valuable("Valuable Manor Television", ValuableVolume.Type.Big, 4000, 7000, "Heavy", "Strong", "Default", new Vector3(1f, 0.8f, 0.6f)),
    };

    public static IEnumerable<string> Paths => make.Keys;

    /// Paths the game lacks for now (as after an update); StandIn.Missing fills it, Reset clears it.
    internal static readonly HashSet<string> missing = new();

    /// A new dormant copy of the prefab at path, or null when the game has none there.
    public static Object Build(string path) => !missing.Contains(path) && make.TryGetValue(path, out Func<GameObject> f) ? f() : null;

    static GameObject Root()
    {
        if (root) return root;
        // Real Resources prefabs are assets outside any scene; these are scene objects instead,
        // kept dormant by sitting under this inactive root, so the components added to them get no
        // Awake while they stay under it.
        root = new GameObject("Game Prefabs") { hideFlags = HideFlags.HideAndDontSave };
        root.SetActive(false);
        Object.DontDestroyOnLoad(root);
        return root;
    }

    static T Preset<T>(string name) where T : ScriptableObject
    {
        if (presets.TryGetValue(name, out Object o) && o) return (T)o;
        T a = ScriptableObject.CreateInstance<T>();
        a.name = name;
        presets[name] = a;
        return a;
    }

    static Transform Child(Transform parent, string name, Vector3 pos, Vector3 scale, bool active = true)
    {
        Transform t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = pos;
        t.localScale = scale;
        t.gameObject.SetActive(active);
        return t;
    }

    static BoxCollider Box(Transform parent, string name, Vector3 pos, Vector3 scale, bool trigger = false)
    {
        BoxCollider b = Child(parent, name, pos, scale).gameObject.AddComponent<BoxCollider>();
        b.isTrigger = trigger;
        return b;
    }

    static MeshRenderer Look(Transform parent, string name, Vector3 pos, bool active = true)
    {
        Transform t = Child(parent, name, pos, Vector3.one, active);
        t.gameObject.AddComponent<MeshFilter>();
        MeshRenderer r = t.gameObject.AddComponent<MeshRenderer>();
        r.sharedMaterial = new Material(Shader.Find("Standard")) { name = parent.name + " " + name, renderQueue = 2000 };
        return r;
    }

    static Item Asset(string itemName, float min, float max)
    {
        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = "Item " + itemName;
        item.itemName = itemName;
        item.value = ScriptableObject.CreateInstance<Value>();
        item.value.name = "Value - " + itemName;
        item.value.valueMin = min;
        item.value.valueMax = max;
        return item;
    }

    /// A grabbable with its body, network view, solid box and icon rig; an Item makes it a shop
    /// item that can be equipped.
    static Transform Grabbable(string name, float mass, Vector3 size, Item item = null)
    {
        Transform t = Child(Root().transform, name, Vector3.zero, Vector3.one);
        GameObject go = t.gameObject;
        go.AddComponent<Rigidbody>().mass = mass;
        go.AddComponent<PhotonView>();
        go.AddComponent<PhysGrabObject>();
        go.AddComponent<PhysGrabObjectImpactDetector>();
        go.AddComponent<RoomVolumeCheck>();
        Box(t, "Semi Box Collider", Vector3.zero, size).gameObject.AddComponent<PhysGrabObjectBoxCollider>();
        SemiIconMaker icon = Child(t, "SemiIcon Maker", new Vector3(0f, 0f, -1.5f), Vector3.one).gameObject.AddComponent<SemiIconMaker>();
        icon.iconCamera = Child(icon.transform, "Icon Camera", Vector3.zero, Vector3.one).gameObject.AddComponent<Camera>();
        icon.iconCamera.fieldOfView = 30f;
        if (item)
        {
            go.AddComponent<ItemAttributes>().item = item;
            go.AddComponent<ItemEquippable>();
            Box(t, "ItemEquipCube", Vector3.zero, size, true);
        }
        return t;
    }

    static GameObject HealthPack()
    {
        Transform t = Grabbable("Item Health Pack Small", 0.5f, new Vector3(0.3f, 0.2f, 0.15f), Asset("Health Pack Small", 1000, 1500));
        ItemHealthPack pack = t.gameObject.AddComponent<ItemHealthPack>();
        t.gameObject.AddComponent<ItemToggle>();
        t.gameObject.AddComponent<NotValuableObject>().hasHealth = true;
        pack.mesh = Look(t, "Mesh", Vector3.zero);
        pack.propLight = Child(t, "Prop Light", new Vector3(0f, 0.15f, 0f), Vector3.one).gameObject.AddComponent<PropLight>();
        pack.propLight.lightComponent = pack.propLight.gameObject.AddComponent<Light>();
        return t.gameObject;
    }

    /// The sword (blade up from the grip, top at 0.63) or the whip (a lash that swings as logic only,
    /// its hurt volume off until used).
    static GameObject Melee(string name, bool whip)
    {
        Transform t = Grabbable(name, whip ? 1f : 2f, new Vector3(0.08f, whip ? 0.4f : 1f, 0.03f),
            Asset(whip ? "Whip" : "Sword", whip ? 2000 : 3000, whip ? 3000 : 4000));
        GameObject go = t.gameObject;
        go.AddComponent<ItemBattery>();
        go.AddComponent<ItemMelee>().swingLogicOnly = whip;
        t.Find("Semi Box Collider").localPosition = new Vector3(0f, whip ? -0.2f : 0.1f, 0f);
        Look(t, "Mesh Healthy", Vector3.zero);
        Look(t, "Mesh Broken", Vector3.zero, false);
        Child(t, "Force Grab Point", new Vector3(0f, whip ? -0.195f : -0.41f, 0f), Vector3.one);
        Child(t, "Swing Point", new Vector3(0f, whip ? 0.3f : 0.53f, 0f), Vector3.one);
        Transform turn = Child(t, "Hurt Collider Rotation", Vector3.zero, Vector3.one, !whip);
        BoxCollider hb = Box(turn, "Hurt Collider", new Vector3(0f, whip ? 0.6f : 0.33f, 0f),
            whip ? new Vector3(0.5f, 1.2f, 0.5f) : new Vector3(0.25f, 0.6f, 0.15f), true);
        hb.gameObject.SetActive(false);
        HurtCollider h = hb.gameObject.AddComponent<HurtCollider>();
        h.playerDamage = whip ? 5 : 10;
        h.enemyDamage = whip ? 20 : 40;
        h.enemyHitForce = h.physHitForce = whip ? 8f : 5f;
        h.enemyHitTorque = h.physHitTorque = 2f;
        h.playerTumbleForce = h.playerHitForce = 5f;
        h.physLogic = true;
        if (whip)
        {
            turn.localRotation = Quaternion.Euler(0f, 0f, 90f);
            go.AddComponent<ItemMeleeWhip>();
            Box(t, "Semi Capsule Collider", new Vector3(0f, -0.1f, 0f), new Vector3(0.05f, 0.25f, 0.05f));
            Box(t, "Semi Box Collider (2)", new Vector3(0f, 0.05f, 0f), new Vector3(0.06f, 0.1f, 0.06f));
            MeshRenderer lash = Look(Child(t, "Whip", Vector3.zero, Vector3.one), "Tentacle", Vector3.zero);
            lash.gameObject.AddComponent<SemiTentacle>().material = lash.sharedMaterial;
        }
        return go;
    }

    static GameObject Duck()
    {
        Transform t = Grabbable("Item Rubber Duck", 0.3f, Vector3.one * 0.15f, Asset("Rubber Duck", 1000, 2000));
        t.gameObject.AddComponent<ItemRubberDuck>();
        Look(t, "Mesh", Vector3.zero);
        Child(t, "Particles", Vector3.zero, Vector3.one).gameObject.AddComponent<ParticleScriptExplosion>();
        return t.gameObject;
    }

    static GameObject Valuable(string name, ValuableVolume.Type volume, float min, float max, string mass, string strength, string sound, Vector3 size)
    {
        Transform t = Grabbable(name, 1f, size);
        t.Find("Semi Box Collider").localPosition = new Vector3(0f, size.y * 0.5f, 0f);
        Look(t, "Mesh", new Vector3(0f, size.y * 0.5f, 0f));
        ValuableObject v = t.gameObject.AddComponent<ValuableObject>();
        v.volumeType = volume;
        v.valuePreset = Preset<Value>("Value - " + volume);
        v.valuePreset.valueMin = min;
        v.valuePreset.valueMax = max;
        // Every preset a valuable may use exists once any valuable does.
        foreach (string m in new[] { "Light", "Medium", "Heavy" })
            Preset<PhysAttribute>("PhysAttribute " + m).mass = m == "Light" ? 0.5f : m == "Medium" ? 2f : 5f;
        foreach (string d in new[] { "Fragile", "Default", "Strong", "Strong+" }) Preset<Durability>("Durability " + d);
        foreach (string a in new[] { "Default", "Glass", "Metal" }) Preset<PhysAudio>("PhysAudio - " + a);
        v.physAttributePreset = Preset<PhysAttribute>("PhysAttribute " + mass);
        v.durabilityPreset = Preset<Durability>("Durability " + strength);
        v.audioPreset = Preset<PhysAudio>("PhysAudio - " + sound);
        return t.gameObject;
    }
}
