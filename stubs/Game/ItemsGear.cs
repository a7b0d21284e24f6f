// Stand-in for R.E.P.O.'s shop items: their Item assets, melee weapons and hurt volumes, battery,
// inventory equipping, health packs, guns, grenades, mines, drones, the duck and explosions.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// A shop item's asset: name, price range and shop settings.
public class Item : ScriptableObject
{
    public string itemName, itemNameLocalized, description;
    public Value value;
    public int maxAmountInShop = 1;
    public SemiFunc.itemType itemType;
    public SemiFunc.itemVolume itemVolume;
}

/// The host names each spawned copy "item asset name/n" unless its spawner gave it a name already
/// (as the game does for an item carried over from the last level).
public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public string instanceName;
    static int spawned;

    void Start()
    {
        if (string.IsNullOrEmpty(instanceName) && item && SemiFunc.IsMasterClientOrSingleplayer())
            instanceName = item.name + "/" + ++spawned;
    }
}

/// An item that can sit in a player's inventory. Equip/Unequip are called by the inventory.
public class ItemEquippable : MonoBehaviour
{
    public bool isEquipped;
    internal PlayerAvatar owner;

    public PlayerAvatar GetOwnerPlayerAvatar() => isEquipped ? owner : null;
    internal void Equip(PlayerAvatar p) { owner = p; isEquipped = true; }
    internal void Unequip() { owner = null; isEquipped = false; }
}

public class ItemBattery : MonoBehaviour
{
    public float batteryLife = 100f;
    public void SetBatteryLife(int _batteryLife) => batteryLife = _batteryLife;
}

/// A melee weapon. It swings while a swing is forced (swings by hand motion are not simulated);
/// its hurt volume is on only during a swing. With an empty battery it is broken: the broken mesh
/// shows and it cannot hurt.
public class ItemMelee : MonoBehaviour
{
    public bool turnWeapon = true, usesForceRotation = true, swingLogicOnly;
    public Quaternion customRotation = Quaternion.identity;
    public Vector3 orientationOffset;
    public Sound soundSwingLoop = new(), soundSwing = new(), soundHit = new(), soundDink = new();
    ItemBattery battery;
    HurtCollider hurt;
    Transform healthy, broken;
    float swingTimer;
    bool dead;

    void Start()
    {
        battery = GetComponent<ItemBattery>();
        hurt = GetComponentInChildren<HurtCollider>(true);
        healthy = transform.Find("Mesh Healthy");
        broken = transform.Find("Mesh Broken");
    }

    void Update()
    {
        BatteryCheckLogic();
        swingTimer -= Time.deltaTime;
        if (hurt && !swingLogicOnly) hurt.gameObject.SetActive(IsSwinging() && !dead);
    }

    public void ForceSwing(float time) => swingTimer = Mathf.Max(swingTimer, time);
    public bool IsSwinging() => swingTimer > 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void BatteryCheckLogic()
    {
        if (!battery || dead == battery.batteryLife <= 0f) return;
        dead = !dead;
        if (healthy) healthy.gameObject.SetActive(!dead);
        if (broken) broken.gameObject.SetActive(dead);
    }
}

public class ItemMeleeWhip : MonoBehaviour { }

/// A volume that hurts the players and enemies inside its boxes, each at most once per cooldown.
public class HurtCollider : MonoBehaviour
{
    public bool playerLogic = true, playerKill, enemyLogic = true, enemyKill, enemyStun, physLogic, hasTimer, destroyOnTimerEnd;
    public int playerDamage, enemyDamage;
    public float playerDamageCooldown = 0.5f, playerHitForce, playerTumbleForce, playerTumbleTime,
        enemyDamageCooldown = 0.5f, enemyHitForce, enemyHitTorque, physHitForce, physHitTorque, timer;
    public List<PlayerAvatar> ignorePlayers = new();
    readonly Dictionary<Object, float> hitUntil = new();
    static readonly Collider[] hits = new Collider[64];

    void Update()
    {
        if (hasTimer && (timer -= Time.deltaTime) <= 0f)
        {
            if (destroyOnTimerEnd) Destroy(gameObject);
            else enabled = false;
            return;
        }
        BoxCollider b = GetComponent<BoxCollider>();
        if (!b) return;
        Bounds w = b.bounds;
        int n = Physics.OverlapBoxNonAlloc(w.center, w.extents, hits, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++) Hit(hits[i]);
    }

    void Hit(Collider c)
    {
        if (!c || c.transform.root == transform.root) return;
        PlayerAvatar p = c.GetComponentInParent<PlayerAvatar>();
        PlayerController pc = p ? null : c.GetComponentInParent<PlayerController>();
        if (pc) p = pc.playerAvatarScript;
        PhysGrabObject own = GetComponentInParent<PhysGrabObject>();
        if (p && own && own.playerGrabbing.Exists(g => g && g.playerAvatar == p)) p = null;
        if (p && playerLogic && !ignorePlayers.Contains(p) && Ready(p, playerDamageCooldown)) PlayerHurt(p);
        EnemyHealth e = c.GetComponentInParent<EnemyHealth>();
        if (e && enemyLogic && SemiFunc.IsMasterClientOrSingleplayer() && Ready(e, enemyDamageCooldown))
            e.Hurt(enemyDamage, (e.transform.position - transform.position).normalized);
    }

    bool Ready(Object o, float cooldown)
    {
        if (hitUntil.TryGetValue(o, out float t) && Time.time < t) return false;
        hitUntil[o] = Time.time + cooldown;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void PlayerHurt(PlayerAvatar _player)
    {
        if (!_player.playerHealth || _player.deadSet) return;
        int damage = playerKill ? _player.playerHealth.health : playerDamage;
        if (damage > 0) _player.playerHealth.Hurt(damage, false, -1);
    }
}

/// The game's explosion: Spawn makes a short-lived blast that hurts what is within size.
public class ParticleScriptExplosion : MonoBehaviour
{
    public void Spawn(Vector3 position, float size, int damage, int enemyDamage, float forceMulti = 1f,
        bool onlyParticleEffect = false, bool disableSound = false, float shakeMultiplier = 1f, float delay = 0f)
    {
        GameObject go = new GameObject("Explosion");
        go.SetActive(false);
        go.transform.position = position;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = Vector3.one * size * 2f;
        HurtCollider h = go.AddComponent<HurtCollider>();
        h.playerDamage = onlyParticleEffect ? 0 : damage;
        h.enemyDamage = onlyParticleEffect ? 0 : enemyDamage;
        h.playerHitForce = h.enemyHitForce = 10f * forceMulti;
        h.hasTimer = h.destroyOnTimerEnd = true;
        h.timer = 0.2f + delay;
        go.SetActive(true);
        if (GameDirector.instance && GameDirector.instance.CameraImpact)
            GameDirector.instance.CameraImpact.ShakeDistance(5f * shakeMultiplier, 3f, 8f, position, 0.3f);
    }
}

public class ItemHealthPack : MonoBehaviour
{
    public MeshRenderer mesh;
    public PropLight propLight;
    public bool used;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UsedRPC() => used = true;
}

public class ItemToggle : MonoBehaviour { }

public class ItemGun : MonoBehaviour
{
    public GameObject muzzleFlashPrefab, bulletPrefab;
}

public class ItemGrenade : MonoBehaviour
{
    public bool exploded;

    /// The fuse has run out.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TickEndRPC() => exploded = true;
}

public class ItemMine : MonoBehaviour
{
    public enum States { Armed, Triggering, Triggered }
    public States state;
    public PlayerAvatar triggeredPlayerAvatar;
}

public class ItemDrone : MonoBehaviour
{
    public bool magnetActive;
    public PlayerAvatar playerAvatarTarget;
    public PhysGrabObject magnetTargetPhysGrabObject;
}

public class ItemDroneZeroGravity : MonoBehaviour { }
public class ItemDroneFeather : MonoBehaviour { }
public class ItemRubberDuck : MonoBehaviour { }
