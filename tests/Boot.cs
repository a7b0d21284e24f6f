// Shared by every test: a fresh stand-in world with the plug-in loaded as the host example loads it.
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Boot
{
    /// A fresh world and config folder; the plug-in loaded and one frame stepped. Returns the folder.
    internal static string Fresh(string configDir = null)
    {
        StandIn.Reset();
        configDir ??= Directory.CreateTempSubdirectory("limbus-cfg").FullName;
        Example.Program.Load(configDir);
        StandIn.Frame();
        return configDir;
    }
}
