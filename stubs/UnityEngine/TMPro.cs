// Stand-in for TextMesh Pro's UI text (TMP_Text, TextMeshProUGUI, TMP_SubMeshUI): text and layout settings kept, nothing is rendered (not TextMesh Pro's code).
namespace TMPro;

using UnityEngine.UI;

public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

// Concrete here (abstract in TextMesh Pro) so the game's stand-ins may add it directly.
public class TMP_Text : MaskableGraphic
{
    public string text = "";
    public float fontSize = 36f;
    public bool enableAutoSizing;
    public bool richText = true;
    public TextOverflowModes overflowMode = TextOverflowModes.Overflow;
    public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;

    // The older TextMesh Pro switch, kept in step with textWrappingMode.
    public bool enableWordWrapping
    {
        get => textWrappingMode is TextWrappingModes.Normal or TextWrappingModes.PreserveWhitespace;
        set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
    }
}

public class TextMeshProUGUI : TMP_Text { }

public class TMP_SubMeshUI : MaskableGraphic { }
