/*
 * Draws a red screen vignette for the local player that deepens as health falls. LateUpdate eases
 * Intensity toward one minus health over 100. During repaint only, OnGUI stretches a lazily built
 * radial texture over the screen, tinted by that intensity.
 */
using Devolution.Multiplayer;
using UnityEngine;

namespace Devolution.Combat {
    public sealed class PlayerDamageOverlay : MonoBehaviour {
        NetworkPlayer player;
        Texture2D vignette;
        public float Intensity { get; private set; }
        public bool Visible => player != null && player.LocalInput && MultiplayerSession.Instance != null
            && MultiplayerSession.Instance.InGame && player.ViewCamera != null && player.ViewCamera.enabled && Intensity > .001f;
        void Awake() { player = GetComponent<NetworkPlayer>(); }
        void LateUpdate() {
            if (!player.LocalInput) { Intensity = 0; return; }
            // At 40 health the target is 0.6. Moving 2 per unscaled second, Intensity reaches it
            // from 0 in 0.3 seconds, even while time is paused.
            float target = 1 - Mathf.Clamp01(player.Health.Value / 100f);
            Intensity = Mathf.MoveTowards(Intensity, target, Time.unscaledDeltaTime * 2f);
        }
        void OnGUI() {
            if (!Visible || Event.current.type != EventType.Repaint) return;
            if (vignette == null) CreateVignette();
            // GUI color and depth are saved here and restored below, so later GUI drawing is
            // unaffected.
            var old = GUI.color; int depth = GUI.depth;
            GUI.depth = 100;
            GUI.color = new Color(.85f, .015f, .025f, Intensity);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), vignette, ScaleMode.StretchToFill, true);
            GUI.color = old;
            GUI.depth = depth;
        }
        void CreateVignette() {
            vignette = new Texture2D(128, 128, TextureFormat.RGBA32, false) {
                name = "Player damage vignette", wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave
            };
            var pixels = new Color[128 * 128];
            // Alpha rises from 0.12 at the centre to 0.72 at distance 1, the edge midpoints, and
            // stays clamped at 0.72 toward the corners.
            for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++) {
                float sx = x / 127f * 2 - 1, sy = y / 127f * 2 - 1;
                float edge = Mathf.SmoothStep(0, 1, Mathf.Clamp01(new Vector2(sx, sy).magnitude));
                pixels[y * 128 + x] = new Color(1, 1, 1, Mathf.Lerp(.12f, .72f, edge));
            }
            vignette.SetPixels(pixels);
            // Uploads without mipmaps and marks the texture non-readable, which drops its CPU
            // copy.
            vignette.Apply(false, true);
        }
        void OnDisable() { Intensity = 0; }
        void OnDestroy() { if (vignette != null) Destroy(vignette); }
    }
}
