// Stands in for TextMeshPro (TMPro) and the UI base classes it derives from (UnityEngine.EventSystems.UIBehaviour,
// UnityEngine.UI.Graphic, RectTransform). Text is laid out with plain metrics (a wide character is one em, others
// a little over half; one em is fontSize/10 units), giving each visible character a quad of four vertices in
// textInfo.meshInfo[0] with its colour, as the callers read and warp them. Font assets come from real font files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; } = new Vector2(20f, 5f);
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SMOOTH_HINTED = 4121, SMOOTH = 4117, RASTER_HINTED = 4105, RASTER = 4101, SDF = 4134, SDF8 = 8230, SDF16 = 16422, SDF32 = 32806, SDFAA_HINTED = 4169, SDFAA = 4165 }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : EventSystems.UIBehaviour
    {
        public bool raycastTarget { get; set; } = true;
        public virtual Color color { get; set; } = Color.white;
        /// <summary>A graphic lives on a RectTransform, which replaces the plain Transform when it is added.</summary>
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public abstract class MaskableGraphic : Graphic { }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, Midline = 10242, Justified = 520 }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    [Flags] public enum TMP_VertexDataUpdateFlags { None = 0, Vertices = 1, Uv0 = 2, Uv2 = 4, Uv4 = 8, Colors32 = 16, All = 255 }
    public enum AtlasPopulationMode { Static, Dynamic, DynamicOS }

    public struct TMP_CharacterInfo
    {
        public char character;
        public int index;
        public bool isVisible;
        public int materialReferenceIndex;
        public int vertexIndex;
    }

    public struct TMP_MeshInfo
    {
        public Vector3[] vertices;
        public Color32[] colors32;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public TMP_MeshInfo[] meshInfo = { new TMP_MeshInfo { vertices = new Vector3[0], colors32 = new Color32[0] } };
        public TMP_MeshInfo[] CopyMeshInfoVertexData() => meshInfo.Select(m => new TMP_MeshInfo
        {
            vertices = (Vector3[])m.vertices.Clone(), colors32 = (Color32[])m.colors32.Clone()
        }).ToArray();
    }

    public class TMP_FontAsset : UnityEngine.Object
    {
        public Material material { get; set; }
        public Texture2D[] atlasTextures { get; set; }
        public AtlasPopulationMode atlasPopulationMode { get; set; } = AtlasPopulationMode.Dynamic;
        public bool isMultiAtlasTexturesEnabled { get; set; }
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();

        /// <summary>A dynamic SDF font asset over a TrueType/OpenType file (or collection); null if the file is not one.</summary>
        public static TMP_FontAsset CreateFontAsset(string fontFilePath, int faceIndex, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode, int atlasWidth, int atlasHeight)
        {
            byte[] head = new byte[4];
            using (var f = File.OpenRead(fontFilePath)) if (f.Read(head, 0, 4) < 4) return null;
            uint tag = (uint)(head[0] << 24 | head[1] << 16 | head[2] << 8 | head[3]);
            if (tag != 0x00010000 && tag != 0x4F54544F && tag != 0x74746366 && tag != 0x74727565) return null;   // 1.0, OTTO, ttcf, true
            // faceIndex, samplingPointSize, atlasPadding and renderMode are ignored, and the
            // material is always Distance Field, whereas TextMeshPro uses them to load the face
            // and render glyphs into the atlas.
            var atlas = new Texture2D(atlasWidth, atlasHeight, TextureFormat.Alpha8, false) { name = Path.GetFileNameWithoutExtension(fontFilePath) + " Atlas" };
            var mat = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = atlas.name + " Material" };
            mat.mainTexture = atlas;
            return new TMP_FontAsset { name = Path.GetFileNameWithoutExtension(fontFilePath) + " SDF", material = mat, atlasTextures = new[] { atlas } };
        }
    }

    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        private string _text = "";
        private TMP_FontAsset _font;
        private Color _color = Color.white;
        internal bool Dirty = true;
        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();

        public string text { get => _text; set { _text = value ?? ""; Dirty = true; } }
        public TMP_FontAsset font { get => _font; set { _font = value; Dirty = true; } }
        /// <summary>The renderer's material, as the engine keeps them one; the font's until one is set.</summary>
        public Material fontSharedMaterial { get => renderer.sharedMaterial ?? _font?.material; set => renderer.sharedMaterial = value; }
        public float fontSize { get; set; } = 36f;
        public bool extraPadding { get; set; }
        public bool richText { get; set; } = true;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public int maxVisibleLines { get; set; } = 99999;
        /// <summary>
        /// Layout never reads this, whereas TextMeshPro truncates, adds an ellipsis, masks or pages
        /// overflowing text by it.
        /// </summary>
        public TextOverflowModes overflowMode { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public float characterSpacing { get; set; }
        public override Color color { get => _color; set { _color = value; Dirty = true; } }
        public float alpha { get => _color.a; set { _color.a = value; Dirty = true; } }
        public Bounds textBounds { get; private set; }
        public Renderer renderer => GetComponent<MeshRenderer>() ?? gameObject.AddComponent<MeshRenderer>();

        /// <summary>
        /// Empty here; TextMeshPro recomputes the mesh padding from the material's settings.
        /// </summary>
        public void UpdateMeshPadding() { }
        public void ForceMeshUpdate() => ForceMeshUpdate(false, false);
        /// <summary>
        /// Both arguments are ignored and Layout always runs; TextMeshPro uses them to update an
        /// inactive object and to reparse the text.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing) { Layout(); Dirty = false; }
        /// <summary>
        /// Empty here: TextMeshPro pushes the flagged vertex, UV or colour arrays of
        /// textInfo.meshInfo into the mesh, while in this stub edits to them stay in textInfo only.
        /// </summary>
        public void UpdateVertexData(TMP_VertexDataUpdateFlags flags) { }

        private struct G { public char c; public int index; public float x; }
        private static float Advance(char c) => c >= 0x2E80 ? 1f : c == ' ' ? 0.3f : 0.55f;

        private void Layout()
        {
            float em = fontSize / 10f, spacing = characterSpacing / 100f * em, width = rectTransform.sizeDelta.x;
            string t = richText ? GUI.Plain(_text) : _text;
            // Lines: break at '\n', and when wrapping, before the character that would overflow the width.
            var lines = new List<List<G>> { new List<G>() };
            float x = 0;
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (c == '\n') { lines.Add(new List<G>()); x = 0; continue; }
                float adv = Advance(c) * em + spacing;
                if (textWrappingMode == TextWrappingModes.Normal && x > 0 && x + adv > width && width > 0)
                {
                    var cur = lines[lines.Count - 1];
                    int sp = cur.FindLastIndex(p => p.c == ' ');
                    var moved = sp >= 0 && t[i] != ' ' ? cur.Skip(sp + 1).ToList() : new List<G>();
                    if (moved.Count > 0) cur.RemoveRange(sp + 1, moved.Count);
                    float shift = moved.Count > 0 ? moved[0].x : 0;
                    lines.Add(moved.Select(p => new G { c = p.c, index = p.index, x = p.x - shift }).ToList());
                    x = moved.Count > 0 ? moved.Last().x - shift + Advance(moved.Last().c) * em + spacing : 0;
                    if (c == ' ') continue;
                }
                lines[lines.Count - 1].Add(new G { c = c, index = i, x = x });
                x += adv;
            }
            float lineH = em * 1.2f, top = lines.Count * lineH / 2f;
            // Justified takes the left branch, so its lines are not spread to the width as in
            // TextMeshPro. Vertical alignment is ignored too: the block is always centred on y 0.
            bool center = alignment == TextAlignmentOptions.Center || alignment == TextAlignmentOptions.Top || alignment == TextAlignmentOptions.Bottom || alignment == TextAlignmentOptions.Midline;
            bool right = alignment == TextAlignmentOptions.Right || alignment == TextAlignmentOptions.TopRight || alignment == TextAlignmentOptions.BottomRight;
            var chars = new List<TMP_CharacterInfo>();
            var verts = new List<Vector3>();
            Color32 col = _color;
            for (int l = 0; l < lines.Count; l++)
            {
                var line = lines[l];
                float lineW = line.Count == 0 ? 0 : line.Last().x + Advance(line.Last().c) * em;
                float x0 = center ? -lineW / 2f : right ? width / 2f - lineW : -width / 2f;
                float baseY = top - lineH * l - em * 0.9f;
                foreach (var g in line)
                {
                    char c = g.c; int index = g.index; float cx = g.x;
                    bool visible = !char.IsWhiteSpace(c) && !char.IsControl(c) && l < maxVisibleLines;
                    chars.Add(new TMP_CharacterInfo { character = c, index = index, isVisible = visible, vertexIndex = verts.Count });
                    // The quad: bottom-left, top-left, top-right, bottom-right; ascender 0.8 em, descender 0.2 em.
                    float w = Advance(c) * em, lo = baseY - em * 0.2f, hi = baseY + em * 0.8f;
                    if (visible) verts.AddRange(new[] { new Vector3(x0 + cx, lo, 0), new Vector3(x0 + cx, hi, 0), new Vector3(x0 + cx + w, hi, 0), new Vector3(x0 + cx + w, lo, 0) });
                }
            }
            textInfo.characterInfo = chars.ToArray();
            textInfo.characterCount = chars.Count;
            textInfo.meshInfo = new[] { new TMP_MeshInfo { vertices = verts.ToArray(), colors32 = Enumerable.Repeat(col, verts.Count).ToArray() } };
            textBounds = Bounds.Of(verts);
        }

        /// <summary>Regenerates a changed text before the frame is drawn, as the engine does.</summary>
        internal static void UpdateDirty()
        {
            foreach (var t in EngineHost.AllComponents().OfType<TMP_Text>()) if (t.Dirty) t.ForceMeshUpdate();
        }
    }

    public class TextMeshPro : TMP_Text { }
}
