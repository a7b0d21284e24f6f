/*
 * Adds a shop item that turns wounds into grab strength. BuildAndRegister runs once at load: it
 * clones the small health pack into a new prefab, swaps in the book's mesh, material, collider,
 * icon and price, and registers the prefab with REPOLib. At run time, HurtPatch notices a real
 * drop in a player's health on that player's own client and calls Hurt. Hurt adds one stack for a
 * carrier below the cap and broadcasts the new count by RPC. A single Ticker, every frame on every
 * client, turns each carrier's count into grab strength by adjusting only the share it added
 * itself, and it clears all counts when the level object changes.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace LimbusCompanyItems;

/// <summary>
/// The Book of Vengeance.
///
/// <para>
/// Whoever carries it gains grab strength for every wound they take, one stack per wound, up to
/// the host's configured cap. The stacks are forgotten when the level changes.
/// </para>
/// </summary>
internal class BookOfVengeance : MonoBehaviour
{
    /// <summary>
    /// Used as the name of both the prefab and its Item asset.
    /// </summary>
    internal const string PrefabName = "Item BookOfVengeance";
    internal const string DisplayName = "Book of Vengeance";

    private const string Mesh = "bookofvengeance";
    /// <summary>
    /// Grab strength added per stack, so 3 stacks are worth 0.6.
    /// </summary>
    private const float PerStack = 0.2f;

    /// <summary>
    /// Both are found in Start. equip decides who owns the book, and view carries the stack RPC.
    /// </summary>
    private ItemEquippable equip;
    private PhotonView view;

    // Per player, by the player's view ID. Cleared whenever the level changes.
    private static readonly Dictionary<int, int> stacks = new Dictionary<int, int>();

    // How much of a PhysGrabber's grab strength this script is itself responsible for right now, so
    // that it can be taken back off exactly what it put there and nothing anything else did.
    private static readonly Dictionary<PhysGrabber, float> given = new Dictionary<PhysGrabber, float>();
    /// <summary>
    /// Every live book, added in Start and removed in OnDestroy; Ticker also drops destroyed
    /// entries each frame.
    /// </summary>
    private static readonly List<BookOfVengeance> All = new List<BookOfVengeance>();

    /// <summary>
    /// Clones the small health pack, strips its own behaviour, gives the clone the book's model,
    /// name and price, and registers it with REPOLib.
    /// </summary>
    internal static void BuildAndRegister()
    {
        // The base is loaded by resource path. If it is missing, registration stops with an
        // exception instead of building a broken item.
        GameObject healthPack = Resources.Load<GameObject>("Items/Item Health Pack Small");
        if (!healthPack) throw new Exception("Base item \"Items/Item Health Pack Small\" not found. The game may have been updated.");
        Item healthPackItem = healthPack.GetComponent<ItemAttributes>()?.item;
        if (!healthPackItem) throw new Exception("\"Items/Item Health Pack Small\" has no Item asset.");

        // A copy is edited, so the health pack's own prefab is left untouched.
        GameObject prefab = UnityEngine.Object.Instantiate(healthPack, Loot.Holder(PrefabName).transform);
        prefab.name = PrefabName;

        // The health pack's material becomes the base for the book's material. It is read before
        // that component is destroyed, and otherwise the first MeshRenderer's material is used.
        Material baseMat = null;
        ItemHealthPack healthPackScript = prefab.GetComponent<ItemHealthPack>();
        if (healthPackScript)
        {
            if (healthPackScript.mesh) baseMat = healthPackScript.mesh.sharedMaterial;
            if (healthPackScript.propLight && healthPackScript.propLight.lightComponent)
                healthPackScript.propLight.lightComponent.enabled = false;
            // DestroyImmediate rather than Destroy, because Destroy waits for the end of the frame
            // and the prefab is registered before then.
            UnityEngine.Object.DestroyImmediate(healthPackScript);
        }
        foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
        {
            if (baseMat == null && r is MeshRenderer) baseMat = r.sharedMaterial;
            // The health pack's own renderers stay on the object but are hidden, so only the new
            // model below draws the book.
            r.enabled = false;
        }
        foreach (Light l in prefab.GetComponentsInChildren<Light>(true)) l.enabled = false;

        ItemToggle toggle = prefab.GetComponent<ItemToggle>();
        if (toggle) UnityEngine.Object.DestroyImmediate(toggle);
        foreach (ParticleSystem particle in prefab.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = particle.main;
            // The particle systems are kept, but they no longer start by themselves.
            main.playOnAwake = false;
        }

        // One mesh, so one renderer, lowered by half its height.
        Mesh mesh = Assets.LoadMesh(Mesh);
        GameObject model = new GameObject("Book of Vengeance Model") { layer = prefab.layer };
        model.transform.SetParent(prefab.transform, false);
        // For a mesh 0.3 units tall, the model sits 0.15 below the prefab's origin.
        model.transform.localPosition = new Vector3(0f, -mesh.bounds.size.y / 2f, 0f);
        model.AddComponent<MeshFilter>().sharedMesh = mesh;
        model.AddComponent<MeshRenderer>().sharedMaterial =
            Assets.MakeMaterial(baseMat, DisplayName, Assets.LoadTexture("bookofvengeance_albedo"), smoothness: 0.3f);

        // The box collider is fitted to the model's bounds.
        Bounds bounds = mesh.bounds;
        // The mesh's bounds are in model space, so the model's offset is added to move them into
        // prefab space.
        bounds.center += model.transform.localPosition;
        Transform semiBox = prefab.transform.Find("Semi Box Collider");
        // The collider is fitted only if the prefab has a child with that name.
        if (semiBox)
        {
            semiBox.localPosition = bounds.center;
            semiBox.localRotation = Quaternion.identity;
            semiBox.localScale = bounds.size;
        }

        Loot.FrameIcon(prefab, bounds, 40f, 1.15f);

        // A copy of the Item asset, so the health pack's shop entry keeps its own name, price and
        // settings.
        Item item = UnityEngine.Object.Instantiate(healthPackItem);
        item.name = PrefabName;
        item.itemName = DisplayName;
        item.itemNameLocalized = null;
        item.maxAmountInShop = 1;
        item.description = "Every wound you take while you carry it makes you stronger. It forgets them by the next level.";
        item.itemType = SemiFunc.itemType.tool;
        item.itemVolume = SemiFunc.itemVolume.small;
        if (!Plugin.VengeanceEnabled.Value) item.maxAmountInShop = 0;

        // Priced from the strength upgrade, with a fallback if it cannot be found.
        Value from = Resources.Load<GameObject>("Items/Item Upgrade Player Grab Strength")
            ?.GetComponent<ItemAttributes>()?.item?.value;
        Value value = ScriptableObject.CreateInstance<Value>();
        value.name = "Value - Book of Vengeance";
        // Scaled by the VengeancePrice setting. With the fallback and a setting of 0.5, the price
        // range is 500-750.
        value.valueMin = (from ? from.valueMin : 1000f) * Plugin.VengeancePrice.Value;
        value.valueMax = (from ? from.valueMax : 1500f) * Plugin.VengeancePrice.Value;
        item.value = value;
        // Both newly created assets are kept across scene loads.
        UnityEngine.Object.DontDestroyOnLoad(item);
        UnityEngine.Object.DontDestroyOnLoad(value);
        prefab.GetComponent<ItemAttributes>().item = item;

        prefab.AddComponent<BookOfVengeance>();

        // A null result from REPOLib means the item was not registered, and this is raised as an
        // error.
        if (REPOLib.Modules.Items.RegisterItem(prefab.GetComponent<ItemAttributes>()) == null)
            throw new Exception("REPOLib refused to register it (see REPOLib errors above).");
        Plugin.Log.LogInfo(
            $"{DisplayName}: {value.valueMin:0}-{value.valueMax:0} ({(from ? "the strength upgrade's" : "no strength upgrade found, a fallback")} x" +
            $"{Plugin.VengeancePrice.Value}).");
    }

    private void Start()
    {
        equip = GetComponent<ItemEquippable>();
        view = GetComponent<PhotonView>();
        NotValuableObject notValuable = GetComponent<NotValuableObject>();
        // The NotValuableObject copied from the health pack is set to have no health.
        if (notValuable) notValuable.hasHealth = false;
        if (!All.Contains(this)) All.Add(this);
        // The first book to start creates the shared Ticker; later calls do nothing.
        Ticker.Ensure();
    }

    private void OnDestroy() => All.Remove(this);

    /// <summary>
    /// Only an equipped book has an owner, so a dropped or loose book counts for nobody.
    /// </summary>
    private PlayerAvatar Owner => equip && equip.isEquipped ? equip.GetOwnerPlayerAvatar() : null;

    /// <summary>
    /// Returns the first book in All equipped by p, or null if there is none.
    /// </summary>
    private static BookOfVengeance HeldBy(PlayerAvatar p)
    {
        foreach (BookOfVengeance b in All)
            if (b && b.Owner == p) return b;
        return null;
    }

    // ------------------------------------------------------------------------------------------
    // One stack per wound taken while carrying the book, up to the host's cap.

    internal static void Hurt(PlayerAvatar me, int enemyIndex)
    {
        // Dead players add nothing. When VengeanceMonsterOnly is on, wounds with a negative
        // enemyIndex add nothing either.
        if (!me || me.deadSet) return;
        if (Plugin.VengeanceMonsterOnly.Value && enemyIndex < 0) return;
        BookOfVengeance book = HeldBy(me);
        if (!book) return;

        // Stacks follow the player's view ID, not the book. A player who drops one book and takes
        // up another in the same level keeps their count.
        int id = me.photonView.ViewID;
        stacks.TryGetValue(id, out int now);
        // The host's cap, never below zero, so a cap of 0 gives no stacks. With a cap of 5 and 5
        // stacks already counted, further wounds change nothing.
        int cap = Mathf.Max(0, HostSettings.VengeanceCap);
        if (now >= cap) return;
        ++now;
        // In multiplayer the new count goes through the RPC to every client, this one included,
        // and the RPC writes the dictionary. Offline, or with no view, the count is written here
        // directly.
        if (SemiFunc.IsMultiplayer() && book.view) book.view.RPC(nameof(VengeanceStacksRPC), RpcTarget.All, id, now);
        else stacks[id] = now;
    }

    [PunRPC]
    private void VengeanceStacksRPC(int playerViewId, int n, PhotonMessageInfo info)
    {
        // Only the player's own client may set that player's count, and never above the cap.
        PhotonView who = PhotonView.Find(playerViewId);
        // The count is written only when the sender owns the target player's view, or when either
        // owner is unknown. Unknown view IDs are ignored.
        if (!who || (info.Sender != null && who.Owner != null && info.Sender != who.Owner)) return;
        // Each receiver clamps the count again against its own HostSettings value.
        stacks[playerViewId] = Mathf.Clamp(n, 0, Mathf.Max(0, HostSettings.VengeanceCap));
    }

    // ------------------------------------------------------------------------------------------
    // The bonus itself. Every frame, on every machine: bring each carrier's grab strength in line
    // with what their stacks are worth.

    internal class Ticker : MonoBehaviour
    {
        private static Ticker instance;
        private static UnityEngine.Object level;

        internal static void Ensure()
        {
            // Only one Ticker exists while its object lives. It is hidden and kept across scenes,
            // so it keeps running through level changes.
            if (instance) return;
            GameObject go = new GameObject("LimbusCompanyItems Vengeance") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            instance = go.AddComponent<Ticker>();
        }

        private void Update()
        {
            LevelGenerator lg = LevelGenerator.Instance;
            // A different LevelGenerator instance marks a new level, so all stacks and the record
            // of given strength are dropped.
            if (lg != level)
            {
                level = lg;
                stacks.Clear();
                given.Clear();
            }
            // Drops entries whose Unity object has been destroyed, which Unity's overloaded null
            // check reports as false.
            All.RemoveAll(b => !b);

            // What the count is worth right now, for everyone carrying a book.
            Dictionary<PhysGrabber, float> due = new Dictionary<PhysGrabber, float>();
            foreach (BookOfVengeance book in All)
            {
                PlayerAvatar owner = book.Owner;
                // Each grabber is counted once even if its owner holds two books, so two books do
                // not double the bonus.
                if (!owner || owner.deadSet || !owner.physGrabber || due.ContainsKey(owner.physGrabber)) continue;
                stacks.TryGetValue(owner.photonView.ViewID, out int n);
                due[owner.physGrabber] = n * PerStack;
            }

            // What was given before is moved by the difference to what is due now, so the bonus
            // never compounds on itself.
            foreach (KeyValuePair<PhysGrabber, float> p in new List<KeyValuePair<PhysGrabber, float>>(given))
            {
                due.TryGetValue(p.Key, out float now);
                // With 0.4 given before and 3 stacks due now (0.6), grabStrength rises by 0.2 and
                // 0.6 is recorded. When the book is dropped, now is 0, so the 0.4 is taken back
                // off and the entry is removed.
                if (p.Key && !Mathf.Approximately(now, p.Value)) p.Key.grabStrength += now - p.Value;
                // Entries for destroyed grabbers or for a zero amount are dropped. The loop walks
                // a copy of given, so given can be edited inside it.
                if (!p.Key || now == 0f) given.Remove(p.Key);
                else given[p.Key] = now;
            }
            foreach (KeyValuePair<PhysGrabber, float> p in due)
                if (!given.ContainsKey(p.Key) && p.Value != 0f)
                {
                    p.Key.grabStrength += p.Value;
                    given[p.Key] = p.Value;
                }
        }
    }

    /// <summary>
    /// Counts a wound when a player's own health actually went down, other than by a heal.
    /// </summary>
    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    internal static class HurtPatch
    {
        private static void Prefix(PlayerHealth __instance, out int __state)
        {
            // Health before the original Hurt runs, passed to Postfix through Harmony's __state.
            __state = __instance.health;
        }

        private static void Postfix(PlayerHealth __instance, int __state, int enemyIndex, bool hurtByHeal)
        {
            // Only a real loss of health counts. A heal, or a hit that leaves health where it was,
            // adds no stack.
            if (hurtByHeal || __instance.health >= __state) return;
            PlayerAvatar avatar = __instance.playerAvatar;
            // In multiplayer only the hurt player's own client counts the wound, so each wound is
            // counted once and then shared through Hurt's RPC.
            if (!avatar || (SemiFunc.IsMultiplayer() && !avatar.photonView.IsMine)) return;
            BookOfVengeance.Hurt(avatar, enemyIndex);
        }
    }
}
