using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace QUALEREX;

/// <summary>
/// The remembered volumes, as a tiny plain text file in BepInEx/config ("DradeRen_volumes.txt"): one line per
/// player, "player id|percent|last seen name". Loaded once at startup, flushed when the game quits and a moment after
/// the last change. Every problem with the file - missing, unreadable, half written, a line that does not parse - is
/// skipped on its own.
/// </summary>
internal static class Volumes
{
    internal const string FILE_NAME = "DradeRen_volumes.txt";
    private const float SAVE_DELAY = 1f;

    // player id -> volume. Starts from the disk, the menu's slider writes here, Flush() writes it back out.
    private static Dictionary<string, VolumeEntry> _saved = new Dictionary<string, VolumeEntry>();
    // what changed since the last save, for the log line: player id -> name. Cleared after each save.
    private static readonly Dictionary<string, string> _changed = new Dictionary<string, string>();
    private static string? _path;
    private static bool _dirty;
    private static bool _saveErrorShown;
    private static float _dirtyAt;

    internal static void Load()
    {
        try
        {
            _path = Path.Combine(Paths.ConfigPath, FILE_NAME);
            // A missing file leaves the table empty, but the path is already set, so the first
            // save creates the file.
            if (!File.Exists(_path)) return;
            _saved = VolumeFile.Parse(File.ReadAllText(_path, Encoding.UTF8), out int skipped);
            if (skipped > 0) Plugin.Log.LogWarning($"[QUALEREX] {FILE_NAME}: {skipped} line(s) not readable - ignored");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[QUALEREX] could not read {FILE_NAME}: {e.Message}");
        }
    }

    /// <summary>Puts the remembered volumes into the audio menu's own table. Returns how many were written.</summary>
    internal static int Apply()
    {
        // Every remembered entry overwrites the game's value for that id. The return value counts
        // all remembered entries, not only players who are present. Example: 150% is written as
        // level 0.75.
        var levels = AudioLevels.PlayerAudioLevels;
        if (levels == null) return 0;
        foreach (var kv in _saved)
            levels[kv.Key] = VolumeFile.ToLevel(kv.Value.Percent);
        return _saved.Count;
    }

    /// <summary>Called every time the game sets one player's volume.</summary>
    internal static void Changed(string id, float level)
    {
        if (string.IsNullOrEmpty(id)) return;
        int percent = VolumeFile.ToPercent(level);
        string? name;
        // Setting 100% forgets the player. If they were not remembered, nothing changes and no
        // save is scheduled.
        if (percent == VolumeFile.DEFAULT_PERCENT)
        {
            if (!_saved.TryGetValue(id, out var old)) return;
            name = old.Name ?? "";
            _saved.Remove(id);
        }
        else
        {
            // The same percent again schedules no save.
            if (_saved.TryGetValue(id, out var old) && old.Percent == percent) return;
            if (!_saved.TryGetValue(id, out var entry))
            {
                entry = new VolumeEntry();
                _saved[id] = entry;
            }
            entry.Percent = percent;
            string seen = NameOf(id);
            // An id not in the lobby keeps its last known name. A new entry for someone absent
            // gets "".
            if (seen.Length > 0 || entry.Name == null) entry.Name = seen;
            name = entry.Name;
        }
        _changed[id] = name;
        _dirty = true;
        // Each change pushes the save time back, so the file is written SAVE_DELAY after the last
        // change in a burst.
        _dirtyAt = Time.unscaledTime;
    }

    /// <summary>The player's name as this lobby shows it, or "" if they are not here right now.</summary>
    private static string NameOf(string id)
    {
        try
        {
            // Any failure while reading the lobby gives "", the same as the player being absent.
            var players = Photon.Pun.PhotonNetwork.PlayerList;
            if (players != null)
                foreach (var p in players)
                    if (p != null && p.UserId == id) return VolumeFile.CleanName(p.NickName);
        }
        catch { }
        return "";
    }

    internal static void Tick()
    {
        if (!_dirty) return;
        // Unscaled time keeps the delay running even when the game's time scale is 0.
        if (Time.unscaledTime - _dirtyAt < SAVE_DELAY) return;
        Flush();
    }

    internal static void Flush()
    {
        if (!_dirty) return;
        // Cleared before writing, so a failed write is not retried until the next change.
        _dirty = false;
        try
        {
            // Without a path (Load failed early), nothing is written and the table stays only in
            // memory.
            if (string.IsNullOrEmpty(_path)) return;
            string tmp = _path + ".tmp";
            // The full text goes to a temp file first. The real file is only overwritten by the
            // copy, so a write that dies half way leaves the old file as it was.
            File.WriteAllText(tmp, VolumeFile.Format(_saved), new UTF8Encoding(false)); // no byte order mark
            File.Copy(tmp, _path, true);
            File.Delete(tmp);
            var changed = new StringBuilder();
            foreach (var kv in _changed)
            {
                if (changed.Length > 0) changed.Append(", ");
                changed.Append(string.IsNullOrEmpty(kv.Value) ? "(unknown name)" : kv.Value);
                if (_saved.TryGetValue(kv.Key, out var v)) changed.Append(' ').Append(v.Percent).Append('%');
                else changed.Append(" back to 100% (forgotten)");
            }
            Plugin.Log.LogInfo($"[QUALEREX] voice volume saved: {changed} | {_saved.Count} player(s) remembered");
        }
        catch (Exception e)
        {
            // Only the first write error of the session is logged.
            if (!_saveErrorShown)
            {
                _saveErrorShown = true;
                Plugin.Log.LogWarning($"[QUALEREX] could not write {FILE_NAME}: {e.Message}");
            }
        }
        // Cleared even after a failed write, so the next log line lists only later changes.
        _changed.Clear();
    }
}

/// <summary>One remembered player.</summary>
internal sealed class VolumeEntry
{
    public int Percent;
    public string? Name;
}

/// <summary>
/// The file's rules, without a line that does not parse destroying the whole file:
/// "#" lines and lines we do not understand are overwritten on the next save but otherwise just skipped, KEEPING every
/// correct line. 100% is the game's own default, so those lines are never written and "set back to 100%" forgets the
/// player. Pure - no unity, no file system - and deterministic.
/// </summary>
internal static class VolumeFile
{
    internal const int DEFAULT_PERCENT = 100;
    /// <summary>
    /// 200 is level 1.0, the top of the game's range.
    /// </summary>
    internal const int MAX_PERCENT = 200;   // twice the default volume
    internal const int MAX_NAME = 40;
    internal const string HEADER1 = "# DradeRen - the voice volume you set for other players. One line per player: id|percent|last seen name";
    internal const string HEADER2 = "# percent = what the slider shows (0-200, 100 = the game's default). Delete a line to forget that player. Edit only while the game is closed.";

    /// <summary>What the slider shows for a game level (0..1). 100 = the game's default volume.</summary>
    internal static int ToPercent(float level)
    {
        // NaN maps to the default, which means "forget this player" in Changed.
        if (float.IsNaN(level)) return DEFAULT_PERCENT;
        if (level < 0f) level = 0f;
        if (level > 1f) level = 1f;
        // Example: level 0.5 gives 100, 0.755 gives 151, and 1.3 is clamped to 200.
        return (int)Math.Round(level * (double)MAX_PERCENT);
    }

    /// <summary>What a slider percent means as the game's own level (0..1 maps to 0..200%).</summary>
    internal static float ToLevel(int percent)
    {
        if (percent < 0) percent = 0;
        if (percent > MAX_PERCENT) percent = MAX_PERCENT;
        // Example: 150 gives 0.75, and 250 is clamped to 200, giving 1.0.
        return percent / (float)MAX_PERCENT;
    }

    /// <summary>A player name for the file: tags like "&lt;color=...&gt;" removed, "|" turned into "/", tabs and line breaks (the file's structure) turned into spaces, trimmed, capped at MAX_NAME characters.</summary>
    internal static string CleanName(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return "";
        var sb = new StringBuilder(raw.Length);
        bool hiding = false;
        for (int i = 0; i < raw.Length; i++)
        {
            char c = raw[i];
            if (hiding)
            {
                if (c == '>') hiding = false;
                continue;
            }
            // Example: "<b>Al|ex</b>" becomes "Al/ex", while "a<b" keeps its '<'.
            if (c == '<' && raw.IndexOf('>', i) > i)
            {
                hiding = true; // a lone '<' with no '>' after it is a real character, nothing to strip
                continue;
            }
            if (c == '|') c = '/';
            else if (c == '\r' || c == '\n' || c == '\t') c = ' ';
            sb.Append(c);
        }
        var name = sb.ToString().Trim();
        // Trimmed again because the cut at MAX_NAME can leave a trailing space.
        return name.Length > MAX_NAME ? name.Substring(0, MAX_NAME).Trim() : name;
    }

    /// <summary>Reads the file text. Never throws and skips what it cannot understand - "skipped" counts those lines.</summary>
    internal static Dictionary<string, VolumeEntry> Parse(string? text, out int skipped)
    {
        skipped = 0;
        var result = new Dictionary<string, VolumeEntry>();
        if (string.IsNullOrEmpty(text)) return result;
        // Split on '\n' only. The Trim below removes the '\r', so both CRLF and LF files read the
        // same.
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.Trim().TrimStart('\uFEFF'); // a byte order mark at the file start must not break the first line
            if (line.Length == 0 || line[0] == '#') continue;
            // At most three parts, so any further '|' stays in the name, and CleanName turns it
            // into '/'.
            var parts = line.Split(new[] { '|' }, 3);
            if (parts.Length < 2) { skipped++; continue; }
            var id = parts[0].Trim();
            // A missing id or a non-integer percent such as "150.5" counts as skipped.
            if (id.Length == 0 || !int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int percent)) { skipped++; continue; }
            // Out-of-range percents are clamped, not skipped: 250 becomes 200 and -5 becomes 0.
            if (percent < 0) percent = 0;
            if (percent > MAX_PERCENT) percent = MAX_PERCENT;
            if (percent == DEFAULT_PERCENT) continue; // the game's default writes nothing
            // A later line with the same id replaces an earlier one.
            result[id] = new VolumeEntry { Percent = percent, Name = parts.Length > 2 ? CleanName(parts[2]) : "" };
        }
        return result;
    }

    /// <summary>Writes the file's text: both header lines, then one line per remembered player, in a stable order (name, then id) so the same settings always give the same file. 100% entries are skipped and names re-cleaned.</summary>
    internal static string Format(Dictionary<string, VolumeEntry> entries)
    {
        var sorted = new List<KeyValuePair<string, VolumeEntry>>(entries);
        // Names compare case-insensitively, and equal names fall back to the id. Without that,
        // ties would follow dictionary order and the file could differ between saves.
        sorted.Sort((a, b) =>
        {
            int byName = string.Compare(a.Value.Name ?? "", b.Value.Name ?? "", StringComparison.OrdinalIgnoreCase);
            return byName != 0 ? byName : string.CompareOrdinal(a.Key, b.Key);
        });
        var sb = new StringBuilder();
        sb.Append(HEADER1).Append("\r\n").Append(HEADER2).Append("\r\n");
        for (int i = 0; i < sorted.Count; i++)
        {
            var entry = sorted[i].Value;
            if (entry == null || entry.Percent == DEFAULT_PERCENT) continue;
            // The name is cleaned again so a '|' or a line break can never split a line. Lines end
            // in CRLF, which Parse accepts.
            sb.Append(sorted[i].Key).Append('|').Append(entry.Percent.ToString(CultureInfo.InvariantCulture)).Append('|').Append(CleanName(entry.Name)).Append("\r\n");
        }
        return sb.ToString();
    }
}
