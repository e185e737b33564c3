// Stand-in for the Unity engine's immediate-mode GUI (IMGUI). It paints nothing: it lays out rects,
// records every text that a Repaint draws with its rect (EngineHost.Drawn), and answers input as
// IMGUI does.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// GUILayout.Next hands each control its rect; GUI controls then record their text and act only
    /// on Event.current, and ResetState clears the colour, matrix, pending control name and layout
    /// stack.
    /// </summary>
    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter, MiddleRight }
    public enum FontStyle { Normal, Bold }

    public class GUIStyleState
    {
        public Color textColor = Color.white;
        public Texture2D background;
    }

    public class GUIStyle
    {
        public static GUIStyle none => new GUIStyle();
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState();
        public int fontSize = 14;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool richText, wordWrap;
    }

    public class GUIContent
    {
        public static GUIContent none => new GUIContent();
        public string text = "";
    }

    public static class GUIUtility
    {
        static int _keyboard;

        /// <summary>The focused text field; 0 drops the focus.</summary>
        public static int keyboardControl
        {
            get => _keyboard;
            set { _keyboard = value; if (value == 0) GUI.FocusName = ""; }
        }
    }

    public static class GUI
    {
        public static bool enabled = true;
        public static Color color = Color.white;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static int depth;
        internal static string FocusName = "", NextName;

        internal static void ResetState()
        {
            enabled = true;
            color = Color.white;
            matrix = Matrix4x4.identity;
            NextName = null;
            GUILayout.ResetState();
        }

        internal static void Record(string text, Rect r)
        {
            if (EngineHost.Recording && !string.IsNullOrEmpty(text)) EngineHost.Drawn.Add((text, r));
        }

        public static void Label(Rect r, string text, GUIStyle style) => Record(text, r);
        public static void DrawTexture(Rect r, Texture tex) { }
        public static void DrawTextureWithTexCoords(Rect r, Texture tex, Rect uv) { }

        public static bool Button(Rect r, GUIContent content, GUIStyle style) => Button(r, content.text, style);

        /// <summary>True on a MouseUp inside the rect while GUI.enabled.</summary>
        public static bool Button(Rect r, string text, GUIStyle style)
        {
            Record(text, r);
            Event e = Event.current;
            // Any MouseUp inside the rect fires, with no press needed first, unlike Unity, whose
            // button fires only if the press began on it.
            if (!enabled || e.type != EventType.MouseUp || !r.Contains(e.mousePosition)) return false;
            e.Use();
            return true;
        }

        public static void SetNextControlName(string name) { NextName = name; }
        public static string GetNameOfFocusedControl() => GUIUtility.keyboardControl != 0 ? FocusName : "";

        internal static float Slider(Rect r, float value, float min, float max)
        {
            Record("[slider]", r);
            Event e = Event.current;
            // Only a left press or drag inside the rect moves it, unlike Unity, whose slider
            // follows a grabbed drag outside the rect.
            if (enabled && (e.type == EventType.MouseDown || e.type == EventType.MouseDrag) && e.button == 0 && r.Contains(e.mousePosition))
            {
                value = min + Mathf.Clamp01((e.mousePosition.x - r.x) / r.width) * (max - min);
                e.Use();
            }
            return value;
        }

        /// <summary>A click focuses it under the pending control name; KeyDown types into it.</summary>
        internal static string TextField(Rect r, string text, int maxLength)
        {
            string name = NextName ?? "";
            NextName = null;
            Event e = Event.current;
            if (enabled && e.type == EventType.MouseDown && r.Contains(e.mousePosition))
            {
                FocusName = name;
                GUIUtility.keyboardControl = name.GetHashCode() | 1;
                e.Use();
            }
            else if (e.type == EventType.KeyDown && GetNameOfFocusedControl() == name && GUIUtility.keyboardControl != 0)
            {
                // Keys edit only the end of the text, unlike Unity's field, which edits at its
                // cursor.
                if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); e.Use(); }
                else if (e.character != '\0') { if (text.Length < maxLength) text += e.character; e.Use(); }
            }
            Record(text, r);
            return text;
        }
    }

    public sealed class GUILayoutOption
    {
        internal float? Width, Height;
        internal bool? Expand;
    }

    /// <summary>
    /// Each element takes the next row of its area, or the next place of its horizontal group;
    /// a group's flexible widths come from its previous pass (the frame's Layout event).
    /// </summary>
    public static class GUILayout
    {
        class Group
        {
            public Rect Area;
            public bool Horizontal;
            public float X, Y, RowHeight, FlexWidth, Fixed;
            public int Flex, Index;
        }

        static readonly Stack<Group> Groups = new Stack<Group>();
        static readonly List<(float Fixed, int Flex)> Rows = new List<(float, int)>();
        static int _row;

        internal static void ResetState() { Groups.Clear(); _row = 0; }

        public static GUILayoutOption Width(float w) => new GUILayoutOption { Width = w };
        public static GUILayoutOption Height(float h) => new GUILayoutOption { Height = h };
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption { Expand = expand };

        static Group Top => Groups.Count > 0 ? Groups.Peek() : new Group { Area = new Rect(0, 0, Screen.width, Screen.height) };

        internal static Rect Next(float w, float h, bool expand, GUILayoutOption[] options)
        {
            float? fixedW = null;
            foreach (var o in options)
            {
                if (o.Width != null) fixedW = o.Width;
                if (o.Height != null) h = o.Height.Value;
                if (o.Expand != null) expand = o.Expand.Value;
            }
            Group g = Top;
            if (!g.Horizontal)
            {
                var r = new Rect(g.Area.x, g.Y, fixedW ?? g.Area.width, h);
                g.Y += h + 2f;
                return r;
            }
            float width = fixedW ?? (expand ? g.FlexWidth : w);
            if (fixedW == null && expand) g.Flex++; else g.Fixed += width;
            var hr = new Rect(g.X, g.Area.y, width, h);
            g.X += width;
            g.RowHeight = Mathf.Max(g.RowHeight, h);
            return hr;
        }

        public static void BeginArea(Rect r, GUIStyle style) { Groups.Push(new Group { Area = r, X = r.x, Y = r.y }); }
        public static void EndArea() { if (Groups.Count > 0) Groups.Pop(); }
        /// <summary>
        /// The position comes back unchanged, with none of the scrolling or clipping that Unity
        /// does.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 pos, GUIStyle horizontal, GUIStyle vertical) => pos;
        public static void EndScrollView() { }

        public static void BeginHorizontal()
        {
            Group parent = Top;
            var g = new Group { Horizontal = true, Area = new Rect(parent.Area.x, parent.Y, parent.Area.width, 0), X = parent.Area.x, Index = _row++ };
            if (g.Index < Rows.Count && Rows[g.Index].Flex > 0)
                g.FlexWidth = Mathf.Max(0f, (g.Area.width - Rows[g.Index].Fixed) / Rows[g.Index].Flex);
            Groups.Push(g);
        }

        public static void EndHorizontal()
        {
            Group g = Groups.Pop();
            while (Rows.Count <= g.Index) Rows.Add((0f, 0));
            Rows[g.Index] = (g.Fixed, g.Flex);
            Top.Y += g.RowHeight + 2f;
        }

        /// <summary>
        /// Does nothing in a vertical group, unlike Unity, which adds flexible vertical space
        /// there.
        /// </summary>
        public static void FlexibleSpace() { if (Top.Horizontal) Next(0, 0, true, new GUILayoutOption[0]); }

        public static void Space(float pixels)
        {
            Group g = Top;
            if (g.Horizontal) { g.X += pixels; g.Fixed += pixels; }
            else g.Y += pixels;
        }

        /// <summary>
        /// A fixed 8 pixels per character plus 8, not measured with the font as in Unity.
        /// </summary>
        static float TextWidth(string text) => text.Length * 8f + 8f;

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            float w = TextWidth(text), lines = style.wordWrap ? Mathf.Max(1f, (float)System.Math.Ceiling(w / Top.Area.width)) : 1f;
            GUI.Label(Next(w, 20f * lines, false, options), text, style);
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Button(Next(TextWidth(text) + 8f, 28f, false, options), text, style);

        public static float HorizontalSlider(float value, float min, float max, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options) =>
            GUI.Slider(Next(100f, 20f, true, options), value, min, max);

        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.TextField(Next(80f, 22f, false, options), text, maxLength);
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => GUILayout.Next(width, height, false, options);
    }
}
