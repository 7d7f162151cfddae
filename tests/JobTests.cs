/*
 * Runs the plug-in's jobs end to end against one shared plug-in started by a static constructor.
 * That constructor gives it a fresh temp config folder that already holds one good volumes line
 * and one bad one. Each test calls the host's join, talk, quiet and wait methods, so the patched
 * game code runs, then checks the files, the volume table or the colours. Because the plug-in and
 * the game state last the whole run, each test uses its own player numbers and ids.
 */
using Example;
using Photon.Pun;
using QUALEREX;
using UnityEngine;
using Xunit;

// Harmony's patches and the game's and plug-in's state are per process: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QUALEREX.Tests;

/// <summary>The plug-in, started once for the whole run as the example starts it, with a volumes file left by an earlier session.</summary>
internal static class Started
{
    /// <summary>
    /// A new folder each run keeps files from other runs out of the test.
    /// </summary>
    internal static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "qualerex-tests-" + Guid.NewGuid().ToString("N"));
    internal static readonly Host Game;

    static Started()
    {
        Directory.CreateDirectory(ConfigDir);
        // One line the plug-in should load (40 percent) and one it should skip.
        File.WriteAllText(Path.Combine(ConfigDir, Volumes.FILE_NAME), "old|40|Old Friend\nnot a line\n");
        Game = new Host(layoutGroup: true);
        Game.StartPlugin(ConfigDir);
    }

    internal static string VolumesFile() => File.ReadAllText(Path.Combine(ConfigDir, Volumes.FILE_NAME));
}

/// <summary>One test a job, driven through the stand-in game's own methods so that the patches run.</summary>
public class JobTests
{
    private readonly Host _game = Started.Game;

    [Fact]
    public void Start_writes_the_settings_and_puts_the_remembered_volumes_into_the_game()
    {
        var cfg = File.ReadAllText(Path.Combine(Started.ConfigDir, Plugin.GUID + ".cfg"));
        Assert.Contains("Spacing = 80", cfg);
        Assert.Contains("SpeakingColors = True", cfg);
        Assert.Contains("OverheadIconColors = True", cfg);
        // The 40 percent line becomes level 0.2, since level is percent / 200.
        Assert.Equal(0.2f, AudioLevels.PlayerAudioLevels["old"]);
    }

    [Fact]
    public void Remember_writes_the_set_volume_a_moment_later_and_100_percent_forgets_it()
    {
        _game.Join(10, "u10", "<b>Ann</b>", false);
        AudioLevels.SetPlayerLevel("u10", 0.75f);
        // The file is written only after a delay, so the test waits 1.1 seconds first. A level of
        // 0.75 is stored as 150 percent.
        _game.Wait(1.1f);
        // The name is stored without its tags, lines end in CRLF, and the entry loaded at start
        // survives the rewrite.
        Assert.Contains("u10|150|Ann\r\n", Started.VolumesFile());
        Assert.Contains("old|40|Old Friend\r\n", Started.VolumesFile());

        // A level of 0.5 is 100 percent, which is not stored, so the line for u10 disappears.
        AudioLevels.SetPlayerLevel("u10", 0.5f);
        _game.Wait(1.1f);
        Assert.DoesNotContain("u10|", Started.VolumesFile());
    }

    [Fact]
    public void Restore_puts_the_remembered_volumes_back_after_the_game_clears_them()
    {
        int refreshed = 0;
        Action refresh = () => refreshed++;
        AudioLevels.SetPlayerLevel("u11", 0.25f);
        GlobalEvents.OnCharacterAudioLevelsUpdated += refresh;
        try
        {
            // ResetSliders clears the table. The plug-in must put both remembered volumes back and
            // raise the refresh event exactly once.
            AudioLevels.ResetSliders();
        }
        finally
        {
            GlobalEvents.OnCharacterAudioLevelsUpdated -= refresh;
        }
        Assert.Equal(0.25f, AudioLevels.PlayerAudioLevels["u11"]);
        Assert.Equal(0.2f, AudioLevels.PlayerAudioLevels["old"]);
        Assert.Equal(1, refreshed);
    }

    [Fact]
    public void Row_spacing_sets_the_layout_group_or_moves_the_rows_80_apart()
    {
        _game.Join(40, "u40", "Row1", false);
        _game.Wait(0.3f);
        // With a layout group, the group's spacing is expected to read 30.
        Assert.Equal(30f, _game.Group!.spacing);

        // A second host without a group checks the other path: each row is placed 80 below the one
        // before, 0 then -80.
        var noGroup = new Host(layoutGroup: false);
        noGroup.Join(41, "u41", "Top", false);
        noGroup.Join(42, "u42", "Below", false);
        noGroup.Wait(0.3f);
        Assert.Equal(new[] { 0f, -80f }, noGroup.Menu.sliders.Select(s => ((RectTransform)s.transform).anchoredPosition.y));
    }

    [Fact]
    public void Menu_name_is_colored_by_loudness_while_talking_and_gets_its_own_text_and_color_back()
    {
        _game.Join(20, "u20", "<color=#FFB2F2>Dee</color>", true);
        var name = _game.Menu.sliders.Last().playerName;
        // The loudness bands: 0.5 gives green, 0.6 yellow and 0.9 red. While the player talks, the
        // name shows without its tags.
        foreach (var (loudness, color) in new[] { (0.5f, Color.green), (0.6f, Color.yellow), (0.9f, Color.red) })
        {
            _game.Talk(20, loudness);
            _game.Wait(0.2f);
            Assert.Equal(color, name.color);
            Assert.Equal("Dee", name.text);
        }

        // Once quiet, the name gets its tagged text back. This player joined as master, so its
        // colour returns to the row's playerColorGold.
        _game.Quiet(20);
        _game.Wait(0.2f);
        Assert.Equal("<color=#FFB2F2>Dee</color>", name.text);
        Assert.Equal(_game.Menu.sliders.Last().playerColorGold, name.color);
    }

    [Fact]
    public void Icon_above_the_head_is_colored_while_talking_and_back_to_its_first_color_when_quiet_or_muted()
    {
        _game.Join(30, "u30", "Eve", false);
        var icon = _game.Names.playerNameText.Last().audioImage;
        _game.Talk(30, 0.6f);
        _game.Wait(0.2f);
        Assert.Equal(Color.yellow, icon.color);

        _game.Quiet(30);
        _game.Wait(0.2f);
        Assert.Equal(Color.white, icon.color);

        _game.Talk(30, 0.6f);
        // With the muted sprite, the icon keeps its first colour even though the player is still
        // talking.
        icon.sprite = _game.Names.mutedAudioSprite;
        _game.Wait(0.2f);
        Assert.Equal(Color.white, icon.color);
    }
}
