// Stand-in for BepInEx's configuration: a settings file of sections and keys bound to typed entries
// that clamp and report changes. A value that cannot be read is logged and the entry keeps its default.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration;

public class ConfigFile
{
    private static readonly ManualLogSource Log = new ManualLogSource("Config");
    private readonly string _path;
    private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
    // Values read from the file, taken over by the keys as they are bound.
    private readonly Dictionary<(string Section, string Key), string> _read = new Dictionary<(string Section, string Key), string>();

    public ConfigFile(string configPath)
    {
        _path = configPath;
        if (File.Exists(configPath)) Read();
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    /// <summary>
    /// Binding the same section and key a second time adds another entry here, unlike BepInEx,
    /// which returns the entry already bound for that key.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
    {
        var value = defaultValue;
        if (_read.TryGetValue((section, key), out var text))
        {
            try
            {
                value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                Log.LogWarning($"Value \"{text}\" of [{section}] {key} could not be read; the default is kept.");
            }
        }
        var entry = new ConfigEntry<T>(this, section, key, configDescription, defaultValue, value);
        _entries.Add(entry);
        Save();
        return entry;
    }

    /// <summary>
    /// Only bound entries are written, so a key read from the file but never bound is lost at the
    /// next save, whereas BepInEx writes such orphaned values back.
    /// </summary>
    public void Save()
    {
        var text = new StringBuilder();
        foreach (var section in _entries.GroupBy(e => e.Section))
        {
            text.AppendLine("[" + section.Key + "]").AppendLine();
            foreach (var entry in section)
            {
                text.AppendLine("# " + entry.Description.Description);
                if (entry.Description.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                text.AppendLine("# Default value: " + Write(entry.DefaultValue));
                text.AppendLine(entry.Key + " = " + Write(entry.BoxedValue)).AppendLine();
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(_path));
        File.WriteAllText(_path, text.ToString());
    }

    private static string Write(object value) =>
        value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

    private void Read()
    {
        var section = "";
        foreach (var raw in File.ReadAllLines(_path))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            if (line.StartsWith('['))
            {
                section = line.Substring(1, line.Length - 2);
                continue;
            }
            var split = line.IndexOf('=');
            _read[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
        }
    }
}

public class ConfigDescription
{
    /// <summary>
    /// The tags are dropped in this stub, unlike BepInEx, which keeps them in Tags for tools such
    /// as a configuration manager to read.
    /// </summary>
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        Description = description;
        AcceptableValues = acceptableValues;
    }

    public string Description { get; }

    public AcceptableValueBase AcceptableValues { get; }
}

public abstract class AcceptableValueBase
{
    protected AcceptableValueBase(Type valueType)
    {
    }

    public abstract object Clamp(object value);

    public abstract bool IsValid(object value);

    public abstract string ToDescriptionString();
}

public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description, object defaultValue)
    {
        File = file;
        Section = section;
        Key = key;
        Description = description;
        DefaultValue = defaultValue;
    }

    internal ConfigFile File { get; }

    internal string Section { get; }

    internal string Key { get; }

    internal ConfigDescription Description { get; }

    internal object DefaultValue { get; }

    internal abstract object BoxedValue { get; }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _value;

    internal ConfigEntry(ConfigFile file, string section, string key, ConfigDescription description, T defaultValue, T value)
        : base(file, section, key, description, defaultValue)
    {
        _value = Clamp(value);
    }

    public event EventHandler SettingChanged;

    public T Value
    {
        get => _value;
        set
        {
            value = Clamp(value);
            if (EqualityComparer<T>.Default.Equals(_value, value)) return;
            _value = value;
            SettingChanged?.Invoke(this, EventArgs.Empty);
            File.Save();
        }
    }

    internal override object BoxedValue => _value;

    private T Clamp(T value) =>
        Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
}
