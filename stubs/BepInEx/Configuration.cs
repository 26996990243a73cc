// Replacement of BepInEx's configuration (BepInEx cannot be had from a registry here): a ConfigFile reads and
// writes a plain .cfg file of [Section] headers, "## description" lines and "Key = value" lines. Binding a
// key returns the value saved in the file when there is one, else the default, and writes the file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string section, key, description;
        internal ConfigFile file;
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public T DefaultValue { get; internal set; }
        /// <summary>Setting a value saves the file, as a changed setting must survive a restart.</summary>
        public T Value { get => value; set { this.value = value; file.Save(); } }
        internal void Load(T v) => value = v;
        internal override string Text => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public class ConfigFile
    {
        readonly string path;
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            if (File.Exists(path)) Reload();
            if (saveOnInit) Save();
        }

        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var e = entries.OfType<ConfigEntry<T>>().FirstOrDefault(x => x.section == section && x.key == key);
            if (e != null) return e;
            e = new ConfigEntry<T> { section = section, key = key, description = description, file = this, DefaultValue = defaultValue };
            e.Load(saved.TryGetValue((section, key), out var text) ? Parse(text, defaultValue) : defaultValue);
            entries.Add(e);
            Save();
            return e;
        }

        static T Parse<T>(string text, T fallback)
        {
            try { return typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (FormatException) { return fallback; }
        }

        /// <summary>Writes every bound entry, and the saved lines that nothing has bound yet, grouped by section.</summary>
        public void Save()
        {
            var lines = entries.Select(e => (e.section, e.key, e.description, text: e.Text)).ToList();
            lines.AddRange(saved.Where(s => !entries.Any(e => e.section == s.Key.Item1 && e.key == s.Key.Item2)).Select(s => (s.Key.Item1, s.Key.Item2, (string)null, s.Value)));
            var sb = new StringBuilder();
            foreach (var group in lines.GroupBy(l => l.Item1))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var l in group)
                {
                    if (!string.IsNullOrEmpty(l.Item3)) sb.Append("## ").Append(l.Item3).Append('\n');
                    sb.Append(l.Item2).Append(" = ").Append(l.Item4).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, sb.ToString());
        }
    }
}
