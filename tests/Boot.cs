// Shared by every test: a fresh stand-in world with the plug-in loaded as the host example loads it.
using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Boot
{
    /// A fresh world and config folder; the plug-in loaded and one frame stepped. Returns the folder.
    internal static string Fresh(string configDir = null)
    {
        StandIn.Reset();
        // The plug-in's statics outlive the stand-in's reset (a new game would start them afresh):
        // the preset table found in the last world, and a Tell line or trance timed on its clock.
        typeof(LimbusCompanyItems.Loot).GetField("presets", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        typeof(LimbusCompanyItems.Tell).GetField("showing", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        LimbusCompanyItems.Entranced.Release();
        configDir ??= Directory.CreateTempSubdirectory("limbus-cfg").FullName;
        Example.Program.Load(configDir);
        StandIn.Frame();
        return configDir;
    }
}
