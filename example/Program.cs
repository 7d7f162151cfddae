// The example: does the host's part - BepInEx loading the plug-in, the game around it - and plays the game's
// side from commands typed on standard input, one a line.
using System.Globalization;
using BepInEx.Bootstrap;
using Example;
using UnityEngine;

// Sets up the game around the plug-in, starts it against the config folder, then reads commands
// from standard input until end of input or "quit" and turns each into a game action or a
// printout. The audio-levels event is hooked before the plug-in starts, so every refresh the
// plug-in triggers is printed. With --profile-cards an extra entry is registered in
// Chainloader.PluginInfos before start, so the plug-in finds that plug-in loaded. At the end the
// plug-in's object receives the quit and destroy messages, as when the game closes. The invariant
// culture makes float.Parse read "0.5" the same on every machine.
CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
if (args.Length == 0 || args[0].StartsWith("--"))
{
    Console.Error.WriteLine("usage: dotnet run --project example -- CONFIG_DIR [--no-layout-group] [--profile-cards]");
    return 2;
}
var host = new Host(!args.Contains("--no-layout-group"));
GlobalEvents.OnCharacterAudioLevelsUpdated += () => Console.WriteLine("game: voice levels refreshed");
if (args.Contains("--profile-cards")) Chainloader.PluginInfos["com.atomic.profileviewer"] = new PluginInfo();
var plugin = host.StartPlugin(args[0]);

string? line;
while ((line = Console.ReadLine()) != null)
{
    var word = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (word.Length == 0) continue;
    if (word[0] == "quit") break;
    try
    {
        switch (word[0])
        {
            case "join": host.Join(int.Parse(word[1]), word[2], word[3], word.Length > 4 && word[4] == "master"); break;
            // The volume is typed as a percent, and the level is percent / 200: 100 gives 0.5 and
            // 150 gives 0.75.
            case "volume": AudioLevels.SetPlayerLevel(word[1], float.Parse(word[2]) / 200f); break;
            case "talk": host.Talk(int.Parse(word[1]), float.Parse(word[2])); break;
            case "quiet": host.Quiet(int.Parse(word[1])); break;
            case "wait": host.Wait(float.Parse(word[1])); break;
            case "reset": AudioLevels.ResetSliders(); break;
            case "show": Show(); break;
            default: Console.WriteLine($"unknown command '{word[0]}': join, volume, talk, quiet, wait, show, reset or quit"); break;
        }
    }
    catch (Exception e) when (e is FormatException or IndexOutOfRangeException or InvalidOperationException)
    {
        // Too few words surface as IndexOutOfRangeException, which is printed as a missing value.
        // Any other exception type is not caught here and ends the program.
        Console.WriteLine($"cannot read '{line}': {(e is IndexOutOfRangeException ? "a value is missing" : e.Message)}");
    }
}
// The game closes.
plugin.gameObject.SendMessage("OnApplicationQuit");
// Sent after OnApplicationQuit, in the order the game closes in.
plugin.gameObject.SendMessage("OnDestroy");
return 0;

void Show()
{
    // The spacing line is printed only when the host has a layout group.
    if (host.Group != null) Console.WriteLine($"menu: layout group spacing {host.Group.spacing:0.#}");
    foreach (var s in host.Menu.sliders)
        Console.WriteLine($"menu row '{s.playerName.text}': color {s.playerName.color}, y {((RectTransform)s.transform).anchoredPosition.y:0.#}");
    foreach (var n in host.Names.playerNameText)
        Console.WriteLine($"icon above {n.characterInteractable.character.gameObject.name}: color {n.audioImage.color}");
    foreach (var kv in AudioLevels.PlayerAudioLevels)
        Console.WriteLine($"volume table: {kv.Key} = {kv.Value:0.###}");
}
