/*
 * Draws an on-screen E key prompt just right of the screen center with IMGUI. It builds the label
 * style and a rounded dark-square texture on first use and keeps both in static fields for every
 * later call. Draw calls GUI functions, so it must run from OnGUI.
 */
using UnityEngine;

namespace Devolution.Player
{
    internal static class InteractionPrompt
    {
        private static GUIStyle keyStyle;
        private static Texture2D keyBackground;

        internal static void Draw()
        {
            EnsureStyles();
            var targetX = Screen.width * 0.5f + 42f;
            var targetY = Screen.height * 0.5f - 18f;
            const float keySize = 36f;
            const float margin = 12f;
            // Example on a 1920x1080 screen: x = 1002 - 18 = 984 and y = 522. Clamping keeps the
            // 36-pixel key at least 12 pixels inside every screen edge.
            var key = new Rect(
                Mathf.Clamp(targetX - keySize * 0.5f, margin, Screen.width - keySize - margin),
                Mathf.Clamp(targetY, margin, Screen.height - keySize - margin),
                keySize, keySize);

            // GUI.color is global, so it is saved here and restored after drawing to keep the tint
            // from leaking into later GUI calls.
            var previousGui = GUI.color;
            GUI.color = Color.white;
            GUI.DrawTexture(key, keyBackground);
            GUI.Label(key, "E", keyStyle);
            GUI.color = previousGui;
        }

        private static void EnsureStyles()
        {
            if (keyStyle == null)
            {
                keyStyle = new GUIStyle
                {
                    font = GUI.skin.font,
                    fontSize = 20,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter,
                    normal = { textColor = Color.white }
                };
            }
            if (keyBackground != null) return;
            keyBackground = new Texture2D(72, 72, TextureFormat.RGBA32, false)
            {
                name = "Interaction E key",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            var pixels = new Color[72 * 72];
            for (var y = 0; y < 72; y++)
                for (var x = 0; x < 72; x++)
                {
                    // This is the distance outside a central 44-pixel square. Alpha stays 1 up to
                    // 13 pixels beyond that square and fades to 0 at 14, which gives rounded
                    // corners with a one-pixel soft edge. Pixel (0,0) lies about 19 pixels out, so
                    // it is transparent.
                    var dx = Mathf.Max(Mathf.Abs(x + .5f - 36) - 22, 0);
                    var dy = Mathf.Max(Mathf.Abs(y + .5f - 36) - 22, 0);
                    pixels[y * 72 + x] = new Color(0, 0, 0, Mathf.Clamp01(14 - Mathf.Sqrt(dx * dx + dy * dy)));
                }
            keyBackground.SetPixels(pixels);
            // Uploads without mipmaps and drops the CPU-side copy, so the pixels cannot be read or
            // changed afterwards.
            keyBackground.Apply(false, true);
        }
    }
}
