// Stands in for Unity's immediate-mode GUI (GUI, GUIStyle, GUIStyleState, GUIContent, GUISkin, GUIUtility, Event,
// Font). Nothing is rendered: each frame's OnGUI runs once per input event and once for Repaint, and every
// Label/Box/DrawTexture of the repaint pass is recorded with its rect after GUI.matrix, for the host to print.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
    [Flags] public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public void Use() { type = EventType.Used; }
    }

    public class GUIContent
    {
        public static GUIContent none => new GUIContent("");
        public string text { get; set; }
        public Texture image { get; set; }
        public GUIContent() : this("") { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(Texture image) { this.image = image; text = ""; }
        public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.white;
    }

    public class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }

        public GUIStyle() { }
        public GUIStyle(GUIStyle o)
        {
            font = o.font; fontSize = o.fontSize; fontStyle = o.fontStyle; alignment = o.alignment; wordWrap = o.wordWrap; richText = o.richText; clipping = o.clipping;
            normal = new GUIStyleState { background = o.normal.background, textColor = o.normal.textColor };
            RectOffset R(RectOffset r) => new RectOffset(r.left, r.right, r.top, r.bottom);
            padding = R(o.padding); margin = R(o.margin); border = R(o.border);
        }
    }

    public class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true };
        public GUIStyle box { get; set; } = new GUIStyle { alignment = TextAnchor.UpperCenter };
    }

    /// <summary>One thing drawn in the repaint pass, with its rect in screen pixels.</summary>
    public sealed class GuiDraw
    {
        public string Kind;     // label, box or texture
        public Rect Rect;
        public string Text;     // rich-text tags removed
        public Texture Texture;
        public Color Color;
        public override string ToString() =>
            $"{Kind,-7} {Rect.x,6:0} {Rect.y,5:0} {Rect.width,5:0}x{Rect.height,-4:0}" +
            (string.IsNullOrEmpty(Text) ? "" : " \"" + Text.Replace("\n", "\\n") + "\"") +
            (Texture == null ? "" : $" [{Texture.name} {Texture.width}x{Texture.height}]");
    }

    public static class GUI
    {
        private static List<GuiDraw> _recording;
        private static readonly Regex Tags = new Regex("</?(b|i|color|size|material)(=[^>]*)?>");
        /// <summary>What the last frame's repaint pass drew, in call order.</summary>
        public static IReadOnlyList<GuiDraw> LastFrame { get; private set; } = new List<GuiDraw>();
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; set; } = new GUISkin();

        internal static string Plain(string s) => s == null ? "" : Tags.Replace(s, "");

        // OnGUI runs once per input event of the frame, then for Layout and Repaint; only Repaint is recorded.
        internal static void RunFrame()
        {
            var events = HostInput.FrameEvents.ToList();
            events.Add(new Event { type = EventType.Layout, mousePosition = new Vector2(HostInput.MouseX, HostInput.MouseY) });
            events.Add(new Event { type = EventType.Repaint, mousePosition = new Vector2(HostInput.MouseX, HostInput.MouseY) });
            foreach (var ev in events)
            {
                if (ev.type == EventType.Repaint) _recording = new List<GuiDraw>();
                foreach (var b in EngineHost.Live())
                {
                    if (b.Destroyed || !b.Started) continue;
                    matrix = Matrix4x4.identity; color = Color.white;
                    Event.current = ev.type == EventType.Used ? new Event { type = EventType.Used } : ev;
                    EngineHost.Call(b, "OnGUI");
                }
            }
            LastFrame = _recording ?? new List<GuiDraw>();
            _recording = null;
            Event.current = null;
            matrix = Matrix4x4.identity;
        }

        private static Rect ToScreen(Rect r)
        {
            Vector3 a = matrix.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin, 0)), b = matrix.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0));
            return Rect.MinMaxRect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Max(a.x, b.x), Math.Max(a.y, b.y));
        }

        private static void Record(string kind, Rect r, string text, Texture tex, Color tint)
        {
            if (_recording == null || Event.current == null || Event.current.type != EventType.Repaint) return;
            _recording.Add(new GuiDraw { Kind = kind, Rect = ToScreen(r), Text = Plain(text), Texture = tex, Color = color * tint });
        }

        public static void Label(Rect r, string text) => Label(r, new GUIContent(text), skin.label);
        public static void Label(Rect r, string text, GUIStyle s) => Label(r, new GUIContent(text), s);
        public static void Label(Rect r, Texture t) => Label(r, new GUIContent(t), skin.label);
        public static void Label(Rect r, GUIContent c) => Label(r, c, skin.label);
        public static void Label(Rect r, GUIContent c, GUIStyle s)
        {
            if (s?.normal.background != null) Record("box", r, null, s.normal.background, Color.white);
            // Style font, size, alignment, padding and word wrap are ignored. Only the rect, plain
            // text, image and text colour are recorded, where Unity lays the text out with the
            // style.
            Record(c.image != null ? "texture" : "label", r, c.text, c.image, s?.normal.textColor ?? Color.white);
        }
        public static void Box(Rect r, string text) => Box(r, new GUIContent(text), skin.box);
        public static void Box(Rect r, string text, GUIStyle s) => Box(r, new GUIContent(text), s);
        public static void Box(Rect r, GUIContent c) => Box(r, c, skin.box);
        public static void Box(Rect r, GUIContent c, GUIStyle s) => Record("box", r, c?.text, c?.image ?? s?.normal.background, Color.white);
        public static void DrawTexture(Rect r, Texture t) => Record("texture", r, null, t, Color.white);
        /// <summary>
        /// The scale mode, alpha blending and aspect arguments are ignored, and the rect is
        /// recorded as given. Unity fits or crops the texture inside the rect according to the
        /// ScaleMode.
        /// </summary>
        public static void DrawTexture(Rect r, Texture t, ScaleMode m) => Record("texture", r, null, t, Color.white);
        public static void DrawTexture(Rect r, Texture t, ScaleMode m, bool alphaBlend) => Record("texture", r, null, t, Color.white);
        public static void DrawTexture(Rect r, Texture t, ScaleMode m, bool alphaBlend, float aspect) => Record("texture", r, null, t, Color.white);
        /// <summary>
        /// The border width and radius are ignored here, and the colour is kept only as the
        /// recorded tint.
        /// </summary>
        public static void DrawTexture(Rect r, Texture t, ScaleMode m, bool alphaBlend, float aspect, Color c, float borderWidth, float borderRadius) => Record("texture", r, null, t, c);
    }

    public static class GUIUtility
    {
        /// <summary>The host's clipboard.</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public class Font : Object
    {
        public Font(string name) { this.name = name; }
        /// <summary>
        /// The size is ignored and no system font is looked up. The font only carries the requested
        /// name, whereas Unity loads a matching installed font.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string name, int size) => new Font(name);
        public static Font CreateDynamicFontFromOSFont(string[] names, int size) => new Font(names.FirstOrDefault() ?? "");
    }
}
