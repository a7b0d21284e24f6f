/*
 * Builds spawnable items from the game's own valuables. CloneValuable loads the first usable base
 * and strips it down to the kept network and grab scripts plus one solid box. Callers then reskin
 * it, size its boxes with FitBox or AddBox, set value, presets and mass, frame the icon, and
 * finally hand it to Register. Each built prefab sits under its own inactive holder that survives
 * scene loads, so the clone stays dormant as a template. The preset table is filled once, on the
 * first Feel call, and is shared by every later item; HoldUpright and NameTag act on spawned
 * copies at runtime.
 */
using System;
using System.Collections.Generic;
using REPOLib.Modules;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LimbusCompanyItems;

/// Helpers for building items out of vanilla valuables: cloning one, sizing
/// its box, setting its value and presets, framing its icon and registering
/// its network prefab.
internal static class Loot
{
    /// <summary>
    /// Vanilla preset assets keyed by a type word plus the bare asset name; null until the first
    /// Feel call builds it.
    /// </summary>
    private static Dictionary<string, Object> presets;
    internal const string SolidSmall = "Valuables/02 Small/Valuable Museum Car";

    // Moves the item's icon camera rig so that the given local bounds fit the
    // picture with the margin. A pitch tilts the rig around the camera's right
    // axis first, and the camera then backs off by the posed box.
    internal static void FrameIcon(GameObject root, Bounds local, float pitch = 0f, float margin = 1.15f)
    {
        // Items whose prefab has no icon rig are left unframed.
        var rig = root.transform.Find("SemiIcon Maker");
        if (!rig) return;
        var snap = rig.GetComponent<SemiIconMaker>();
        // Prefers the icon maker's camera, else any camera under the rig, even an inactive one;
        // with no camera the rig's own transform stands in as the view and a 30 degree field of
        // view is assumed.
        var cam = snap && snap.iconCamera ? snap.iconCamera : rig.GetComponentInChildren<Camera>(true);
        var look = cam ? cam.transform : rig;
        // Turning the rig about the view's right axis tilts the camera with it; this must happen
        // before the axes below are read, so that they match the posed rig.
        if (pitch != 0f) rig.rotation = Quaternion.AngleAxis(pitch, look.right) * rig.rotation;

        // Half the view's tangent spans: for a 60 degree field of view and a 256 by 128 render
        // texture, halfV is about 0.577 and halfH about 1.155.
        float halfV = Mathf.Tan((cam ? cam.fieldOfView : 30f) * 0.5f * Mathf.Deg2Rad);
        float halfH = halfV * (snap && snap.renderTexture
            ? snap.renderTexture.width / (float)snap.renderTexture.height : 1f);

        var space = root.transform;
        // The camera axes in the root's local frame, so they can be dotted directly against
        // corners of the local bounds.
        var f = space.InverseTransformDirection(look.forward);
        var r = space.InverseTransformDirection(look.right);
        var u = space.InverseTransformDirection(look.up);

        // The depth that fits every corner of the box, and how far the nearest
        // corner sticks out toward the camera.
        float depth = 0f, lump = 0f;
        for (int i = 0; i < 8; i++)
        {
            // Bits 0, 1 and 2 of i pick the sign on x, y and z, so the loop visits all eight
            // corners.
            var c = Vector3.Scale(local.extents, new Vector3(
                (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
            float x = Vector3.Dot(c, r), y = Vector3.Dot(c, u), z = Vector3.Dot(c, f);
            // With the camera at depth behind the centre, a corner lies depth + z ahead of it and
            // fits when margin*|x| <= halfH*(depth + z). For a cube with extents 0.5, halfH and
            // halfV 0.577, margin 1.15 and a head-on view, the corner at x 0.5 and z -0.5 needs
            // depth 1.15*0.5/0.577 + 0.5, about 1.50.
            depth = Mathf.Max(depth, margin * Mathf.Abs(x) / halfH - z, margin * Mathf.Abs(y) / halfV - z);
            lump = Mathf.Max(lump, -z);
        }
        // Keeps the nearest corner at least 0.02 beyond the near clip plane, so it is not cut off.
        if (cam) depth = Mathf.Max(depth, lump + cam.nearClipPlane + 0.02f);

        // The wanted camera position is the box centre backed off along forward by depth. Shifting
        // the rig by the camera's offset from that point moves the camera there without changing
        // its rotation.
        var target = root.transform.TransformPoint(local.center - f * depth);
        rig.position += target - look.position;
    }

    /// <summary>
    /// Every call makes a new inactive parent. Prefabs instantiated under it stay inactive, so
    /// their Awake and Start do not run, and the hide flags plus DontDestroyOnLoad keep it across
    /// scene loads.
    /// </summary>
    internal static GameObject Holder(string name)
    {
        var go = new GameObject("LimbusCompanyItems Prefabs " + name);
        go.SetActive(false);
        go.hideFlags = HideFlags.HideAndDontSave;
        Object.DontDestroyOnLoad(go);
        return go;
    }

    /// <summary>
    /// MonoBehaviour types, matched by their short type name, that CloneValuable leaves on the
    /// clone; every other script is destroyed.
    /// </summary>
    private static readonly HashSet<string> Keep = new()
    {
        "PhotonView", "PhotonTransformView", "PhotonRigidbodyView", "ValuableObject",
        "PhysGrabObject", "PhysGrabObjectImpactDetector", "RoomVolumeCheck",
        "PhysGrabObjectBoxCollider", "PhysGrabObjectCollider", "PhysGrabObjectMeshCollider",
        "NotValuableObject",
    };

    /// Vanilla valuables to build on, tried in order.
    internal static readonly string[] Small =
    {
        "Valuables/02 Small/Valuable Wizard Love Potion",
        "Valuables/02 Small/Valuable Museum Car",
    };
    /// <summary>
    /// Large bases, tried in order just as with Small.
    /// </summary>
    internal static readonly string[] Big =
    {
        "Valuables/04 Big/Valuable Manor Television",
        "Valuables/04 Big/Valuable Museum Boombox",
    };

    /// Clone the first usable vanilla valuable and strip it down: only the kept
    /// components stay, sounds go, renderers and lights are switched off, and a
    /// single box collider is kept and made solid. The caller reskins it.
    internal static GameObject CloneValuable(string[] bases, string name, out Material baseMat, out BoxCollider box)
    {
        GameObject basePrefab = null;
        // A base is usable only if it loads, has a ValuableObject on its root and has a box
        // collider somewhere; basePrefab is reset each time, so the throw below fires when none
        // pass.
        foreach (var path in bases)
        {
            basePrefab = Resources.Load<GameObject>(path);
            if (basePrefab && basePrefab.GetComponent<ValuableObject>() && basePrefab.GetComponentInChildren<BoxCollider>(true)) break;
            basePrefab = null;
        }
        if (!basePrefab) throw new Exception("No vanilla valuable to build on (looked for " + string.Join(", ", bases) + ").");

        // Cloning under a fresh inactive holder keeps the copy from waking while it is being
        // stripped.
        var go = Object.Instantiate(basePrefab, Holder(name).transform);
        go.name = name;

        foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
        {
            // DestroyImmediate removes the script at once on this never-simulated template; an
            // entry that already tests false is skipped.
            if (mb && !Keep.Contains(mb.GetType().Name)) Object.DestroyImmediate(mb);
        }
        foreach (var src in go.GetComponentsInChildren<AudioSource>(true)) Object.DestroyImmediate(src);

        baseMat = null;
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            // The first mesh renderer's shared material is handed back as a default look for the
            // reskin, and every renderer is hidden either way.
            if (!baseMat && r is MeshRenderer) baseMat = r.sharedMaterial;
            r.enabled = false;
        }
        foreach (var l in go.GetComponentsInChildren<Light>(true)) l.enabled = false;

        // Keep the first box collider, switch off every other collider.
        box = null;
        foreach (var c in go.GetComponentsInChildren<Collider>(true))
        {
            if (!box && c is BoxCollider bc) { box = bc; continue; }
            c.enabled = false;
        }
        if (!box) throw new Exception("\"" + basePrefab.name + "\" has no box collider to reuse.");

        // A box on the root itself is replaced by one on its own child;
        // otherwise the box's object is moved directly under the root.
        if (box.gameObject == go)
        {
            // The new child takes the root's layer and tag. Its box keeps the default size until
            // FitBox sets it.
            var child = new GameObject("Valuable Box Collider") { layer = go.layer, tag = go.tag };
            child.transform.SetParent(go.transform, false);
            var pad = child.AddComponent<BoxCollider>();
            pad.sharedMaterial = box.sharedMaterial;
            box.enabled = false;
            box = pad;
        }
        else
        {
            // Reparenting with worldPositionStays false keeps the old local offsets under the
            // root; FitBox later resets them.
            box.transform.SetParent(go.transform, false);
        }
        Plugin.Log.LogDebug($"{name}: collider from \"{basePrefab.name}\" was on layer {LayerMask.LayerToName(box.gameObject.layer)}, trigger {box.isTrigger}; now on {LayerMask.LayerToName(go.layer)}, solid.");

        // Whatever the base had, as logged above, the box ends up enabled, solid and on the root's
        // layer and tag.
        box.isTrigger = false;
        box.enabled = true;
        box.gameObject.layer = go.layer;
        box.gameObject.tag = go.tag;
        // Added only when missing, so a kept grab collider is not doubled.
        if (!box.GetComponent<PhysGrabObjectCollider>()) box.gameObject.AddComponent<PhysGrabObjectCollider>();

        return go;
    }

    /// Borrows an opaque material and the sound preset from another prefab.
    internal static void LookLike(GameObject go, string path, ref Material baseMat)
    {
        var prop = Resources.Load<GameObject>(path);
        // A missing prop leaves both baseMat and the audio preset unchanged.
        if (!prop)
        {
            Plugin.Log.LogWarning($"{go.name}: no \"{path}\" to borrow a look from.");
            return;
        }
        foreach (var r in prop.GetComponentsInChildren<MeshRenderer>(true))
            if (r.sharedMaterial && r.sharedMaterial.renderQueue < 2500) { baseMat = r.sharedMaterial; break; }

        var propValuable = prop.GetComponent<ValuableObject>();
        var ours = go.GetComponent<ValuableObject>();
        // The audio preset is copied only when both objects have a ValuableObject and the prop's
        // preset is set.
        if (propValuable && ours && propValuable.audioPreset) ours.audioPreset = propValuable.audioPreset;
    }

    /// <summary>
    /// Resets the box object's local transform so the bounds map straight onto center and size in
    /// the parent's space; with the box directly under the root, as CloneValuable arranges, that is
    /// the item's local space.
    /// </summary>
    internal static void FitBox(BoxCollider box, Bounds b)
    {
        var t = box.transform;
        t.localPosition = Vector3.zero;
        t.localRotation = Quaternion.identity;
        t.localScale = Vector3.one;
        box.center = b.center;
        box.size = b.size;
    }

    /// A copy of an existing box collider's object, fitted to other bounds.
    internal static BoxCollider AddBox(BoxCollider like, Bounds b)
    {
        // Copies the whole object under the same parent, so its layer, tag, physics material and
        // any PhysGrabObjectCollider come along.
        var go = Object.Instantiate(like.gameObject, like.transform.parent, false);
        go.name = like.gameObject.name + " (extra)";
        var box = go.GetComponent<BoxCollider>();
        FitBox(box, b);
        return box;
    }

    /// <summary>
    /// Each call makes a fresh Value asset, and max is raised to min when it is lower, so min 500
    /// with max 300 gives a fixed 500.
    /// </summary>
    internal static void SetValue(GameObject go, ValuableVolume.Type volume, int min, int max, string label)
    {
        var v = go.GetComponent<ValuableObject>();
        v.volumeType = volume;
        var value = ScriptableObject.CreateInstance<Value>();
        value.name = "Value - " + label;
        value.valueMin = min;
        value.valueMax = Mathf.Max(min, max);
        Object.DontDestroyOnLoad(value);
        v.valuePreset = value;

        // An existing NameTag keeps its own label.
        if (!go.GetComponent<NameTag>()) go.AddComponent<NameTag>().Label = label;
    }

    /// Sets the vanilla mass, durability and sound presets by name; a name that
    /// is null or not found leaves that preset as it is.
    internal static void Feel(GameObject go, string mass = null, string strength = null, string sound = null)
    {
        var v = go.GetComponent<ValuableObject>();
        if (!v) return;

        // Built once. LoadAll pulls the Valuables prefabs into memory, so that
        // FindObjectsOfTypeAll also finds presets referenced only by them.
        if (presets == null)
        {
            presets = new Dictionary<string, Object>();
            Resources.LoadAll<GameObject>("Valuables");
            foreach (var p in Resources.FindObjectsOfTypeAll<PhysAttribute>())
                presets["PhysAttribute " + p.name.Replace("PhysAttribute ", "")] = p;
            foreach (var d in Resources.FindObjectsOfTypeAll<Durability>())
                presets["Durability " + d.name.Replace("Durability ", "").Trim()] = d;
            foreach (var a in Resources.FindObjectsOfTypeAll<PhysAudio>())
                presets["PhysAudio " + a.name.Replace("PhysAudio - ", "")] = a;
        }

        // A null name or a missing key leaves the current preset in place.
        if (mass != null && presets.TryGetValue("PhysAttribute " + mass, out var m) && m is PhysAttribute)
            v.physAttributePreset = (PhysAttribute)m;
        if (strength != null && presets.TryGetValue("Durability " + strength, out var d2) && d2 is Durability)
            v.durabilityPreset = (Durability)d2;
        if (sound != null && presets.TryGetValue("PhysAudio " + sound, out var a2) && a2 is PhysAudio)
            v.audioPreset = (PhysAudio)a2;
    }

    /// Gives the item its own attribute preset with the given mass.
    internal static void Mass(GameObject go, float mass)
    {
        var v = go.GetComponent<ValuableObject>();
        if (!v) return;
        var attr = ScriptableObject.CreateInstance<PhysAttribute>();
        attr.name = "PhysAttribute " + go.name;
        attr.mass = mass;
        Object.DontDestroyOnLoad(attr);
        v.physAttributePreset = attr;
    }

    internal static PrefabRef Register(GameObject loot, bool inLevels)
    {
        // Solid boxes get at least 0.04 on each side.
        foreach (var c in loot.GetComponentsInChildren<BoxCollider>(true))
            if (c.enabled && !c.isTrigger) c.size = Vector3.Max(c.size, Vector3.one * 0.04f);

        var rb = loot.GetComponent<Rigidbody>();
        // Continuous dynamic detection keeps small solid boxes from tunnelling through colliders
        // at speed.
        if (rb) rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;

        // Level loot is registered with REPOLib as a valuable; otherwise the item is only a
        // network prefab under the path Valuables/name.
        PrefabRef assetRef = inLevels
            ? Valuables.RegisterValuable(loot)
            : NetworkPrefabs.RegisterNetworkPrefab("Valuables/" + loot.name, loot);
        // A null reference from REPOLib throws rather than returning an unusable item.
        if (assetRef == null) throw new Exception("REPOLib refused to register " + loot.name + ".");

        Plugin.Log.LogInfo("Registered " + loot.name + (inLevels ? " (level loot)." : " (spawned only)."));
        return assetRef;
    }

    /// Keeps a held item upright and facing away from each grabber's camera,
    /// unless someone is rotating it, with a stiff angular drag and an optional
    /// mass while held.
    internal static void HoldUpright(PhysGrabObject pgo, float torque = 6f, float massWhileHeld = -1f)
    {
        // Does nothing unless the item is grabbed.
        if (!pgo || !pgo.grabbed) return;

        bool turning = false;
        foreach (var grabber in pgo.playerGrabbing)
        {
            if (!grabber || !grabber.playerAvatar || !grabber.playerAvatar.localCamera) continue;
            // Any grabber who is rotating the item is not aimed, and the torque drops to 2 for
            // everyone.
            if (grabber.isRotating)
            {
                turning = true;
                continue;
            }
            Transform view = grabber.playerAvatar.localCamera.GetOverrideTransform();
            if (!view) continue;
            // The camera's forward, flattened onto the floor and turned around.
            Vector3 flat = view.forward;
            flat.y = 0f;
            // When looking nearly straight up or down the flat forward vanishes, so the camera's
            // up is flattened instead.
            if (flat.sqrMagnitude < 0.001f) flat = view.up;
            flat.y = 0f;
            flat = -flat.normalized;
            // The reversed facing and world up are moved into the camera's local frame and then
            // undone by the grabber's physRotation before being stored.
            Quaternion inverse = Quaternion.Inverse(grabber.physRotation);
            grabber.cameraRelativeGrabbedForward = inverse * view.InverseTransformDirection(flat);
            grabber.cameraRelativeGrabbedUp = inverse * view.InverseTransformDirection(Vector3.up);
        }

        pgo.OverrideTorqueStrength(turning ? 2f : torque, 0.1f);
        pgo.OverrideAngularDrag(20f, 0.1f);
        // The default of -1 leaves the mass alone.
        if (massWhileHeld > 0f) pgo.OverrideMass(massWhileHeld, 0.1f);
    }
}

/// Shows the item's label in the item info line while it is held locally
/// (items with a prompt of their own are left alone).
internal class NameTag : MonoBehaviour
{
    /// <summary>
    /// Set by SetValue when it adds the tag.
    /// </summary>
    [SerializeField] internal string Label;
    private PhysGrabObject grab;
    private bool ownPrompt;

    private void Start()
    {
        grab = GetComponent<PhysGrabObject>();
        ownPrompt = GetComponent<PinkShoes>() || GetComponent<ChanceAndChoice>() || GetComponent<SurgeryStall>();
    }

    private void Update()
    {
        // Only the holding client shows the label, and only when the label is not empty.
        if (ownPrompt || !grab || !grab.grabbedLocal || string.IsNullOrEmpty(Label) || !ItemInfoUI.instance) return;
        // Not while a Tell line is showing.
        if (Tell.ShowingNow != null) return;

        ItemInfoUI.instance.ItemInfoText(null, Label, false);
    }
}
