// Jobs 4 (Pink Shoes) and 5 (the in-love screen), driven as the game drives them.
using System.IO;
using System.Linq;
using LimbusCompanyItems;
using UnityEngine;
using Xunit;

public class PinkShoesTests
{
    /// <summary>
    /// The colour the wearer's pupils take.
    /// </summary>
    static readonly Color Pink = new(1f, 0.35f, 0.7f, 1f);

    /// The local player at the origin grabs a spawned pair and presses interact.
    static GameObject PutOn(PlayerAvatar me)
    {
        // Spawned one unit in front of the player.
        var pair = StandIn.Spawn(PinkShoes.LootName, me.transform.position + Vector3.forward);
        StandIn.Frame();
        StandIn.Grab(me, pair);
        // Interact while holding the pair puts it on.
        StandIn.Press(InputKey.Interact);
        StandIn.Frame();
        return pair;
    }

    /// <summary>
    /// The parent transform of the player's cosmetic slot of that type.
    /// </summary>
    static Transform Slot(PlayerAvatar p, SemiFunc.CosmeticType t) => p.playerCosmetics.cosmeticParents.Find(c => c.cosmeticType == t).parent;
    /// <summary>
    /// Counts worn shoe objects on the player. Two means worn, one on FEET and one on FOOTLEFT.
    /// </summary>
    static int Worn(PlayerAvatar p) => p.GetComponentsInChildren<Transform>().Count(t => t.name.StartsWith("Pink Shoe (worn)"));
    /// <summary>
    /// True only if every renderer under the pair's model is enabled.
    /// </summary>
    static bool Shown(GameObject pair) => pair.transform.Find("Pink Shoes Model").GetComponentsInChildren<Renderer>().All(r => r.enabled);

    [Fact]
    public void WearingThemCharmsTheWearerUntilDeathTakesThemOff()
    {
        Boot.Fresh();
        StandIn.Level();
        var me = StandIn.Player();
        // Ann stands nine units ahead and a Huntsman four behind, the nearer of the two.
        StandIn.Player(false, new Vector3(0f, 0f, 9f), "Ann");
        StandIn.Enemy("Huntsman", new Vector3(0f, 0f, -4f));
        var pupil = me.playerAvatarVisuals.playerEyes.pupilLeft;
        var own = pupil.GetComponent<Renderer>().sharedMaterial;
        var pair = PutOn(me);
        StandIn.Frame();
        StandIn.Frame();
        // The wearer is already sprinting, since Ann is further off than PinkRunDistance.
        Assert.True(me.isSprinting); // further off than PinkRunDistance

        // Once worn, the pair itself is hidden, and all of its colliders are off.
        Assert.DoesNotContain(pair.transform.Find("Pink Shoes Model").GetComponentsInChildren<Renderer>(), r => r.enabled);
        Assert.All(pair.GetComponentsInChildren<Collider>(true), c => Assert.False(c.enabled));
        // Worn copies are added to both foot slots.
        Assert.NotNull(Slot(me, SemiFunc.CosmeticType.FEET).Find("Pink Shoe (worn) FEET").GetComponent<MeshRenderer>());
        Assert.NotNull(Slot(me, SemiFunc.CosmeticType.FOOTLEFT).Find("Pink Shoe (worn) FOOTLEFT").GetComponent<MeshRenderer>());
        foreach (var p in new[] { pupil, me.playerAvatarVisuals.playerEyes.pupilRight })
        {
            // Both pupils turn pink, and each carries a swirl that is shown but has no collider.
            Assert.Equal(Pink, p.GetComponent<Renderer>().sharedMaterial.color);
            var swirl = p.Find("Pink Shoes Swirl");
            Assert.Null(swirl.GetComponent<Collider>());
            Assert.True(swirl.GetComponent<MeshRenderer>().enabled);
        }
        // A ribbon with a real mesh is added to the upper torso.
        Assert.NotEmpty(Slot(me, SemiFunc.CosmeticType.UPPER_TORSO).Find("Pink Shoes Ribbon").GetComponent<MeshFilter>().sharedMesh.vertices);
        // Putting them on writes exactly one possessed chat line.
        Assert.Equal("Oh... they fit perfectly.", ChatManager.instance.possessedChatHistory.Single());

        // Walked (through the movement-axis hooks) towards Ann, not the nearer monster behind.
        StandIn.Run(3f);
        Assert.True(SemiFunc.InputMovementY() > 0.5f);
        // After three seconds, the wearer is between five and nine units ahead, walking towards
        // Ann.
        Assert.InRange(me.transform.position.z, 5f, 9f);
        Assert.Equal(pair, CameraAim.Instance.aimTargetSoftObject);
        // The second chat line names the player being walked to.
        Assert.Contains("Ann", ChatManager.instance.possessedChatHistory[1]);
        // The host keeps the body at the feet.
        Assert.True(Vector3.Distance(pair.transform.position, me.transform.position) < 0.2f);

        // Death is signalled through deadSet, and a short run lets the shoes react.
        me.deadSet = true;
        var feet = me.transform.position;
        StandIn.Run(0.1f);
        // The pupils get back the very same material they had.
        Assert.Same(own, pupil.GetComponent<Renderer>().sharedMaterial);
        Assert.Equal(0, Worn(me));
        Assert.Null(pupil.Find("Pink Shoes Swirl"));
        Assert.Null(Slot(me, SemiFunc.CosmeticType.UPPER_TORSO).Find("Pink Shoes Ribbon"));
        Assert.True(Shown(pair));
        Assert.All(pair.GetComponentsInChildren<Collider>(true), c => Assert.True(c.enabled));
        // The pair drops near the feet, visible, collidable and no longer kinematic.
        Assert.True(Vector3.Distance(pair.transform.position, feet) < 1f);
        Assert.False(pair.GetComponent<Rigidbody>().isKinematic);
        Assert.Equal(0f, SemiFunc.InputMovementY());
        // Movement input and the camera's soft aim are released.
        Assert.Null(CameraAim.Instance.aimTargetSoftObject);
    }

    [Fact]
    public void OnlyAnUnchosenTumbleAfterASecondOrALostWearerTakesThemOff()
    {
        Boot.Fresh();
        StandIn.Level();
        var me = StandIn.Player();
        StandIn.Player(false, new Vector3(0f, 0f, 9f));
        var pair = PutOn(me);
        // This tumble starts within the first second of wearing.
        me.isTumbling = true;                 // within the first second: ignored
        StandIn.Run(0.5f);
        Assert.Equal(2, Worn(me));
        // A tumble the player chose also leaves them on.
        me.tumble.isPlayerInputTriggered = true; // a chosen tumble: ignored
        StandIn.Run(1f);
        Assert.Equal(2, Worn(me));
        // An unchosen tumble after the first second takes them off within two frames.
        me.tumble.isPlayerInputTriggered = false;
        StandIn.Frame();
        StandIn.Frame();
        Assert.Equal(0, Worn(me));
        Assert.True(Shown(pair));

        // A wearer who vanishes leaves them where the feet were.
        me.isTumbling = false;
        StandIn.Run(0.5f);
        StandIn.Grab(me, pair);
        StandIn.Press(InputKey.Interact);
        StandIn.Frame();
        Assert.Equal(2, Worn(me));
        StandIn.Run(2f);
        var feet = me.transform.position;
        // The wearer has walked more than two units towards the other player.
        Assert.True(feet.z > 2f);
        // The wearer vanishes without dying.
        Object.Destroy(me.gameObject);
        StandIn.Run(0.1f);
        Assert.True(Shown(pair));
        // The pair is left shown, half a unit above where the feet were.
        Assert.True(Vector3.Distance(pair.transform.position, feet + Vector3.up * 0.5f) < 0.2f);
    }

    [Fact]
    public void NoPlayerInRangeMeansAMonsterAndAShodPlayerGetsNoSecondPair()
    {
        Boot.Fresh();
        StandIn.Level();
        var me = StandIn.Player();
        // Ann is beyond PinkCharmRange, so the Huntsman is the only target.
        StandIn.Player(false, new Vector3(0f, 0f, 25f), "Ann"); // beyond PinkCharmRange
        StandIn.Enemy("Huntsman", new Vector3(0f, 0f, -8f));
        PutOn(me);
        StandIn.Run(3f);
        // The wearer walks back towards the monster, eight units behind.
        Assert.True(me.transform.position.z < -3f);
        Assert.Contains("Huntsman", ChatManager.instance.possessedChatHistory[1]);

        // A shod player sees the name only, and interact puts on no second pair.
        var other = PutOn(me);
        // A second pair grabbed by the shod player shows only its name.
        StandIn.Frame();
        Assert.Equal("Pink Shoes", ItemInfoUI.instance.message);
        // Interact does not put it on: still two worn objects, and the second pair stays shown.
        Assert.Equal(2, Worn(me));
        Assert.True(Shown(other));
    }

    [Fact]
    public void TheCharmTurnsTheScreenPinkUntilItEnds()
    {
        Boot.Fresh();
        StandIn.Level();
        var me = StandIn.Player();
        StandIn.Player(false, new Vector3(0f, 0f, 9f));
        PutOn(me);
        StandIn.Run(1.5f);
        var pp = PostProcessing.Instance;
        // The charm turns the vignette pink.
        Assert.Equal(new Color(1f, 0.35f, 0.65f), pp.vignetteColor);
        float lo = 1f, hi = 0f;
        // Sixty frames are sampled to see the vignette's intensity pulse.
        for (int i = 0; i < 60; i++) { StandIn.Frame(); lo = Mathf.Min(lo, pp.vignetteIntensity); hi = Mathf.Max(hi, pp.vignetteIntensity); }
        Assert.True(hi - lo > 0.05f, $"pulse {lo}..{hi}");
        // The hearts layer on the HUD, whose first heart should rise over time.
        var layer = HUDCanvas.instance.transform.Find("PinkShoesHearts");
        var heart = (RectTransform)layer.GetComponentsInChildren<UnityEngine.UI.Image>()[0].transform;
        float y = heart.anchoredPosition.y;
        StandIn.Run(0.3f);
        Assert.True(heart.anchoredPosition.y > y);

        // After death and six seconds, the love screen is gone.
        me.deadSet = true;
        StandIn.Run(6f);
        Assert.Empty(Object.FindObjectsOfType<LoveScreen>());
        // Unity's bool test on a destroyed object is false, so this checks that the hearts layer
        // was destroyed.
        Assert.False(layer);
        // The vignette colour is back to its default.
        Assert.Equal(pp.vignetteColorDefault, pp.vignetteColor);

        // With InLoveScreen off nothing is made.
        var dir = Directory.CreateTempSubdirectory("limbus-cfg").FullName;
        // A config that turns InLoveScreen off.
        File.WriteAllText(Path.Combine(dir, Plugin.Guid + ".cfg"), "[Pink Shoes]\nInLoveScreen = false\n");
        Boot.Fresh(dir);
        StandIn.Level();
        me = StandIn.Player();
        StandIn.Player(false, new Vector3(0f, 0f, 9f));
        PutOn(me);
        StandIn.Run(1.5f);
        // The shoes are still worn, but no love screen, hearts or vignette colour is made.
        Assert.Equal(2, Worn(me));
        Assert.Empty(Object.FindObjectsOfType<LoveScreen>());
        Assert.Null(HUDCanvas.instance.transform.Find("PinkShoesHearts"));
        Assert.Equal(PostProcessing.Instance.vignetteColorDefault, PostProcessing.Instance.vignetteColor);
    }
}
