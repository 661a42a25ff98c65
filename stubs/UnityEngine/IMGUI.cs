// Stand-in for UnityEngine's immediate GUI (GUI, GUIStyle, GUISkin, GUIContent, Screen): nothing is drawn, the texts of each OnGUI pass are recorded (not Unity's code).
using System.Collections.Generic;

namespace UnityEngine;

public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
public enum TextClipping { Overflow, Clip }

public class GUIStyleState
{
    public Color textColor = Color.black;
}

public class GUIStyle
{
    public string name = "";
    public GUIStyleState normal = new();
    public int fontSize;
    public FontStyle fontStyle;
    public TextAnchor alignment;
    public bool wordWrap;
    public bool richText = true;
    public TextClipping clipping;

    public GUIStyle() { }
    public GUIStyle(GUIStyle other)
    {
        if (other == null) return;
        name = other.name; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
        wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
        normal = new GUIStyleState { textColor = other.normal.textColor };
    }

    public static GUIStyle none => new() { name = "none" };
    public override string ToString() => $"GUIStyle '{name}'";
}

public class GUIContent
{
    public string text, tooltip;
    public GUIContent() { text = ""; }
    public GUIContent(string text) { this.text = text; }
    public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
    public static GUIContent none => new("");
}

public class GUISkin
{
    public GUIStyle label = new() { name = "label", normal = { textColor = new Color(0.9f, 0.9f, 0.9f, 1f) }, wordWrap = false };
    public GUIStyle box = new() { name = "box", normal = { textColor = new Color(0.8f, 0.8f, 0.8f, 1f) }, alignment = TextAnchor.UpperCenter, wordWrap = true };
    public GUIStyle button = new() { name = "button", normal = { textColor = new Color(0.9f, 0.9f, 0.9f, 1f) }, alignment = TextAnchor.MiddleCenter };
    public GUIStyle window = new() { name = "window" };
}

public static class GUI
{
    // One drawn text: what, where, in which style and colour (the style's text colour times GUI.color/contentColor).
    public readonly struct Drawn
    {
        public readonly string Kind, Text; public readonly Rect Rect; public readonly Color Color, Background;
        public Drawn(string kind, string text, Rect rect, Color color, Color background) { Kind = kind; Text = text; Rect = rect; Color = color; Background = background; }
        public override string ToString() => $"{Kind} {Rect}: {Text}";
    }

    static GUISkin defaultSkin;

    // Texts drawn in the current OnGUI pass, and those of the last finished pass.
    public static List<string> Texts { get; private set; } = new();
    public static List<string> LastTexts { get; private set; } = new();
    public static List<Drawn> Draws { get; private set; } = new();
    public static List<Drawn> LastDraws { get; private set; } = new();

    public static GUISkin skin
    {
        get => defaultSkin ??= new GUISkin();
        set => defaultSkin = value;
    }
    public static Color color = Color.white;
    public static Color backgroundColor = Color.white;
    public static Color contentColor = Color.white;
    public static bool enabled = true;
    public static int depth;

    // Called by the frame loop before the OnGUI pass: the finished pass becomes Last*, state resets.
    public static void BeginFrame()
    {
        LastTexts = Texts; Texts = new List<string>();
        LastDraws = Draws; Draws = new List<Drawn>();
        color = backgroundColor = contentColor = Color.white;
        enabled = true;
    }

    static void Record(string kind, Rect r, string text, GUIStyle style)
    {
        text ??= "";
        Texts.Add(text);
        Draws.Add(new Drawn(kind, text, r, (style?.normal.textColor ?? Color.white) * color * contentColor, backgroundColor * color));
    }

    /// <summary>
    /// Label and Box here work from any code and only record text, whereas Unity's GUI functions
    /// throw an ArgumentException when called outside OnGUI.
    /// </summary>
    public static void Label(Rect r, string text) => Record("Label", r, text, skin.label);
    public static void Label(Rect r, string text, GUIStyle style) => Record("Label", r, text, style);
    public static void Label(Rect r, GUIContent content) => Record("Label", r, content?.text, skin.label);
    public static void Label(Rect r, GUIContent content, GUIStyle style) => Record("Label", r, content?.text, style);
    public static void Box(Rect r, string text) => Record("Box", r, text, skin.box);
    public static void Box(Rect r, string text, GUIStyle style) => Record("Box", r, text, style);
    public static void Box(Rect r, GUIContent content, GUIStyle style) => Record("Box", r, content?.text, style);
}

public static class Screen
{
    // Settable here so the example can pick a resolution.
    public static int width { get; set; } = 1920;
    /// <summary>
    /// Both sizes can be assigned here, while Unity's Screen.width and Screen.height are read-only
    /// and change through Screen.SetResolution.
    /// </summary>
    public static int height { get; set; } = 1080;
}
