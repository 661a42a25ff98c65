// Stand-in for BepInEx.Configuration: the .cfg file (read, written, reloaded), its typed entries, descriptions and acceptable values (not BepInEx's code).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public class ConfigDefinition : IEquatable<ConfigDefinition>
{
    private static readonly char[] Invalid = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };

    public string Section { get; }
    public string Key { get; }

    public ConfigDefinition(string section, string key)
    {
        Check(section, nameof(section));
        Check(key, nameof(key));
        Section = section;
        Key = key;
    }

    // The same rules as BepInEx: no characters that would break the file, no outer spaces.
    private static void Check(string value, string name)
    {
        if (value == null) throw new ArgumentNullException(name);
        if (value != value.Trim()) throw new ArgumentException("Cannot use whitespace characters at start or end of section and key names", name);
        if (value.IndexOfAny(Invalid) >= 0) throw new ArgumentException(@"Cannot use any of the following characters in section and key names: = \n \t \ "" ' [ ]", name);
    }

    public bool Equals(ConfigDefinition other) => other != null && string.Equals(Section, other.Section) && string.Equals(Key, other.Key);
    public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
    public override int GetHashCode() => HashCode.Combine(Section, Key);
    public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
    public override string ToString() => Section + "." + Key;
}

public class ConfigDescription
{
    public static ConfigDescription Empty { get; } = new("");

    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
    public object[] Tags { get; }

    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        Description = description ?? throw new ArgumentNullException(nameof(description));
        AcceptableValues = acceptableValues;
        Tags = tags ?? Array.Empty<object>();
    }
}

public abstract class AcceptableValueBase
{
    public Type ValueType { get; }
    protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
    public abstract object Clamp(object value);
    public abstract bool IsValid(object value);
    public abstract string ToDescriptionString();
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public T MinValue { get; }
    public T MaxValue { get; }

    public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
    {
        if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
        if (minValue == null) throw new ArgumentNullException(nameof(minValue));
        if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException($"{nameof(minValue)} has to be lower than {nameof(maxValue)}");
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public override object Clamp(object value)
    {
        if (MinValue.CompareTo(value) > 0) return MinValue;
        if (MaxValue.CompareTo(value) < 0) return MaxValue;
        return value;
    }

    public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

    public override string ToDescriptionString() =>
        $"# Acceptable value range: From {TomlTypeConverter.ConvertToString(MinValue, typeof(T))} to {TomlTypeConverter.ConvertToString(MaxValue, typeof(T))}";
}

public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
{
    public virtual T[] AcceptableValues { get; }

    public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
    {
        if (acceptableValues == null) throw new ArgumentNullException(nameof(acceptableValues));
        if (acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
        AcceptableValues = acceptableValues;
    }

    // A value outside the list becomes the first listed value.
    public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
    public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
    public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => x.ToString()));
}

public sealed class SettingChangedEventArgs : EventArgs
{
    public ConfigEntryBase ChangedSetting { get; }
    public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
}

public abstract class ConfigEntryBase
{
    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }

    protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
    {
        ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
        Definition = definition ?? throw new ArgumentNullException(nameof(definition));
        SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
        Description = configDescription ?? ConfigDescription.Empty;
        if (Description.AcceptableValues != null && !SettingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
            throw new ArgumentException("configDescription.AcceptableValues is for a different type than the type of this setting");
        DefaultValue = defaultValue;
    }

    public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

    // A text that does not parse is ignored with a warning, as BepInEx does.
    public void SetSerializedValue(string value)
    {
        try
        {
            if (value == GetSerializedValue()) return;   // the same text: no change, even if the stored value is finer
            BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
        }
        catch (Exception e)
        {
            Logging.Logger.Write(Logging.LogLevel.Warning, "BepInEx",
                $"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
        }
    }

    protected T ClampValue<T>(T value) =>
        Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

    protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

    // The "## description", type, default and acceptable-values comment lines above "key = value".
    public void WriteDescription(TextWriter writer)
    {
        if (!string.IsNullOrEmpty(Description.Description))
            writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
        writer.WriteLine("# Setting type: " + SettingType.Name);
        writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
        if (Description.AcceptableValues != null)
            writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
        else if (SettingType.IsEnum)
        {
            writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
            if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                writer.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
        }
    }

    internal abstract void RaiseOwnChanged(object sender, SettingChangedEventArgs args);
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T typed;

    public event EventHandler SettingChanged;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
        : base(configFile, definition, typeof(T), defaultValue, configDescription)
    {
        typed = ClampValue(defaultValue);
    }

    public T Value
    {
        get => typed;
        set
        {
            value = ClampValue(value);
            if (Equals(typed, value)) return;
            typed = value;
            OnSettingChanged(this);
        }
    }

    public override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }

    internal override void RaiseOwnChanged(object sender, SettingChangedEventArgs args) => SettingChanged?.Invoke(sender, args);

    public override string ToString() => $"{Definition} = {GetSerializedValue()}";
}

public class ConfigFile
{
    private readonly object ioLock = new();
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
    // Values read from the file whose settings are not bound (yet); kept and written back.
    private readonly Dictionary<ConfigDefinition, string> orphans = new();
    private readonly BepInPlugin owner;
    private bool reloading;
    private bool changedWhileReloading;

    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;
    public event EventHandler<SettingChangedEventArgs> SettingChanged;
    public event EventHandler ConfigReloaded;

    public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
    {
        if (configPath == null) throw new ArgumentNullException(nameof(configPath));
        ConfigFilePath = Path.GetFullPath(configPath);
        owner = ownerMetadata;
        if (File.Exists(ConfigFilePath)) Reload();
        else if (saveOnInit) Save();
    }

    public int Count { get { lock (ioLock) return entries.Count; } }
    public bool ContainsKey(ConfigDefinition key) { lock (ioLock) return entries.ContainsKey(key); }
    public ConfigEntryBase this[ConfigDefinition key] { get { lock (ioLock) return entries[key]; } }
    public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];

    public bool TryGetEntry<T>(ConfigDefinition key, out ConfigEntry<T> entry)
    {
        lock (ioLock)
        {
            entry = entries.TryGetValue(key, out var e) ? e as ConfigEntry<T> : null;
            return entry != null;
        }
    }

    public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) => TryGetEntry(new ConfigDefinition(section, key), out entry);

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

    // A setting bound twice gives the same entry; a value already in the file is taken over.
    public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
    {
        if (!TomlTypeConverter.CanConvert(typeof(T)))
            throw new ArgumentException($"Type {typeof(T)} is not supported by the config system. Supported types: {string.Join(", ", TomlTypeConverter.GetSupportedTypes().Select(t => t.Name))}");
        lock (ioLock)
        {
            if (entries.TryGetValue(configDefinition, out var existing))
                return existing as ConfigEntry<T>
                    ?? throw new InvalidOperationException($"The setting {configDefinition} is already bound with type {existing.SettingType.Name}, not {typeof(T).Name}.");
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            entries[configDefinition] = entry;
            if (orphans.TryGetValue(configDefinition, out var text))
            {
                entry.SetSerializedValue(text);
                orphans.Remove(configDefinition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }
    }

    // Re-reads the file: bound entries take the file's values (raising SettingChanged where they change),
    // the rest is kept for later binds.
    public void Reload()
    {
        lock (ioLock)
        {
            orphans.Clear();
            reloading = true;
            changedWhileReloading = false;
            try
            {
                string section = string.Empty;
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    var line = raw.Trim();
                    if (line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    var split = line.Split(new[] { '=' }, 2);
                    if (split.Length != 2) continue;
                    ConfigDefinition definition;
                    try { definition = new ConfigDefinition(section, split[0].Trim()); }
                    catch (ArgumentException) { continue; }
                    var value = split[1].Trim();
                    if (entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                    else orphans[definition] = value;
                }
            }
            finally { reloading = false; }
            // Saved once at the end (rather than per change) so a value clamped on reading is written back.
            if (changedWhileReloading && SaveOnConfigSet) Save();
        }
        ConfigReloaded?.Invoke(this, EventArgs.Empty);
    }

    public void Save()
    {
        lock (ioLock)
        {
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var sb = new StringBuilder();
            using (var writer = new StringWriter(sb) { NewLine = "\n" })
            {
                if (owner != null)
                {
                    writer.WriteLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
                    writer.WriteLine($"## Plugin GUID: {owner.GUID}");
                    writer.WriteLine();
                }
                var all = entries.Select(e => (def: e.Key, entry: e.Value, value: e.Value.GetSerializedValue()))
                    .Concat(orphans.Select(o => (def: o.Key, entry: (ConfigEntryBase)null, value: o.Value)));
                foreach (var group in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    writer.WriteLine($"[{group.Key}]");
                    foreach (var (def, entry, value) in group)
                    {
                        writer.WriteLine();
                        entry?.WriteDescription(writer);
                        writer.WriteLine($"{def.Key} = {value}");
                    }
                    writer.WriteLine();
                }
            }
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }
    }

    // The entry's own SettingChanged first, then the file's; a throwing handler is logged and the rest still run.
    internal void OnSettingChanged(object sender, ConfigEntryBase changed)
    {
        if (reloading) changedWhileReloading = true;
        else if (SaveOnConfigSet) Save();
        var args = new SettingChangedEventArgs(changed);
        Safe(() => changed.RaiseOwnChanged(sender, args));
        var handlers = SettingChanged;
        if (handlers == null) return;
        foreach (EventHandler<SettingChangedEventArgs> h in handlers.GetInvocationList())
            Safe(() => h(sender, args));
    }

    private static void Safe(Action run)
    {
        try { run(); }
        catch (Exception e) { Logging.Logger.Write(Logging.LogLevel.Error, "BepInEx", e); }
    }

    // Stubs-only: writes one value into a .cfg file's text, as a user with a text editor would
    // (the line "key = value" under [section] is replaced, or added at the end of the section, or the section added).
    public static void EditFile(string path, string section, string key, string value)
    {
        var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
        int start = lines.FindIndex(l => l.Trim() == $"[{section}]");
        if (start < 0)
        {
            lines.Add("");
            lines.Add($"[{section}]");
            lines.Add("");
            lines.Add($"{key} = {value}");
        }
        else
        {
            int end = lines.FindIndex(start + 1, l => l.Trim().StartsWith("[") && l.Trim().EndsWith("]"));
            if (end < 0) end = lines.Count;
            int at = lines.FindIndex(start + 1, end - start - 1, l =>
                !l.TrimStart().StartsWith("#") && l.Contains('=') && l.Split('=', 2)[0].Trim() == key);
            if (at >= 0) lines[at] = $"{key} = {value}";
            else
            {
                while (end > start + 1 && lines[end - 1].Trim().Length == 0) end--;
                lines.Insert(end, $"{key} = {value}");
            }
        }
        File.WriteAllText(path, string.Join("\n", lines) + "\n");
    }
}

// Text forms of the setting types: bool, numbers, string (escaped), enums, Color as RRGGBBAA, KeyboardShortcut.
public static class TomlTypeConverter
{
    private static readonly Type[] Numbers =
        { typeof(int), typeof(float), typeof(double), typeof(long), typeof(short), typeof(byte), typeof(sbyte), typeof(ushort), typeof(uint), typeof(ulong), typeof(decimal) };

    public static IEnumerable<Type> GetSupportedTypes() =>
        Numbers.Concat(new[] { typeof(bool), typeof(string), typeof(Enum), typeof(UnityEngine.Color), typeof(KeyboardShortcut) });

    public static bool CanConvert(Type type) =>
        type.IsEnum || type == typeof(bool) || type == typeof(string) || Numbers.Contains(type)
        || type == typeof(UnityEngine.Color) || type == typeof(KeyboardShortcut);

    public static string ConvertToString(object value, Type valueType)
    {
        if (valueType == typeof(string)) return Escape((string)value);
        if (valueType == typeof(bool)) return ((bool)value).ToString().ToLowerInvariant();
        if (valueType.IsEnum) return value.ToString();
        if (valueType == typeof(UnityEngine.Color)) return ColorToHex((UnityEngine.Color)value);
        if (valueType == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
        if (Numbers.Contains(valueType)) return ((IFormattable)value).ToString(null, NumberFormatInfo.InvariantInfo);
        throw new InvalidOperationException($"Cannot convert from type {valueType}");
    }

    public static object ConvertToValue(string value, Type valueType)
    {
        if (valueType == typeof(string)) return Unescape(value);
        if (valueType == typeof(bool)) return bool.Parse(value);
        if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
        if (valueType == typeof(UnityEngine.Color)) return HexToColor(value);
        if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
        if (Numbers.Contains(valueType)) return Convert.ChangeType(value, valueType, NumberFormatInfo.InvariantInfo);
        throw new InvalidOperationException($"Cannot convert to type {valueType}");
    }

    public static T ConvertToValue<T>(string value) => (T)ConvertToValue(value, typeof(T));
    public static string ConvertToString<T>(T value) => ConvertToString(value, typeof(T));

    private static string ColorToHex(UnityEngine.Color c)
    {
        static int B(float f) => (int)Math.Round(Math.Clamp(f, 0f, 1f) * 255f);
        return $"{B(c.r):X2}{B(c.g):X2}{B(c.b):X2}{B(c.a):X2}";
    }

    private static UnityEngine.Color HexToColor(string s)
    {
        var hex = s.Trim().Trim('#');
        // This stub accepts only 6 or 8 hex digits, with or without a leading '#'. BepInEx puts
        // '#' in front of the text and passes it to Unity's ColorUtility.TryParseHtmlString, which
        // also accepts the short #RGB and #RGBA forms. So a value such as "F00" is rejected here
        // but read as red by the game.
        if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _))
            throw new FormatException("Invalid color string, expected hex #RRGGBBAA");
        float C(int i) => int.Parse(hex.Substring(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255f;
        return new UnityEngine.Color(C(0), C(2), C(4), hex.Length == 8 ? C(6) : 1f);
    }

    private static string Escape(string s)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        var sb = new StringBuilder(s.Length + 2);
        foreach (var c in s)
            sb.Append(c switch
            {
                '\0' => @"\0", '\a' => @"\a", '\b' => @"\b", '\t' => @"\t", '\n' => @"\n", '\v' => @"\v", '\f' => @"\f", '\r' => @"\r",
                '\'' => @"\'", '\\' => @"\\", '"' => "\\\"",
                _ => c.ToString(),
            });
        return sb.ToString();
    }

    private static string Unescape(string s)
    {
        if (string.IsNullOrEmpty(s) || s.IndexOf('\\') < 0) return s ?? string.Empty;
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] != '\\' || i == s.Length - 1) { sb.Append(s[i]); continue; }
            char n = s[++i];
            sb.Append(n switch
            {
                '0' => '\0', 'a' => '\a', 'b' => '\b', 't' => '\t', 'n' => '\n', 'v' => '\v', 'f' => '\f', 'r' => '\r',
                _ => n,   // \' \\ \" and anything else: the character itself
            });
        }
        return sb.ToString();
    }
}
