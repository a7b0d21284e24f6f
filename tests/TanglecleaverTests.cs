// Job 6: the Tanglecleaver (LeiHengSword): held in a level, shop or arena, interact ignites its chambers.
using System.IO;
using System.Linq;
using LimbusCompanyItems;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

public class TanglecleaverTests
{
    /// <summary>
    /// Searches every Transform, children included, for objects named "Lei Heng Shot".
    /// </summary>
    static GameObject[] Shots() => Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
        .Where(t => t.name == "Lei Heng Shot").Select(t => t.gameObject).ToArray();

    /// Offline, a level, the local player holding a fresh sword.
    static GameObject Held(StandIn.Kind kind = StandIn.Kind.Level)
    {
        StandIn.Level(kind);
        var me = StandIn.Player();
        // The sword spawns 1 m up and 1 m ahead and is grabbed one frame later.
        var sword = StandIn.Spawn(LeiHengSword.PrefabName, new Vector3(0f, 1f, 1f));
        StandIn.Frame();
        StandIn.Grab(me, sword);
        StandIn.Frame();
        return sword;
    }

    [Fact]
    public void Ignite_SoundShakeShotsDamagePushSwing_ThenPressInCooldownDoesNothing()
    {
        Boot.Fresh();
        var sword = Held();
        // The enemy stands 1.2 m ahead, inside the swing.
        var foe = StandIn.Enemy(at: new Vector3(0f, 0f, 1.2f)).Enemy.Health;
        var rb = sword.GetComponent<Rigidbody>();
        var melee = sword.GetComponent<ItemMelee>();
        var hurts = sword.GetComponentsInChildren<HurtCollider>(true);
        Assert.NotEmpty(hurts);
        Assert.StartsWith("Tanglecleaver - Ignite", ItemInfoUI.instance.message);   // its prompt
        // Base damage is 40 on every hurt collider, inactive ones included.
        Assert.All(hurts, h => Assert.Equal(40, h.enemyDamage));

        // One interact press and one frame set off everything checked below.
        StandIn.Press(InputKey.Interact);
        StandIn.Frame();
        var sound = Assert.Single(sword.GetComponentsInChildren<AudioSource>());
        Assert.True(sound.isPlaying);
        Assert.Equal("leiheng_ignite", sound.clip.name);
        Assert.True(GameDirector.instance.CameraImpact.strength > 0f);
        var shots = Shots();
        // Six shots, each with Flash, Sparks and Smoke particle systems in that order and a Light.
        Assert.Equal(6, shots.Length);
        Assert.All(shots, s =>
        {
            Assert.Equal(new[] { "Flash", "Sparks", "Smoke" }, s.GetComponentsInChildren<ParticleSystem>().Select(p => p.name));
            Assert.True(s.GetComponent<Light>());
        });
        Assert.All(hurts, h => Assert.Equal(100, h.enemyDamage));   // IgniteDamage
        Assert.True(melee.IsSwinging());

        StandIn.Run(0.2f);
        // This compares mass x 14 with speed x mass to 3 places, so the sword's speed must come
        // out at 14.
        Assert.Equal(rb.mass * 14f, rb.linearVelocity.magnitude * rb.mass, 3);   // three push steps, mass x LeiHengPush
        Assert.Equal(0, foe.health);                                           // one hit of IgniteDamage
        // By 0.7 s the damage is back to 40 and the swing has ended.
        StandIn.Run(0.5f);
        Assert.All(hurts, h => Assert.Equal(40, h.enemyDamage));
        Assert.False(melee.IsSwinging());

        // 0.7 s in: still within the 1 s cooldown.
        Vector3 v = rb.linearVelocity;
        StandIn.Press(InputKey.Interact);
        StandIn.Run(0.2f);
        // Still the six shots from the first ignite, with no new ones.
        Assert.Equal(6, Shots().Length);
        Assert.Equal(0f, GameDirector.instance.CameraImpact.strength);
        Assert.Equal(v, rb.linearVelocity);
        Assert.All(hurts, h => Assert.Equal(40, h.enemyDamage));
        Assert.False(melee.IsSwinging());
        // Every AudioSource is the same one, so no second sound was added.
        Assert.All(sword.GetComponentsInChildren<AudioSource>(), a => Assert.Same(sound, a));

        // The first ignite's shots are gone by 1.9 s.
        StandIn.Run(1f);   // 1.9 s after the ignite
        Assert.Empty(Shots());
    }

    [Fact]
    public void Ignite_WorksInShopAndArena_NotOutsideARun()
    {
        foreach (var kind in new[] { StandIn.Kind.Shop, StandIn.Kind.Arena })
        {
            // Each kind starts from its own fresh load.
            Boot.Fresh();
            Held(kind);
            StandIn.Press(InputKey.Interact);
            StandIn.Frame();
            Assert.Equal(6, Shots().Length);
        }
        Boot.Fresh();
        var sword = Held();
        // A new Level instance that is not a run level, so interact does nothing.
        var lobby = ScriptableObject.CreateInstance<Level>();
        RunManager.instance.levelCurrent = lobby;
        StandIn.Press(InputKey.Interact);
        StandIn.Frame();
        Assert.Empty(Shots());
        Assert.All(sword.GetComponentsInChildren<HurtCollider>(true), h => Assert.Equal(40, h.enemyDamage));
    }

    [Fact]
    public void ShopEntry_PriceIsSwordsTimesPrice_InShopFalseStocksNone()
    {
        Boot.Fresh();
        Item Entry() => Items.RegisteredItems.Single(a => a.item.itemName == "Tanglecleaver").item;
        Item it = Entry();
        // The default Price of 1.75 scales the sword's 3000-4000, with one in the shop.
        Assert.Equal((3000f * 1.75f, 4000f * 1.75f), (it.value.valueMin, it.value.valueMax));
        Assert.Equal(1, it.maxAmountInShop);

        string dir = Directory.CreateTempSubdirectory("limbus-cfg").FullName;
        // The file is written before the load and sets only these two keys.
        File.WriteAllText(Path.Combine(dir, Plugin.Guid + ".cfg"), "[Tanglecleaver]\nInShop = false\nPrice = 2\n");
        Boot.Fresh(dir);
        it = Entry();
        Assert.Equal((6000f, 8000f), (it.value.valueMin, it.value.valueMax));
        // InShop false stocks none.
        Assert.Equal(0, it.maxAmountInShop);
        // The base sword's Item keeps 3000-4000 and one in the shop, so the price scaling doesn't
        // write back to it.
        var sword = Resources.Load<GameObject>("Items/Item Melee Sword").GetComponent<ItemAttributes>().item;
        Assert.Equal((3000f, 4000f, 1), (sword.value.valueMin, sword.value.valueMax, sword.maxAmountInShop));
    }
}
