// Stand-in for BepInEx's configuration: a settings file of sections and keys bound to typed entries
// that clamp, report changes and save themselves.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public class ConfigFile
{
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
    // Values read from the file whose keys are not bound (yet); kept so a save does not lose them.
    private readonly Dictionary<ConfigDefinition, string> _unbound = new Dictionary<ConfigDefinition, string>();

    public ConfigFile(string configPath, bool saveOnInit)
    {
        ConfigFilePath = configPath;
        if (File.Exists(configPath)) Read();
        if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        var definition = new ConfigDefinition(section, key);
        if (_entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
        var value = defaultValue;
        if (_unbound.Remove(definition, out var text)) value = (T)Parse(text, typeof(T), defaultValue);
        var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription ?? new ConfigDescription(""), value);
        _entries.Add(definition, entry);
        Save();
        return entry;
    }

    public void Save()
    {
        var text = new StringBuilder();
        var sections = _entries.Keys.Concat(_unbound.Keys).Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal);
        foreach (var section in sections)
        {
            text.AppendLine("[" + section + "]").AppendLine();
            foreach (var entry in _entries.Values.Where(e => e.Definition.Section == section).OrderBy(e => e.Definition.Key, StringComparer.Ordinal))
            {
                if (entry.Description.Description.Length > 0) text.AppendLine("## " + entry.Description.Description.Replace("\n", "\n## "));
                text.AppendLine("# Setting type: " + entry.SettingType.Name);
                text.AppendLine("# Default value: " + Format(entry.DefaultValue));
                if (entry.Description.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                text.AppendLine(entry.Definition.Key + " = " + Format(entry.BoxedValue)).AppendLine();
            }
            foreach (var pair in _unbound.Where(p => p.Key.Section == section))
            {
                text.AppendLine(pair.Key.Key + " = " + pair.Value).AppendLine();
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
        File.WriteAllText(ConfigFilePath, text.ToString());
    }

    private void Read()
    {
        var section = "";
        foreach (var raw in File.ReadAllLines(ConfigFilePath))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line.Substring(1, line.Length - 2).Trim();
                continue;
            }
            var split = line.IndexOf('=');
            if (split > 0) _unbound[new ConfigDefinition(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
        }
    }

    internal static string Format(object value) =>
        value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

    private static object Parse(string text, Type type, object fallback)
    {
        try
        {
            return type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
        catch (Exception exception) when (exception is FormatException || exception is OverflowException || exception is ArgumentException || exception is InvalidCastException)
        {
            return fallback;
        }
    }
}

public sealed record ConfigDefinition(string Section, string Key);

public class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        Description = description ?? "";
        AcceptableValues = acceptableValues;
        Tags = tags ?? new object[0];
    }

    public string Description { get; }

    public AcceptableValueBase AcceptableValues { get; }

    public object[] Tags { get; }
}

public abstract class AcceptableValueBase
{
    protected AcceptableValueBase(Type valueType)
    {
        ValueType = valueType;
    }

    public Type ValueType { get; }

    public abstract object Clamp(object value);

    public abstract bool IsValid(object value);

    public abstract string ToDescriptionString();
}

public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
    {
        ConfigFile = configFile;
        Definition = definition;
        SettingType = settingType;
        DefaultValue = defaultValue;
        Description = description;
    }

    public ConfigFile ConfigFile { get; }

    public ConfigDefinition Definition { get; }

    public Type SettingType { get; }

    public object DefaultValue { get; }

    public ConfigDescription Description { get; }

    public abstract object BoxedValue { get; set; }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _value;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description, T value)
        : base(configFile, definition, typeof(T), defaultValue, description)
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
            ConfigFile.Save();
        }
    }

    public override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }

    private T Clamp(T value) =>
        Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
}
