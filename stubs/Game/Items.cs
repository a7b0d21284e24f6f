// Stand-in for R.E.P.O.'s grabbable objects and valuables: the grab state that grabbers write, the
// timed overrides, value drawn on the host, breaking, carts, hinges and the preset assets.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// Anything a player can grab. Grabbers join through GrabStarted and leave through GrabEnded;
/// each Override holds its setting for the given seconds.
public class PhysGrabObject : MonoBehaviour
{
    public bool grabbed, grabbedLocal, dead, isPlayer, isEnemy;
    public List<PhysGrabber> playerGrabbing = new();
    public PlayerAvatar lastPlayerGrabbing;
    public float massOriginal;
    public Rigidbody rb => GetComponent<Rigidbody>();
    public PhotonView photonView => GetComponent<PhotonView>();

    // Override values and their time left.
    internal float torque = 1f, angularDrag, mass, grabStrength = 1f;
    internal float torqueT, dragT, massT, grabStrengthT, knockT, grabDisableT, indestructibleT, kinematicT;
    bool massHeld, kinematicHeld;

    internal bool GrabDisabled => grabDisableT > 0f;
    internal bool Indestructible => indestructibleT > 0f;

    /// The middle of its solid boxes, else its position.
    public Vector3 centerPoint
    {
        get
        {
            Vector3 sum = Vector3.zero; int n = 0;
            foreach (BoxCollider b in GetComponentsInChildren<BoxCollider>())
                if (b.enabled && !b.isTrigger) { sum += b.bounds.center; n++; }
            return n > 0 ? sum / n : transform.position;
        }
    }

    void Awake() { if (rb) massOriginal = rb.mass; }

    public void OverrideTorqueStrength(float value, float time = 0.1f) { torque = value; torqueT = time; }
    public void OverrideAngularDrag(float value, float time = 0.1f) { angularDrag = value; dragT = time; }
    public void OverrideMass(float value, float time = 0.1f) { mass = value; massT = time; Apply(); }
    public void OverrideGrabStrength(float value, float time = 0.1f) { grabStrength = value; grabStrengthT = time; }
    public void OverrideKnockOutOfGrabDisable(float time = 0.1f) => knockT = time;
    public void OverrideGrabDisable(float time = 0.1f) => grabDisableT = time;
    public void OverrideIndestructible(float time = 0.1f) => indestructibleT = time;
    public void OverrideKinematic(float time = 0.1f) { kinematicT = time; Apply(); }

    public void Teleport(Vector3 position, Quaternion rotation)
    {
        transform.SetPositionAndRotation(position, rotation);
    }

    public void DestroyPhysGrabObject()
    {
        dead = true;
        foreach (PhysGrabber g in playerGrabbing.ToArray()) if (g) GrabEnded(g);
        Destroy(gameObject);
    }

    /// A grabber takes hold (called by the grabber).
    internal void GrabStarted(PhysGrabber g)
    {
        if (!playerGrabbing.Contains(g)) playerGrabbing.Add(g);
        if (g.playerAvatar) lastPlayerGrabbing = g.playerAvatar;
        Refresh();
    }

    internal void GrabEnded(PhysGrabber g) { playerGrabbing.Remove(g); Refresh(); }

    void Refresh()
    {
        playerGrabbing.RemoveAll(g => !g);
        grabbed = playerGrabbing.Count > 0;
        grabbedLocal = playerGrabbing.Exists(g => g == PhysGrabber.instance || (g.playerAvatar && g.playerAvatar.isLocal));
    }

    void Apply()
    {
        Rigidbody r = rb;
        if (!r) return;
        if (massT > 0f) { r.mass = mass; massHeld = true; }
        else if (massHeld) { r.mass = massOriginal; massHeld = false; }
        if (kinematicT > 0f) { r.isKinematic = true; kinematicHeld = true; }
        else if (kinematicHeld) { r.isKinematic = false; kinematicHeld = false; }
    }

    void Update()
    {
        float dt = Time.deltaTime;
        torqueT -= dt; dragT -= dt; massT -= dt; grabStrengthT -= dt; knockT -= dt;
        grabDisableT -= dt; indestructibleT -= dt; kinematicT -= dt;
        Refresh();
        Apply();
    }
}

/// Hits that cost a valuable worth, and its destruction.
public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool isValuable;

    void Awake() => isValuable = GetComponent<ValuableObject>();

    /// A hit that loses valueLost of the worth; below 15% of the original it breaks apart.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Break(float valueLost, Vector3 _contactPoint, int breakLevel)
    {
        PhysGrabObject g = GetComponent<PhysGrabObject>();
        ValuableObject v = GetComponent<ValuableObject>();
        if (!v || (g && (g.dead || g.Indestructible))) return;
        v.dollarValueCurrent = Mathf.Max(0f, v.dollarValueCurrent - valueLost);
        if (v.dollarValueCurrent < v.dollarValueOriginal * 0.15f) DestroyObject();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyObject()
    {
        PhysGrabObject g = GetComponent<PhysGrabObject>();
        if (!g) Destroy(gameObject);
        else if (!g.dead) g.DestroyPhysGrabObject();
    }
}

public class PhysGrabObjectCollider : MonoBehaviour { }
public class PhysGrabObjectBoxCollider : MonoBehaviour { }
public class PhysGrabObjectMeshCollider : MonoBehaviour { }

/// Which level volumes the object is in (set by the level).
public class RoomVolumeCheck : MonoBehaviour
{
    public bool inTruck;
}

/// A cart: what lies inside its trigger boxes.
public class PhysGrabCart : MonoBehaviour
{
    public List<PhysGrabObject> itemsInCart = new();

    void Update()
    {
        itemsInCart.Clear();
        foreach (BoxCollider b in GetComponentsInChildren<BoxCollider>())
        {
            if (!b.isTrigger) continue;
            foreach (PhysGrabObject o in FindObjectsOfType<PhysGrabObject>())
            {
                if (o.transform.IsChildOf(transform) || itemsInCart.Contains(o)) continue;
                Vector3 p = b.transform.InverseTransformPoint(o.centerPoint) - b.center, h = b.size * 0.5f;
                if (Mathf.Abs(p.x) <= h.x && Mathf.Abs(p.y) <= h.y && Mathf.Abs(p.z) <= h.z) itemsInCart.Add(o);
            }
        }
    }
}

public class PhysGrabHinge : MonoBehaviour
{
    public HingeAudio hingeAudio;
}

public class HingeAudio : ScriptableObject
{
    public Sound Open = new(), Close = new();
}

/// One of the game's sounds: a clip picked from Sounds, played at a point.
[Serializable]
public class Sound
{
    public AudioSource Source;
    public AudioClip[] Sounds = new AudioClip[0];
    public float Volume = 0.5f;

    public AudioSource Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f,
        float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
    {
        if (Sounds == null || Sounds.Length == 0) return null;
        AudioClip clip = Sounds[UnityEngine.Random.Range(0, Sounds.Length)];
        if (!clip) return null;
        GameObject go = new GameObject("Sound " + clip.name);
        go.transform.position = position;
        AudioSource s = go.AddComponent<AudioSource>();
        s.clip = clip;
        s.volume = Volume * volumeMultiplier;
        s.spatialBlend = 1f;
        s.Play();
        UnityEngine.Object.Destroy(go, clip.length + 0.1f);
        return s;
    }
}

/// A loose object that is not loot (a health pack, a tool).
public class NotValuableObject : MonoBehaviour
{
    public bool hasHealth;
}

/// Loot. On the host its worth is drawn from valuePreset when it starts and sent to everyone.
public class ValuableObject : MonoBehaviour
{
    public Value valuePreset;
    public ValuableVolume.Type volumeType;
    public PhysAttribute physAttributePreset;
    public Durability durabilityPreset;
    public PhysAudio audioPreset;
    public float dollarValueOriginal, dollarValueCurrent;
    internal bool dollarValueSet;
    public PhotonView photonView => GetComponent<PhotonView>();

    void Start()
    {
        Rigidbody rb = GetComponent<Rigidbody>();
        PhysGrabObject g = GetComponent<PhysGrabObject>();
        if (physAttributePreset && rb) { rb.mass = physAttributePreset.mass; if (g) g.massOriginal = rb.mass; }
        if (dollarValueSet || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        float v = valuePreset ? Mathf.Round(UnityEngine.Random.Range(valuePreset.valueMin, valuePreset.valueMax)) : 100f;
        if (SemiFunc.IsMultiplayer() && photonView) photonView.RPC(nameof(DollarValueSetRPC), RpcTarget.All, v);
        else DollarValueSetRPC(v);
    }

    [PunRPC]
    public void DollarValueSetRPC(float value)
    {
        dollarValueOriginal = dollarValueCurrent = value;
        dollarValueSet = true;
    }
}

/// A place in a level where valuables of one size spawn.
public class ValuableVolume : MonoBehaviour
{
    public enum Type { Small, Medium, Big, Tall }
}

/// A worth range.
public class Value : ScriptableObject
{
    public float valueMin, valueMax;
}

public class PhysAttribute : ScriptableObject
{
    public float mass = 1f;
}

public class Durability : ScriptableObject { }
public class PhysAudio : ScriptableObject { }

/// The rig that renders an item's shop icon.
public class SemiIconMaker : MonoBehaviour
{
    public Camera iconCamera;
    public RenderTexture renderTexture;
}

/// A drawn tentacle (the whip's lash).
public class SemiTentacle : MonoBehaviour
{
    public Material material;
}

/// A prop's lamp.
public class PropLight : MonoBehaviour
{
    public Light lightComponent;
}
