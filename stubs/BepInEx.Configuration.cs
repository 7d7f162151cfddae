// Stand-in for BepInEx's settings (BepInEx.Configuration), which this machine lacks: a plain .cfg file of
// "[Section]" headers and "Key = Value" lines, "#" starting a comment. A setting missing from the file is
// written to it with its description and default, so that a user can edit it before the next start.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration;

public class ConfigFile
{
    private readonly string _path;
    // Every setting the file holds or a Bind asked for, in file order, with its value as text.
    private readonly List<(string Section, string Key)> _order = new List<(string, string)>();
    private readonly Dictionary<(string, string), string> _values = new Dictionary<(string, string), string>();
    private readonly Dictionary<(string, string), string> _descriptions = new Dictionary<(string, string), string>();

    public ConfigFile(string path)
    {
        _path = path;
        if (!File.Exists(path)) return;
        string section = "";
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            if (line[0] == '[' && line[^1] == ']') { section = line[1..^1].Trim(); continue; }
            int eq = line.IndexOf('=');
            if (eq > 0) Set((section, line[..eq].Trim()), line[(eq + 1)..].Trim());
        }
    }

    /// <summary>The setting's value from the file, or its default where the file lacks it or cannot read it.</summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        var id = (section, key);
        var entry = new ConfigEntry<T> { Value = defaultValue };
        _descriptions[id] = $"{description}\n# Default value: {Text(defaultValue)}";
        if (!_values.TryGetValue(id, out var text))
        {
            Set(id, Text(defaultValue));
            Save();
        }
        else
        {
            try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (FormatException) { }
        }
        return entry;
    }

    private void Set((string, string) id, string value)
    {
        if (!_values.ContainsKey(id)) _order.Add(id);
        _values[id] = value;
    }

    private static string Text(object value) => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";

    private void Save()
    {
        var sb = new StringBuilder();
        var sections = new List<string>();
        foreach (var (section, _) in _order)
            if (!sections.Contains(section)) sections.Add(section);
        foreach (var section in sections)
        {
            sb.Append('[').Append(section).Append("]\n\n");
            foreach (var id in _order)
            {
                if (id.Section != section) continue;
                if (_descriptions.TryGetValue(id, out var description)) sb.Append("## ").Append(description).Append('\n');
                sb.Append(id.Key).Append(" = ").Append(_values[id]).Append("\n\n");
            }
        }
        File.WriteAllText(_path, sb.ToString());
    }
}

public class ConfigEntry<T>
{
    public T Value { get; set; }
}
