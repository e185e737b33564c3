using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForsakenPowers
{
    /// <summary>
    /// Textures and styles of the menu, built in code on first use (the plug-in ships no art).
    /// </summary>
    internal static class UiStyle
    {
        public static Texture2D Dim, DimLight, Disc, Line, Box, BoxOn;
        public static GUIStyle Title, CenterName, CenterInfo, SectorName, SectorTime, Header, Label, Hint, Small, Value,
            Button, ButtonOn, Slider, SliderThumb, FieldStyle, PanelStyle;

        /// <summary>Inner radius of both rings as a share of the outer one.</summary>
        public const float Inner = 0.45f;
        const int WedgeSize = 256;

        static readonly Color Gold = new Color(0.9f, 0.76f, 0.45f), Text = new Color(0.92f, 0.9f, 0.85f), Grey = new Color(0.65f, 0.63f, 0.6f);
        static readonly Dictionary<int, Texture2D[]> Wedges = new Dictionary<int, Texture2D[]>();

        public static void Ensure()
        {
            if (Dim != null && DimLight != null && Disc != null && Line != null && Box != null && BoxOn != null && Title != null) return;
            Dim = Solid(new Color(0f, 0f, 0f, 0.75f));
            DimLight = Solid(new Color(0f, 0f, 0f, 0.35f));
            Line = Solid(Gold);
            Disc = Make(128, (u, v) => u * u + v * v <= 1f ? new Color(0.08f, 0.07f, 0.06f, 0.92f) : default(Color));
            Box = Make(22, (u, v) => Mathf.Max(Mathf.Abs(u), Mathf.Abs(v)) > 0.8f ? Gold : new Color(0f, 0f, 0f, 0.5f));
            BoxOn = Make(22, (u, v) => Mathf.Max(Mathf.Abs(u), Mathf.Abs(v)) > 0.8f || Mathf.Max(Mathf.Abs(u), Mathf.Abs(v)) < 0.5f ? Gold : new Color(0f, 0f, 0f, 0.5f));

            Title = Style(30, Gold, TextAnchor.MiddleCenter, true);
            CenterName = Style(18, Gold, TextAnchor.MiddleCenter, true);
            CenterInfo = Style(14, Text, TextAnchor.MiddleCenter);
            SectorName = Style(14, Text, TextAnchor.MiddleCenter, true);
            SectorTime = Style(12, Grey, TextAnchor.MiddleCenter);
            Header = Style(16, Gold, TextAnchor.MiddleLeft, true);
            Label = Style(14, Text, TextAnchor.MiddleLeft);
            Hint = Style(12, Grey, TextAnchor.UpperLeft);
            Hint.wordWrap = true;
            Small = Style(13, Text, TextAnchor.UpperLeft);
            Small.wordWrap = true;
            Value = Style(14, Gold, TextAnchor.MiddleRight);
            Button = Style(14, Text, TextAnchor.MiddleCenter);
            Button.normal.background = Solid(new Color(0.2f, 0.17f, 0.13f, 0.95f));
            Button.hover.background = Solid(new Color(0.3f, 0.25f, 0.18f, 0.95f));
            ButtonOn = Style(14, Color.white, TextAnchor.MiddleCenter, true);
            ButtonOn.normal.background = ButtonOn.hover.background = Solid(new Color(0.55f, 0.42f, 0.2f, 0.95f));
            Slider = new GUIStyle();
            Slider.normal.background = Solid(new Color(0.25f, 0.22f, 0.18f, 1f));
            SliderThumb = new GUIStyle();
            SliderThumb.normal.background = Line;
            FieldStyle = Style(14, Text, TextAnchor.MiddleCenter);
            FieldStyle.normal.background = Solid(new Color(0f, 0f, 0f, 0.6f));
            PanelStyle = new GUIStyle();
            PanelStyle.normal.background = Solid(new Color(0.06f, 0.05f, 0.04f, 0.9f));
        }

        static GUIStyle Style(int size, Color color, TextAnchor anchor, bool bold = false)
        {
            var s = new GUIStyle { fontSize = size, alignment = anchor, richText = true, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal };
            s.normal.textColor = color;
            return s;
        }

        static Texture2D Solid(Color c) => Make(1, (u, v) => c);

        /// <summary>A square texture; the painter takes u and v from -1 to 1, v up.</summary>
        static Texture2D Make(int size, Func<float, float, Color> paint)
        {
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    t.SetPixel(x, y, paint((x + 0.5f) / size * 2f - 1f, (y + 0.5f) / size * 2f - 1f));
            t.Apply();
            return t;
        }

        /// <summary>
        /// Normal, hovered and selected texture of one sector, 360/n degrees wide and centred on 12
        /// o'clock, filling the ring's bounding square between 0.45 and 1 of its radius.
        /// </summary>
        public static Texture2D[] GetWedges(int n)
        {
            if (Wedges.TryGetValue(n, out var cached) && cached[0] != null && cached[1] != null && cached[2] != null) return cached;
            float half = 180f / n;
            Func<float, float, Color> Wedge(Color c) => (u, v) =>
            {
                float r = Mathf.Sqrt(u * u + v * v);
                // The same clockwise-from-top angle that PowerMenu.SectorAt reads back (v is up here).
                float a = Mathf.Abs(Mathf.Atan2(u, v) * Mathf.Rad2Deg);
                return r >= Inner && r <= 1f && a < half ? c : default(Color);
            };
            var set = new[]
            {
                Make(WedgeSize, Wedge(new Color(0.12f, 0.1f, 0.08f, 0.85f))),
                Make(WedgeSize, Wedge(new Color(0.3f, 0.24f, 0.15f, 0.92f))),
                Make(WedgeSize, Wedge(new Color(0.55f, 0.42f, 0.2f, 0.95f))),
            };
            Wedges[n] = set;
            return set;
        }

        /// <summary>Draws the sprite's part of its texture in the tint; nothing for null.</summary>
        public static void DrawSprite(Rect r, Sprite sprite, Color tint)
        {
            if (sprite == null || sprite.texture == null) return;
            Texture2D tex = sprite.texture;
            Rect s = sprite.rect;
            Color prev = GUI.color;
            GUI.color = tint;
            GUI.DrawTextureWithTexCoords(r, tex, new Rect(s.x / tex.width, s.y / tex.height, s.width / tex.width, s.height / tex.height));
            GUI.color = prev;
        }
    }
}
