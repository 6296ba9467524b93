/*
 * Shows timed lyric lines as world-space TextMeshPro text in front of a camera, with a
 * per-character colour sweep, enter, exit and idle motion, optional warps and pull-in in front of
 * walls. Callers load lines with SetLyrics and call Tick every frame. Tick builds the SDF font and
 * its fallback chain through EnsureFont, finds the line for the playback time with FindIndex,
 * spawns an Entry for a new line and retires the old one, then Animate positions, scales,
 * recolours and bends the vertices of every live entry. Each Entry owns a root object with main,
 * translation and glow TextMeshPro children plus per-text material copies, which DestroyEntry
 * releases; font assets and their atlases go through _fontAssets and ReleaseFonts. Settings are
 * read from Plugin config entries on use, with a default when an entry is null, and Dispose tears
 * everything down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using TMPro;
using FenreRen.Core;
using FenreRen.Core.Lyrics;
using UnityEngine;

namespace FenreRen
{
    /// <summary>
    /// Renders the current lyric line as 3D text in world space in front of the camera.
    /// </summary>
    internal sealed class WorldLyricRenderer : IDisposable
    {
        /// <summary>
        /// Prefix put in front of every log message this class writes.
        /// </summary>
        private const string Tag = "[歌词3D]";
        /// <summary>
        /// Main SDF font every text uses; null until EnsureFont succeeds, and null again after
        /// ReleaseFonts.
        /// </summary>
        private TMP_FontAsset _font;
        /// <summary>
        /// Shared counter that EnsureFont compares with _fontRev; any change releases all fonts and
        /// entries so the next call rebuilds them.
        /// </summary>
        internal static int FontRevision;

        /// <summary>
        /// Parent of every entry and of the effect layer; EnsureFont creates it once and marks it
        /// to survive scene loads.
        /// </summary>
        private GameObject _root;
        /// <summary>
        /// Live entries, oldest first; Spawn keeps at most four and Animate drops retired ones once
        /// they have faded.
        /// </summary>
        private readonly List<Entry> _entries = new List<Entry>();
        private readonly List<UnityEngine.Object> _resources = new List<UnityEngine.Object>();
        /// <summary>
        /// Entry of the line being sung; null between lines, after Retire, or when the last Spawn
        /// returned null.
        /// </summary>
        private Entry _current;
        /// <summary>
        /// Advanced by each Place call; its parity picks the slide direction in Spawn and the
        /// alternating side in Candidates.
        /// </summary>
        private int _serial;
        /// <summary>
        /// Set when no usable font could be built; EnsureFont then returns false without retrying
        /// until ReleaseFonts clears it.
        /// </summary>
        private bool _fontFailed;
        // The font's file name (used to skip it when building the fallback chain).
        private string _mainFontFile = "";
        // Font assets and materials we created; they must be destroyed with the
        // renderer instead of relying on garbage collection.
        private readonly List<UnityEngine.Object> _fontAssets = new List<UnityEngine.Object>();
        /// <summary>
        /// -1 means no revision seen yet, so the first EnsureFont only records the value and
        /// releases nothing.
        /// </summary>
        private int _fontRev = -1;
        /// <summary>
        /// Effect layer, created on first use while FxMode is above zero and parented under _root.
        /// </summary>
        private LyricFx _fx;
        /// <summary>
        /// Last StyleSignature seen; a different value makes Tick discard all entries so the line
        /// respawns with the new style.
        /// </summary>
        private int _styleSig;
        /// <summary>
        /// Index into _lines of the line _current shows; -1 forces a spawn on the next active tick.
        /// </summary>
        private int _renderIndex = -1;
        /// <summary>
        /// Unscaled time before which a failed spawn is not retried; set 0.8 s ahead on each spawn
        /// attempt.
        /// </summary>
        private float _retryAt;

        // Overlay shader for the see-through-walls mode: the plain Distance Field
        // shader with _ZTest = Always.
        private static bool _overlayTried;
        /// <summary>
        /// Result of the one-time overlay shader lookup, shared by every instance because the
        /// fields are static.
        /// </summary>
        private static bool _overlayOk;
        private static Shader _overlayShader;
        /// <summary>
        /// Duration of the last Animate pass in milliseconds, taken with Stopwatch.
        /// </summary>
        internal static float LastTickMs;
        /// <summary>
        /// Text of the most recent line that Tick found active and non-blank.
        /// </summary>
        internal static string LastLineText = "";
        /// <summary>
        /// WrapText leaves lines of 14 text elements or fewer on one line.
        /// </summary>
        private const int WrapThreshold = 14;
        /// <summary>
        /// When wall pull-in would bring a line nearer than this, Animate switches to a fallback
        /// distance just short of the hit.
        /// </summary>
        private const float MinDist = 0.6f;
        /// <summary>
        /// Layer mask of everything that counts as a wall, computed once per process by WallMask.
        /// </summary>
        private static int _wallMask;
        private static bool _wallMaskTried;

        /// <summary>
        /// FindIndex binary-searches this list, so lines must be sorted by time.
        /// </summary>
        private List<LrcLine> _lines = new List<LrcLine>();
        /// <summary>
        /// Translation lines, matched to original lines by timestamp in TransFor.
        /// </summary>
        private List<LrcLine> _trans = new List<LrcLine>();
        /// <summary>
        /// Key of the track the current lines belong to; Tick compares it with the caller's key to
        /// spot a track change.
        /// </summary>
        private string _songKey = "";

        /// <summary>
        /// Reports one of three states: font failed, font ready, or font not built yet.
        /// </summary>
        internal string RenderStatus
        {
            get
            {
                return _fontFailed ? "3D歌词：字体不可用（已回退屏幕歌词）"
                     : (_font != null ? "3D歌词：世界空间 SDF（TMP）" : "3D歌词：等待进入地图");
            }
        }

        /// <summary>
        /// Null arguments become empty lists; entries are cleared and _renderIndex reset so nothing
        /// from the previous song stays on screen.
        /// </summary>
        internal void SetLyrics(string songKey, List<LrcLine> lines, List<LrcLine> trans = null)
        {
            _songKey = songKey ?? "";
            _lines = lines ?? new List<LrcLine>();
            _trans = trans ?? new List<LrcLine>();
            _renderIndex = -1;
            ClearEntries();
        }

        /// <summary>
        /// Removes all entries at once, with no fade, and forces a fresh spawn when a line becomes
        /// active again.
        /// </summary>
        internal void Hide()
        {
            ClearEntries();
            _renderIndex = -1;
        }

        /// <summary>
        /// Passes the current track's key, or null when there is no player or track; a null key
        /// leaves _songKey as it is.
        /// </summary>
        internal void Tick(MusicPlayer player, Camera camera, float nowSeconds)
            => Tick(player != null && player.Current != null
                ? player.Current.Key : null, camera, nowSeconds);

        /// Renders for any track. Excluding a song must not stop other lyrics
        /// from animating, so the caller supplies the current track key.
        internal void Tick(string songKey, Camera camera, float nowSeconds)
        {
            // Without a camera or lines everything is cleared; a font failure clears entries but
            // keeps _renderIndex.
            if (camera == null || _lines.Count == 0) { Hide(); return; }
            if (!EnsureFont()) { ClearEntries(); return; }
            // Only a non-empty key that differs from the stored one counts as a track change, so
            // an empty key never clears entries.
            if (!string.IsNullOrEmpty(songKey) && _songKey != songKey)
            {
                _songKey = songKey;
                ClearEntries();
                _renderIndex = -1;
            }

            double positionMs = nowSeconds * 1000.0;
            // Before the first line's timestamp FindIndex returns -1 and all entries are hidden.
            int index = FindIndex(nowSeconds);
            if (index < 0) { Hide(); return; }

            LrcLine line = _lines[index];
            double start = line.Time.TotalMilliseconds;
            // A line ends where the next begins, or 5 s after its start if it is the last line; a
            // next line at the same time or earlier gives 2.5 s, so lines at 12000 and 12000 ms
            // give end 14500.
            double end = index + 1 < _lines.Count ? _lines[index + 1].Time.TotalMilliseconds : start + 5000;
            if (end <= start) end = start + 2500;
            // Past the end or on a blank line the current entry is retired but still animated so
            // it fades out; _renderIndex is kept, so the same line does not spawn again.
            if (positionMs >= end || string.IsNullOrWhiteSpace(line.Text))
            {
                Retire();
                Animate(camera, positionMs);
                return;
            }

            // A change to any styling setting folded into the signature throws away existing
            // entries so the next step respawns them.
            int sig = StyleSignature();
            if (sig != _styleSig)
            {
                _styleSig = sig;
                ClearEntries();
                _renderIndex = -1;
            }
            LastLineText = line.Text;
            // Spawns on a new line index, or retries the same line when the last spawn returned
            // null and 0.8 s have passed.
            if (index != _renderIndex || (_current == null && Time.unscaledTime >= _retryAt))
            {
                Retire();
                _renderIndex = index;
                _retryAt = Time.unscaledTime + 0.8f;
                _current = Spawn(line, end, camera);
            }

            // The effect layer is created lazily and only once a root exists, which EnsureFont
            // guarantees by this point.
            if (FxMode > 0)
            {
                if (_fx == null && _root != null) _fx = LyricFx.Create(_root.transform);
                if (_fx != null)
                {
                    // Uses the entry's smoothed distance so effects follow the line when it is
                    // pulled in front of a wall.
                    float d = (_current != null && _current.Dist > 0.01f) ? _current.Dist : Distance;
                    _fx.Tick(camera, d, FxMode, index, positionMs, start, end, line.Text.Length);
                }
            }
            Animate(camera, positionMs);
        }

        /// <summary>
        /// Returns true once _font is usable. A revision change first releases fonts and entries; a
        /// failure is remembered and not retried until the revision changes.
        /// </summary>
        private bool EnsureFont()
        {
            int rev = FontRevision;
            if (rev != _fontRev)
            {
                // On the very first call there is nothing to release, only the revision to record.
                if (_fontRev >= 0) { ReleaseFonts(); ClearEntries(); _renderIndex = -1; }
                _fontRev = rev;
            }
            if (_font != null) return true;
            if (_fontFailed) return false;
            try
            {
                // A rebuild after a revision change or a failure keeps the root it already has.
                if (_root == null) _root = new GameObject("FenreRen world lyrics");
                // The root is marked to persist across scene loads on each build attempt, so
                // entries parented to it are not destroyed by a map change.
                UnityEngine.Object.DontDestroyOnLoad(_root);

                // The player's choice wins; otherwise walk the family list
                // and take the first SDF atlas that actually generates.
                string pref = Plugin.LyricFont != null ? (Plugin.LyricFont.Value ?? "").Trim() : "";
                // A preferred font that resolves to a file is tried first; if its atlas fails or
                // its shader is unsupported, the asset is released and the automatic list is used.
                if (pref.Length > 0)
                {
                    string prefFile = FontLibrary.ResolveFile(pref);
                    if (prefFile == null)
                        Plugin.Log?.LogWarning(Tag + " 指定的字体「" + pref + "」没装在系统里，改用自动选择");
                    else
                    {
                        TMP_FontAsset asset = FileFont(prefFile);
                        if (asset != null && asset.material != null && asset.material.shader.isSupported)
                        { _font = asset; _mainFontFile = Path.GetFileName(prefFile); }
                        else
                        {
                            if (asset != null) ReleaseAsset(asset);
                            Plugin.Log?.LogWarning(Tag + " 指定的字体「" + pref + "」生成图集失败，改用自动选择");
                        }
                    }
                }
                if (_font == null)
                {
                    string[] auto = FontLibrary.AutoFiles();
                    // Tries each automatic font in order and stops at the first one whose material
                    // and shader are usable; rejected assets are released at once.
                    for (int k = 0; k < auto.Length && _font == null; k++)
                    {
                        TMP_FontAsset asset = FileFont(auto[k]);
                        if (asset == null) continue;
                        if (asset.material != null && asset.material.shader.isSupported)
                        { _font = asset; _mainFontFile = Path.GetFileName(auto[k]); }
                        else ReleaseAsset(asset);
                    }
                }
                // The throw lands in the catch below, which sets _fontFailed so Tick stops trying
                // and falls back.
                if (_font == null) throw new InvalidOperationException("系统里没有能生成 SDF 图集的字体");
                // The main asset and its material are tracked so ReleaseFonts destroys them with
                // their atlases.
                _fontAssets.Add(_font);
                _fontAssets.Add(_font.material);
                BuildFallbacks();
                Plugin.Log?.LogInfo(Tag + " SDF 字体就绪（主 " + _mainFontFile
                    + "）· 系统字体 " + FontLibrary.Count + " 个");
                return true;
            }
            catch (Exception ex)
            {
                // Clears _font so RenderStatus and Tick both see the failed state.
                _fontFailed = true; _font = null;
                Plugin.Log?.LogWarning(Tag + " SDF 字体不可用，回退屏幕歌词：" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Fallback chain for characters the main font lacks (Korean / Thai /
        /// Vietnamese).
        /// </summary>
        private void BuildFallbacks()
        {
            // Every accepted fallback is added to _fontAssets as soon as it is built, so it is
            // released later even if a later step throws.
            List<TMP_FontAsset> list = new List<TMP_FontAsset>();
            List<string> names = new List<string>();
            try
            {
                foreach (string path in FontLibrary.Fallbacks())
                {
                    // Skips the file already used as the main font, comparing file names without
                    // case.
                    if (string.Equals(Path.GetFileName(path), _mainFontFile,
                        StringComparison.OrdinalIgnoreCase)) continue;
                    TMP_FontAsset fb = FileFont(path);
                    if (fb == null) continue;
                    if (fb.material == null || !fb.material.shader.isSupported)
                    {
                        ReleaseAsset(fb);
                        continue;
                    }
                    // Dynamic population and multi-atlas textures let a fallback atlas grow as new
                    // glyphs appear; each is set in its own try so one failure does not drop the
                    // font.
                    try { fb.atlasPopulationMode = AtlasPopulationMode.Dynamic; } catch { }
                    try { fb.isMultiAtlasTexturesEnabled = true; } catch { }
                    list.Add(fb);
                    _fontAssets.Add(fb);
                    if (fb.material != null) _fontAssets.Add(fb.material);
                    names.Add(Path.GetFileName(path));
                }
                // With no usable fallback the main font keeps its existing fallback table and only
                // a warning is logged.
                if (list.Count == 0)
                {
                    Plugin.Log?.LogWarning(Tag + " 没找到任何回退字体：日/韩/泰文可能显示成方块");
                    return;
                }
                // The fallback list is attached to the main font only, and only after every
                // candidate has been tried.
                _font.fallbackFontAssetTable = list;
                try { _font.isMultiAtlasTexturesEnabled = true; } catch { }
                Plugin.Log?.LogInfo(Tag + " 字体回退链：" + string.Join(" → ", names.ToArray())
                    + "（韩文 / 泰文 / 越南文不会再显示成方块）");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning(Tag + " 设置字体回退链失败：" + ex.Message);
            }
        }

        /// <summary>Builds an SDF atlas from a font file; bare file names are looked up in
        /// the system font folder.</summary>
        private static TMP_FontAsset FileFont(string nameOrPath)
        {
            // Rooted paths are used as given; anything else is joined with the system Fonts
            // folder, and a missing file gives null.
            string full = Path.IsPathRooted(nameOrPath) ? nameOrPath
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), nameOrPath);
            if (!File.Exists(full)) return null;
            try
            {
                // Builds a dynamic atlas from face 0 at sampling size 64 with padding 8, SDFAA
                // rendering and a 1024 by 1024 texture; any exception gives null.
                return TMP_FontAsset.CreateFontAsset(full, 0, 64, 8,
                    UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA,
                    1024, 1024);
            }
            catch { return null; }
        }

        /// <summary>
        /// Frees an asset that was rejected before it reached _fontAssets: its atlas textures, its
        /// material, then the asset.
        /// </summary>
        private static void ReleaseAsset(TMP_FontAsset asset)
        {
            foreach (Texture2D t in asset.atlasTextures)
                if (t != null) UnityEngine.Object.Destroy(t);
            if (asset.material != null) UnityEngine.Object.Destroy(asset.material);
            UnityEngine.Object.Destroy(asset);
        }

        // 翻译：时间戳与原文这句相同（差不到 0.3s）的那行；[歌词] Translation 关掉时为空
        private string TransFor(LrcLine line)
        {
            if (Plugin.LyricTranslation == null || !Plugin.LyricTranslation.Value) return "";
            // A linear scan where the first translation within 300 ms wins, so of two close
            // translations the earlier one in list order is used.
            foreach (LrcLine t in _trans)
                if (Math.Abs((t.Time - line.Time).TotalMilliseconds) < 300) return t.Text ?? "";
            return "";
        }

        /// <summary>
        /// Builds the main, translation and glow texts for a line, sizes and places them, and
        /// prepares per-character data for Animate. Returns null without a root or font, or when
        /// placement fails.
        /// </summary>
        private Entry Spawn(LrcLine line, double endMs, Camera camera)
        {
            if (_root == null || _font == null) return null;
            // Cuts to 160 text elements, strips punctuation, then wraps; since stripping comes
            // first, when it is enabled only whitespace remains to break on.
            string text = WrapText(StripPunct(Limit(line.Text, 160)));
            // The animation spans from the line's start to endMs, and SlideDir alternates with
            // _serial parity for the slide-in enter mode.
            Entry e = new Entry
            {
                Root = new GameObject("FenreRen lyric"),
                LineText = text,
                Animation = new LyricAnimation(text, line.Time.TotalMilliseconds, endMs - line.Time.TotalMilliseconds, false, true),
                Born = Time.unscaledTime,
                SlideDir = _serial % 2 == 0 ? 1f : -1f
            };
            // Parented under the shared root without keeping world position, so the root's later
            // placement drives everything.
            e.Root.transform.SetParent(_root.transform, false);
            e.Main = MakeText(e.Root, "Original", text, 36f);
            e.Translation = MakeText(e.Root, "Translation", TransFor(line), 36f * 0.72f);
            // Keeps the per-text material copies from MakeText so DestroyEntry can destroy them.
            e.Mat = e.Main.fontSharedMaterial;
            e.TransMat = e.Translation.fontSharedMaterial;
            // The main layer's glow alpha is zeroed, so the highlight comes only from the separate
            // glow layer.
            if (e.Mat != null && e.Mat.HasProperty("_GlowColor"))
            {
                Color glowColor = e.Mat.GetColor("_GlowColor"); glowColor.a = 0f; e.Mat.SetColor("_GlowColor", glowColor);
            }
            // A second copy of the same text; UpdateGlowLayer fills its per-character alpha from
            // the lit fractions.
            e.Glow = MakeText(e.Root, "Glow", text, 36f);
            Material gm = e.Glow.fontSharedMaterial;
            if (gm != null && gm.HasProperty("_GlowColor"))
            {
                Color lit = LyricColors.Lit;
                // Clean inner highlight in the song's main colour; no blur, no Underlay shadow.
                gm.SetColor("_GlowColor", new Color(lit.r, lit.g, lit.b, 1f));
                if (gm.HasProperty("_GlowPower")) gm.SetFloat("_GlowPower", 0.62f);
                if (gm.HasProperty("_GlowOuter")) gm.SetFloat("_GlowOuter", 0.33f);
                gm.DisableKeyword("UNDERLAY_ON");
                if (gm.HasProperty("_GlowInner")) gm.SetFloat("_GlowInner", 0.08f);
                if (gm.HasProperty("_GlowOffset")) gm.SetFloat("_GlowOffset", 0.02f);
            }
            // Both text boxes are 46% of the visible width at the lyric distance, and wrapping
            // happens inside that width.
            float worldWidth = WorldWidth(camera);
            e.Main.rectTransform.sizeDelta = new Vector2(worldWidth, 20f);
            e.Translation.rectTransform.sizeDelta = new Vector2(worldWidth, 20f);
            // Target height in pixels of a 1080-high view: LyricSize, 56 by default, times
            // SizeScale.
            float padded = (Plugin.LyricSize != null ? Plugin.LyricSize.Value : 56f) * SizeScale;
            float size = CalibrateFont(camera, e.Main, e.Translation, padded);
            // The translation sits below the main line by 0.6 of its height plus 0.1 units.
            e.Translation.transform.localPosition = new Vector3(0f, -size * 0.6f - 0.1f, 0f);
            // The glow copies the main text's size, spacing, box and scale so both lay out
            // identically; UpdateGlowLayer copies vertices index by index and needs that.
            e.Glow.fontSize = e.Main.fontSize;
            e.Glow.characterSpacing = e.Main.characterSpacing;
            e.Glow.rectTransform.sizeDelta = e.Main.rectTransform.sizeDelta;
            e.Glow.transform.localScale = e.Main.transform.localScale;
            // Negative local z puts the glow just in front of the main text, because the root's
            // forward points away from the camera.
            e.Glow.transform.localPosition = new Vector3(0f, 0f, -0.003f);
            e.Glow.color = Color.white;
            // Forces the glow mesh to build now so its textInfo exists before the first Animate
            // pass.
            e.Glow.ForceMeshUpdate();
            e.Main.color = Color.white;
            e.Translation.color = LyricColors.Sub;

            // A failed placement destroys the half-built entry, which leaves _current null and
            // lets Tick retry after _retryAt.
            if (!Place(e, camera))
            {
                DestroyEntry(e);
                return null;
            }
            // Snapshot of the unanimated vertices after CalibrateFont's final mesh update; Animate
            // restores from it each frame before applying offsets.
            e.Original = e.Main.textInfo.CopyMeshInfoVertexData();
            int count = e.Main.textInfo.characterCount;
            // Per-character arrays all sized by the main text's character count, including
            // characters that are not visible.
            e.CharacterToGrapheme = new int[count];
            e.LitT = new float[count];
            e.JitterX = new float[count];
            e.JitterY = new float[count];
            for (int k = 0; k < count; k++)
            {
                // Fixed scatter in [-0.5, 0.5] from the character index alone, so warp mode 3
                // scatters the same way on every line.
                e.JitterX[k] = Hash01(k) - 0.5f;
                e.JitterY[k] = Hash01(k + 977) - 0.5f;
            }
            // Maps each character to the last grapheme whose SourceStart is at or before its
            // source index; with graphemes starting at 0, 2 and 3, a character from index 2 maps
            // to grapheme 1.
            for (int i = 0; i < e.CharacterToGrapheme.Length; i++)
            {
                int source = e.Main.textInfo.characterInfo[i].index;
                int grapheme = 0;
                while (grapheme + 1 < e.Animation.Graphemes.Length && e.Animation.Graphemes[grapheme + 1].SourceStart <= source) grapheme++;
                e.CharacterToGrapheme[i] = grapheme;
            }
            // The new entry starts with its glow layer on, if the glow setting allows it.
            SetGlow(e, true);
            _entries.Add(e);
            // Beyond four entries the oldest is destroyed at once, even if it is still fading.
            while (_entries.Count > 4)
            {
                Entry old = _entries[0];
                _entries.RemoveAt(0);
                DestroyEntry(old);
            }
            return e;
        }

        /// <summary>
        /// Creates one TextMeshPro child with its own material copy, so per-entry changes never
        /// touch the font's shared material; DestroyEntry must free that copy.
        /// </summary>
        private TextMeshPro MakeText(GameObject parent, string label, string value, float size)
        {
            GameObject go = new GameObject(label);
            go.transform.SetParent(parent.transform, false);
            TextMeshPro text = go.AddComponent<TextMeshPro>();
            text.font = _font;
            text.fontSize = size;
            text.extraPadding = true;
            text.text = value;
            // Rich text is off, so angle brackets in lyrics are shown literally.
            text.richText = false;
            text.textWrappingMode = TextWrappingModes.Normal;
            // At most three lines; anything beyond ends in an ellipsis.
            text.maxVisibleLines = 3;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.alignment = TextAlignmentOptions.Center;
            text.characterSpacing = CharSpacing;
            text.color = Color.white;
            text.raycastTarget = false;
            Material mat = new Material(text.fontSharedMaterial);
            text.fontSharedMaterial = mat;
            // The overlay shader is swapped in before ApplyMaterial, so the material settings land
            // on the final shader.
            TryOverlayShader(mat);
            ApplyMaterial(mat, false);
            // Recomputes mesh padding after the material changes so outline and glow have room.
            text.UpdateMeshPadding();
            text.renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            text.renderer.receiveShadows = false;
            return text;
        }

        private bool Place(Entry e, Camera camera)
        {
            // Takes the first position Candidates yields and returns true; false only if it yields
            // nothing. Each call advances _serial.
            foreach (Vector3 p in Candidates(camera, _serial++))
            {
                SetAt(e, camera.ViewportToWorldPoint(p), camera, p);
                return true;
            }
            return false;
        }

        private static void SetAt(Entry e, Vector3 p, Camera camera, Vector3 viewport)
        {
            // Anchor and Viewport are only starting values; Animate rebuilds the anchor from
            // Viewport and distance every frame.
            e.Root.transform.position = p;
            e.Orientation = Face(p, camera);
            e.Root.transform.rotation = e.Orientation;
            e.Anchor = p;
            e.Viewport = viewport;
        }

        private IEnumerable<Vector3> Candidates(Camera camera, int serial)
        {
            // Centred layout: one position in the horizontal middle, height clamped to [0.2, 0.8],
            // at the lyric distance.
            if (LyricLayout == 1)
            {
                Vector3 center = camera.ViewportToWorldPoint(new Vector3(0.5f,
                    Mathf.Clamp(LyricY, 0.2f, 0.8f), Distance));
                yield return camera.WorldToViewportPoint(center);
                yield break;
            }
            // Edge is clamped to [0.12, 0.4] and height to [0.1, 0.9] before positions are built.
            float edge = Mathf.Clamp(LyricEdge, 0.12f, 0.4f);
            float y = Mathf.Clamp(LyricY, 0.1f, 0.9f);
            int pinned = LyricSide;
            float side;
            // Side 0 alternates per line. Side 1 (left) pins +1, which takes x = edge. Side 2
            // (right) pins -1, which takes x = 1 − edge. With edge 0.25 that gives 0.25 then
            // 0.33, or 0.75 then 0.67.
            if (pinned == 0) side = serial % 2 == 0 ? -1f : 1f;
            else if (pinned == 1) side = 1f;
            else side = -1f;
            float xa = 1f - edge;
            float xb = edge;
            // Each side yields two positions, the second 0.08 further toward the centre.
            float[] xs = side < 0f ? new[] { xa, xa - 0.08f } : new[] { xb, xb + 0.08f };
            foreach (float x in xs)
            {
                // Keeps x within [0.05, 0.95]; the round trip through world space keeps z equal to
                // the lyric distance.
                float cx = Mathf.Clamp(x, 0.05f, 0.95f);
                Vector3 p = camera.ViewportToWorldPoint(new Vector3(cx, y, Distance));
                yield return camera.WorldToViewportPoint(p);
            }
        }

        private static Quaternion Face(Vector3 point, Camera camera)
        {
            // Points the text's forward from the camera to the point, which makes TextMeshPro read
            // correctly from the camera; a point on the camera itself takes the camera's rotation.
            Vector3 toCamera = point - camera.transform.position;
            return toCamera.sqrMagnitude <= 0.000001f ? camera.transform.rotation
                : Quaternion.LookRotation(toCamera, camera.transform.up);
        }

        /// <summary>True while the see-through-walls mode is switched on.</summary>
        private static bool ThroughWallOn { get { try { return Plugin.LyricThroughWall != null && Plugin.LyricThroughWall.Value; } catch { return false; } } }

        /// <summary>
        /// Switches a material to the distance field shader with depth test off, so the text draws
        /// over scene geometry; only when the see-through-walls setting is on.
        /// </summary>
        private static void TryOverlayShader(Material m)
        {
            if (!ThroughWallOn || m == null) return;
            // The shader lookup runs once per process, and its result is logged once.
            if (!_overlayTried)
            {
                _overlayTried = true;
                try
                {
                    _overlayShader = Shader.Find("TextMeshPro/Distance Field");
                    _overlayOk = _overlayShader != null && _overlayShader.isSupported;
                }
                catch { _overlayOk = false; }
                Plugin.Log?.LogInfo(Tag + " 穿透地形：" + (_overlayOk
                    ? "已切到 TextMeshPro/Distance Field（_ZTest=Always）"
                    : "shader 不可用，回退「贴墙自动拉近」"));
            }
            if (!_overlayOk) return;
            try
            {
                if (m.shader != _overlayShader) m.shader = _overlayShader;
                if (m.HasProperty("_ZTest")) m.SetFloat("_ZTest", 8f); // Always
                // Queue 5000 draws the text after the usual geometry queues.
                m.renderQueue = 5000;
            }
            catch { }
        }

        private static void ApplyMaterial(Material material, bool isDark)
        {
            float brightness = Brightness;
            Color fill = new Color(1f, 1f, 1f, 1f);
            Color lit = LyricColors.Lit;
            // Outline and glow share one colour: Lit times brightness, clamped; Lit (0.4, 0.6,
            // 0.8) at 1.3 gives (0.52, 0.78, 1.0).
            Color outline = new Color(
                Mathf.Clamp01(lit.r * brightness),
                Mathf.Clamp01(lit.g * brightness),
                Mathf.Clamp01(lit.b * brightness), 1f);
            if (material.HasProperty("_FaceColor")) material.SetColor("_FaceColor", fill);
            if (material.HasProperty("_Color")) material.SetColor("_Color", fill);
            // Weight 1 or more dilates the face to 0.42, otherwise 0.24.
            if (material.HasProperty("_FaceDilate")) material.SetFloat("_FaceDilate", LyricWeight >= 1 ? 0.42f : 0.24f);
            // A thin outline keeps the white text readable against busy backgrounds.
            if (material.HasProperty("_OutlineWidth"))
            {
                material.SetFloat("_OutlineWidth", 0.16f);
                material.EnableKeyword("OUTLINE_ON");
            }
            // A near-black outline unless isDark, which uses a translucent white one.
            if (material.HasProperty("_OutlineColor"))
                material.SetColor("_OutlineColor", isDark ? new Color(1f, 1f, 1f, 0.8f)
                    : new Color(0.01f, 0.015f, 0.025f, 0.95f));
            // A soft glow in the lyric's own main colour. Off ⇒ keyword cleared.
            try
            {
                // The glow is on only when its setting is on and the strength is above 0.01;
                // strength defaults to 0.3 and is clamped to [0, 1] as the glow alpha.
                bool glow = Plugin.LyricGlow != null && Plugin.LyricGlow.Value;
                float gs = Plugin.LyricGlowStrength != null ? Plugin.LyricGlowStrength.Value : 0.3f;
                if (material.HasProperty("_GlowColor"))
                {
                    if (glow && gs > 0.01f)
                    {
                        material.EnableKeyword("GLOW_ON");
                        // The glow uses the song's main colour at the user's strength.
                        material.SetColor("_GlowColor", new Color(outline.r, outline.g, outline.b,
                            Mathf.Clamp01(gs)));
                        if (material.HasProperty("_GlowPower")) material.SetFloat("_GlowPower", 0.28f);
                        if (material.HasProperty("_GlowInner")) material.SetFloat("_GlowInner", 0.02f);
                        if (material.HasProperty("_GlowOuter")) material.SetFloat("_GlowOuter", 0.5f);
                        if (material.HasProperty("_GlowOffset")) material.SetFloat("_GlowOffset", 0.05f);
                    }
                    else material.DisableKeyword("GLOW_ON");
                }
            }
            catch { }
            // Sets the depth test to Always again whenever see-through-walls is on and the shader
            // has the property.
            if (ThroughWallOn && material.HasProperty("_ZTest")) material.SetFloat("_ZTest", 8f);

            // Depth 1 or 2 adds a bevel and a dark offset underlay, both stronger at 2; Spawn
            // later turns the underlay off on the glow layer's material.
            int depth = DepthLevel;
            if (depth > 0)
            {
                if (material.HasProperty("_Bevel"))
                {
                    material.EnableKeyword("BEVEL_ON");
                    material.SetFloat("_Bevel", depth == 2 ? 0.9f : 0.45f);
                    if (material.HasProperty("_BevelType")) material.SetFloat("_BevelType", depth == 2 ? 2f : 1f);
                    if (material.HasProperty("_BevelWidth")) material.SetFloat("_BevelWidth", 0.18f);
                    if (material.HasProperty("_BevelOffset")) material.SetFloat("_BevelOffset", 0.03f);
                    if (material.HasProperty("_BevelClamp")) material.SetFloat("_BevelClamp", 0.65f);
                    if (material.HasProperty("_BevelRoundness")) material.SetFloat("_BevelRoundness", 0.35f);
                }
                if (material.HasProperty("_UnderlayColor"))
                {
                    material.EnableKeyword("UNDERLAY_ON");
                    material.SetColor("_UnderlayColor", new Color(
                        0f, 0f, 0f, depth == 2 ? 0.55f : 0.35f));
                    if (material.HasProperty("_UnderlayOffsetX")) material.SetFloat("_UnderlayOffsetX", 0.22f);
                    if (material.HasProperty("_UnderlayOffsetY")) material.SetFloat("_UnderlayOffsetY", -0.22f);
                    if (material.HasProperty("_UnderlayDilate")) material.SetFloat("_UnderlayDilate", 0.12f);
                    if (material.HasProperty("_UnderlaySoftness")) material.SetFloat("_UnderlaySoftness", 0.18f);
                }
            }
        }

        private void Retire()
        {
            // Does nothing without a current entry, so calling it again between lines is harmless.
            if (_current == null) return;
            // The retire time starts the exit fade in Animate; the entry stays in _entries until
            // that fade ends.
            _current.Retired = Time.unscaledTime;
            SetGlow(_current, false);
            _current = null;
        }

        /// <summary>The accent layer is on only while its own entry is
        /// the current line.</summary>
        private static void SetGlow(Entry e, bool on)
        {
            // The glow is wanted only when on is true and LyricGlow is not switched off; a missing
            // setting counts as on.
            if (e == null || e.Glow == null) return;
            bool want = on && (Plugin.LyricGlow == null || Plugin.LyricGlow.Value);
            e.GlowOn = want;
            // Toggle through the GameObject only.
            if (e.Glow.gameObject.activeSelf != want)
                e.Glow.gameObject.SetActive(want);
        }

        /// <summary>Glow alpha = highlight intensity; 0 makes the shader's
        /// outer pass add exactly nothing.</summary>
        private static void SetGlowAlpha(Material m, float a)
        {
            // Writes the colour only when alpha differs by at least 0.001, so repeated calls with
            // one value cost no material change.
            if (m == null || !m.HasProperty("_GlowColor")) return;
            Color c = m.GetColor("_GlowColor");
            if (Mathf.Abs(c.a - a) < 0.001f) return;
            c.a = a;
            m.SetColor("_GlowColor", c);
        }

        private static int StyleSignature()
        {
            // Combines styling settings with a multiply-by-31 hash. Spacing is rounded to 0.1 and
            // scale and rest alpha to 0.01, so smaller changes do not respawn lines. An exception
            // leaves the hash built so far.
            int h = 17;
            try
            {
                h = h * 31 + (Plugin.LyricColorLit != null ? Plugin.LyricColorLit.Value.GetHashCode() : 0);
                h = h * 31 + (Plugin.LyricColorRest != null ? Plugin.LyricColorRest.Value.GetHashCode() : 0);
                h = h * 31 + (Plugin.LyricColorSub != null ? Plugin.LyricColorSub.Value.GetHashCode() : 0);
                h = h * 31 + MotionMode;
                h = h * 31 + WarpMode;
                h = h * 31 + Mathf.RoundToInt(CharSpacing * 10f);
                h = h * 31 + Mathf.RoundToInt(SizeScale * 100f);
                h = h * 31 + (Plugin.LyricSize != null ? Plugin.LyricSize.Value : 0);
                h = h * 31 + LyricWeight;
                h = h * 31 + Mathf.RoundToInt(RestAlpha * 100f);
                h = h * 31 + DepthLevel;
                h = h * 31 + (Plugin.LyricFont != null && Plugin.LyricFont.Value != null ? Plugin.LyricFont.Value.GetHashCode() : 0);
            }
            catch { }
            return h;
        }

        private void Animate(Camera camera, double positionMs)
        {
            long startTicks = Stopwatch.GetTimestamp();
            // Walks backwards so RemoveAt leaves the indices still to visit unchanged.
            for (int idx = _entries.Count - 1; idx >= 0; idx--)
            {
                Entry e = _entries[idx];
                float now = Time.unscaledTime;
                float age = now - e.Born;
                // Exit progress: 0 while the entry is not retired, 1 at 0.55 s after retirement,
                // when the entry is destroyed.
                float out0 = e.Retired < 0 ? 0f : (now - e.Retired) / 0.55f;
                if (e.Retired >= 0 && out0 >= 1f)
                {
                    _entries.RemoveAt(idx);
                    DestroyEntry(e);
                    continue;
                }
                // Entry takes 0.26 s; inOut is a quadratic ease-out, so at age 0.13 enter is 0.5
                // and inOut is 0.75.
                float enter = Mathf.Clamp01(age / 0.26f);
                float inOut = 1f - (1f - enter) * (1f - enter);
                // outt divides again by 0.55, so it reaches 1 about 0.30 s after retirement; accel
                // is its square, which makes the fade and exit motion start slowly.
                float outt = e.Retired >= 0 ? Mathf.Clamp01(out0 / 0.55f) : 0f;
                float accel = outt * outt;
                // Enter mode 0 fades linearly; 1 rises from below; 2 springs up from 70% scale
                // with a slight overshoot; 3 slides in sideways along SlideDir.
                int fin = EnterAnim, fout = ExitAnim;
                float alpha = fin == 0 ? enter : inOut;
                float scale;
                if (fin == 2) scale = 0.7f + 0.3f * inOut + 0.07f * Mathf.Sin(enter * Mathf.PI); // Spring
                else scale = 0.94f + 0.06f * inOut;                                              // Pop
                float sink = fin == 1 ? 0.22f * (1f - inOut) : (fin == 2 ? 0.08f * (1f - inOut) : 0f);
                float slide = fin == 3 ? 1.1f * (1f - inOut) * e.SlideDir : 0f;
                // Exit mode 2 shrinks up to 30%, the others grow 7%; mode 3 sinks, mode 1 rises
                // and moves further away along the camera's forward axis.
                float outAlpha = 1f - accel;
                float outScale = fout == 2 ? 1f - 0.3f * accel : 1f + 0.07f * accel;
                float outSink = fout == 3 ? -0.85f * accel : (fout == 1 ? 0.75f * accel : 0f);
                float outSlide = fout == 1 ? 0.55f * accel : 0.12f * accel;
                // ---- idle motion presets ----
                float mt = (now - e.Born) * 2f * Mathf.PI * 0.22f;
                // Breath sets scale pulsing and Drift sets sway or bob amplitude; idle motion runs
                // at 0.22 cycles per second times each mode's factor.
                float br = Breath, dr = Drift;
                float pRotZdeg = 0f, pDeltaUp = 0f, pDeltaRight = 0f;
                switch (MotionMode) // 0 off 1 breathe 2 bob 3 sway 4 pop 5 breeze
                {
                    case 1: if (br > 0.001f) scale *= 1f + br * Mathf.Sin(mt); break;
                    case 2: pDeltaUp = dr * 8f * Mathf.Sin(mt * 0.8f); break;
                    case 3: pDeltaRight = dr * 6f * Mathf.Sin(mt * 0.6f); pRotZdeg = dr * 55f * Mathf.Sin(mt * 0.6f + 0.4f); break;
                    case 4: if (br > 0.001f) scale *= 1f + br * 1.6f * (Mathf.Sin(mt * 1.7f) + 0.5f * Mathf.Sin(mt * 3.4f)); break;
                    case 5: pDeltaUp = dr * 5f * Mathf.Sin(mt * 0.45f); pRotZdeg = dr * 30f * Mathf.Sin(mt * 0.45f); break;
                }
                // Enter and exit combine by multiplication, so a line retired mid-entry fades from
                // wherever it had reached.
                float finalAlpha = alpha * outAlpha;
                float finalScale = scale * outScale;
                // Only the current entry is lit and keeps its glow layer; SetGlow turns it off on
                // all others every frame.
                bool lit = e == _current;
                SetGlow(e, lit);
                // Centered layout: lines drift upward; older lines shrink and fade.
                if (LyricLayout == 1)
                {
                    // In centred layout a line rises 0.085 viewport per life unit, capped at 3
                    // units, which is 2 s; after 1 s it has risen 0.1275. Lines other than the
                    // current one shrink to 90% and drop to 55% opacity.
                    float life = Mathf.Clamp((now - e.Born) * 1.5f, 0f, 3f);
                    float yb = Mathf.Clamp(LyricY, 0.2f, 0.8f);
                    e.Viewport = new Vector3(0.5f, yb + life * 0.085f, e.Viewport.z);
                    if (e != _current) { finalScale *= 0.9f; finalAlpha *= 0.55f; }
                }
                // Pull the line in front of walls between it and the camera.
                float dist = Distance;
                Vector3 camPos = camera.transform.position;
                Vector3 dir = camera.ViewportToWorldPoint(e.Viewport) - camPos;
                if (dir.sqrMagnitude > 0.0001f)
                {
                    dir.Normalize();
                    // Starts from the configured distance; probing may only lower it.
                    float want = Distance;
                    // Walls are probed only with occlusion on and see-through-walls off, since the
                    // overlay shader already draws through geometry.
                    if (Occlusion && !ThroughWallOn)
                    {
                        // Each entry probes at most every 0.1 s and reuses TargetDist in between,
                        // which keeps physics queries cheap.
                        if (now >= e.NextProbe)
                        {
                            e.NextProbe = now + 0.10f;
                            if (Physics.SphereCast(camPos, 0.16f, dir, out RaycastHit hit, Distance + 0.16f,
                                WallMask, QueryTriggerInteraction.Ignore))
                            {
                                // Stops short of the hit by the sphere radius plus 0.22; a hit at
                                // 5 gives 4.62, and a hit at 0.8 gives 0.42, below MinDist, so it
                                // becomes max(0.32, 0.62) = 0.62.
                                want = hit.distance - 0.16f - 0.22f;
                                if (want < MinDist) want = Mathf.Max(0.32f, hit.distance - 0.18f);
                                want = Mathf.Min(want, Distance);
                            }
                            // With geometry within 0.3 of the camera the line is held at 0.85 or
                            // nearer.
                            if (Physics.CheckSphere(camPos, 0.30f, WallMask,
                                QueryTriggerInteraction.Ignore))
                                want = Mathf.Min(want, 0.85f);
                            e.TargetDist = want;
                        }
                        else if (e.TargetDist > 0.01f) want = e.TargetDist;
                    }
                    // The first frame snaps to the target distance; after that the distance eases
                    // toward it.
                    if (e.Dist <= 0.01f) e.Dist = want;
                    else
                    {
                        // Pulls in fast at rate 20 and eases out slowly at rate 4; the exponential
                        // factor keeps the speed the same at any frame rate, and it snaps once
                        // within 0.01.
                        float rate = want < e.Dist ? 20f : 4f;
                        e.Dist = Mathf.Lerp(e.Dist, want, 1f - Mathf.Exp(-rate * Time.unscaledDeltaTime));
                        if (Mathf.Abs(e.Dist - want) < 0.01f) e.Dist = want;
                    }
                    dist = e.Dist;
                    // The anchor is rebuilt from the viewport direction each frame, so lines stay
                    // fixed on screen while the camera moves.
                    e.Anchor = camPos + dir * dist;
                }
                // Facing is recomputed every frame from the current anchor, overriding the
                // orientation stored at placement.
                e.Root.transform.rotation = Face(e.Anchor, camera);
                int dl = DepthLevel;
                if (dl > 0)
                {
                    float tilt = dl == 2 ? 13f : 6f;
                    // With depth on, lines left of centre and right of centre yaw in opposite
                    // directions, 13 degrees at depth 2 and 6 at depth 1, plus a slight pitch.
                    float side = e.Viewport.x < 0.5f ? -1f : 1f;
                    e.Root.transform.rotation = e.Root.transform.rotation
                        * Quaternion.Euler(-tilt * 0.35f, side * tilt * 0.75f, 0f);
                }
                if (Mathf.Abs(pRotZdeg) > 0.05f)
                    e.Root.transform.rotation = e.Root.transform.rotation * Quaternion.AngleAxis(pRotZdeg, Vector3.forward);
                // Offsets run along the camera's axes, so enter and exit motion always reads as
                // up, right or toward the view regardless of where the camera points.
                Vector3 posOff = camera.transform.up * (outSink - sink)
                    + camera.transform.right * slide + camera.transform.forward * outSlide;
                if (dr > 0.001f) posOff += camera.transform.right * (dr * Mathf.Sin(mt * 0.55f));
                if (Mathf.Abs(pDeltaUp) > 0.0001f) posOff += camera.transform.up * pDeltaUp;
                if (Mathf.Abs(pDeltaRight) > 0.0001f) posOff += camera.transform.right * pDeltaRight;
                e.Root.transform.position = e.Anchor + posOff;
                // Scaling by dist over Distance keeps the on-screen size constant during pull-in;
                // at half distance the text is half size.
                e.Root.transform.localScale =
                    Vector3.one * (finalScale * dist / Distance);
                // Playback position freezes at retirement, so a retired line keeps its last sweep
                // state while it fades.
                if (e.Retired < 0) e.LastPositionMs = positionMs;
                // A nearly invisible entry skips vertex work; only the translation alpha and the
                // glow state are updated.
                if (finalAlpha <= 0.012f)
                {
                    if (e.Translation.text.Length > 0) e.Translation.alpha = finalAlpha;
                    if (e.GlowOn) SetGlow(e, false);
                    continue;
                }
                float brightness = Brightness;
                Color hi = Boost(LyricColors.Lit, brightness);
                Color lo = Boost(LyricColors.Rest, brightness);
                float restA = RestAlpha;
                TMP_TextInfo info = e.Main.textInfo;
                // Restores the unanimated vertices first, so per-frame offsets never build up on
                // top of each other.
                for (int mi = 0; mi < info.meshInfo.Length && mi < e.Original.Length; mi++)
                    Array.Copy(e.Original[mi].vertices, info.meshInfo[mi].vertices,
                        Math.Min(e.Original[mi].vertices.Length, info.meshInfo[mi].vertices.Length));
                for (int i = 0; i < info.characterCount; i++)
                {
                    TMP_CharacterInfo ch = info.characterInfo[i];
                    // Characters with no quad, such as spaces, and any past the mapped count are
                    // skipped.
                    if (!ch.isVisible || i >= e.CharacterToGrapheme.Length) continue;
                    int material = ch.materialReferenceIndex;
                    int offset = ch.vertexIndex;
                    if (material >= e.Original.Length) continue;
                    LyricGlyphFrame frame = e.Animation.Sample(e.CharacterToGrapheme[i],
                        e.Retired >= 0 ? e.LastPositionMs : positionMs, now,
                        true, Wiggle, WiggleFrequency, WiggleAmount);
                    // Smoothstep the lit fraction so the colour sweep has no hard edge.
                    float hl = (float)frame.Alpha;
                    // Smoothstep of the lit fraction; 0.5 stays 0.5, 0.25 becomes about 0.16.
                    hl = hl * hl * (3f - 2f * hl);
                    if (lit && e.LitT != null && i < e.LitT.Length) e.LitT[i] = hl; // drives the accent layer alpha
                    Color color = Color.Lerp(lo, hi, hl);
                    if (!lit) color = Color.white;  // color lives in _FaceColor, never in vertices
                    float glowPulse = GlowPulse;
                    // Glow pulse follows how far the animated scale goes above 1; a scale of 1.275
                    // gives 0.5, and with pulse 0.6 the colour is multiplied by 1.24.
                    float glowFrac = Mathf.Clamp01(((float)frame.Scale - 1f) / 0.55f);
                    if (lit && glowPulse > 0.001f && glowFrac > 0.001f)
                    {
                        float boost = 1f + glowPulse * glowFrac * 0.8f;
                        color = new Color(Mathf.Clamp01(color.r * boost), Mathf.Clamp01(color.g * boost),
                            Mathf.Clamp01(color.b * boost), 1f);
                    }
                    // Floor opacity of unsung characters: rest alpha plus 0.55 times the
                    // brightness above 1; 0.58 and 1.3 give 0.745.
                    float fillFloor = Mathf.Clamp01(restA + (brightness - 1f) * 0.55f);
                    float outAlpha0 = finalAlpha * Mathf.Lerp(fillFloor, 1f, hl);
                    int warp = WarpMode;
                    float wx = 0f, wy = 0f, wz = 0f;
                    if (warp != 0 && info.characterCount > 1)
                    {
                        // pos runs from -1 at the first character to 1 at the last; warps need at
                        // least two characters.
                        float pos = i / (float)(info.characterCount - 1) * 2f - 1f;
                        switch (warp)
                        {
                            // Mode 1 sinks the middle by 22 units and rolls the ends 9 degrees; 2
                            // alternates pairs up and down; 3 scatters unsung characters and
                            // settles them as they light; 4 slopes the line; 5 runs a wave over
                            // time.
                            case 1: wy = -22f * (1f - pos * pos); wz = pos * 9f; break;
                            case 2: wy = ((i / 2) % 2 == 0) ? 9f : -9f; break;
                            case 3:
                                float jx = e.JitterX != null && i < e.JitterX.Length ? e.JitterX[i] : 0f;
                                float jy = e.JitterY != null && i < e.JitterY.Length ? e.JitterY[i] : 0f;
                                float jf = (1f - hl) * 30f;
                                wx = jx * jf;
                                wy = jy * jf;
                                wz = jx * jf * 0.55f;
                                break;
                            case 4: wy = pos * 16f; wz = -6f; break;
                            case 5: wy = Mathf.Sin(i * 0.85f + now * 2.2f) * 7f; break;
                            default: break;
                        }
                    }
                    Vector3[] origVerts = e.Original[material].vertices;
                    Vector3[] verts = info.meshInfo[material].vertices;
                    Color32[] cols = info.meshInfo[material].colors32;
                    // Centre of the glyph quad, taken as the midpoint of its opposite corners 0
                    // and 2, so scale and rotation act around it.
                    Vector3 g0 = (origVerts[offset] + origVerts[offset + 2]) * 0.5f;
                    Quaternion rot = Quaternion.Euler(0f, 0f, (float)(frame.Rotation * 180.0 / Math.PI) + wz);
                    // Offset units grow with the lyric distance; at the default 14 one unit is
                    // about 0.065 world units.
                    float s = 0.03f * (Distance / 6.5f);
                    for (int j = 0; j < 4; j++)
                    {
                        verts[offset + j] = g0 + rot * ((origVerts[offset + j] - g0) * (float)frame.Scale)
                            + new Vector3(((float)frame.XOffset + wx) * s, ((float)frame.YOffset + wy) * s, 0f);
                        cols[offset + j] = new Color(color.r, color.g, color.b, Mathf.Clamp01(outAlpha0));
                    }
                }
                // Pushes the changed vertices and colours to the main mesh without a new layout
                // pass.
                e.Main.UpdateVertexData(TMP_VertexDataUpdateFlags.Vertices | TMP_VertexDataUpdateFlags.Colors32);
                // Accent layer: a second copy tinted the Lit colour, its per-character alpha
                // = that character's lit fraction — so the inner light sweeps
                // along with the singing, only on the lit line.
                UpdateGlowLayer(e, finalAlpha, lit);
                // Translation uses a fixed Subtle color; only its alpha changes.
                if (e.Translation.text.Length > 0) e.Translation.alpha = finalAlpha;
            }
            // Stopwatch ticks converted to milliseconds cover the whole loop over every entry.
            LastTickMs = (float)((Stopwatch.GetTimestamp() - startTicks) * 1000.0
                / Stopwatch.Frequency);
        }

        /// <summary>Mirrors the main layer's per-character lit fractions into the glow layer and
        /// tints it the song's Lit colour.
        /// Rebuilt every frame to stay in lock-step with the main layer's per-vertex warp.</summary>
        private static void UpdateGlowLayer(Entry e, float alpha, bool on)
        {
            if (e == null || e.Glow == null) return;
            // Hidden whenever the entry is not the current line or is almost invisible.
            if (!on || alpha <= 0.012f)
            {
                if (e.Glow.gameObject.activeSelf) e.Glow.gameObject.SetActive(false);
                return;
            }
            // Copies the main layer's animated vertices into the glow layer so the two stay
            // aligned through every warp.
            if (!e.Glow.gameObject.activeSelf) e.Glow.gameObject.SetActive(true);
            TMP_TextInfo mi = e.Main.textInfo;
            TMP_TextInfo gi = e.Glow.textInfo;
            // Same text + font + wrapping ⇒ identical character & submesh layout.
            int n = Mathf.Min(mi.meshInfo.Length, gi.meshInfo.Length);
            for (int s = 0; s < n; s++)
            {
                Vector3[] src = mi.meshInfo[s].vertices;
                Vector3[] dst = gi.meshInfo[s].vertices;
                Array.Copy(src, dst, Math.Min(src.Length, dst.Length));
            }
            // Every glow character gets the Lit colour; only the alpha differs.
            Color32 tint = LyricColors.Lit;
            for (int i = 0; i < gi.characterCount; i++)
            {
                TMP_CharacterInfo ch = gi.characterInfo[i];
                if (!ch.isVisible) continue;
                int mr = ch.materialReferenceIndex;
                if (mr < 0 || mr >= gi.meshInfo.Length) continue;
                Color32[] cols = gi.meshInfo[mr].colors32;
                int vi = ch.vertexIndex;
                // Characters whose four vertices fall outside the colour array are skipped.
                if (vi < 0 || vi + 3 >= cols.Length) continue;
                float lit = (e.LitT != null && i < e.LitT.Length) ? e.LitT[i] : 0f;
                // Alpha is lit fraction times entry alpha on a 0–255 scale, rounded; 0.5 and 0.8
                // give 102.
                int a = (int)(lit * alpha * 255f + 0.5f);
                if (a < 0) a = 0; else if (a > 255) a = 255;
                Color32 c = tint; c.a = (byte)a;
                for (int k = 0; k < 4; k++) cols[vi + k] = c;
            }
            e.Glow.UpdateVertexData(TMP_VertexDataUpdateFlags.Vertices | TMP_VertexDataUpdateFlags.Colors32);
        }

        // CJK 、。！？ plus ASCII , . ; : ! ? and then whitespace are line-break chars.
        private static bool IsBreakChar(char c)
        {
            // Covers ASCII and full-width sentence punctuation, space, tab and the ideographic
            // space.
            switch (c)
            {
                case ',': case '.': case ';': case ':': case '!': case '?':
                case '，': case '。': case '！': case '？': case '、': case '；': case '：':
                case ' ': case '\t': case '\u3000':
                    return true;
                default: return false;
            }
        }

        /// <summary>Long lines become two lines broken near the middle at punctuation or a
        /// space.</summary>
        private static string WrapText(string text)
        {
            // Works in text elements so combining sequences and surrogate pairs are never split.
            if (string.IsNullOrEmpty(text)) return text ?? "";
            if (Plugin.LyricWrap == null || !Plugin.LyricWrap.Value) return text;
            int[] bases = StringInfo.ParseCombiningCharacters(text);
            if (bases.Length <= WrapThreshold) return text;
            // Searches outward from the middle element for up to five steps, lower side first,
            // never taking the first or last element; with 20 elements it tests 10, 9, 11, 8, 12
            // and on.
            int mid = bases.Length / 2;
            int breakBase = -1;
            for (int d = 0; d <= 5 && breakBase < 0; d++)
            {
                int lo = mid - d, hi = mid + d;
                if (lo > 0 && lo < bases.Length - 1 && IsBreakChar(text[bases[lo]])) { breakBase = lo; break; }
                if (d > 0 && hi > 0 && hi < bases.Length - 1 && IsBreakChar(text[bases[hi]])) { breakBase = hi; break; }
            }
            // Without a break point within five elements the text stays on one line.
            if (breakBase <= 0) return text;
            int charStart = bases[breakBase];
            string first, second;
            // Punctuation stays at the end of the first line; whitespace moves to the second and
            // is trimmed away.
            if (IsBreakChar(text[charStart]) && text[charStart] != ' ' && text[charStart] != '\u3000' && text[charStart] != '\t')
            { first = text.Substring(0, charStart + 1); second = text.Substring(charStart + 1); }
            else
            { first = text.Substring(0, charStart); second = text.Substring(charStart); }
            first = first.Trim(); second = second.Trim();
            // If trimming leaves either half empty, the text is returned unsplit.
            if (first.Length == 0 || second.Length == 0) return text;
            return first + "\n" + second;
        }

        private static string StripPunct(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            // Off unless the strip setting exists and is on.
            if (Plugin.LyricStripPunct == null || !Plugin.LyricStripPunct.Value) return text;
            const string punct = "，。、；：！？,.;:!?“”‘’\"'（）()【】[]《》〈〉<>—-…·";
            System.Text.StringBuilder sb = new System.Text.StringBuilder(text.Length);
            // Removes each UTF-16 character found in the set, wherever it appears.
            for (int i = 0; i < text.Length; i++) if (punct.IndexOf(text[i]) < 0) sb.Append(text[i]);
            return sb.ToString();
        }

        private static string Limit(string text, int elements)
        {
            // Counts text elements, not chars; the text must not be null, which Tick guarantees by
            // skipping blank lines.
            int[] bases = StringInfo.ParseCombiningCharacters(text);
            // Cuts at the start of element number elements and appends an ellipsis; 200 elements
            // become the first 160 plus the ellipsis.
            return bases.Length <= elements ? text : text.Substring(0, bases[elements]) + "…";
        }

        private void ClearEntries()
        {
            // Destroys entries at once with no fade and forgets the current line.
            foreach (Entry e in _entries) DestroyEntry(e);
            _entries.Clear();
            _current = null;
        }

        private static void DestroyEntry(Entry e)
        {
            // Destroying the root also destroys the Main, Translation and Glow children. Their
            // material copies from MakeText are not children, so they are destroyed here.
            if (e.Mat != null) UnityEngine.Object.Destroy(e.Mat);
            if (e.TransMat != null) UnityEngine.Object.Destroy(e.TransMat);
            // The glow material is read from the component because Spawn keeps no separate
            // reference to it.
            if (e.Glow != null && e.Glow.fontSharedMaterial != null) UnityEngine.Object.Destroy(e.Glow.fontSharedMaterial);
            if (e.Root != null) UnityEngine.Object.Destroy(e.Root);
        }

        public void Dispose()
        {
            // Entries go first, then the effect layer and root, and fonts last, since text
            // components use the fonts until then.
            ClearEntries();
            if (_fx != null) { _fx.Dispose(); _fx = null; }
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            foreach (UnityEngine.Object resource in _resources)
                if (resource != null) UnityEngine.Object.Destroy(resource);
            _resources.Clear();
            ReleaseFonts();
        }

        private void ReleaseFonts()
        {
            // Atlas textures are destroyed before their asset, since a destroyed asset can no
            // longer list them.
            for (int i = 0; i < _fontAssets.Count; i++)
            {
                // A font asset's atlas textures are not tracked on their own, so they go with it.
                TMP_FontAsset asset = _fontAssets[i] as TMP_FontAsset;
                if (asset != null)
                    foreach (Texture2D t in asset.atlasTextures)
                        if (t != null) UnityEngine.Object.Destroy(t);
                if (_fontAssets[i] != null) UnityEngine.Object.Destroy(_fontAssets[i]);
            }
            _fontAssets.Clear();
            _font = null;
            _mainFontFile = "";
            // Clearing _fontFailed lets the next EnsureFont try again from scratch.
            _fontFailed = false;
        }

        // Layers that never count as walls: characters, water, UI and Ignore Raycast.
        private static int WallMask
        {
            get
            {
                // Built once per process and kept in a static field.
                if (!_wallMaskTried)
                {
                    _wallMaskTried = true;
                    _wallMask = ~LayerMask.GetMask("Character", "Water", "UI", "Ignore Raycast");
                }
                return _wallMask;
            }
        }

        private static bool Occlusion
        {
            // A missing setting counts as occlusion on.
            get { try { return Plugin.LyricOcclusion == null || Plugin.LyricOcclusion.Value; } catch { return true; } }
        }
        private static int DepthLevel
        {
            // Clamped to 0, 1 or 2; 1 when the setting is missing or throws.
            get { try { return Plugin.LyricDepth != null ? Mathf.Clamp(Plugin.LyricDepth.Value, 0, 2) : 1; } catch { return 1; } }
        }
        /// <summary>
        /// Lyric distance in world units from the camera, 14 by default; sizing, placement and
        /// pull-in all start from it.
        /// </summary>
        private static float Distance => Plugin.LyricDistance != null ? Plugin.LyricDistance.Value : 14f;
        /// <summary>
        /// Horizontal gap from the screen edge in viewport units; Candidates clamps it to [0.12,
        /// 0.4].
        /// </summary>
        private static float LyricEdge => Plugin.LyricEdge != null ? Plugin.LyricEdge.Value : 0.25f;
        /// <summary>
        /// 0 disables the effect layer.
        /// </summary>
        private static int FxMode { get { try { return Plugin.LyricFxMode != null ? Plugin.LyricFxMode.Value : 0; } catch { return 0; } } }
        /// <summary>
        /// 1 selects the centred layout; other values use side placement.
        /// </summary>
        private static int LyricLayout { get { try { return Plugin.LyricLayout != null ? Plugin.LyricLayout.Value : 0; } catch { return 0; } } }
        /// <summary>
        /// Vertical position in viewport units; each layout applies its own clamp.
        /// </summary>
        private static float LyricY => Plugin.LyricY != null ? Plugin.LyricY.Value : 0.5f;
        /// <summary>
        /// 0 alternates sides per line, 1 pins the left, other values pin the right.
        /// </summary>
        private static int LyricSide => Plugin.LyricSide != null ? Plugin.LyricSide.Value : 0;

        /// <summary>Sizes the line so its height equals px pixels of a 1080-pixel-high view
        /// at the lyric distance.</summary>
        private float CalibrateFont(Camera camera, TextMeshPro main, TextMeshPro translation, float px)
        {
            // Uses the camera's vertical field of view; the lyric distance, not the entry's
            // smoothed distance, sets the size.
            float d = Distance;
            // Visible height at distance d; at 60 degrees and d = 14 it is about 16.17 units, so
            // 56 px gives about 0.84 units.
            float visible = 2f * d * Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * 0.5f);
            float desired = Mathf.Clamp(px, 16f, 200f) / 1080f * visible;
            // Lays out at a trial size, then scales by target over measured height; with wrapped
            // text the whole block is scaled to that one height.
            main.fontSize = desired * 10f;
            main.ForceMeshUpdate(true, true);
            float cap = main.textBounds.size.y;
            if (cap > 0.0001f)
            {
                // The translation takes the same correction so it stays in proportion to the main
                // line.
                float fix = desired / cap;
                main.transform.localScale *= fix;
                translation.transform.localScale *= fix;
                main.ForceMeshUpdate(true, true);
            }
            // Returns the target height, which Spawn uses to set the translation's gap.
            return desired;
        }

        private float WorldWidth(Camera camera)
        {
            // The box width is 46% of the visible width at the lyric distance, never below 1 unit.
            float visible = 2f * Distance * Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * 0.5f);
            return Mathf.Max(1f, visible * camera.aspect * 0.46f);
        }

        // Multiplies the lit and rest colours and the glow colour.
        private static float Brightness
        {
            get
            {
                // Default 1.3; values above 1 also raise the unlit fill floor in Animate.
                try { return Plugin.LyricBrightness != null ? Plugin.LyricBrightness.Value : 1.3f; }
                catch { return 1.3f; }
            }
        }

        private static bool Wiggle
        {
            get
            {
                // A missing setting counts as wiggle on.
                try { return Plugin.LyricWiggle == null || Plugin.LyricWiggle.Value; }
                catch { return true; }
            }
        }

        private static int WiggleFrequency
        {
            get
            {
                // Default 8, passed to the animation sampler with the amount.
                try { return Plugin.LyricWiggleFps != null ? Plugin.LyricWiggleFps.Value : 8; }
                catch { return 8; }
            }
        }

        private static float WiggleAmount
        {
            get
            {
                try { return Plugin.LyricWiggleAmount != null ? Plugin.LyricWiggleAmount.Value : 0.8f; }
                catch { return 0.8f; }
            }
        }

        private static int EnterAnim
        {
            // Default 1, the rise-from-below entry.
            get { try { return Plugin.LyricEnterAnim != null ? Plugin.LyricEnterAnim.Value : 1; } catch { return 1; } }
        }

        private static int ExitAnim
        {
            // Default 1, the rising exit.
            get { try { return Plugin.LyricExitAnim != null ? Plugin.LyricExitAnim.Value : 1; } catch { return 1; } }
        }

        /// Bright colours in the lyric's *own* hue (no white bleach). Lifts each channel
        /// toward 1.0 by `b`, keeping hue, then a little white once past 1 so a bright
        /// line still reads as the song's colour against busy backgrounds.
        private static Color Boost(Color c, float b)
        {
            // At brightness 1 or below each channel is scaled and clamped, so hue holds and the
            // colour only gets darker.
            if (b <= 1.001f) return new Color(Mathf.Clamp01(c.r * b), Mathf.Clamp01(c.g * b), Mathf.Clamp01(c.b * b), 1f);
            float max = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            if (max < 0.01f) return c;                                              // pure black stays black
            float extra = Mathf.Clamp01(b - 1f);
            // Past 1 the brightest channel is pushed toward 1, then blended toward white by up to
            // 32%; (0.5, 0.25, 0) at 1.3 gives about (0.68, 0.39, 0.10).
            float k = Mathf.Lerp(1f, 1f / max, extra);                                         // brighter first
            Color hued = new Color(Mathf.Clamp01(c.r * k), Mathf.Clamp01(c.g * k), Mathf.Clamp01(c.b * k), 1f);
            return Color.Lerp(hued, Color.white, extra * 0.32f);                    // then a hint of white
        }

        private static float RestAlpha
        {
            // Default 0.58; the base of the unsung fill floor.
            get { try { return Plugin.LyricRestAlpha != null ? Plugin.LyricRestAlpha.Value : 0.58f; } catch { return 0.58f; } }
        }
        private static int LyricWeight
        {
            // 0 is regular; 1 or more uses the heavier face dilation.
            get { try { return Plugin.LyricWeight != null ? Plugin.LyricWeight.Value : 0; } catch { return 0; } }
        }
        /// <summary>
        /// Default 2, applied to every text in MakeText.
        /// </summary>
        private static float CharSpacing
        {
            get { try { return Plugin.LyricCharSpacing != null ? Plugin.LyricCharSpacing.Value : 2f; } catch { return 2f; } }
        }
        private static float SizeScale
        {
            // Default 1; multiplies the configured pixel size.
            get { try { return Plugin.LyricSizeScale != null ? Plugin.LyricSizeScale.Value : 1f; } catch { return 1f; } }
        }
        private static float Breath
        {
            // Default 0.01; the amplitude of the scale pulse in motion modes 1 and 4.
            get { try { return Plugin.LyricBreath != null ? Plugin.LyricBreath.Value : 0.01f; } catch { return 0.01f; } }
        }
        private static float Drift
        {
            // Default 0.01; scales bob, sway and breeze offsets and a constant sideways sway.
            get { try { return Plugin.LyricDrift != null ? Plugin.LyricDrift.Value : 0.01f; } catch { return 0.01f; } }
        }
        private static float GlowPulse
        {
            // Default 0.6; how much a character's scale pop brightens its colour.
            get { try { return Plugin.LyricGlowPulse != null ? Plugin.LyricGlowPulse.Value : 0.6f; } catch { return 0.6f; } }
        }
        private static int WarpMode
        {
            // 0 disables warps; 1 to 5 select the shapes in Animate.
            get { try { return Plugin.LyricWarp != null ? Plugin.LyricWarp.Value : 0; } catch { return 0; } }
        }

        private static float Hash01(int i)
        {
            // Arithmetic wraps around instead of throwing; the result is a fixed value in [0, 1]
            // for each input.
            unchecked
            {
                uint x = (uint)(i * -1640531535);
                uint h = (x ^ (x >> 15)) * 2246822519u;
                // Keeps the low 24 bits and divides by 2^24 − 1, which yields exactly 0 to 1.
                h = (h ^ (h >> 13)) & 0xFFFFFF;
                return h / 16777215f;
            }
        }

        private static int MotionMode
        {
            // Default 1, the breathing scale.
            get { try { return Plugin.LyricMotion != null ? Plugin.LyricMotion.Value : 1; } catch { return 1; } }
        }

        private int FindIndex(float seconds)
        {
            if (_lines.Count == 0) return -1;
            // Before the first timestamp there is no active line.
            if (seconds < (float)_lines[0].Time.TotalSeconds) return -1;
            // Binary search for the last line starting at or before the given time, compared as
            // float seconds; starts 0, 5 and 9 with 7 s give 1.
            int low = 0, high = _lines.Count - 1, result = -1;
            while (low <= high)
            {
                int mid = (low + high) >> 1;
                if ((float)_lines[mid].Time.TotalSeconds <= seconds) { result = mid; low = mid + 1; }
                else high = mid - 1;
            }
            return result;
        }

        /// <summary>
        /// Per-line state: its objects and materials, its animation, its placement and distance,
        /// and its enter and exit timing.
        /// </summary>
        private sealed class Entry
        {
            /// <summary>
            /// Parent of the three text objects; destroying it removes them all.
            /// </summary>
            internal GameObject Root;
            internal TextMeshPro Main;
            internal TextMeshPro Translation;
            internal LyricAnimation Animation;
            /// <summary>
            /// Unanimated vertex data per submesh, restored at the start of each Animate pass.
            /// </summary>
            internal TMP_MeshInfo[] Original;
            internal string LineText;
            internal Vector3 Anchor;
            /// <summary>
            /// Smoothed distance from the camera; 0 until the first Animate pass, which then snaps
            /// it to the target.
            /// </summary>
            internal float Dist;
            internal Material Mat, TransMat;
            /// <summary>
            /// Whether the glow layer was last switched on; Animate checks it to turn the glow off
            /// for invisible entries.
            /// </summary>
            internal bool GlowOn;
            internal TextMeshPro Glow;      // accent layer: the main-colour glow (lit line only)
            /// <summary>
            /// Filled only while the entry is the current line, so a retired line keeps its last
            /// values.
            /// </summary>
            internal float[] LitT;          // per-character lit fraction, drives the accent layer alpha
            internal float[] JitterX, JitterY; // fixed per-character scatter, chosen at spawn
            /// <summary>
            /// Last probed wall distance and the time of the next probe.
            /// </summary>
            internal float TargetDist, NextProbe;
            /// <summary>
            /// Screen position that drives the anchor each frame; centred layout moves it upward
            /// over time.
            /// </summary>
            internal Vector3 Viewport;
            internal Quaternion Orientation;
            /// <summary>
            /// Per-character grapheme index fed to the animation sampler.
            /// </summary>
            internal int[] CharacterToGrapheme = Array.Empty<int>();
            /// <summary>
            /// +1 or -1, the sideways direction for the slide-in entry.
            /// </summary>
            internal float SlideDir = 1f;
            /// <summary>
            /// Unscaled time of creation, the start of entry and idle motion.
            /// </summary>
            internal float Born;
            /// <summary>
            /// -1 while not retired; otherwise the unscaled time of retirement, which starts the
            /// exit fade.
            /// </summary>
            internal float Retired = -1f;
            /// <summary>
            /// Playback position at the last frame before retirement, reused to freeze the sweep.
            /// </summary>
            internal double LastPositionMs;
        }
    }
}
