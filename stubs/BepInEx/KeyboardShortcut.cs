// Stand-in for BepInEx's KeyboardShortcut: a main key plus modifiers, read from UnityEngine.Input (not BepInEx's code).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration;

public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
{
    public static readonly KeyboardShortcut Empty = new();

    // Modifier keys that, held without being part of the shortcut, stop it from firing.
    private static readonly KeyCode[] Blockers = new[]
        {
            "LeftShift", "RightShift", "LeftControl", "RightControl", "LeftAlt", "RightAlt",
            "LeftCommand", "RightCommand", "LeftWindows", "RightWindows", "AltGr",
        }
        .Select(n => Enum.TryParse(n, out KeyCode k) ? k : KeyCode.None).Where(k => k != KeyCode.None).Distinct().ToArray();

    private readonly KeyCode[] allKeys;   // main key first, then the modifiers by key code; null = empty

    public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        : this(new[] { mainKey }.Concat(modifiers ?? Array.Empty<KeyCode>()).ToArray()) { }

    private KeyboardShortcut(KeyCode[] keys)
    {
        allKeys = keys.Length == 0 || keys[0] == KeyCode.None
            ? null
            : new[] { keys[0] }.Concat(keys.Skip(1).Where(k => k != keys[0] && k != KeyCode.None).Distinct().OrderBy(k => (int)k)).ToArray();
    }

    public KeyCode MainKey => allKeys == null ? KeyCode.None : allKeys[0];
    public IEnumerable<KeyCode> Modifiers => allKeys == null ? Enumerable.Empty<KeyCode>() : allKeys.Skip(1);

    // The main key went down this frame while exactly the shortcut's modifiers are held.
    public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();

    private bool ModifiersHeld()
    {
        var keys = allKeys;
        return keys.Skip(1).All(k => Input.GetKey(k)) && Blockers.Where(b => !keys.Contains(b)).All(b => !Input.GetKey(b));
    }

    // "K + LeftControl"; "None" when empty.
    public string Serialize() => allKeys == null ? "None" : string.Join(" + ", allKeys.Select(k => k.ToString()));

    public static KeyboardShortcut Deserialize(string str)
    {
        try
        {
            var keys = (str ?? "").Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s)).ToArray();
            return new KeyboardShortcut(keys);
        }
        catch (Exception e)
        {
            Logging.Logger.Write(Logging.LogLevel.Error, "BepInEx", $"Failed to read keybind from settings: {e.Message}");
            return Empty;
        }
    }

    public override string ToString() => MainKey == KeyCode.None ? "Not set" : Serialize();

    public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
    public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);
    public override int GetHashCode() => allKeys == null ? 0 : allKeys.Aggregate(17, (h, k) => h * 31 + (int)k);
    public static bool operator ==(KeyboardShortcut a, KeyboardShortcut b) => a.Equals(b);
    public static bool operator !=(KeyboardShortcut a, KeyboardShortcut b) => !a.Equals(b);
}
