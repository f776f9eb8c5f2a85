// Stand-in for Unity's immediate-mode GUI: nothing is drawn; every control call is recorded for the host, and
// buttons, text fields and sliders answer what the host clicked, typed or set.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public sealed class Event
    {
        /// <summary>
        /// Event.current always holds an event here, starting as Layout, whereas Unity leaves it
        /// null outside OnGUI.
        /// </summary>
        public static Event current { get; internal set; } = new() { type = EventType.Layout };
        public EventType type;
        public Vector2 mousePosition;
        public void Use() => type = EventType.Used;
    }

    public enum TextClipping { Overflow, Clip }

    public class Font : Object
    {
        public Font(string name) { this.name = name; }
        public Material material { get; } = new Material(Shader.Find("GUI/Text Shader")) { mainTexture = new Texture2D(1, 1) };
    }

    public class GUIContent
    {
        public static GUIContent none => new("");
        public string text;
        public GUIContent(string text) { this.text = text ?? ""; }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
    }

    public class GUIStyle
    {
        public static GUIStyle none => new();
        public GUIStyleState normal = new(), hover = new(), active = new(), focused = new(), onNormal = new(), onHover = new(), onActive = new(), onFocused = new();
        public RectOffset padding = new(), margin = new(), border = new();
        public Font font;
        public int fontSize;
        public float fixedWidth, fixedHeight;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText;
        public TextClipping clipping;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            onNormal = Copy(other.onNormal); onHover = Copy(other.onHover); onActive = Copy(other.onActive); onFocused = Copy(other.onFocused);
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
        }
        static GUIStyleState Copy(GUIStyleState s) => new() { background = s.background, textColor = s.textColor };
        float Size => fontSize > 0 ? fontSize : 13;
        // Plain text metrics: each character half the font size wide, lines 1.25 times its height.
        public Vector2 CalcSize(GUIContent content)
        {
            var lines = content.text.Split('\n');
            int longest = 0;
            foreach (var line in lines) longest = Math.Max(longest, line.Length);
            return new Vector2(longest * Size * .5f + padding.left + padding.right, lines.Length * Size * 1.25f + padding.top + padding.bottom);
        }
        public float CalcHeight(GUIContent content, float width)
        {
            float inner = Math.Max(1f, width - padding.left - padding.right), perLine = Math.Max(1, (int)(inner / (Size * .5f)));
            int lines = 0;
            foreach (var line in content.text.Split('\n')) lines += wordWrap ? Math.Max(1, (int)Math.Ceiling(line.Length / perLine)) : 1;
            return lines * Size * 1.25f + padding.top + padding.bottom;
        }
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
    }

    public class GUISkin
    {
        public Font font = new("LegacyRuntime.ttf");
        public GUIStyle label = new() { wordWrap = true }, button = new() { alignment = TextAnchor.MiddleCenter }, textField = new();
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }

    // One GUI call of the last frame, as the host reads it.
    public sealed record GuiControl(string Kind, string Text, bool Enabled, Rect Rect, string Name);

    public static class GUI
    {
        static GUISkin defaultSkin = new();
        public static GUISkin skin { get => defaultSkin; set => defaultSkin = value ?? new GUISkin(); }
        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        internal static List<GuiControl> LastFrame = new();
        static List<GuiControl> recording = new();
        internal static readonly List<string> PendingClicks = new();
        internal static readonly Dictionary<string, string> PendingText = new();
        internal static readonly Dictionary<int, float> PendingSliders = new();
        static string nextControlName = "", focused = "";
        static int sliderIndex;

        internal static void BeginFrame() { recording = new List<GuiControl>(); }
        internal static void BeginPass() { sliderIndex = 0; nextControlName = ""; enabled = true; color = contentColor = backgroundColor = Color.white; matrix = Matrix4x4.identity; }
        internal static void EndFrame() { LastFrame = recording; PendingText.Clear(); PendingSliders.Clear(); }
        internal static void Reset()
        {
            LastFrame = new(); recording = new(); PendingClicks.Clear(); PendingText.Clear(); PendingSliders.Clear();
            focused = nextControlName = ""; defaultSkin = new GUISkin(); GUIUtility.systemCopyBuffer = "";
        }

        /// <summary>
        /// The rect is stored as given, without GUI.matrix applied and with no style consulted, so
        /// the host sees untransformed positions.
        /// </summary>
        static void Record(string kind, string text, Rect rect)
        {
            if (Event.current.type == EventType.Repaint) recording.Add(new GuiControl(kind, text ?? "", enabled, rect, nextControlName));
            nextControlName = "";
        }

        public static void Label(Rect position, string text) => Record("Label", text, position);
        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", text, position);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record("Label", content.text, position);
        public static void DrawTexture(Rect position, Texture image) => Record("Texture", image ? image.name : "", position);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => DrawTexture(position, image);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => DrawTexture(position, image);

        public static bool Button(Rect position, string text) => Button(position, text, skin.button);
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            text ??= "";
            Record("Button", text, position);
            // A click is matched by button text, not by position, so the first enabled button with
            // that text to be called takes it. Unity reports a click only for the button under the
            // mouse.
            return enabled && PendingClicks.Remove(text);
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) => Slider(position, value, leftValue, rightValue);
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb) => Slider(position, value, leftValue, rightValue);
        public static float VerticalSlider(Rect position, float value, float topValue, float bottomValue, GUIStyle slider, GUIStyle thumb) => Slider(position, value, topValue, bottomValue);
        static float Slider(Rect position, float value, float from, float to)
        {
            Record("Slider", value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), position);
            int index = sliderIndex++;
            if (!enabled || !PendingSliders.TryGetValue(index, out var set)) return value;
            return Mathf.Clamp(set, Mathf.Min(from, to), Mathf.Max(from, to));
        }

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            string name = nextControlName;
            Record("TextField", text, position);
            if (!enabled || !PendingText.TryGetValue(name, out var typed)) return text;
            focused = name;
            return typed.Length > maxLength ? typed[..maxLength] : typed;
        }

        /// <summary>
        /// The scroll position comes back unchanged and the contents are neither offset nor
        /// clipped. In Unity, the user's scrolling changes the returned position.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => scrollPosition;
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar) => scrollPosition;
        public static void EndScrollView() { }
        public static void SetNextControlName(string name) => nextControlName = name ?? "";
        public static void FocusControl(string name) => focused = name ?? "";
        public static string GetNameOfFocusedControl() => focused;
    }
}
