// Stand-in for BepInEx.Configuration: a plug-in's `<GUID>.cfg`, read when the plug-in is made and
// written again, every entry with its section, description, type and default, when a bound entry
// was missing from it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration;

public class ConfigFile
{
    readonly string path, header;
    // (section, key) -> value as written, in file order; entries the plug-in no longer binds are kept.
    readonly Dictionary<(string, string), string> values = new(), notes = new();

    internal ConfigFile(string configPath, BepInPlugin owner)
    {
        path = configPath;
        header = $"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n";
        if (!File.Exists(path)) return;
        string section = "";
        foreach (var raw in File.ReadAllLines(path))
        {
            var l = raw.Trim();
            int eq = l.IndexOf('=');
            if (l.StartsWith("[") && l.EndsWith("]")) section = l.Substring(1, l.Length - 2).Trim();
            else if (eq > 0 && l[0] != '#') values[(section, l.Substring(0, eq).Trim())] = l.Substring(eq + 1).Trim();
        }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        T value = defaultValue;
        bool had = values.TryGetValue((section, key), out var s);
        if (had)
            try { value = (T)Convert.ChangeType(s, typeof(T), CultureInfo.InvariantCulture); }
            catch (Exception) { had = false; }
        values[(section, key)] = Text(value);
        notes[(section, key)] = $"## {description}\n# Setting type: {typeof(T).Name}\n# Default value: {Text(defaultValue)}\n";
        if (!had) Save();
        return new ConfigEntry<T>(value);
    }

    static string Text(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);

    void Save()
    {
        var w = new StringWriter { NewLine = "\n" };
        w.WriteLine(header);
        foreach (var g in values.GroupBy(kv => kv.Key.Item1))
        {
            w.WriteLine($"[{g.Key}]\n");
            foreach (var kv in g)
                w.WriteLine((notes.TryGetValue(kv.Key, out var n) ? n : "") + $"{kv.Key.Item2} = {kv.Value}\n");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        File.WriteAllText(path, w.ToString());
    }
}

public sealed class ConfigEntry<T>
{
    public T Value { get; }
    internal ConfigEntry(T value) { Value = value; }
}
