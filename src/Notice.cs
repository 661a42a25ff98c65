/*
 * Shows a centre-screen notice through a private copy of the game's centre text, built once on its
 * own overlay canvas and reused afterwards. Each Show matches the game text's canvas scale and
 * position, sets a wrap width, hides the game's centre text at once, then fades the copy out over
 * four seconds. When no copy can be made, it falls back to the player's built-in centre message.
 */
using TMPro;
using UnityEngine;

namespace Calsato.Storehouse
{
    internal static class Notice
    {
        /// <summary>
        /// Names both the canvas object (with "_canvas" added) and the text under it, so Make finds
        /// existing ones by name instead of making duplicates.
        /// </summary>
        const string Name = "storehouse_message";
        static TMP_Text text;

        public static void Show(string message)
        {
            var player = Player.m_localPlayer;
            if (!player || Hud.IsUserHidden()) return;
            var hud = MessageHud.instance;
            // The Unity null check also catches a destroyed copy, so Make is retried after a scene
            // change.
            if (!text && hud) text = Make(hud.m_messageCenterText);
            if (!text) { player.Message(MessageHud.MessageType.Center, message); return; }
            // Follow the game's own centre text: its canvas scale and its place on screen.
            var game = hud ? hud.m_messageCenterText : null;
            if (game && game.canvas && text.canvas)
            {
                text.canvas.scaleFactor = game.canvas.rootCanvas.scaleFactor;
                text.rectTransform.position = game.rectTransform.position;
            }
            // Wrap at a third of the root canvas's width, or of the screen where there is none.
            var root = text.canvas
                ? text.canvas.rootCanvas.transform as RectTransform : null;
            // For example, a root canvas 1920 wide gives a 640-wide text box.
            text.rectTransform.SetSizeWithCurrentAnchors(
                RectTransform.Axis.Horizontal,
                (root ? root.rect.width : Screen.width) / 3f);
            text.text = Localization.instance.Localize(message);
            if (hud && hud.m_messageCenterText)
                hud.m_messageCenterText.CrossFadeAlpha(0f, 0f, true);
            // Resetting alpha to full first makes each new message restart its fade.
            text.canvasRenderer.SetAlpha(1f);
            text.CrossFadeAlpha(0f, 4f, true);
        }

        // A copy of the game's centre text on a canvas of its own, without
        // auto-sizing or size fitters, wrapping normally.
        static TMP_Text Make(TMP_Text game)
        {
            if (!game) return null;
            var canvasObject = GameObject.Find(Name + "_canvas");
            if (!canvasObject)
            {
                canvasObject = new GameObject(Name + "_canvas");
                var canvas = canvasObject.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // A high sorting order draws this canvas above overlay canvases with lower orders.
                canvas.sortingOrder = 32000;
            }
            var parent = canvasObject.transform;
            var existing = parent.Find(Name)?.gameObject;
            if (!existing)
            {
                existing = Object.Instantiate(game.gameObject, parent);
                existing.name = Name;
                var layout = (RectTransform)existing.transform;
                // Centred anchors and pivot make the position set in Show place the middle of the
                // text.
                layout.pivot = layout.anchorMax = layout.anchorMin = new Vector2(0.5f, 0.5f);
                // Other children of the copied object are removed, but TMP_SubMeshUI children are
                // kept because the text draws extra font or sprite meshes through them.
                foreach (Transform child in existing.transform)
                    if (!child.GetComponent<TMP_SubMeshUI>())
                        Object.Destroy(child.gameObject);
                foreach (var fitter in existing.GetComponents<UnityEngine.UI.ContentSizeFitter>())
                    Object.Destroy(fitter);
            }
            var text = existing.GetComponent<TMP_Text>();
            if (!text) return null;
            text.enableAutoSizing = false;
            text.fontSize = game.fontSize;
            text.textWrappingMode = TextWrappingModes.Normal;
            text.overflowMode = TextOverflowModes.Overflow;
            text.raycastTarget = false;
            // The copy starts invisible and only appears when Show sets its alpha.
            text.canvasRenderer.SetAlpha(0f);
            return text;
        }
    }
}
