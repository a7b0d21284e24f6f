// Job 1: the plug-in loaded as BepInEx loads it (the host example): its config file, its hooks, its items.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;
using LimbusCompanyItems;
using REPOLib.Modules;
using Xunit;

public class PluginTests
{
    /// <summary>
    /// Expected order of the shop items in Items.RegisteredItems; the first test compares the
    /// sequences exactly, so registering them in another order fails it.
    /// </summary>
    static readonly string[] Shop = { "Tanglecleaver", "Book of Vengeance", "Caduceus", "Lævateinn" };
    /// <summary>
    /// Seven valuables in registration order; with Vestiges turned off in the file, the second test
    /// expects one fewer, six.
    /// </summary>
    static readonly string[] Loot =
    {
        "Valuable Pink Shoes", "Valuable Golden Urn", "Valuable Ancient Effigy", "Valuable Vestige",
        "Valuable Chance and Choice", "Valuable Great Magicked Beeper", "Valuable Surgery Stall",
    };

    /// <summary>
    /// The config file is named after Plugin.Guid and sits in the directory that Boot.Fresh returns
    /// or is given.
    /// </summary>
    static string Cfg(string dir) => Path.Combine(dir, Plugin.Guid + ".cfg");

    /// <summary>
    /// Reads the valuable's component off the prefab registered under "Valuables/" plus the name,
    /// so this works even when the valuable isn't registered as loot.
    /// </summary>
    static ValuableObject Valuable(string name) => NetworkPrefabs.Prefabs["Valuables/" + name].Prefab.GetComponent<ValuableObject>();
    /// <summary>
    /// Single fails unless exactly one registered item has that name, so a duplicate registration
    /// breaks every check that uses this.
    /// </summary>
    static Item ShopItem(string name) => Items.RegisteredItems.Single(a => a.item.itemName == name).item;

    [Fact]
    public void Load_WritesEveryEntryAttachesEveryHookAndRegistersAllItems()
    {
        // Without an argument, Boot.Fresh loads into a new directory, where the load writes the
        // config file with its defaults.
        string dir = Boot.Fresh();

        // Every entry: a "## description", its type, "# Default value: d", then "Key = d", under its [section].
        string text = File.ReadAllText(Cfg(dir));
        // Each match is one entry: group 1 is the description, 2 the default, 3 the key, 4 the
        // value. Its section is the last "[...]" header line found in the text before the match
        // index.
        var entries = Regex.Matches(text, @"## (.+)\n# Setting type: \w+\n# Default value: (.*)\n(\w+) = (.*)\n")
            .Select(m => (section: Regex.Matches(text.Substring(0, m.Index), @"^\[(.+)\]$", RegexOptions.Multiline).Last().Groups[1].Value,
                key: m.Groups[3].Value, desc: m.Groups[1].Value, def: m.Groups[2].Value, value: m.Groups[4].Value)).ToList();
        // Counts the plug-in's private static ConfigEntry<T> fields. A field never bound, or two
        // binds to one section and key, makes this differ from the entry count or the distinct
        // count.
        int bound = typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
            .Count(f => f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(ConfigEntry<>));
        Assert.Equal(bound, entries.Count);
        Assert.Equal(bound, entries.Select(e => (e.section, e.key)).Distinct().Count());
        // On a first load every written value still equals its default.
        Assert.All(entries, e => Assert.Equal(e.def, e.value));
        Assert.Contains(("Golden Urn", "BoostPercent", "20"), entries.Select(e => (e.section, e.key, e.def)));
        // Single means only one entry in the whole file may use the key BoostPercent.
        Assert.StartsWith("While it's in an extraction point", entries.Single(e => e.key == "BoostPercent").desc);
        // Price is a multiplier: 1.75 turns the sword's 3000-4000 into the 5250-7000 checked
        // below.
        Assert.Contains(("Tanglecleaver", "Price", "1.75"), entries.Select(e => (e.section, e.key, e.def)));

        // The load logged no error; the third test shows that a missing base prefab lands here.
        Assert.Empty(ManualLogSource.Errors);
        // Gathers the declaring types of every prefix and postfix owned by Plugin.Guid on any
        // patched method; SetEquals then demands exactly these six classes.
        var hooked = HarmonyLib.Harmony.GetAllPatchedMethods().Select(HarmonyLib.Harmony.GetPatchInfo)
            .SelectMany(i => i.Prefixes.Concat(i.Postfixes)).Where(p => p.owner == Plugin.Guid)
            .Select(p => p.PatchMethod.DeclaringType).ToHashSet();
        Assert.True(hooked.SetEquals(new[] { typeof(Patches), typeof(BookOfVengeance.HurtPatch), typeof(GoldenUrn.HaulPatch),
            typeof(Laevateinn.BatteryPatch), typeof(Prescript.Hooks), typeof(SurgeryStall.Patches) }));

        Assert.Equal(Shop, Items.RegisteredItems.Select(a => a.item.itemName));
        // Prices: the sword's 3000-4000 x1.75 and x2, the whip's x1.3, the strength upgrade's 1500-2000 x2.5.
        Assert.Equal((5250f, 7000f), (ShopItem("Tanglecleaver").value.valueMin, ShopItem("Tanglecleaver").value.valueMax));
        // Book of Vengeance is the strength upgrade: 1500 x 2.5 = 3750 and 2000 x 2.5 = 5000.
        Assert.Equal((3750f, 5000f), (ShopItem("Book of Vengeance").value.valueMin, ShopItem("Book of Vengeance").value.valueMax));
        // Lævateinn is the sword at x2: 3000-4000 becomes 6000-8000.
        Assert.Equal((6000f, 8000f), (ShopItem("Lævateinn").value.valueMin, ShopItem("Lævateinn").value.valueMax));
        // Caduceus is the whip at x1.3, giving 2600-3900; the values are rounded because 1.3 is
        // not exact as a float.
        Assert.Equal((2600f, 3900f), (MathF.Round(ShopItem("Caduceus").value.valueMin), MathF.Round(ShopItem("Caduceus").value.valueMax)));

        Assert.Equal(Loot, Valuables.RegisteredValuables.Select(v => v.name));
        // Exactly 11 network prefabs, so adding or dropping one changes this count.
        Assert.Equal(11, NetworkPrefabs.Prefabs.Count);
        // Golden Urn's default range; the second test raises its ValueMin to 2500 through the
        // file.
        Assert.Equal((2000f, 4000f), (Valuable("Valuable Golden Urn").valuePreset.valueMin, Valuable("Valuable Golden Urn").valuePreset.valueMax));
    }

    [Fact]
    public void Load_UsesValuesEditedInTheFile_OnTheNextLoad()
    {
        string dir = Boot.Fresh();
        string text = File.ReadAllText(Cfg(dir));
        // Matches the [section] header, then lazily any non-"[" characters up to "key = ", so it
        // can't run into the next section. "${1}" keeps that prefix, and the count of 1 replaces
        // only the first value.
        string Edit(string t, string section, string key, string value) =>
            new Regex($@"(\[{Regex.Escape(section)}\][^\[]*?\n{key} = )[^\n]*").Replace(t, "${1}" + value, 1);
        text = Edit(text, "Golden Urn", "ValueMin", "2500");
        text = Edit(text, "Tanglecleaver", "Price", "2");
        text = Edit(text, "Vestiges", "SpawnsInLevels", "false");
        File.WriteAllText(Cfg(dir), text);

        // Reloading from the same directory must pick up the edited file rather than rewrite the
        // defaults.
        Boot.Fresh(dir);

        Assert.Equal(2500f, Valuable("Valuable Golden Urn").valuePreset.valueMin);
        // Another valuable keeps its 2000 minimum, so the edit reached only the Golden Urn
        // section.
        Assert.Equal(2000f, Valuable("Valuable Ancient Effigy").valuePreset.valueMin);
        // Price 2 doubles 3000-4000.
        Assert.Equal((6000f, 8000f), (ShopItem("Tanglecleaver").value.valueMin, ShopItem("Tanglecleaver").value.valueMax));
        // Vestiges not placed by levels: a network prefab only, still spawnable.
        Assert.DoesNotContain(Valuables.RegisteredValuables, v => v.name == "Valuable Vestige");
        // Unity's bool conversion: the Vestige prefab still exists as a network prefab.
        Assert.True(Valuable("Valuable Vestige"));
        // Seven minus the Vestige.
        Assert.Equal(6, Valuables.RegisteredValuables.Count);
        // The reload left the user's edit in the file.
        Assert.Contains("SpawnsInLevels = false", File.ReadAllText(Cfg(dir)));
        StandIn.Level();
        // Spawning by name still yields an object carrying the Vestige component.
        Assert.True(StandIn.Spawn("Valuable Vestige", UnityEngine.Vector3.zero).GetComponent<Vestige>());
    }

    [Fact]
    public void Load_ABasePrefabMissing_IsLoggedAndTheOthersStillRegister()
    {
        StandIn.Reset();
        // Marks the base prefab of the health pack as missing before the load.
        StandIn.Missing("Items/Item Health Pack Small");
        // Loads through Example.Program into a new temporary directory instead of Boot.Fresh.
        Example.Program.Load(Directory.CreateTempSubdirectory("limbus-cfg").FullName);
        StandIn.Frame();

        // Exactly one error, naming both the item that failed and the missing path.
        string error = Assert.Single(ManualLogSource.Errors);
        Assert.Contains("Could not add Book of Vengeance", error);
        Assert.Contains("Items/Item Health Pack Small", error);
        // Only Book of Vengeance drops out; the others keep their order, and the valuables are
        // untouched.
        Assert.Equal(new[] { "Tanglecleaver", "Caduceus", "Lævateinn" }, Items.RegisteredItems.Select(a => a.item.itemName));
        Assert.Equal(Loot, Valuables.RegisteredValuables.Select(v => v.name));
    }
}
