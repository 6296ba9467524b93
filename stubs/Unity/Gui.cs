// Stands in for Unity's immediate-mode GUI (GUI, GUIStyle, GUIStyleState, GUIContent, GUISkin, GUIUtility, Event,
// Font). Nothing is rendered: each frame's OnGUI runs once per input event and once for Repaint, and every
// Label/Box/DrawTexture of the repaint pass is recorded with its rect after GUI.matrix, for the host to print.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }
    [Flags] public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }
    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public EventType rawType => type;
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool alt => (modifiers & EventModifiers.Alt) != 0;
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseDrag || type == EventType.MouseMove;
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        public bool isScrollWheel => type == EventType.ScrollWheel;
        public void Use() { type = EventType.Used; }
    }

    public class GUIContent
    {
        public static GUIContent none => new GUIContent("");
        public string text { get; set; }
        public Texture image { get; set; }
        public string tooltip { get; set; }
        public GUIContent() : this("") { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(Texture image) { this.image = image; text = ""; }
        public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
        public GUIContent(GUIContent c) { text = c.text; image = c.image; tooltip = c.tooltip; }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.white;
        public Texture2D[] scaledBackgrounds { get; set; }
    }

    public class GUIStyle
    {
        public static GUIStyle none => new GUIStyle();
        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public ImagePosition imagePosition { get; set; }
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        public float lineHeight => Size * 1.25f;
        private int Size => fontSize > 0 ? fontSize : 13;

        public GUIStyle() { }
        public GUIStyle(GUIStyle o)
        {
            name = o.name; font = o.font; fontSize = o.fontSize; fontStyle = o.fontStyle; alignment = o.alignment;
            wordWrap = o.wordWrap; richText = o.richText; clipping = o.clipping; imagePosition = o.imagePosition;
            contentOffset = o.contentOffset; fixedWidth = o.fixedWidth; fixedHeight = o.fixedHeight;
            stretchWidth = o.stretchWidth; stretchHeight = o.stretchHeight;
            GUIStyleState S(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };
            RectOffset R(RectOffset r) => new RectOffset(r.left, r.right, r.top, r.bottom);
            normal = S(o.normal); hover = S(o.hover); active = S(o.active); focused = S(o.focused);
            onNormal = S(o.onNormal); onHover = S(o.onHover); onActive = S(o.onActive);
            padding = R(o.padding); margin = R(o.margin); border = R(o.border); overflow = R(o.overflow);
        }

        /// <summary>A plain estimate: wide (CJK) characters are one em, the rest a little over half.</summary>
        public Vector2 CalcSize(GUIContent c)
        {
            string t = GUI.Plain(c?.text ?? "");
            float w = 0, widest = 0; int lines = 1;
            foreach (char ch in t)
            {
                if (ch == '\n') { widest = Math.Max(widest, w); w = 0; lines++; continue; }
                w += (ch >= 0x2E80 ? 1f : 0.55f) * Size;
            }
            widest = Math.Max(widest, w);
            return new Vector2((fixedWidth > 0 ? fixedWidth : widest + padding.horizontal),
                               fixedHeight > 0 ? fixedHeight : lines * lineHeight + padding.vertical);
        }
        public float CalcHeight(GUIContent c, float width)
        {
            Vector2 s = CalcSize(c);
            if (!wordWrap || width <= 0 || s.x <= width) return s.y;
            return Mathf.Ceil((s.x - padding.horizontal) / Math.Max(1f, width - padding.horizontal)) * lineHeight + padding.vertical;
        }
        public void CalcMinMaxWidth(GUIContent c, out float min, out float max) { min = max = CalcSize(c).x; }
    }

    public class GUISkin : Object
    {
        public Font font { get; set; }
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true };
        public GUIStyle box { get; set; } = new GUIStyle { name = "box", alignment = TextAnchor.UpperCenter };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };
        public GUIStyle textField { get; set; } = new GUIStyle { name = "textfield" };
        public GUIStyle textArea { get; set; } = new GUIStyle { name = "textarea", wordWrap = true };
        public GUIStyle window { get; set; } = new GUIStyle { name = "window" };
        public GUIStyle toggle { get; set; } = new GUIStyle { name = "toggle" };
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
        private static readonly Stack<Matrix4x4> Groups = new Stack<Matrix4x4>();
        private static readonly Regex Tags = new Regex("</?(b|i|color|size|material)(=[^>]*)?>");
        /// <summary>What the last frame's repaint pass drew, in call order.</summary>
        public static IReadOnlyList<GuiDraw> LastFrame { get; private set; } = new List<GuiDraw>();
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static GUISkin skin { get; set; } = new GUISkin();
        public static int depth { get; set; }
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }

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
                    matrix = Matrix4x4.identity; color = backgroundColor = contentColor = Color.white; depth = 0; enabled = true; Groups.Clear();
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
            Record(c.image != null ? "texture" : "label", r, c.text, c.image, s?.normal.textColor ?? Color.white);
        }
        public static void Box(Rect r, string text) => Box(r, new GUIContent(text), skin.box);
        public static void Box(Rect r, string text, GUIStyle s) => Box(r, new GUIContent(text), s);
        public static void Box(Rect r, GUIContent c) => Box(r, c, skin.box);
        public static void Box(Rect r, GUIContent c, GUIStyle s) => Record("box", r, c?.text, c?.image ?? s?.normal.background, backgroundColor);
        public static bool Button(Rect r, string text) => Button(r, new GUIContent(text), skin.button);
        public static bool Button(Rect r, string text, GUIStyle s) => Button(r, new GUIContent(text), s);
        public static bool Button(Rect r, GUIContent c, GUIStyle s)
        {
            Box(r, c, s);
            var e = Event.current;
            if (e == null || e.type != EventType.MouseUp || !enabled) return false;
            Vector3 inv = Inverse(e.mousePosition);
            if (!r.Contains(new Vector2(inv.x, inv.y))) return false;
            e.Use(); changed = true;
            return true;
        }
        public static void DrawTexture(Rect r, Texture t) => Record("texture", r, null, t, Color.white);
        public static void DrawTexture(Rect r, Texture t, ScaleMode m) => Record("texture", r, null, t, Color.white);
        public static void DrawTexture(Rect r, Texture t, ScaleMode m, bool alphaBlend) => Record("texture", r, null, t, Color.white);
        public static void DrawTexture(Rect r, Texture t, ScaleMode m, bool alphaBlend, float aspect) => Record("texture", r, null, t, Color.white);
        public static void DrawTexture(Rect r, Texture t, ScaleMode m, bool alphaBlend, float aspect, Color c, float borderWidth, float borderRadius) => Record("texture", r, null, t, c);
        public static void DrawTextureWithTexCoords(Rect r, Texture t, Rect uv) => Record("texture", r, null, t, Color.white);
        public static void BeginGroup(Rect r) { Groups.Push(matrix); matrix = matrix * Matrix4x4.Translate(new Vector3(r.x, r.y, 0)); }
        public static void EndGroup() { if (Groups.Count > 0) matrix = Groups.Pop(); }

        // Screen point back into the current GUI space.
        private static Vector3 Inverse(Vector2 p)
        {
            Vector3 o = matrix.MultiplyPoint3x4(Vector3.zero), ex = matrix.MultiplyPoint3x4(Vector3.right) - o, ey = matrix.MultiplyPoint3x4(Vector3.up) - o;
            float det = ex.x * ey.y - ex.y * ey.x; Vector3 d = new Vector3(p.x, p.y, 0) - o;
            return Math.Abs(det) < 1e-9f ? d : new Vector3((d.x * ey.y - d.y * ey.x) / det, (ex.x * d.y - ex.y * d.x) / det, 0);
        }
        internal static Vector2 ScreenToGui(Vector2 p) => Inverse(p);
    }

    public static class GUIUtility
    {
        /// <summary>The host's clipboard.</summary>
        public static string systemCopyBuffer { get; set; } = "";
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        public static Vector2 GUIToScreenPoint(Vector2 p) { Vector3 v = GUI.matrix.MultiplyPoint3x4(p); return new Vector2(v.x, v.y); }
        public static Vector2 ScreenToGUIPoint(Vector2 p) => GUI.ScreenToGui(p);
        public static void RotateAroundPivot(float angle, Vector2 pivot) =>
            GUI.matrix = Matrix4x4.Translate(pivot) * Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0, 0, angle), Vector3.one) * Matrix4x4.Translate(-(Vector3)pivot) * GUI.matrix;
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivot) =>
            GUI.matrix = Matrix4x4.Translate(pivot) * Matrix4x4.Scale(new Vector3(scale.x, scale.y, 1)) * Matrix4x4.Translate(-(Vector3)pivot) * GUI.matrix;
    }

    public class Font : Object
    {
        public string[] fontNames { get; set; } = new string[0];
        public int fontSize { get; private set; }
        public bool dynamic => true;
        public Font() { }
        public Font(string name) { this.name = name; fontNames = new[] { name }; }
        public static Font CreateDynamicFontFromOSFont(string name, int size) => new Font(name) { fontSize = size };
        public static Font CreateDynamicFontFromOSFont(string[] names, int size) => new Font(names.FirstOrDefault() ?? "") { fontNames = names, fontSize = size };
        public static string[] GetOSInstalledFontNames() => new[] { "Microsoft YaHei", "SimHei", "SimSun", "Arial" };
        public static string[] GetPathsToOSFonts() => new string[0];
        public bool HasCharacter(char c) => true;
    }
}
