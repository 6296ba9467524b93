/*
 * Builds and caches the IMGUI look for the player UI: theme colours, rounded box textures and
 * label styles. ApplyTheme copies surface and accent colours from Theme.Current whenever the theme
 * index changes, then empties both caches so styles are rebuilt with the new colours. Box styles
 * wrap a texture from Round, which draws a rounded rectangle from a signed distance and caches it
 * by radius, colours and border width, while Box caches the style under its own name. T creates
 * every label style through one path that scales, clamps and caches it. Refresh sets up theme and
 * font before drawing, and Clear releases the cached assets.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FenreRen.UI
{
    /// <summary>
    /// Player skin: a warm dark canvas, and a single accent colour taken from the
    /// active theme that flows through every control. All rounded graphics are
    /// 9-sliced textures cached per (radius, colour).
    /// </summary>
    internal static class Skin
    {
        // ---- surfaces --------------------------------------------------------
        public static Color Bg = new Color32(13, 14, 19, 246);
        public static Color Side = new Color32(20, 22, 29, 235);
        public static Color CardBg = new Color32(26, 29, 37, 225);
        public static Color BarBg = new Color32(22, 24, 32, 242);
        public static readonly Color RowHover = new Color32(255, 255, 255, 12);
        public static readonly Color RowActive = new Color32(255, 255, 255, 20);
        public static Color Line = new Color32(255, 255, 255, 18);
        public static Color Field = new Color32(255, 255, 255, 12);

        /// <summary>
        /// Index of the theme last copied into the colour fields. It starts at -1 so the first
        /// ApplyTheme call always applies the theme; later calls skip the work until Theme.Index
        /// changes or force is set.
        /// </summary>
        private static int _themeApplied = -1;

        // ---- text ------------------------------------------------------------
        public static readonly Color TextMain = new Color32(233, 234, 240, 255);
        public static readonly Color TextDim = new Color32(196, 201, 214, 255);
        public static readonly Color TextFaint = new Color32(156, 162, 178, 255);

        public static Color Accent = new Color32(236, 65, 65, 255); // replaced by the theme accent

        private static Font _font;
        private static Texture2D _white;
        /// <summary>
        /// Multiplier for every size passed to T, applied before clamping: 12 becomes 15 (15.12
        /// rounded) and 19 becomes 24 (23.94 rounded).
        /// </summary>
        private const float FontBoost = 1.26f;

        // ---- assets ----------------------------------------------------------
        private static readonly Dictionary<string, Texture2D> Tex = new Dictionary<string, Texture2D>(24);
        /// <summary>
        /// Both box styles, keyed by fixed names such as "panel", and text styles, keyed by size,
        /// colour, anchor and weight.
        /// </summary>
        private static readonly Dictionary<string, GUIStyle> Styles = new Dictionary<string, GUIStyle>(32);

        public static Texture2D White
        {
            get
            {
                // Created on first access and again after Clear destroys and nulls it. DontSave
                // keeps the texture out of scene saving.
                if (_white == null)
                {
                    _white = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                    _white.hideFlags = HideFlags.DontSave;
                    _white.SetPixel(0, 0, Color.white);
                    _white.Apply(false, false);
                }
                return _white;
            }
        }

        public static void Refresh()
        {
            // The theme is checked on every Refresh, but ApplyTheme returns early when the index
            // has not changed, so repeated calls are cheap.
            ApplyTheme(false);
            // The font is looked up only once. If neither lookup succeeds, _font stays null and T
            // keeps the font of the skin label.
            if (_font == null)
            {
                _font = R.G<Font>("_font", null);
                if (_font == null)
                {
                    // A dynamic font at size 14 built from the first names in this list that the
                    // OS has. Any exception leaves the field null instead of breaking the call.
                    try { _font = Font.CreateDynamicFontFromOSFont(new[] { "Microsoft YaHei UI", "Microsoft YaHei", "PingFang SC", "Noto Sans CJK SC", "SimHei" }, 14); }
                    catch { _font = null; }
                }
            }
        }

        /// <summary>
        /// The surfaces and accent all come from the active UI theme.
        /// </summary>
        internal static void ApplyTheme(bool force)
        {
            int idx = Theme.Index;
            if (!force && idx == _themeApplied) return;
            _themeApplied = idx;

            var p = Theme.Current;
            // Each surface takes its colour from the current palette, passed with a byte alpha
            // value to Theme.Shade. Line and Field are fixed translucent whites that do not depend
            // on the palette.
            Bg      = Theme.Shade(p.Bg, 246);
            Side    = Theme.Shade(p.Nav, 236);
            CardBg  = Theme.Shade(p.Elem, 226);
            BarBg   = Theme.Shade(p.Nav, 242);
            Accent  = p.Accent;
            Line    = new Color(1f, 1f, 1f, 0.06f);
            Field   = new Color(1f, 1f, 1f, 0.05f);
            // Box styles are cached by name only, so "panel" would keep the old Bg texture unless
            // the styles are dropped here. Old textures are keyed by their old colours and would
            // never be reused, so they are destroyed to free them.
            DropStyles();
            foreach (var kv in Tex) if (kv.Value != null) Object.Destroy(kv.Value);
            Tex.Clear();
        }

        public static void Clear()
        {
            // Unlike ApplyTheme, this leaves _themeApplied as it is, so the colour fields keep
            // their current values.
            foreach (var kv in Tex) if (kv.Value != null) Object.Destroy(kv.Value);
            Tex.Clear();
            Styles.Clear();
            if (_white != null) { Object.Destroy(_white); _white = null; }
        }

        /// <summary>Styles bake in the theme colours, so they have to be rebuilt when the
        /// theme changes.</summary>
        private static void DropStyles()
        {
            Styles.Clear();
        }

        // ---- 9-sliced rounded rect lazily generated ---------------------------
        public static Texture2D Round(int radius, Color fill, Color border, float bw)
        {
            string key = "r" + radius + "|" + Key(fill) + "|" + Key(border) + "|" + bw.ToString("F2");
            if (Tex.TryGetValue(key, out Texture2D cached) && cached != null) return cached;

            // The texture is just large enough for two corners plus an 8-pixel stretchable middle.
            // Radius 14 gives 36x36 with half = 18, so the corner arc centres sit 4 pixels from
            // the middle on each axis.
            int size = radius * 2 + 8;
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.hideFlags = HideFlags.DontSave;

            var pixels = new Color32[size * size];
            float half = size * 0.5f;
            float r = radius;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float px = x + 0.5f - half;
                    float py = y + 0.5f - half;
                    float dx = Mathf.Abs(px) - (half - r);
                    float dy = Mathf.Abs(py) - (half - r);
                    float ax = Mathf.Max(dx, 0f);
                    float ay = Mathf.Max(dy, 0f);
                    // Signed distance to the rounded rectangle: negative inside, zero on the
                    // outline, positive outside. Corner arcs of radius r are centred half - r
                    // from the middle on each axis.
                    float dist = Mathf.Sqrt(ax * ax + ay * ay) + Mathf.Min(Mathf.Max(dx, dy), 0f) - r;
                    // One pixel of antialiasing: coverage is 1 at dist -0.5 or less, 0.5 on the
                    // outline, and 0 at dist 0.5 or more.
                    float alpha = Mathf.Clamp01(0.5f - dist);
                    // Blend weight from border colour to fill colour across the border width. With
                    // bw 1.2, a pixel at dist -0.6 is half border and half fill, and at -1.2 or
                    // deeper it is pure fill. A width of 0.01 or less paints fill everywhere.
                    float edge = bw <= 0.01f ? 1f : Mathf.Clamp01((-dist) / bw);
                    var col = Color.Lerp(border, fill, edge);
                    pixels[y * size + x] = new Color32(
                        (byte)(Mathf.Clamp01(col.r) * 255),
                        (byte)(Mathf.Clamp01(col.g) * 255),
                        (byte)(Mathf.Clamp01(col.b) * 255),
                        (byte)(Mathf.Clamp01(col.a) * alpha * 255));
                }
            }
            t.SetPixels32(pixels);
            t.Apply(false, false);
            Tex[key] = t;
            return t;
        }

        private static string Key(Color c)
        {
            // Channels are truncated, not rounded, so 0.10 alpha becomes 25, and colours that
            // differ by less than 1/255 share a key and a texture.
            return ((int)(c.r * 255)) + "." + ((int)(c.g * 255)) + "." + ((int)(c.b * 255)) + "." + ((int)(c.a * 255));
        }

        public static GUIStyle Box(string key, int radius, Color fill, Color border, float bw)
        {
            if (Styles.TryGetValue(key, out GUIStyle cached) && cached != null) return cached;
            var s = new GUIStyle();
            s.normal.background = Round(radius, fill, border, bw);
            // Nine-slice borders of radius + 3 keep each corner arc unstretched. For radius 14, 17
            // pixels per side on a 36-pixel texture leave a 2-pixel centre that GUI stretches.
            int b = radius + 3;
            s.border = new RectOffset(b, b, b, b);
            s.margin = new RectOffset(0, 0, 0, 0);
            s.padding = new RectOffset(0, 0, 0, 0);
            Styles[key] = s;
            return s;
        }

        public static GUIStyle Panel { get { return Box("panel", 14, Bg, new Color(1f, 1f, 1f, 0.10f), 1.2f); } }
        public static GUIStyle SideBox { get { return Box("side", 11, Side, new Color(1f, 1f, 1f, 0.05f), 1f); } }
        public static GUIStyle Card { get { return Box("card", 10, CardBg, new Color(1f, 1f, 1f, 0.05f), 1f); } }
        public static GUIStyle BarBox { get { return Box("bar", 12, BarBg, new Color(1f, 1f, 1f, 0.07f), 1f); } }
        public static GUIStyle RowHi { get { return Box("rowhi", 8, RowHover, new Color(0f, 0f, 0f, 0f), 0f); } }
        public static GUIStyle RowOn { get { return Box("rowon", 8, RowActive, new Color(0f, 0f, 0f, 0f), 0f); } }
        public static GUIStyle FieldBox { get { return Box("field", 8, Field, new Color(1f, 1f, 1f, 0.07f), 1f); } }
        public static GUIStyle FieldOn { get { return Box("fieldOn", 8, Field, Accent, 1.4f); } }
        public static GUIStyle NavOn { get { return Box("navon", 9, new Color(1f, 1f, 1f, 0.09f), new Color(1f, 1f, 1f, 0.06f), 1f); } }
        public static GUIStyle NavOff { get { return Box("navoff", 9, new Color(1f, 1f, 1f, 0.02f), new Color(0f, 0f, 0f, 0f), 0f); } }
        public static GUIStyle Btn { get { return Box("btn", 8, new Color(1f, 1f, 1f, 0.075f), new Color(1f, 1f, 1f, 0.06f), 1f); } }
        public static GUIStyle BtnOn { get { return Box("btnon", 8, new Color(1f, 1f, 1f, 0.16f), new Color(1f, 1f, 1f, 0.10f), 1f); } }
        /// <summary>
        /// Accent-based styles are also cached by name, so a new Accent shows up only after
        /// ApplyTheme has cleared Styles.
        /// </summary>
        public static GUIStyle BtnAccent { get { var f = new Color(Accent.r, Accent.g, Accent.b, 0.22f); var b = new Color(Accent.r, Accent.g, Accent.b, 0.50f); return Box("btnacc", 8, f, b, 1f); } }
        public static GUIStyle BtnAccentHot { get { var f = new Color(Accent.r, Accent.g, Accent.b, 0.34f); var b = new Color(Accent.r, Accent.g, Accent.b, 0.72f); return Box("btnacchot", 8, f, b, 1f); } }
        public static GUIStyle Primary { get { return Box("primary", 8, Accent, Accent, 0f); } }
        public static GUIStyle Chip { get { return Box("chip", 13, new Color(1f, 1f, 1f, 0.065f), new Color(1f, 1f, 1f, 0.05f), 1f); } }
        public static GUIStyle ChipOn { get { return Box("chipon", 13, new Color(Accent.r, Accent.g, Accent.b, 0.28f), new Color(Accent.r, Accent.g, Accent.b, 0.55f), 1f); } }
        public static GUIStyle Circle { get { return Box("circle", 16, new Color(Accent.r, Accent.g, Accent.b, 0.9f), Accent, 0f); } }
        public static GUIStyle Bar { get { return Box("progbg", 2, new Color(1f, 1f, 1f, 0.10f), new Color(0f, 0f, 0f, 0f), 0f); } }
        public static GUIStyle BarFill { get { return Box("progfill", 2, Accent, Accent, 0f); } }

        // ---- fonts (all sizes go through here so the boost is uniform) -------
        public static GUIStyle T(int size, Color c, TextAnchor anchor = TextAnchor.MiddleLeft, bool bold = false)
        {
            // Scaled size is limited to 8..26. For example, 22 would scale to 28 and be capped at
            // 26.
            size = Mathf.Clamp(Mathf.RoundToInt(size * FontBoost), 8, 26);
            string key = "t" + size + "|" + Key(c) + "|" + (int)anchor + "|" + (bold ? 1 : 0);
            if (Styles.TryGetValue(key, out GUIStyle cached) && cached != null) return cached;
            // The style copies the current skin label when one exists, then overrides font, size,
            // alignment and colour. Margins and padding are set to zero so the rect passed in is
            // the text area.
            var g = new GUIStyle(GUI.skin != null ? GUI.skin.label : new GUIStyle());
            if (_font != null) g.font = _font;
            g.fontSize = size;
            g.alignment = anchor;
            g.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            g.normal.textColor = c;
            g.richText = true;
            g.wordWrap = false;
            g.clipping = TextClipping.Clip;
            g.margin = new RectOffset(0, 0, 0, 0);
            g.padding = new RectOffset(0, 0, 0, 0);
            Styles[key] = g;
            return g;
        }

        public static GUIStyle H1 { get { return T(19, TextMain, TextAnchor.MiddleLeft, true); } }
        public static GUIStyle Title { get { return T(15, TextMain, TextAnchor.MiddleLeft, true); } }
        public static GUIStyle Body { get { return T(12, TextMain, TextAnchor.MiddleLeft, false); } }
        public static GUIStyle BodyDim { get { return T(12, TextDim, TextAnchor.MiddleLeft, false); } }
        public static GUIStyle Dim { get { return T(11, TextDim, TextAnchor.MiddleLeft, false); } }
        public static GUIStyle Tiny { get { return T(11, TextDim, TextAnchor.MiddleLeft, false); } }
        public static GUIStyle Num { get { return T(12, TextDim, TextAnchor.MiddleRight, false); } }
        public static GUIStyle Center { get { return T(12, TextDim, TextAnchor.MiddleCenter, false); } }
        public static GUIStyle NavText { get { return T(13, TextMain, TextAnchor.MiddleLeft, false); } }
        public static GUIStyle NavTextOff { get { return T(13, TextDim, TextAnchor.MiddleLeft, false); } }
        public static GUIStyle SmallCenter { get { return T(11, TextMain, TextAnchor.MiddleCenter, false); } }

        public static void Shadow(Rect r, float spread)
        {
            // Draws three layers from the widest (offset 3 × spread) to the narrowest. Each layer
            // is shifted 2 pixels down, and its corner radius shrinks from 22 to 18. Overlapping
            // low-alpha layers darken toward the centre.
            for (int i = 3; i >= 1; i--)
            {
                float o = spread * i;
                GUI.color = new Color(0f, 0f, 0f, 0.05f);
                GUI.Box(new Rect(r.x - o, r.y - o + 2f, r.width + o * 2f, r.height + o * 2f), GUIContent.none,
                    Box("shadow" + i, 16 + i * 2, new Color(0f, 0f, 0f, 0.10f), new Color(0f, 0f, 0f, 0f), 0f));
            }
            // GUI.color is global state that tints every later draw, so it is restored to white
            // after the layers.
            GUI.color = Color.white;
        }
    }
}
