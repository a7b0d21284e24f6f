// Job 13: the Caduceus takes a rolled form when grabbed, goes back to the tube when let go, and thrusts.
using System.IO;
using System.Linq;
using LimbusCompanyItems;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

public class CaduceusTests
{
    const int Whip = 9, Stiletto = 1, Rapier = 3, Lance = 6;
    GameObject x;
    PlayerAvatar me;
    Rigidbody rb;
    HurtCollider hurt;

    void Start(Vector3 at, bool room = false)
    {
        Boot.Fresh();
        if (room) StandIn.Room();
        StandIn.Level();
        me = StandIn.Player();
        x = StandIn.Spawn(Caduceus.PrefabName, at);
        StandIn.Frame();
        rb = x.GetComponent<Rigidbody>();
        hurt = x.GetComponentInChildren<HurtCollider>(true);
    }

    Transform Part(string path) => x.transform.Find(path);

    // The form shown: the solid piece that is out, the whip when its logic runs, else -1 (the tube).
    int Form()
    {
        for (int i = 0; i < Whip; i++) if (Part("Caduceus Fluid/" + Caduceus.Forms[i]).gameObject.activeSelf) return i;
        return x.GetComponent<ItemMeleeWhip>().enabled ? Whip : -1;
    }

    // Grab; nothing before 0.3 s; then the rolled form, grown out.
    int GrabForm()
    {
        StandIn.Grab(me, x);
        StandIn.Run(0.25f);
        Assert.Equal(-1, Form());
        StandIn.Run(0.6f);
        int f = Form();
        Assert.NotEqual(-1, f);
        return f;
    }

    void AssertTube()
    {
        Assert.Equal(-1, Form());
        Assert.True(Part("Caduceus Fluid/Bud").gameObject.activeSelf);
        Assert.Equal(new Vector3(0.025f, 0.05f, 0.025f), Part("Caduceus Blade Collider").localScale);
        Assert.Equal(1f, rb.mass, 3);
    }

    [Fact]
    public void GrabTakesAFormAfterAMomentAndLettingGoEmptiesIt()
    {
        Start(new Vector3(0f, 1f, 2f));
        ItemMelee melee = x.GetComponent<ItemMelee>();
        Sound hit = melee.soundHit;
        AssertTube();
        Assert.Equal(40, hurt.enemyDamage);
        int f = -1;
        // Until a solid form comes up (the whip form has no piece).
        for (int i = 0; i < 50 && (f < 0 || f == Whip); i++) { if (f == Whip) { StandIn.Release(); StandIn.Run(0.3f); } f = GrabForm(); }
        Assert.InRange(f, 0, Whip - 1);
        Assert.Equal(Caduceus.Defaults[f, 1], rb.mass, 3);
        Assert.Equal(Mathf.RoundToInt(40 * Caduceus.Defaults[f, 0]), hurt.enemyDamage);
        Assert.Equal(Caduceus.Defaults[f, 1], x.GetComponent<PhysGrabObject>().massOriginal, 3);
        // The blade collider reaches the piece's tip, the hitbox covers it, the swing point sits near it.
        Bounds piece = Part("Caduceus Fluid/" + Caduceus.Forms[f]).GetComponent<Renderer>().bounds;
        Bounds blade = Part("Caduceus Blade Collider").GetComponent<BoxCollider>().bounds;
        Assert.Equal(piece.max.y, blade.max.y, 2);
        Assert.InRange(hurt.GetComponent<BoxCollider>().bounds.max.y, piece.max.y, piece.max.y + 0.1f);
        Assert.InRange(Part("Swing Point").position.y, blade.min.y + blade.size.y * 0.7f, piece.max.y);
        Assert.NotSame(hit, melee.soundHit);
        Assert.False(melee.swingLogicOnly);

        StandIn.Release();
        StandIn.Run(0.3f);
        AssertTube();
    }

    [Fact]
    public void NextGrabNeverRollsTheSameFormAndTheWhipFormLashes()
    {
        Start(new Vector3(0f, 1f, 2f));
        var seen = new System.Collections.Generic.HashSet<int>();
        int last = -1;
        for (int i = 0; i < 200 && (i < 40 || !seen.Contains(Whip)); i++)
        {
            int f = GrabForm();
            Assert.NotEqual(last, f);
            seen.Add(last = f);
            bool lash = f == Whip;
            Assert.Equal(lash, x.GetComponent<ItemMelee>().swingLogicOnly);
            Assert.Equal(lash, Part("Whip/Tentacle").GetComponent<Renderer>().enabled);
            Assert.Equal(lash ? 1f : Caduceus.Defaults[f, 1], rb.mass, 3);
            if (lash) Assert.Equal(new Vector3(0.025f, 0.05f, 0.025f), Part("Caduceus Blade Collider").localScale);
            StandIn.Release();
            StandIn.Run(0.3f);
            AssertTube();
        }
        Assert.True(seen.Count >= 6, "forms seen: " + seen.Count);
    }

    [Fact]
    public void AWallDelaysTheFormButPlayersDoNot()
    {
        // Held up inside the player's own body, under a ledge.
        Start(new Vector3(0f, 1f, 0.2f));
        var wall = new GameObject("Ledge");
        wall.transform.position = new Vector3(0f, 1.15f, 0.2f);
        wall.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.1f, 0.3f);
        StandIn.Grab(me, x);
        StandIn.Run(1.5f);
        // The whip needs no room: let go and take hold again until a solid form waits.
        while (Form() == Whip) { StandIn.Release(); StandIn.Run(0.3f); StandIn.Grab(me, x); StandIn.Run(1.5f); }
        AssertTube();
        Object.Destroy(wall);
        StandIn.Run(0.6f);
        Assert.NotEqual(-1, Form());
    }

    [Fact]
    public void RapierStilettoAndLanceThrustOnceWithinTheCooldown()
    {
        // As the host of a room: the form, the ask and the thrust go by RPC.
        Start(new Vector3(0f, 1f, 2f), true);
        bool lance = false, rapier = false, other = false;
        for (int i = 0; i < 300 && !(lance && rapier && other); i++)
        {
            int f = GrabForm();
            bool thrusts = f == Lance || f == Rapier || f == Stiletto;
            int dmg = f < Whip ? Mathf.RoundToInt(40 * Caduceus.Defaults[f, 0]) : hurt.enemyDamage;
            if (f == Lance ? !lance : thrusts ? !rapier : !other)
            {
                Vector3 v = rb.velocity;
                StandIn.Press(InputKey.Interact);
                StandIn.Run(0.2f);
                if (thrusts)
                {
                    // Two impulses adding up to mass x push: a 9 m/s change along the holder's aim (+z).
                    Assert.Equal(9f, (rb.velocity - v).z, 2);
                    Assert.Equal(0f, (rb.velocity - v - Vector3.forward * 9f).magnitude, 2);
                    Assert.Equal(Mathf.RoundToInt(40 * Caduceus.Defaults[f, 0] * (f == Lance ? 1.5f : 1.3f)), hurt.enemyDamage);
                    StandIn.Run(0.4f);
                    Assert.Equal(dmg, hurt.enemyDamage);
                    v = rb.velocity;
                    StandIn.Press(InputKey.Interact);
                    StandIn.Run(0.2f);
                }
                // No (further) push or boost.
                Assert.Equal(v, rb.velocity);
                Assert.Equal(dmg, hurt.enemyDamage);
                if (f == Lance) lance = true; else if (thrusts) rapier = true; else other = true;
            }
            StandIn.Release();
            StandIn.Run(0.3f);
        }
        Assert.True(lance && rapier && other);
    }

    [Fact]
    public void ShopEntryIsTheWhipsPriceTimesPriceAndInShopFalseStocksNone()
    {
        Item Entry() => Items.RegisteredItems.Single(a => a.item.itemName == Caduceus.DisplayName).item;
        Boot.Fresh();
        Assert.Equal((2000f * 1.3f, 3000f * 1.3f, 1), (Entry().value.valueMin, Entry().value.valueMax, Entry().maxAmountInShop));
        string dir = Directory.CreateTempSubdirectory("limbus-cfg").FullName;
        File.WriteAllText(Path.Combine(dir, Plugin.Guid + ".cfg"), "[Caduceus]\nInShop = false\nPrice = 2\n");
        Boot.Fresh(dir);
        Assert.Equal((4000f, 6000f, 0), (Entry().value.valueMin, Entry().value.valueMax, Entry().maxAmountInShop));
    }
}
