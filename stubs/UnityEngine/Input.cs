// Stand-in for the Unity engine's time, screen, cursor, keyboard and mouse input and GUI events.
// The host feeds the input through EngineHost.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState;
        public static bool visible = true;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Mouse0 = 323, Mouse1, Mouse2
    }

    /// <summary>Key and mouse state that EngineHost sets; Down and Up last one frame.</summary>
    public static class Input
    {
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Down = new HashSet<KeyCode>(), Up = new HashSet<KeyCode>();
        internal static Vector2 Delta;

        public static bool GetKey(KeyCode k) => Held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => Down.Contains(k);
        public static bool GetKeyUp(KeyCode k) => Up.Contains(k);
        public static bool GetMouseButton(int b) => Held.Contains(KeyCode.Mouse0 + b);

        /// <summary>"Mouse X" and "Mouse Y": the mouse's movement this frame (Y up).</summary>
        public static float GetAxis(string axis) => axis == "Mouse X" ? Delta.x : axis == "Mouse Y" ? -Delta.y : 0f;
    }

    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, Repaint, Layout, Used }

    public class Event
    {
        public static Event current;
        public EventType type;
        public KeyCode keyCode;
        public char character;
        public int button;
        public Vector2 mousePosition;

        public void Use() { type = EventType.Used; }
    }
}
