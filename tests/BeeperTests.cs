// Job 12: the Great Magicked Beeper gives out prescripts once first held in a level.
using System.Linq;
using LimbusCompanyItems;
using UnityEngine;
using Xunit;

public class BeeperTests
{
    // Prescript's kinds by their number (the order they cross the network in).
    const int Jump = 0, CrouchStill = 1, PickUpRich = 10, GrabPlayer = 14, FillCart = 28, KillMonster = 32, ReviveX = 35;

    static GameObject beeper;
    static ValuableObject vo;
    static float cur, orig;

    /// A level, the local player, a beeper 1 m ahead of them, worth noted; `more` adds to the level.
    static PlayerAvatar Setup(System.Action more = null)
    {
        Boot.Fresh();
        StandIn.Level();
        var me = StandIn.Player();
        more?.Invoke();
        beeper = StandIn.Spawn(Prescript.LootName, new Vector3(0, 1, 1));
        StandIn.Frame();
        vo = beeper.GetComponent<ValuableObject>();
        cur = vo.dollarValueCurrent; orig = vo.dollarValueOriginal;
        return me;
    }

    /// The next draw of a kind comes up as `kind`.
    static void Draw(int kind)
    {
        int s = 0;
        while (new System.Random(s).Next(0, 40) != kind) s++;
        StandIn.Seed(s);
    }

    /// Holds the beeper with the first draw `kind`, and waits the 1.5 s for the prescript.
    static void Hold(PlayerAvatar me, int kind)
    {
        StandIn.Grab(me, beeper);
        Draw(kind);
        StandIn.Run(1.6f);
    }

    static WorldSpaceUITTS Bubble() => Object.FindObjectsOfType<WorldSpaceUITTS>().SingleOrDefault();
    static string Shown() { var b = Bubble(); return b ? b.text.text : null; }

    static void Paid(float f)
    {
        Assert.Equal(Mathf.Round(cur * f), vo.dollarValueCurrent);
        Assert.Equal(Mathf.Round(orig * f), vo.dollarValueOriginal);
    }

    [Fact]
    public void FirstHeldGivesAPrescriptMetByAJumpNearIt()
    {
        var me = Setup();
        Assert.Empty(BepInEx.Logging.ManualLogSource.Errors);
        StandIn.Run(3f);
        Assert.Null(Bubble()); // lying there, it gives nothing
        StandIn.Grab(me, beeper);
        Draw(Jump);
        StandIn.Run(1.4f);
        Assert.Null(Bubble());
        StandIn.Run(0.2f);
        var b = Bubble();
        Assert.Equal("PRESCRIPT: Jump once.", b.text.text);
        Assert.Contains(beeper.GetComponentsInChildren<AudioSource>(), s => s.clip.name == "prescript_beep" && s.isPlaying);
        Assert.InRange(b.text.maxVisibleCharacters, 0, 5); // typed out, 28 letters a second
        StandIn.Run(1f);
        Assert.Equal(b.text.text.Length, b.text.maxVisibleCharacters);

        // a jump 20 m away is not near it
        PlayerController.instance.transform.position = new Vector3(0, 0, 20);
        StandIn.Press(InputKey.Jump);
        StandIn.Frame();
        Assert.Equal(cur, vo.dollarValueCurrent);
        PlayerController.instance.transform.position = Vector3.zero;
        StandIn.Press(InputKey.Jump);
        StandIn.Frame();
        Paid(1.4f);
        StandIn.Frame();
        Assert.Equal("SUCCESS", Shown());
        StandIn.Press(InputKey.Jump); // met once only
        StandIn.Frame();
        Paid(1.4f);
    }

    [Fact]
    public void CrouchingStillTenSecondsNearItIsMetOnTheLocalGame()
    {
        var me = Setup();
        Hold(me, CrouchStill);
        Assert.Equal("PRESCRIPT: Crouch for 10 seconds without moving.", Shown());
        StandIn.Hold(InputKey.Crouch);
        StandIn.Run(6f);
        StandIn.Hold(InputKey.Crouch, false); // standing up starts the count again
        StandIn.Frame();
        StandIn.Hold(InputKey.Crouch);
        StandIn.Run(9.8f);
        Assert.Equal(cur, vo.dollarValueCurrent);
        StandIn.Run(0.3f);
        StandIn.Hold(InputKey.Crouch, false);
        Paid(1.4f);
        Assert.Equal("SUCCESS", Shown());
    }

    [Fact]
    public void UnmetInFiveMinutesFailsRedAndTheNextComesHalfAMinuteToAMinuteLater()
    {
        var me = Setup();
        Hold(me, Jump);
        for (int i = 0; i < 599; i++) StandIn.Frame(0.5f); // 299.5 s
        Assert.Equal(cur, vo.dollarValueCurrent);
        StandIn.Run(0.6f);
        Paid(0.95f);
        StandIn.Frame();
        var b = Bubble();
        Assert.Equal("<color=#FFFFFF>FAILED</color>", b.text.text); // typed out white first
        StandIn.Run(1f);
        Assert.Equal("<color=#FF1F1F>FAILED</color>", b.text.text);

        float next = 1f; // seconds after the failure
        while (next < 62f && !(Shown() ?? "").StartsWith("PRESCRIPT: ")) { StandIn.Frame(0.5f); next += 0.5f; }
        Assert.InRange(next, 30f, 60.5f);
    }

    [Fact]
    public void AKindThatCannotBeGivenNowIsNotDrawn()
    {
        // alone, nobody dead, no monster, no cart, nothing rich: these are drawn again
        foreach (int k in new[] { ReviveX, GrabPlayer, KillMonster, FillCart, PickUpRich })
        {
            var me = Setup();
            Hold(me, k);
            var t = Shown();
            Assert.StartsWith("PRESCRIPT: ", t);
            Assert.DoesNotContain("Revive", t);
            Assert.DoesNotContain("must grab", t);
            Assert.DoesNotContain("Kill a monster.", t);
            Assert.DoesNotContain("Fill the cart", t);
            Assert.DoesNotContain("worth more than $5,000", t);
        }

        // in a room with a dead player and a monster, those two can be given
        PlayerAvatar dead = null;
        var host = Setup(() =>
        {
            StandIn.Room();
            dead = StandIn.Player(false, new Vector3(2, 0, 0));
            dead.deadSet = true;
            StandIn.Enemy();
        });
        Hold(host, ReviveX);
        Assert.Equal("PRESCRIPT: Revive Player 2.", Shown());
        dead.deadSet = false; // revived near it
        StandIn.Frame();
        Paid(1.4f);

        host = Setup(() => { StandIn.Room(); StandIn.Enemy(); });
        Hold(host, KillMonster);
        Assert.Equal("PRESCRIPT: Kill a monster.", Shown());
    }
}
