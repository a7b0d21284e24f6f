/*
 * Sets up the plugin when BepInEx loads it: it reads or creates every config entry, attaches the
 * Harmony hooks, adds the HostSettings component, then builds and registers each item. All
 * settings live in static fields so any code in the assembly can read them once Awake has run.
 * ConfigEntry fields are written to the config file and can be edited by users, while Fixed fields
 * are set in code and never appear in the file. The order matters: settings are bound before
 * anything is built or patched, and each hook class and item build is wrapped on its own, so one
 * failure is logged and the rest still load.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace LimbusCompanyItems;

/// <summary>One value that doesn't change during the run, behind one type instead of a loose field.</summary>
internal sealed class Fixed<T>
{
    /// <summary>
    /// Readonly, so it can only be set in the constructor and no code can reassign it after the
    /// wrapper is made.
    /// </summary>
    internal readonly T Value;
    internal Fixed(T v) { Value = v; }
}

/// <summary>
/// The plugin's id, name and version come from the constants below. Because the dependency is hard,
/// BepInEx will not load this plugin unless REPOLib is present.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// This is also the Harmony id in Awake, so every patch this plugin attaches is grouped under
    /// it.
    /// </summary>
    public const string Guid = "galletia.limbuscompanyitems";
    public const string Name = "LimbusCompanyItems";
    public const string Version = "0.1.0";

    /// <summary>
    /// Set at the start of Awake. The null! only quiets nullable warnings, so code that runs before
    /// Awake would find it null.
    /// </summary>
    internal static ManualLogSource Log = null!;

    /// <summary>
    /// Every field marked null! is null until Awake assigns it, so nothing may read these before
    /// the plugin has loaded.
    /// </summary>
    internal static ConfigEntry<bool> PinkSpawns = null!, PinkScreen = null!;
    internal static ConfigEntry<int> PinkValueMin = null!, PinkValueMax = null!;
    internal static Fixed<float> PinkLineMin = null!, PinkLineMax = null!, PinkWalkSpeed = null!,
        PinkRunDistance = null!, PinkCharmRange = null!, PinkScreenIntensity = null!;

    internal static ConfigEntry<bool> LeiHengEnabled = null!;
    internal static ConfigEntry<float> LeiHengPrice = null!, LeiHengCooldown = null!;
    internal static Fixed<float> LeiHengPush = null!, LeiHengLoose = null!, LeiHengVolume = null!;

    internal static ConfigEntry<int> LeiHengDamage = null!;
    internal static ConfigEntry<bool> VengeanceEnabled = null!;
    internal static Fixed<bool> VengeanceMonsterOnly = null!;
    internal static ConfigEntry<float> VengeancePrice = null!;
    internal static ConfigEntry<int> VengeanceCap = null!;

    internal static ConfigEntry<bool> UrnSpawns = null!, EffigySpawns = null!;
    internal static ConfigEntry<bool> VestigeSpawns = null!;
    /// <summary>
    /// Parallel arrays, one slot per vestige tier (0 to 4). The same index gives a tier's lowest
    /// value, highest value and weight.
    /// </summary>
    internal static Fixed<int>[] VestigeMin = null!, VestigeMax = null!;
    internal static Fixed<float>[] VestigeWeight = null!;
    internal static ConfigEntry<bool> ChanceSpawns = null!, PrescriptSpawns = null!, StallSpawns = null!;
    internal static ConfigEntry<int> ChanceValueMin = null!, ChanceValueMax = null!,
        PrescriptValueMin = null!, PrescriptValueMax = null!, StallValueMin = null!, StallValueMax = null!,
        UrnValueMin = null!, UrnValueMax = null!, EffigyValueMin = null!, EffigyValueMax = null!;
    /// <summary>
    /// This is the only Fixed field given a value where it is declared, so it is non-null even
    /// before Awake runs.
    /// </summary>
    internal static Fixed<int> StallBlastDamage = new Fixed<int>(50);
    internal static ConfigEntry<int> StallHealthCost = null!;
    internal static ConfigEntry<int> UrnBoost = null!;

    internal static ConfigEntry<int> EffigyBonus = null!;

    internal static ConfigEntry<bool> CaduceusEnabled = null!;
    internal static ConfigEntry<float> CaduceusPrice = null!;
    internal static Fixed<float> CaduceusThrustPush = null!, CaduceusThrustCooldown = null!, CaduceusRapierThrust = null!,
        CaduceusLanceThrust = null!;
    /// <summary>
    /// Parallel arrays with one slot per row of Caduceus.Defaults. Awake sizes them to match that
    /// table.
    /// </summary>
    internal static Fixed<float>[] CaduceusDamage = null!, CaduceusWeight = null!, CaduceusKnockback = null!;

    internal static ConfigEntry<bool> LaevEnabled = null!;
    internal static ConfigEntry<float> LaevPrice = null!;
    internal static Fixed<float> LaevLight = null!, LaevGlow = null!, LaevKnock = null!, LaevFlySpeed = null!;
    internal static Fixed<int> LaevPieceDamage = null!;
    /// <summary>
    /// Four entries, filled in order from the table in Awake.
    /// </summary>
    internal static Fixed<float>[] LaevDamage = null!;

    void Awake()
    {
        // Assigned first so Patch and Try can log any failure that happens later in Awake.
        Log = Logger;

        // Bind returns the value already in the config file if the section and key exist.
        // Otherwise it writes the default and description and returns the default.
        PinkSpawns = Config.Bind("Pink Shoes", "SpawnsInLevels", true,
            "Levels can place them like any other valuable. Takes effect after a restart.");
        PinkValueMin = Config.Bind("Pink Shoes", "ValueMin", 1500, "Lowest value. Takes effect after a restart.");
        PinkValueMax = Config.Bind("Pink Shoes", "ValueMax", 3000, "Highest value. Takes effect after a restart.");
        PinkLineMin = new Fixed<float>(8f);
        PinkLineMax = new Fixed<float>(16f);
        PinkWalkSpeed = new Fixed<float>(1f);
        PinkCharmRange = new Fixed<float>(20f);
        PinkRunDistance = new Fixed<float>(6f);
        PinkScreen = Config.Bind("Pink Shoes", "InLoveScreen", true,
            "While charmed, the wearer's own screen gets a pink vignette that beats like a heart, " +
            "with small hearts drifting up at the edges. Only the wearer sees it.");
        PinkScreenIntensity = new Fixed<float>(1f);

        LeiHengEnabled = Config.Bind("Tanglecleaver", "InShop", true,
            "Sell it in the shop. Takes effect after a restart; the host's setting decides.");
        LeiHengPrice = Config.Bind("Tanglecleaver", "Price", 1.75f,
            "Its price, against REPO's sword's. Takes effect after a restart.");
        LeiHengDamage = Config.Bind("Tanglecleaver", "IgniteDamage", 100,
            "Damage of the slash the chambers' blast makes. A plain swing does the sword's own damage.");
        LeiHengCooldown = Config.Bind("Tanglecleaver", "IgniteCooldown", 1f,
            "Seconds before the chambers can go off again.");
        LeiHengPush = new Fixed<float>(14f);
        LeiHengLoose = new Fixed<float>(0.4f);
        LeiHengVolume = new Fixed<float>(0.9f);

        VengeanceEnabled = Config.Bind("Book of Vengeance", "InShop", true,
            "Sell it in the shop. Takes effect after a restart; the host's setting decides.");
        VengeancePrice = Config.Bind("Book of Vengeance", "Price", 2.5f,
            "Its price, against REPO's strength upgrade's. Takes effect after a restart.");
        VengeanceCap = Config.Bind("Book of Vengeance", "MaxStrength", 10,
            "Most strength it can give, in strength upgrades. Each hit that takes health off you while " +
            "it's in your inventory gives one.");
        VengeanceMonsterOnly = new Fixed<bool>(false);

        UrnSpawns = Config.Bind("Golden Urn", "SpawnsInLevels", true,
            "Levels can place it like any other valuable. Takes effect after a restart.");
        UrnValueMin = Config.Bind("Golden Urn", "ValueMin", 2000, "Lowest value. Takes effect after a restart.");
        UrnValueMax = Config.Bind("Golden Urn", "ValueMax", 4000, "Highest value. Takes effect after a restart.");
        UrnBoost = Config.Bind("Golden Urn", "BoostPercent", 20,
            "While it's in an extraction point when the extraction goes off, everything extracted there " +
            "(the urn too) is worth this many percent more.");
        EffigySpawns = Config.Bind("Ancient Effigy", "SpawnsInLevels", true,
            "Levels can place it like any other valuable. Takes effect after a restart.");
        EffigyValueMin = Config.Bind("Ancient Effigy", "ValueMin", 2000,
            "Lowest value. Takes effect after a restart.");
        EffigyValueMax = Config.Bind("Ancient Effigy", "ValueMax", 4000,
            "Highest value. Takes effect after a restart.");
        EffigyBonus = Config.Bind("Ancient Effigy", "BonusLevels", 5,
            "While you hold it, you sprint as if you had this many more sprint speed upgrades.");

        VestigeSpawns = Config.Bind("Vestiges", "SpawnsInLevels", true,
            "Levels can place them like any other small valuable. Takes effect after a restart.");
        // Tier i takes lo[i], hi[i] and w[i]. For example, tier 0 ranges from 300 to 500 with
        // weight 40. The five weights add up to 100.
        int[] lo = { 300, 500, 800, 1200, 2000 }, hi = { 500, 800, 1200, 2000, 3500 };
        float[] w = { 40f, 25f, 18f, 11f, 6f };
        VestigeMin = new Fixed<int>[5]; VestigeMax = new Fixed<int>[5]; VestigeWeight = new Fixed<float>[5];
        for (int i = 0; i < 5; i++)
        { VestigeMin[i] = new Fixed<int>(lo[i]); VestigeMax[i] = new Fixed<int>(hi[i]);
          VestigeWeight[i] = new Fixed<float>(w[i]); }
        ChanceSpawns = Config.Bind("Chance and Choice", "SpawnsInLevels", true,
            "Levels can place it like any other small valuable. Takes effect after a restart.");
        ChanceValueMin = Config.Bind("Chance and Choice", "ValueMin", 1000,
            "Lowest value before the spin. Takes effect after a restart.");
        ChanceValueMax = Config.Bind("Chance and Choice", "ValueMax", 2000,
            "Highest value before the spin. Takes effect after a restart.");
        PrescriptSpawns = Config.Bind("Great Magicked Beeper", "SpawnsInLevels", true,
            "Levels can place it like any other small valuable. Takes effect after a restart.");
        PrescriptValueMin = Config.Bind("Great Magicked Beeper", "ValueMin", 1000,
            "Lowest value before any prescripts. Takes effect after a restart.");
        PrescriptValueMax = Config.Bind("Great Magicked Beeper", "ValueMax", 2000,
            "Highest value before any prescripts. Takes effect after a restart.");
        StallSpawns = Config.Bind("Have You Become Strong", "SpawnsInLevels", true,
            "Levels can place it like any other tall valuable. Takes effect after a restart.");
        StallValueMin = Config.Bind("Have You Become Strong", "ValueMin", 3000,
            "Lowest value. Takes effect after a restart.");
        StallValueMax = Config.Bind("Have You Become Strong", "ValueMax", 5000,
            "Highest value. Takes effect after a restart.");
        StallHealthCost = Config.Bind("Have You Become Strong", "HealthPerSurgery", 10,
            "Max health each surgery takes, for +1 strength (max health never goes below 10).");

        CaduceusEnabled = Config.Bind("Caduceus", "InShop", true,
            "Sell it in the shop. Takes effect after a restart; the host's setting decides.");
        CaduceusPrice = Config.Bind("Caduceus", "Price", 1.3f,
            "Its price, against REPO's whip's. Takes effect after a restart.");
        CaduceusThrustPush = new Fixed<float>(9f);
        CaduceusThrustCooldown = new Fixed<float>(1f);
        CaduceusRapierThrust = new Fixed<float>(1.3f);
        CaduceusLanceThrust = new Fixed<float>(1.5f);
        // GetLength(0) is the number of rows in Defaults. In each row, column 0 is damage, column
        // 1 is weight and column 2 is knockback, copied below.
        int n = Caduceus.Defaults.GetLength(0);
        CaduceusDamage = new Fixed<float>[n]; CaduceusWeight = new Fixed<float>[n]; CaduceusKnockback = new Fixed<float>[n];
        for (int i = 0; i < n; i++)
        { CaduceusDamage[i] = new Fixed<float>(Caduceus.Defaults[i, 0]);
          CaduceusWeight[i] = new Fixed<float>(Caduceus.Defaults[i, 1]);
          CaduceusKnockback[i] = new Fixed<float>(Caduceus.Defaults[i, 2]); }

        LaevEnabled = Config.Bind("Laevateinn", "InShop", true,
            "Sell it in the shop. Takes effect after a restart; the host's setting decides.");
        LaevPrice = Config.Bind("Laevateinn", "Price", 2f,
            "Its price, against REPO's sword's. Takes effect after a restart.");
        // Copied into LaevDamage in order, so index 0 gets 1 and index 3 gets 3.
        float[] lv = { 1f, 1.5f, 2f, 3f };
        LaevDamage = new Fixed<float>[4];
        for (int i = 0; i < 4; i++) LaevDamage[i] = new Fixed<float>(lv[i]);
        LaevPieceDamage = new Fixed<int>(10);
        LaevKnock = new Fixed<float>(8f);
        LaevFlySpeed = new Fixed<float>(6f);
        LaevGlow = new Fixed<float>(1f);
        LaevLight = new Fixed<float>(1f);

        // One Harmony instance serves every hook class, all under the plugin's Guid.
        var harmony = new Harmony(Guid);
        // Each hook class is patched in its own call, so a class that fails to attach does not
        // stop the classes after it.
        Patch(harmony, typeof(Patches), "the shared hooks");
        Patch(harmony, typeof(BookOfVengeance.HurtPatch), "Book of Vengeance");
        Patch(harmony, typeof(GoldenUrn.HaulPatch), "Golden Urn");
        Patch(harmony, typeof(Laevateinn.BatteryPatch), "Laevateinn");
        Patch(harmony, typeof(Prescript.Hooks), "Great Magicked Beeper");

        // Added to the plugin's own GameObject, so it lives as long as the plugin object does.
        gameObject.AddComponent<HostSettings>();

        // One missing or renamed prefab costs that item, not the others.
        Try("Pink Shoes", PinkShoes.BuildAndRegister);
        Try("Tanglecleaver", LeiHengSword.BuildAndRegister);
        Try("Book of Vengeance", BookOfVengeance.BuildAndRegister);
        Try("Golden Urn", GiftLoot.BuildUrn);
        Try("Ancient Effigy", GiftLoot.BuildEffigy);
        Try("Vestiges", Vestige.BuildAndRegister);
        Try("Chance & Choice", ChanceAndChoice.BuildAndRegister);
        Try("Great Magicked Beeper", Prescript.BuildAndRegister);
        Try("Caduceus", Caduceus.BuildAndRegister);
        Try("Laevateinn", Laevateinn.BuildAndRegister);
        Try("Have You Become Strong?", SurgeryStall.BuildAndRegister);
        // These are the only hooks attached after the items are built. All other hook classes are
        // patched before any item is built.
        Patch(harmony, typeof(SurgeryStall.Patches), "Have You Become Strong?");
    }

    /// <summary>A hook that couldn't attach costs that item its effects, not the others.</summary>
    static void Patch(Harmony harmony, Type hooks, string what)
    {
        // PatchAll with a type attaches only the patches declared on that class. If it throws, the
        // error is logged with just the exception message and Awake carries on.
        try { harmony.PatchAll(hooks); }
        catch (Exception e)
        { Log.LogError($"{what}: some of its hooks couldn't attach to the game (an update may have changed it): {e.Message}"); }
    }

    /// <summary>
    /// Runs one item's build step and catches any exception from it. It logs the whole exception,
    /// stack trace included, unlike Patch, which logs only the message.
    /// </summary>
    static void Try(string what, Action build)
    {
        try { build(); }
        catch (Exception e) { Log.LogError($"Could not add {what}: {e}"); }
    }
}
