// Stand-in for BepInEx's loader state (BepInEx.Bootstrap), which this machine lacks: the loaded plug-ins,
// filled by the host.
using System.Collections.Generic;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    /// <summary>The loaded plug-ins by GUID.</summary>
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
}

public class PluginInfo
{
}
