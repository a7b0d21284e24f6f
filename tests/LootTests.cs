// Jobs 10 and 11: spawned vestiges' tiers and values; the Chance & Choice spin.
using System;
using System.Linq;
using LimbusCompanyItems;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class LootTests
{
    [Fact]
    public void Vestige_Spawned_ValueInOneTiersRange_TiersNearTheirWeights()
    {
        Boot.Fresh();
        StandIn.Level();
        // A fixed seed for the 600 draws below.
        StandIn.Seed(10);
        const int n = 600;
        var count = new int[5];
        for (int i = 0; i < n; i++)
        {
            // The spawns are laid on a grid 20 wide: i % 20 along x and i / 20 along z, so none
            // overlap.
            var go = StandIn.Spawn("Valuable Vestige", new Vector3(i % 20, 0.5f, i / 20));
            StandIn.Frame();
            var vo = go.GetComponent<ValuableObject>();
            // Every spawned vestige is of small volume, whatever its tier.
            Assert.Equal(ValuableVolume.Type.Small, vo.volumeType);
            // The copy's preset is one tier's range, and its drawn value lies inside it.
            int tier = Enumerable.Range(0, 5).Single(t => vo.valuePreset.valueMin == Plugin.VestigeMin[t].Value
                && vo.valuePreset.valueMax == Plugin.VestigeMax[t].Value);
            // Exactly one tier's min and max match the preset, and the drawn value lies inside
            // them.
            Assert.InRange(vo.dollarValueOriginal, Plugin.VestigeMin[tier].Value, Plugin.VestigeMax[tier].Value);
            // At spawn, the current worth equals the drawn original.
            Assert.Equal(vo.dollarValueOriginal, vo.dollarValueCurrent);
            count[tier]++;
            // Each copy is destroyed so the next spawn starts alone.
            Object.Destroy(go);
        }
        // Weights 40/25/18/11/6 of 100: each share within 5 points.
        for (int t = 0; t < 5; t++)
            Assert.InRange(count[t] * 100f / n, Plugin.VestigeWeight[t].Value - 5f, Plugin.VestigeWeight[t].Value + 5f);
    }

    /// The needle's turn about y, -180..180 (0 = unturned).
    static float Yaw(Transform needle) => MathF.Atan2(needle.forward.x, needle.forward.z) * 180f / MathF.PI;

    [Fact]
    public void ChanceAndChoice_Spin_RestsInTheOutcomesHalf_BothValuesScaledOnce_PressWhileSpinningIgnored()
    {
        Boot.Fresh();
        StandIn.Room(master: true);
        StandIn.Level();
        StandIn.Seed(3);
        Tell.Local(null, 0f); // no line left from an earlier test
        var me = StandIn.Player();
        var go = StandIn.Spawn("Valuable Chance and Choice", new Vector3(0f, 0.5f, 1f));
        StandIn.Frame();
        var vo = go.GetComponent<ValuableObject>();
        Transform needle = go.transform.Find("Chance Model/Needle");
        // The needle starts turned half a revolution, at ±180° within a degree.
        Assert.Equal(180f, Mathf.Abs(Yaw(needle)), 1);
        StandIn.Grab(me, go);
        StandIn.Frame();
        // Holding it shows the spin prompt in the info line.
        Assert.StartsWith("Chance & Choice - Spin", ItemInfoUI.instance.message);

        bool won = false, lost = false;
        for (int spin = 0; spin < 12; spin++)
        {
            vo.dollarValueCurrent = vo.dollarValueOriginal - 333f; // a worth lowered by a knock
            float original = vo.dollarValueOriginal, current = vo.dollarValueCurrent;
            StandIn.Press(InputKey.Interact);
            StandIn.Frame();
            StandIn.Run(0.8f);
            StandIn.Press(InputKey.Interact); // past the 0.5 s debounce, but it still spins
            StandIn.Run(0.5f);
            // Mid-spin, neither value has changed yet.
            Assert.Equal((original, current), (vo.dollarValueOriginal, vo.dollarValueCurrent));
            StandIn.Run(0.6f);

            float yaw = Mathf.Abs(Yaw(needle));
            // The needle rests at 120° or more in the winning half or at 60° or less in the losing
            // half, never between. The 0.01 allows for float error.
            bool win = yaw >= 120f - 0.01f;
            Assert.True(win || yaw <= 60f + 0.01f, $"needle at {yaw}");
            float f = win ? 1.5f : 0.5f;
            // Both values are scaled once and rounded. For example, a current worth of 1001 − 333
            // = 668 becomes 1002 on a win and 334 on a loss.
            Assert.Equal((MathF.Round(original * f), MathF.Round(current * f)), (vo.dollarValueOriginal, vo.dollarValueCurrent));
            won |= win;
            lost |= !win;
            StandIn.Run(1f);
            // The press made during the spin must not start a second one.
            Assert.Equal(MathF.Round(original * f), vo.dollarValueOriginal); // no second spin from the ignored press
            // The next spin starts again from 1001, so the values do not compound across spins.
            vo.dollarValueOriginal = 1001f;
        }
        // Over twelve spins both halves must come up at least once.
        Assert.True(won && lost);
    }
}
