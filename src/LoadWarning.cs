using System;
using System.Linq;
using UnityEngine;

namespace Calsato.Storehouse;

/// <summary>Main-menu line: how many pieces are ready, or a red warning when some failed to register, since a
///   dead prefab in a save is permanent.</summary>
internal sealed class LoadWarning : MonoBehaviour
{
    private GUIStyle style, okStyle;
    private int pieces, total;
    public void Set(int added, int all) { pieces = added; total = all; }

    private void OnGUI()
    {
        // Drawn only while the main menu exists.
        if (!FejdStartup.instance) return;
        if (Plugin.Failures.Count == 0 && pieces == total)
        {
            // A setting that is not yet bound (null) still shows the line. Only an explicit false
            // hides it.
            if (Settings.ShowLoadedLine?.Value == false) return;
            // Scales with screen height, at least 18. At 1080 pixels high it is 25.
            int fs = Mathf.Max(18, Screen.height / 42);
            okStyle ??= new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperLeft, fontStyle = FontStyle.Bold };
            okStyle.fontSize = fs;
            Rect area = new(fs * 1.2f, fs * 1.0f, Screen.width * 0.5f, fs * 2f);
            string text = "Storehouse " + Plugin.Version + " loaded: " + pieces + " pieces ready";
            // The label has no text shadow: draw a black copy slightly offset under the yellow line.
            okStyle.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
            GUI.Label(new Rect(area.x + fs * 0.08f, area.y + fs * 0.08f, area.width, area.height), text, okStyle);
            okStyle.normal.textColor = new Color(0.98f, 0.82f, 0.45f, 1f);
            GUI.Label(area, text, okStyle);
            return;
        }
        // Created lazily because GUI.skin is only readable inside OnGUI.
        style ??= new GUIStyle(GUI.skin.box) { fontSize = 18, wordWrap = true, alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } };
        // backgroundColor is shared GUI state and is restored below so later GUI drawing is not
        // tinted red.
        Color prev = GUI.backgroundColor;
        GUI.backgroundColor = new Color(0.85f, 0.05f, 0.05f, 1f);
        // At most four failures are named. Six give four and "and 2 more". With no failures but a
        // count mismatch, the counts are shown instead.
        string what = Plugin.Failures.Count == 0
            ? pieces + " of " + total + " pieces registered"
            : string.Join("; ", Plugin.Failures.Take(4)) + (Plugin.Failures.Count > 4 ? " and " + (Plugin.Failures.Count - 4) + " more" : "");
        GUI.Box(new Rect(Screen.width * 0.2f, 20f, Screen.width * 0.6f, 96f),
            "Storehouse " + Plugin.Version + " did not load fully: " + what + ". Don't load a world you care about; details in BepInEx/LogOutput.log.", style);
        GUI.backgroundColor = prev;
    }
}
