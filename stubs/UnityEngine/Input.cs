// Stand-in for the Input System's keyboard and mouse: each frame reads what the host pressed, moved and scrolled.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    internal static class Input
    {
        internal static readonly HashSet<string> Held = new();
        static HashSet<string> previous = new(), current = new();
        internal static Vector2 PendingDelta, PendingScroll, Delta, Scroll;
        internal static Vector2 GuiMousePosition => new(Screen.width / 2f, Screen.height / 2f);
        internal static bool IsDown(string key) => current.Contains(key);
        internal static bool WasDown(string key) => previous.Contains(key);
        internal static void BeginFrame()
        {
            previous = current;
            current = new HashSet<string>(Held);
            Delta = PendingDelta; Scroll = PendingScroll;
            PendingDelta = PendingScroll = Vector2.zero;
        }
        internal static void Reset() { Held.Clear(); previous.Clear(); current.Clear(); PendingDelta = PendingScroll = Delta = Scroll = Vector2.zero; }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        readonly string key;
        internal ButtonControl(string key) { this.key = key; }
        public bool isPressed => Input.IsDown(key);
        public bool wasPressedThisFrame => Input.IsDown(key) && !Input.WasDown(key);
    }
    public sealed class KeyControl : ButtonControl { internal KeyControl(string key) : base(key) { } }
    public sealed class Vector2Control
    {
        readonly bool scroll;
        internal Vector2Control(bool scroll) { this.scroll = scroll; }
        public Vector2 ReadValue() => scroll ? Input.Scroll : Input.Delta;
    }
}

namespace UnityEngine.InputSystem
{
    public sealed class Keyboard
    {
        /// <summary>
        /// Keyboard.current and Mouse.current are never null in this stub, while the Input System
        /// gives null when no such device is present.
        /// </summary>
        public static Keyboard current { get; } = new();
        public readonly KeyControl aKey = new("a"), bKey = new("b"), cKey = new("c"), dKey = new("d"),
            eKey = new("e"), fKey = new("f"), qKey = new("q"), sKey = new("s"), wKey = new("w"),
            digit1Key = new("1"), digit2Key = new("2"), digit3Key = new("3"),
            digit4Key = new("4"), digit5Key = new("5"), digit6Key = new("6"),
            escapeKey = new("escape"), leftShiftKey = new("leftShift"), rightShiftKey = new("rightShift"),
            leftCtrlKey = new("leftCtrl"), rightCtrlKey = new("rightCtrl");
    }

    public sealed class Mouse
    {
        public static Mouse current { get; } = new();
        public readonly ButtonControl leftButton = new("leftButton");
        public readonly Vector2Control delta = new(false), scroll = new(true);
    }
}
