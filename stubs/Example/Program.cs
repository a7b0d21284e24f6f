// The host example: BepInEx's part of loading the plug-in, on the stand-in. It checks the plug-in's
// hard dependencies, points the config folder, adds Plugin to a GameObject (Awake runs), steps one
// frame and lists what was registered.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using LimbusCompanyItems;
using REPOLib.Modules;
using UnityEngine;

namespace Example;

public static class Program
{
    public static int Main(string[] args)
    {
        GameObject host;
        try { host = Load(args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config")); }
        catch (InvalidOperationException e) { Console.WriteLine(e.Message); return 1; }
        StandIn.Frame();
        foreach (var a in Items.RegisteredItems)
            Console.WriteLine($"Shop item {a.item.itemName}: price {a.item.value.valueMin:0}-{a.item.value.valueMax:0}");
        foreach (var p in NetworkPrefabs.Prefabs.Values)
            if (p.Prefab.GetComponent<ValuableObject>() is { } v && v)
                Console.WriteLine($"{p.Prefab.name}: value {v.valuePreset.valueMin:0}-{v.valuePreset.valueMax:0}, " +
                    (Valuables.RegisteredValuables.Contains(p.Prefab) ? "placed by levels" : "spawned only"));
        return 0;
    }

    /// Loads the plug-in as BepInEx does, with its config files in configDir. Throws
    /// InvalidOperationException when a hard dependency is not loaded.
    public static GameObject Load(string configDir)
    {
        var plugins = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
            .SelectMany(a => { try { return a.GetExportedTypes(); } catch (Exception) { return Type.EmptyTypes; } })
            .Select(t => t.GetCustomAttribute<BepInPlugin>()?.GUID).Where(g => g != null).ToHashSet();
        foreach (var d in typeof(Plugin).GetCustomAttributes<BepInDependency>())
            if (d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !plugins.Contains(d.DependencyGUID))
                throw new InvalidOperationException($"Could not load {Plugin.Name}: it needs {d.DependencyGUID}, which is not loaded.");
        Paths.ConfigPath = Path.GetFullPath(configDir);
        var host = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(host);
        host.AddComponent<Plugin>();
        return host;
    }
}
