// Jobs 2 and 3 and the shared hooks: HostSettings in a room, the NameTag line, Entranced and Tell
// through the game's patched calls.
using LimbusCompanyItems;
using Photon.Pun;
using UnityEngine;
using Xunit;

public class HostTests
{
    const string Effigy = "limbusItems.effigyBonus", Cap = "limbusItems.vengeanceCap", Stall = "limbusItems.stallHealth";

    [Fact]
    public void HostSettings_MasterPublishesChangedValues_ClientReadsTheRoom_OfflineItsOwn()
    {
        Boot.Fresh();
        StandIn.Room(master: true);
        StandIn.Run(2.05f); // the next two-second check
        var props = PhotonNetwork.CurrentRoom.CustomProperties;
        Assert.Equal((5, 10, 10), ((int)props[Effigy], (int)props[Cap], (int)props[Stall]));

        // Someone else's value in the room: only it is sent again (the others keep the very same object).
        object cap = props[Cap], stall = props[Stall];
        props[Effigy] = 7;
        StandIn.Run(2f);
        Assert.Equal(5, props[Effigy]);
        Assert.Same(cap, props[Cap]);
        Assert.Same(stall, props[Stall]);

        StandIn.Room(master: false);
        props = PhotonNetwork.CurrentRoom.CustomProperties;
        props[Effigy] = 9;
        props[Cap] = "12";
        StandIn.Run(2.5f);
        Assert.Equal((9, 10, 10), (HostSettings.EffigyBonus, HostSettings.VengeanceCap, HostSettings.StallHealthCost));
        Assert.False(props.ContainsKey(Stall)); // a client publishes nothing

        StandIn.Offline();
        Assert.Equal(5, HostSettings.EffigyBonus);
    }

    [Fact]
    public void NameTag_ShowsTheLabelOnTheHoldersClientOnly()
    {
        Boot.Fresh();
        StandIn.Level();
        var me = StandIn.Player();
        var other = StandIn.Player(local: false, at: new Vector3(2f, 0f, 0f));
        Tell.Local(null, 0f); // no line left from an earlier test (time restarts at 0, the plug-in's statics do not)
        var urn = StandIn.Spawn("Valuable Golden Urn", new Vector3(0f, 0.5f, 1f));
        var vestige = StandIn.Spawn("Valuable Vestige", new Vector3(0.5f, 0.5f, 1f));
        StandIn.Frame();
        var ui = ItemInfoUI.instance;

        StandIn.Grab(other, urn);
        StandIn.Run(0.5f);
        Assert.Null(ui.message);

        StandIn.Grab(me, urn);
        StandIn.Frame();
        Assert.Equal("Golden Urn", ui.message);
        StandIn.Grab(me, vestige);
        StandIn.Frame();
        Assert.Equal("Vestige", ui.message);
    }

    [Fact]
    public void SharedHooks_EntrancedTakesMovementAndKeys_TellHoldsTheInfoLine()
    {
        Boot.Fresh();
        StandIn.Level();
        StandIn.Hold(InputKey.Jump);
        Entranced.MoveX = 0.5f;
        Entranced.MoveY = 1f;
        Entranced.Sprint = true;
        Entranced.Keep();
        StandIn.Run(0.2f);
        foreach (var k in new[] { InputKey.Sprint, InputKey.Jump, InputKey.Crouch, InputKey.Tumble, InputKey.Interact }) StandIn.Press(k);
        Assert.Equal((0.5f, 1f), (SemiFunc.InputMovementX(), SemiFunc.InputMovementY()));
        Assert.True(SemiFunc.InputHold(InputKey.Sprint));
        Assert.False(SemiFunc.InputDown(InputKey.Sprint));
        foreach (var k in new[] { InputKey.Jump, InputKey.Crouch, InputKey.Tumble })
            Assert.False(SemiFunc.InputHold(k) || SemiFunc.InputDown(k));
        Assert.True(SemiFunc.InputDown(InputKey.Interact));

        // 0.25 s after the last Keep the game's own input is back.
        StandIn.Run(0.1f);
        Assert.Equal((0f, 0f), (SemiFunc.InputMovementX(), SemiFunc.InputMovementY()));
        Assert.True(SemiFunc.InputHold(InputKey.Jump));
        Assert.False(SemiFunc.InputHold(InputKey.Sprint));

        var ui = ItemInfoUI.instance;
        Tell.Local("They fit.", 1f);
        ui.ItemInfoText(null, "Pick up");
        Assert.Equal("They fit.", ui.message);
        StandIn.Run(1.05f);
        ui.ItemInfoText(null, "Pick up");
        Assert.Equal("Pick up", ui.message);
        Entranced.Release(); // time restarts at 0 in the next test
    }
}
