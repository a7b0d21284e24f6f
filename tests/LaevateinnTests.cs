// Job 14: Laevateinn. An empty battery on the host takes a seal off (form 0 -> 3); at form 3 the
// game's own battery handling runs; the form is kept by instance name for the next level.
using System.Linq;
using LimbusCompanyItems;
using UnityEngine;
using Xunit;

public class LaevateinnTests
{
    /// <summary>
    /// Names the active children under "Laevateinn Parts", in child order and joined by commas,
    /// that is, which parts of the sword are showing.
    /// </summary>
    static string Shown(GameObject s) =>
        string.Join(",", s.transform.Find("Laevateinn Parts").Cast<Transform>().Where(t => t.gameObject.activeSelf).Select(t => t.name));

    /// <summary>
    /// Every transform in the scene named "Laevateinn Piece …", the loose parts thrown off when a
    /// seal comes off. The test takes the ones found past the earlier count as the newly thrown
    /// ones.
    /// </summary>
    static Transform[] Pieces() =>
        Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.name.StartsWith("Laevateinn Piece ")).ToArray();

    /// <summary>
    /// The shared material of one named part, to check which form's row it wears.
    /// </summary>
    static Material Mat(GameObject s, string part) => s.transform.Find("Laevateinn Parts/" + part).GetComponent<MeshRenderer>().sharedMaterial;

    /// <summary>
    /// The clip names of all audio sources under the sword, joined by commas. This is an empty
    /// string when there are none.
    /// </summary>
    static string Sounds(GameObject s) =>
        string.Join(",", s.GetComponentsInChildren<AudioSource>().Select(a => a.clip.name));

    /// <summary>
    /// The parts shown at form 1 and thrown off at form 2.
    /// </summary>
    const string Case = "Case_TopBlock,Case_TopPlate,Case_Collar,Case_EndCap,Case_Lower_1,Case_Lower_2,Case_Lower_3,Case_Lower_4";
    /// <summary>
    /// The parts shown at form 2 and thrown off at form 3.
    /// </summary>
    const string Core = "Core_FrontPlate,Core_GlowTop,Core_Lower,Core_EndCap";

    [Fact]
    public void EmptyBatteriesTakeTheSealsOffThenTheGameHandlesIt()
    {
        Boot.Fresh();
        StandIn.Room();
        StandIn.Level();
        var me = StandIn.Player();
        var sword = StandIn.Spawn(Laevateinn.PrefabName, new Vector3(0, 1, 1));
        StandIn.Frame();
        StandIn.Grab(me, sword);
        StandIn.Frame();
        var bat = sword.GetComponent<ItemBattery>();
        var hurt = sword.transform.Find("Hurt Collider Rotation/Hurt Collider").GetComponent<HurtCollider>();
        // The game's own melee sword's hurt collider, the base that each form's damage multiplier
        // scales.
        var own = Resources.Load<GameObject>("Items/Item Melee Sword").GetComponentInChildren<HurtCollider>(true);
        var light = sword.transform.Find("Laevateinn Light").GetComponent<Light>();
        var swing = sword.transform.Find("Swing Point");
        var shake = GameDirector.instance.CameraImpact;
        // Sealed form 0 shows the hilt, the chains and the case, with the light off.
        Assert.Equal("Hilt,Chains," + Case, Shown(sword));
        Assert.Equal(0f, light.intensity);

        // Entry f − 1 is what still shows after the f-th empty battery: form 1 drops the chains,
        // form 2 the case, form 3 the core, leaving the bare blade.
        string[] shown = { "Hilt," + Case, "Hilt," + Core, "Hilt,Blade" };
        // What flies off at each of those steps, in the same order as Shown lists it.
        string[][] flew = { new[] { "Chains" }, Case.Split(','), Core.Split(',') };
        float lastLight = 0f, lastSwing = swing.localPosition.y;
        for (int f = 1; f <= 3; f++)
        {
            int before = Pieces().Length;
            bat.batteryLife = 0f;
            StandIn.Frame();
            // On the host, an empty battery below form 3 is taken as a seal coming off, and the
            // battery is refilled to 100 instead of the sword breaking.
            Assert.Equal(100f, bat.batteryLife);
            Assert.Equal(shown[f - 1], Shown(sword));
            var pieces = Pieces().Skip(before).ToArray();
            Assert.Equal(flew[f - 1].Select(p => "Laevateinn Piece " + p), pieces.Select(p => p.name));
            var ph = pieces[0].GetComponentInChildren<HurtCollider>();
            Assert.Equal(Plugin.LaevPieceDamage.Value, ph.enemyDamage);
            // A thrown piece deals LaevPieceDamage and at first spares the holder.
            Assert.Contains(me, ph.ignorePlayers);
            Assert.True(pieces[0].GetComponent<Rigidbody>().linearVelocity.magnitude > 1f);
            // The sword's damage is the game sword's times LaevDamage[f], rounded. For example, 10
            // × 1.3 gives 13.
            Assert.Equal(Mathf.RoundToInt(own.enemyDamage * Plugin.LaevDamage[f].Value), hurt.enemyDamage);
            Assert.Equal(Mathf.RoundToInt(own.playerDamage * Plugin.LaevDamage[f].Value), hurt.playerDamage);
            // Each unsealing plays its own clip, laev_unseal1 to laev_unseal3, and shakes the
            // camera.
            Assert.Equal("laev_unseal" + f, Sounds(sword));
            Assert.True(shake.strength > 0f);
            // forms 0 and 1 share their outline; the core and the bare blade are other sizes
            if (f > 1) Assert.NotEqual(lastSwing, swing.localPosition.y);
            lastSwing = swing.localPosition.y;
            StandIn.Run(0.5f);
            // Half a second later, the piece can hurt the holder too.
            Assert.DoesNotContain(me, ph.ignorePlayers);
            // The light grows brighter with each form.
            Assert.True(light.intensity > lastLight);
            lastLight = light.intensity;
        }
        // Each shown piece wears its form's row: at form 3 the blade glows with this sword's own hot.
        Assert.Equal("Lævateinn hot", Mat(sword, "Blade").name);
        Assert.Equal("Lævateinn sealed", Mat(sword, "Hilt").name);

        // The fourth empty battery: the game's own handling (the sword breaks), no seal, no burst.
        int n = Pieces().Length;
        bat.batteryLife = 0f;
        StandIn.Frame();
        // At form 3 the battery stays empty and the broken mesh shows, as the game's own handling
        // does.
        Assert.Equal(0f, bat.batteryLife);
        Assert.True(sword.transform.Find("Mesh Broken").gameObject.activeSelf);
        Assert.Equal("Hilt,Blade", Shown(sword));
        // No new pieces are thrown, and the form-3 damage is kept.
        Assert.Equal(n, Pieces().Length);
        Assert.Equal(Mathf.RoundToInt(own.enemyDamage * Plugin.LaevDamage[3].Value), hurt.enemyDamage);
    }

    [Fact]
    public void TheKeptFormReturnsOnTheNextLevelWithoutABurst()
    {
        Boot.Fresh();
        StandIn.Level();
        StandIn.Player();
        var sword = StandIn.Spawn(Laevateinn.PrefabName, new Vector3(0, 1, 1));
        StandIn.Frame();
        // The instance name is the key that the kept form is stored under.
        var name = sword.GetComponent<ItemAttributes>().instanceName;
        Assert.False(string.IsNullOrEmpty(name));
        for (int i = 0; i < 2; i++) { sword.GetComponent<ItemBattery>().batteryLife = 0f; StandIn.Frame(); }
        // Two empty batteries give form 2, saved in the "limbusLaevForm" stats dictionary under
        // that name.
        Assert.Equal(2, StatsManager.instance.dictionaryOfDictionaries["limbusLaevForm"][name]);
        var swingThen = sword.transform.Find("Swing Point").localPosition;
        var hurtThen = sword.transform.Find("Hurt Collider Rotation/Hurt Collider").localScale;
        // Eight seconds lets the pieces fade away, so that none remain once the sword is gone.
        StandIn.Run(8f); // the pieces fade away
        Object.Destroy(sword);
        Assert.Empty(Pieces());

        // Next level: the game spawns the carried sword again under its instance name; a new one is sealed.
        StandIn.Level();
        var back = StandIn.Spawn(Laevateinn.PrefabName, new Vector3(0, 1, 1));
        // The name is set before the next frame, so the spawn reads the kept form for this copy.
        back.GetComponent<ItemAttributes>().instanceName = name;
        var other = StandIn.Spawn(Laevateinn.PrefabName, new Vector3(3, 1, 1));
        StandIn.Frame();
        StandIn.Frame();
        // The kept copy returns at form 2 silently: no pieces, no sound, no shake, and a full
        // battery.
        Assert.Equal("Hilt," + Core, Shown(back));
        Assert.Empty(Pieces());
        Assert.Equal("", Sounds(back));
        Assert.Equal(0f, GameDirector.instance.CameraImpact.strength);
        Assert.Equal(100f, back.GetComponent<ItemBattery>().batteryLife);
        var own = Resources.Load<GameObject>("Items/Item Melee Sword").GetComponentInChildren<HurtCollider>(true);
        Assert.Equal(Mathf.RoundToInt(own.enemyDamage * Plugin.LaevDamage[2].Value), back.GetComponentInChildren<HurtCollider>(true).enemyDamage);
        // Its swing point and hurt collider also return at form 2's size.
        Assert.Equal(swingThen, back.transform.Find("Swing Point").localPosition);
        Assert.Equal(hurtThen, back.transform.Find("Hurt Collider Rotation/Hurt Collider").localScale);
        // A copy with no kept form starts sealed, at the game sword's damage.
        Assert.Contains("Chains", Shown(other));
        Assert.Equal(own.enemyDamage, other.GetComponentInChildren<HurtCollider>(true).enemyDamage);
    }

    [Fact]
    public void OnAClientTheGameHandlesTheEmptyBattery()
    {
        Boot.Fresh();
        // A client, not the master, so the plug-in leaves the empty battery alone.
        StandIn.Room(master: false);
        StandIn.Level();
        var sword = StandIn.Spawn(Laevateinn.PrefabName, new Vector3(0, 1, 1));
        StandIn.Frame();
        sword.GetComponent<ItemBattery>().batteryLife = 0f;
        StandIn.Frame();
        Assert.Equal(0f, sword.GetComponent<ItemBattery>().batteryLife);
        Assert.True(sword.transform.Find("Mesh Broken").gameObject.activeSelf);
        // The game breaks the sword, the chains stay on and nothing is thrown.
        Assert.Contains("Chains", Shown(sword));
        Assert.Empty(Pieces());
    }
}
