// Jobs 7-9: the Book of Vengeance, the Golden Urn and the Ancient Effigy, driven as the game drives them.
using System.IO;
using System.Linq;
using LimbusCompanyItems;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

public class GiftTests
{
    /// <summary>
    /// Writes the text as the plug-in's .cfg file in a new temporary directory and returns that
    /// directory for Boot.Fresh. Each call makes its own directory, so one test's settings never
    /// reach another.
    /// </summary>
    static string Config(string text)
    {
        string dir = Directory.CreateTempSubdirectory("limbus-cfg").FullName;
        File.WriteAllText(Path.Combine(dir, Plugin.Guid + ".cfg"), text);
        return dir;
    }

    /// <summary>
    /// Looks up the Book of Vengeance among REPOLib's registered items by its display name. If it
    /// was never registered, FirstOrDefault gives null and the callers' .item throws.
    /// </summary>
    static ItemAttributes Book() => Items.RegisteredItems.FirstOrDefault(a => a.item.itemName == BookOfVengeance.DisplayName);

    [Fact]
    public void Book_HurtStacksUpToCap_DropAndNewLevelTakeItBack()
    {
        // A cap of two stacks. The asserts below show each stack adds 0.2 grab strength, so the
        // cap shows as +0.4.
        Boot.Fresh(Config("[Book of Vengeance]\nMaxStrength = 2\n"));
        Item item = Book().item;
        // The book's price is tied to the game's grab-strength upgrade: both ends of its range are
        // 2.5 times that upgrade's.
        Value up = Resources.Load<GameObject>("Items/Item Upgrade Player Grab Strength").GetComponent<ItemAttributes>().item.value;
        Assert.Equal(up.valueMin * 2.5f, item.value.valueMin);
        Assert.Equal(up.valueMax * 2.5f, item.value.valueMax);
        // One copy in the shop unless InShop turns it off, as the next test checks.
        Assert.Equal(1, item.maxAmountInShop);

        StandIn.Level();
        var me = StandIn.Player();
        var book = StandIn.Spawn(BookOfVengeance.PrefabName, Vector3.forward);
        StandIn.Equip(me, book);
        // A short run lets the equip take effect before the baseline grab strength is read.
        StandIn.Run(0.1f);
        float was = me.physGrabber.grabStrength;
        PlayerHealth h = me.playerHealth;

        // Neither a zero-damage hit nor a hurt flagged as coming from a heal may add a stack.
        h.Hurt(0, false);                         // a hit that changes nothing
        h.Hurt(5, false, -1, hurtByHeal: true);   // hurt by a heal
        StandIn.Frame();
        Assert.Equal(was, me.physGrabber.grabStrength, 4);

        // Three real hits against a cap of two: the third is dropped, so the bonus is 2 × 0.2 =
        // 0.4.
        for (int i = 0; i < 3; i++) h.Hurt(10, false, 3);
        StandIn.Frame();
        Assert.Equal(was + 0.4f, me.physGrabber.grabStrength, 4);

        // Unequipping takes the whole bonus away at once.
        StandIn.Equip(me, book, false);
        StandIn.Frame();
        Assert.Equal(was, me.physGrabber.grabStrength, 4);

        // After the new level, the re-equipped book starts from the baseline again.
        StandIn.Level();                          // a new level forgets the stacks
        StandIn.Run(0.1f);
        StandIn.Equip(me, book);
        StandIn.Frame();
        Assert.Equal(was, me.physGrabber.grabStrength, 4);
        // One hit on the new level gives one stack, so +0.2.
        h.Hurt(10, false, 3);
        StandIn.Frame();
        Assert.Equal(was + 0.2f, me.physGrabber.grabStrength, 4);

        // A lethal hit adds no stack and clears the bonus already held.
        h.Hurt(1000, false, 3);                   // dead: no stack, no bonus
        StandIn.Frame();
        Assert.Equal(was, me.physGrabber.grabStrength, 4);
    }

    [Fact]
    public void Book_InShopFalse_LeavesItOutOfTheShop()
    {
        // With InShop = false the shop may hold no copies at all.
        Boot.Fresh(Config("[Book of Vengeance]\nInShop = false\n"));
        Assert.Equal(0, Book().item.maxAmountInShop);
    }

    [Fact]
    public void Urn_RaisesEachHauledValuableOnce_HaulGrowsByTheGains()
    {
        Boot.Fresh();
        StandIn.Level();
        StandIn.Player();
        var urn = StandIn.Spawn("Valuable Golden Urn", Vector3.zero);
        var vase = StandIn.Spawn("Valuables/03 Medium/Valuable Manor Vase", Vector3.right);
        StandIn.Frame();
        var uv = urn.GetComponent<ValuableObject>();
        var vv = vase.GetComponent<ValuableObject>();
        // The urn's spawned value lies within the configured UrnValueMin..UrnValueMax before the
        // test overwrites it.
        Assert.InRange(uv.dollarValueCurrent, Plugin.UrnValueMin.Value, Plugin.UrnValueMax.Value);
        uv.dollarValueCurrent = 2003f;
        // The fixed values keep the rounding exact. The .5 checks how a fractional worth is raised
        // and counted.
        vv.dollarValueCurrent = 2999.5f;               // a hit left a fraction

        RoundDirector rd = RoundDirector.instance;
        rd.dollarHaulList.Add(vase);
        rd.HaulCheck();
        // With only the vase hauled, HaulCheck leaves its value as it was.
        Assert.Equal(2999.5f, vv.dollarValueCurrent);  // no urn, no change
        // The haul counts the vase as 2999, dropping the fraction.
        Assert.Equal(2999, rd.currentHaul);

        rd.dollarHaulList.Add(urn);
        rd.HaulCheck();
        // Once the urn is in the haul list, every hauled valuable, the urn included, is multiplied
        // by 1.2 and rounded.
        Assert.Equal(2404f, uv.dollarValueCurrent);    // 2003 x 1.2 rounded
        Assert.Equal(3599f, vv.dollarValueCurrent);    // 2999.5 x 1.2 rounded
        // The haul from this same check is the old worths plus the gains: 2003 + 2999 + (2404 −
        // 2003 = 401) + (3599 − 2999 = 600) = 6003.
        Assert.Equal(2003 + 2999 + 401 + 600, rd.currentHaul);

        // A second check must not raise them again. The haul is now the plain sum of the raised
        // values, still 6003.
        rd.HaulCheck();                                // no compounding
        Assert.Equal(2404f, uv.dollarValueCurrent);
        Assert.Equal(3599f, vv.dollarValueCurrent);
        Assert.Equal(2404 + 3599, rd.currentHaul);
    }

    [Fact]
    public void Effigy_HeldByLocalPlayer_AddsSprintLevels_UntilDroppedOrDead()
    {
        Boot.Fresh();
        StandIn.Level();
        var me = StandIn.Player();
        PlayerController pc = PlayerController.instance;
        var effigy = StandIn.Spawn("Valuable Ancient Effigy", Vector3.forward);
        StandIn.Frame();
        // The baseline for all three sprint fields, which the effigy shifts by the same amount.
        float speed = pc.SprintSpeed, ups = pc.SprintSpeedUpgrades, orig = pc.playerOriginalSprintSpeed;

        // A grab by a player who is not local must change nothing.
        StandIn.Grab(StandIn.Player(false), effigy);   // someone else holding it: nothing
        StandIn.Run(0.1f);
        Assert.Equal(speed, pc.SprintSpeed);

        StandIn.Grab(me, effigy);
        StandIn.Run(0.1f);
        // While the local player holds it, each of the three goes up by 5.
        Assert.Equal((speed + 5, ups + 5, orig + 5), (pc.SprintSpeed, pc.SprintSpeedUpgrades, pc.playerOriginalSprintSpeed));

        StandIn.Release(me);
        StandIn.Run(0.1f);
        // Releasing it restores the exact earlier values.
        Assert.Equal((speed, ups, orig), (pc.SprintSpeed, pc.SprintSpeedUpgrades, pc.playerOriginalSprintSpeed));

        StandIn.Grab(me, effigy);
        StandIn.Frame();
        // Dying while still holding it also takes the bonus away, though nothing released it.
        me.playerHealth.Hurt(1000, false);
        StandIn.Frame();
        Assert.Equal((speed, ups, orig), (pc.SprintSpeed, pc.SprintSpeedUpgrades, pc.playerOriginalSprintSpeed));
    }
}
