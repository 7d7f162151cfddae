// Stand-in for the BepInEx loader (BepInEx), which this machine lacks: the plug-in attribute, the base class
// that the loader fills from it, and the config folder, which the host sets.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute
{
    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }

    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = Version;
    }
}

public static class Paths
{
    /// <summary>The folder that holds the plug-ins' settings, set by the host.</summary>
    public static string ConfigPath { get; set; } = "";
}

/// <summary>A plug-in: its log is named after it and its settings live in ConfigPath/GUID.cfg.</summary>
public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected ManualLogSource Logger { get; }
    public ConfigFile Config { get; }

    protected BaseUnityPlugin()
    {
        var info = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException($"{GetType().Name} has no BepInPlugin attribute");
        Logger = new ManualLogSource(info.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
    }
}
