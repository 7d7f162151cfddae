/*
 * Registers the plugin, binds its three settings, loads the remembered voice volumes, applies
 * every Harmony patch in the assembly and then checks that all four target methods got a postfix.
 * Unity's Update drives the delayed volume save, and quitting or destroying the plugin writes any
 * pending change at once.
 */
using HarmonyLib;
using BepInEx;
using System;
using System.Reflection;
using UnityEngine;

namespace QUALEREX;

[BepInPlugin(GUID, NAME, VERSION)]
public class Plugin : BaseUnityPlugin
{
    public const string GUID = "draderen.peak.qualerex";
    public const string NAME = "DradeRen";
    public const string VERSION = "1.3.0";

    internal static BepInEx.Logging.ManualLogSource Log = null!;
    internal static BepInEx.Configuration.ConfigEntry<float> Spacing = null!;
    internal static BepInEx.Configuration.ConfigEntry<bool> SpeakingColors = null!;
    internal static BepInEx.Configuration.ConfigEntry<bool> OverheadIconColors = null!;

    private void Awake()
    {
        Log = Logger;
        // A value of 0 or less turns the spacing off. For example, with 80 and a row 60 tall, the
        // layout group is given a spacing of 20.
        Spacing = Config.Bind("General", "Spacing", 80f,
            "Vertical distance between two player rows in the audio menu (UI units, 1080p reference). 0 = keep the game's own layout.");
        SpeakingColors = Config.Bind("General", "SpeakingColors", true,
            "Color a player's name in the audio menu while they talk: green = quiet, yellow = medium, red = loud. Off = game colors only.");
        OverheadIconColors = Config.Bind("General", "OverheadIconColors", true,
            "Color the small speaker icon next to a player's name above their head while they talk: green = quiet, yellow = medium, red = loud.");
        // Load runs before patching because it replaces the whole volume table, which would drop
        // any change the SetPlayerLevel postfix had already recorded.
        Volumes.Load();

        try
        {
            new Harmony(GUID).PatchAll(typeof(Plugin).Assembly);
        }
        catch (Exception e)
        {
            Log.LogError($"[QUALEREX] {NAME} {VERSION} failed to patch: {e.Message}");
        }

        try
        {
            bool spacing = HasPostfix(AccessTools.Method(typeof(AudioLevels), "Update"));
            bool colors = HasPostfix(AccessTools.Method(typeof(UIPlayerNames), "UpdateName"));
            bool remember = HasPostfix(AccessTools.Method(typeof(AudioLevels), "SetPlayerLevel"));
            bool restore = HasPostfix(AccessTools.Method(typeof(AudioLevels), "ResetSliders"));
            // Volumes are put back only when both the remember and restore hooks exist; otherwise
            // the log reports 0.
            int restored = remember && restore ? Volumes.Apply() : 0;
            string settings = $"(spacing {Spacing.Value:0.#}, speaking colors {(SpeakingColors.Value ? "on" : "off")}, overhead icon colors {(OverheadIconColors.Value ? "on" : "off")}, remembered voice volumes {restored})";
            if (spacing && colors && remember && restore)
                Log.LogInfo($"[QUALEREX] {NAME} {VERSION} loaded - 4 of 4 hooks ok {settings}");
            else
                Log.LogError($"[QUALEREX] {NAME} {VERSION}: hooks MISSING - AudioLevels.Update {(spacing ? "ok" : "MISSING")}, UIPlayerNames.UpdateName {(colors ? "ok" : "MISSING")}, AudioLevels.SetPlayerLevel {(remember ? "ok" : "MISSING")}, AudioLevels.ResetSliders {(restore ? "ok" : "MISSING")} {settings}");
        }
        catch (Exception e)
        {
            Log.LogError($"[QUALEREX] {NAME} {VERSION} start check failed: {e.Message}");
        }
    }

    private void Update()
    {
        // Each change resets the save timer, so the file is written one second after changes stop.
        Volumes.Tick();
    }

    private void OnApplicationQuit()
    {
        Volumes.Flush();
    }

    private void OnDestroy()
    {
        // After OnApplicationQuit, this second Flush does nothing because the dirty flag is
        // already cleared.
        Volumes.Flush();
    }

    /// <summary>
    /// Counts postfixes from any Harmony owner, not only this plugin's.
    /// </summary>
    private static bool HasPostfix(MethodInfo? target)
    {
        var info = target != null ? Harmony.GetPatchInfo(target) : null;
        return info != null && info.Postfixes.Count > 0;
    }
}
