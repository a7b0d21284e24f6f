// Have You Become Strong? (jobs 15 and 16): stepping in, the three answers, and placing it for tests.
using LimbusCompanyItems;
using Photon.Pun;
using UnityEngine;
using Xunit;

public class StallTests
{
    /// <summary>
    /// The display name; the placement messages are built from it.
    /// </summary>
    const string Name = SurgeryStall.DisplayName;

    /// A level; the local player holds the stall standing 2 m ahead and presses interact.
    static (PlayerAvatar me, GameObject stall) StepIn()
    {
        Boot.Fresh();
        StandIn.Level();
        var me = StandIn.Player();
        // The stall stands 2 m along z from the origin.
        var stall = StandIn.Spawn(SurgeryStall.LootName, new Vector3(0f, 0f, 2f));
        StandIn.Frame();
        // Enter is reused for second visits and for the attempt right after a blast.
        Enter(me, stall);
        return (me, stall);
    }

    static void Enter(PlayerAvatar me, GameObject stall)
    {
        StandIn.Grab(me, stall);
        StandIn.Press(InputKey.Interact);
        StandIn.Frame();
    }

    /// Yes is interact, no is crouch, one key a frame.
    static void Answer(params bool[] yes)
    {
        foreach (bool y in yes) { StandIn.Press(y ? InputKey.Interact : InputKey.Crouch); StandIn.Frame(); }
    }

    /// <summary>
    /// True while the stall's first child BoxCollider and the player's BoxCollider ignore each
    /// other; the checks read this as the player being inside.
    /// </summary>
    static bool Ignored(GameObject stall, PlayerAvatar p) => Physics.GetIgnoreCollision(stall.GetComponentInChildren<BoxCollider>(), p.GetComponent<BoxCollider>());
    /// <summary>
    /// Turns a point given in the stall's own frame (y up, z forward) into world space, so expected
    /// positions hold whatever way the stall faces.
    /// </summary>
    static Vector3 At(GameObject stall, float y, float z) => stall.transform.TransformPoint(new Vector3(0f, y, z));
    /// <summary>
    /// Positions only have to agree within 1 cm.
    /// </summary>
    static void Near(Vector3 want, Vector3 got) => Assert.True((want - got).magnitude < 0.01f, $"{want} != {got}");

    [Fact]
    public void ThreeYesOperatesThreeNoExplodesMixedLetsOut()
    {
        // Three yes: inside, pinned, asked; then stronger, weaker, and out.
        var (me, stall) = StepIn();
        // Inside means 0.18 m up and 0.59 m forward of the stall's origin, with the grab released.
        Near(At(stall, 0.18f, 0.59f), me.transform.position);
        Assert.False(me.physGrabber.grabbed);
        Assert.True(Ignored(stall, me));
        Assert.StartsWith("DO YOU LOVE THE CITY YOU LIVE IN?", Tell.ShowingNow);
        StandIn.Run(0.4f);
        // 0.4 s after stepping in, the door hinge has swung to between 90 and 110 degrees.
        Assert.InRange(stall.transform.Find("Stall Model/Stall Door Hinge").localEulerAngles.y, 90f, 110f);
        Answer(true, true, true);
        StandIn.Run(0.5f);
        var stats = StatsManager.instance;
        // One strength upgrade: grab strength goes from 1 to 1.2. The surgery count stores 10, and
        // the max-health bonus of -10 takes 100 down to 90, with health also at 90.
        Assert.Equal(1, stats.playerUpgradeStrength[me.steamID]);
        Assert.Equal(1.2f, me.physGrabber.grabStrength, 3);
        Assert.Equal(10, stats.dictionaryOfDictionaries[SurgeryStall.Surgeries][me.steamID]);
        Assert.Equal(-10, stats.GetPlayerMaxHealth(me.steamID));
        Assert.Equal(90, me.playerHealth.maxHealth);
        Assert.Equal(90, me.playerHealth.health);
        // The player is let out at 0.1 m up and 1.64 m forward, colliding with the stall again and
        // with no message shown.
        Near(At(stall, 0.1f, 1.64f), me.transform.position);
        Assert.False(Ignored(stall, me));
        Assert.Null(Tell.ShowingNow);
        // A second visit adds to the cost, and max health stops at 10.
        me.playerHealth.maxHealth = 15;
        Enter(me, stall);
        Answer(true, true, true);
        Assert.Equal(10, me.playerHealth.maxHealth);
        Assert.Equal(-20, stats.GetPlayerMaxHealth(me.steamID));

        // Three no: the duck's blast at the stall, nobody moved, nobody let in, the stall gone 0.3 s later.
        (me, stall) = StepIn();
        Vector3 pinned = me.transform.position;
        Answer(false, false, false);
        // The only HurtCollider is the blast, 1.3 m up above the inside point, carrying the
        // configured damage.
        var blast = Assert.Single(Object.FindObjectsOfType<HurtCollider>());
        Near(At(stall, 1.3f, 0.59f), blast.transform.position);
        Assert.Equal(Plugin.StallBlastDamage.Value, blast.playerDamage);
        // Interacting again after the three no answers doesn't let the player in.
        Enter(me, stall);
        Assert.False(Ignored(stall, me));
        StandIn.Run(0.2f);
        Near(pinned, me.transform.position);
        // The stall still exists at 0.2 s; by 0.3 s Unity's bool conversion reads it as destroyed.
        Assert.True(stall);
        StandIn.Run(0.1f);
        Assert.False(stall);

        // Mixed: nothing changes, the player steps out.
        (me, stall) = StepIn();
        Answer(true, false, true);
        StandIn.Run(0.5f);
        // Mixed answers leave strength, max health and the stored bonus at their starting values
        // and make no blast.
        Assert.Equal(1f, me.physGrabber.grabStrength);
        Assert.Equal(100, me.playerHealth.maxHealth);
        Assert.Equal(0, StatsManager.instance.GetPlayerMaxHealth(me.steamID));
        Assert.Empty(Object.FindObjectsOfType<HurtCollider>());
        Near(At(stall, 0.1f, 1.64f), me.transform.position);
    }

    [Fact]
    public void OccupiedStallRefusesAnotherPlayer()
    {
        Boot.Fresh();
        StandIn.Room();
        StandIn.Level();
        var me = StandIn.Player();
        // A second, non-local player stands 2 m to the side; Room comes before Level here.
        var other = StandIn.Player(local: false, at: new Vector3(2f, 0f, 0f));
        var stall = StandIn.Spawn(SurgeryStall.LootName, new Vector3(0f, 0f, 2f));
        StandIn.Frame();
        Enter(me, stall);
        // The other player's request reaches the host while this one is inside.
        stall.GetComponent<SurgeryStall>().StallInRPC(other.photonView.ViewID, new PhotonMessageInfo(other.photonView.Owner));
        // After 0.3 s the other player still collides with the stall while the first stays inside.
        StandIn.Run(0.3f);
        Assert.False(Ignored(stall, other));
        Assert.True(Ignored(stall, me));
        Answer(true, true, true);
        Assert.Equal(1.2f, me.physGrabber.grabStrength, 3);
        // Only the player inside gains strength.
        Assert.Equal(1f, other.physGrabber.grabStrength);
    }

    [Fact]
    public void PlacesAgainstTheWallAheadOrInFront()
    {
        Boot.Fresh();
        StandIn.Level();
        StandIn.Player();
        var wall = new GameObject("Wall");
        // The wall is centred at z 5 and is 1 m deep, so its near face is at z 4.5.
        wall.transform.position = new Vector3(0f, 2f, 5f);
        wall.AddComponent<BoxCollider>().size = new Vector3(10f, 4f, 1f);
        // The reported distance is to the wall face. The stall stands 5 cm short of it at z 4.45,
        // 0.03 m up, facing -z.
        Assert.Equal($"Placed {Name} 4.5 m away", SurgeryStall.SpawnForTest());
        var s = Assert.Single(Object.FindObjectsOfType<SurgeryStall>()).transform;
        Near(new Vector3(0f, 0.03f, 4.45f), s.position);
        Near(Vector3.back, s.forward);

        Object.DestroyImmediate(wall);
        Object.DestroyImmediate(s.gameObject);
        // With no wall ahead, the stall is placed 1.2 m out.
        Assert.Equal($"Placed {Name} 1.2 m away", SurgeryStall.SpawnForTest());
        s = Assert.Single(Object.FindObjectsOfType<SurgeryStall>()).transform;
        Near(new Vector3(0f, 0.03f, 1.2f), s.position);
        Near(Vector3.back, s.forward);
    }

    [Fact]
    public void PlacementRefusals()
    {
        Boot.Fresh();
        // The refusals come in this order: no level, no floor, not the host, no prefab.
        Assert.Equal("Join a level first", SurgeryStall.SpawnForTest());
        StandIn.Level();
        // At z 49.5 the player is at the floor's edge, so the spot ahead has no floor.
        StandIn.Player(at: new Vector3(0f, 0f, 49.5f)); // at the floor's edge, facing off it
        Assert.Equal("No floor there for " + Name, SurgeryStall.SpawnForTest());
        StandIn.Room(master: false);
        Assert.Equal("Only the host can place " + Name, SurgeryStall.SpawnForTest());
        // With Prefab null, the registration check refuses.
        SurgeryStall.Prefab = null;
        Assert.Equal(Name + " isn't registered", SurgeryStall.SpawnForTest());
        // None of the refused calls spawned a stall.
        Assert.Empty(Object.FindObjectsOfType<SurgeryStall>());
    }
}
