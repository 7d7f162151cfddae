/*
 * Checks the plug-in's pure rules with no game loop running: parsing, formatting and name cleaning
 * for the volumes file, percent and level conversion, and Mouths.Speaking. Speaking is tested on
 * characters built by the Talking helper.
 */
using UnityEngine;
using Xunit;

namespace QUALEREX.Tests;

/// <summary>The rules the jobs rest on: the volumes file and who counts as speaking.</summary>
public class RuleTests
{
    [Fact]
    public void Parse_keeps_every_good_line_skips_the_rest_and_clamps_percents()
    {
        // Per the asserts: a later line with the same id replaces the earlier one, and a fourth
        // field is joined onto the name with '/'. Percent 250 is clamped to 200 and -5 to 0. A
        // missing name becomes "". The lines for d, e, the empty id and "noparts" leave no entry.
        var text = "\uFEFF# comment\r\n\r\na|150|Al\r\nb|250|Bo\nc|-5\nd|100|Default\ne|15.5|Half\n|50|NoId\nnoparts\na|120|Al|2\n";
        var entries = VolumeFile.Parse(text, out int skipped);

        Assert.Equal(3, skipped);
        Assert.Equal(new[] { "a", "b", "c" }, entries.Keys.OrderBy(k => k));
        Assert.Equal((120, "Al/2"), (entries["a"].Percent, entries["a"].Name));
        Assert.Equal(200, entries["b"].Percent);
        Assert.Equal((0, ""), (entries["c"].Percent, entries["c"].Name));
    }

    [Fact]
    public void Format_orders_by_name_then_id_skips_100_percent_and_cleans_names()
    {
        var entries = new Dictionary<string, VolumeEntry>
        {
            ["z"] = new VolumeEntry { Percent = 10, Name = "bob" },
            ["y"] = new VolumeEntry { Percent = 20, Name = "Bob" },
            ["x"] = new VolumeEntry { Percent = 30, Name = "al\nice" },
            ["w"] = new VolumeEntry { Percent = 100, Name = "Default" },
        };
        // Lines end in CRLF and the text ends with one, so the last element after the split is
        // empty.
        var lines = VolumeFile.Format(entries).Split("\r\n");

        // Names sort without regard to case, "al ice" before "Bob". "Bob" and "bob" tie, so the
        // ids decide: y before z. The 100 percent entry w is left out, and the newline in a name
        // becomes a space.
        Assert.Equal(new[] { VolumeFile.HEADER1, VolumeFile.HEADER2, "x|30|al ice", "y|20|Bob", "z|10|bob", "" }, lines);
    }

    [Fact]
    public void CleanName_strips_tags_and_the_file_structure_and_caps_the_length()
    {
        // Tags are removed and '|' turns into '/', so no name can add a field.
        Assert.Equal("Al/ex", VolumeFile.CleanName("<b>Al|ex</b>"));
        // An unclosed "<b" stays. Tab and line breaks become spaces or are trimmed away.
        Assert.Equal("a<b c", VolumeFile.CleanName(" a<b\tc\r\n"));
        Assert.Equal("", VolumeFile.CleanName(null));
        // A longer name is cut so that only the 39 letters before " tail" remain.
        Assert.Equal(new string('n', 39), VolumeFile.CleanName(new string('n', 39) + " tail"));
    }

    [Fact]
    public void Percent_and_level_convert_with_clamping()
    {
        // Percent is level × 200, rounded and clamped to 0..200: 0.755 gives 151 and 1.3 gives
        // 200. NaN gives 100.
        Assert.Equal(new[] { 100, 151, 200, 0, 100 }, new[] { 0.5f, 0.755f, 1.3f, -1f, float.NaN }.Select(VolumeFile.ToPercent));
        // The reverse conversion divides by 200 and clamps to 0..1.
        Assert.Equal(new[] { 0.75f, 1f, 0f }, new[] { 150, 250, -5 }.Select(VolumeFile.ToLevel));
    }

    [Fact]
    public void A_dead_or_passed_out_body_or_a_ghost_mouth_is_not_speaking()
    {
        var dead = Talking(ghostOnBody: false);
        dead.data.dead = true;
        var passedOut = Talking(ghostOnBody: false);
        passedOut.data.passedOut = true;
        // Even with a mouth speaking, a dead or passed-out character does not count as speaking.
        Assert.False(Mouths.Speaking(dead, out _));
        Assert.False(Mouths.Speaking(passedOut, out _));

        // The body's own mouth is a ghost's, so the talking mouth among its children counts.
        var withGhost = Talking(ghostOnBody: true);
        Assert.True(Mouths.Speaking(withGhost, out var color));
        Assert.Equal(Color.green, color);
        // Index 1 is the child's mouth, because Unity lists the body's own component first.
        withGhost.GetComponentsInChildren<AnimatedMouth>(true)[1].isSpeaking = false;
        Assert.False(Mouths.Speaking(withGhost, out _));
    }

    /// <summary>A character whose child mouth is talking quietly, and whose body carries a ghost's talking mouth if asked.</summary>
    private static Character Talking(bool ghostOnBody)
    {
        var body = new GameObject("body");
        var character = body.AddComponent<Character>();
        character.data = new CharacterData();
        if (ghostOnBody)
        {
            var ghost = body.AddComponent<AnimatedMouth>();
            ghost.isGhost = true;
            ghost.isSpeaking = true;
            ghost.volume = 1f;
        }
        var child = new GameObject("mouth");
        // Parenting the object to the body lets GetComponentsInChildren find this mouth.
        child.transform.parent = body.transform;
        var mouth = child.AddComponent<AnimatedMouth>();
        mouth.isSpeaking = true;
        mouth.volume = 0.2f;
        return character;
    }
}
