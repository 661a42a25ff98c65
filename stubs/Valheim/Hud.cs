// Stand-in for Valheim's screens and camera as far as the mod asks about them: Hud, MessageHud, Menu, TextInput,
// Minimap, GameCamera, FejdStartup (the main menu). They hold state; they draw nothing (not the game's code).
using TMPro;
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    // Stubs-only: the player hid the HUD.
    public bool m_userHidden;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsUserHidden() => instance && instance.m_userHidden;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public TMP_Text m_messageCenterText;
    // Stubs-only: the last message shown, by type.
    public string m_lastCenter = "";
    public string m_lastTopLeft = "";

    private void Awake()
    {
        instance = this;
        // The centre text on a screen canvas of its own, as the game's hud has it.
        if (m_messageCenterText) return;
        var canvas = new GameObject("MessageHud", typeof(RectTransform), typeof(Canvas));
        canvas.transform.SetParent(transform, false);
        canvas.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        ((RectTransform)canvas.transform).sizeDelta = new Vector2(1920f, 1080f);
        var center = new GameObject("TopCenter", typeof(RectTransform));
        center.transform.SetParent(canvas.transform, false);
        m_messageCenterText = center.AddComponent<TextMeshProUGUI>();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance.Localize(text);
        if (amount > 0) text += " x" + amount;
        if (type == MessageType.Center)
        {
            m_lastCenter = text;
            if (m_messageCenterText) m_messageCenterText.text = text;
        }
        else m_lastTopLeft = text;
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    // Stubs-only: the in-game menu is open.
    public static bool m_visible;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => m_visible;
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public static bool m_visible;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => m_visible;
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public static bool m_inTextInput;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool InTextInput() => m_inTextInput;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    // Stubs-only: the free-fly camera is on.
    public bool m_freeFly;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool InFreeFly() => instance && instance.m_freeFly;
}

public class FejdStartup : MonoBehaviour
{
    private static FejdStartup m_instance;
    public static FejdStartup instance => m_instance;

    private void Awake() => m_instance = this;
    private void OnDestroy() { if (m_instance == this) m_instance = null; }
}
