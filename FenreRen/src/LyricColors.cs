/*
 * Holds the lyric color scheme and the named style presets, keeping every setting in BepInEx
 * config entries on Plugin. The Lit, Rest and Sub properties hand out parsed Colors, re-reading
 * the config strings through Sync on each access. Apply copies a preset's colors and animation
 * values into those entries. ApplyColor and UseStyleColor toggle LyricColorFromStyle, which
 * decides whether Apply may overwrite the colors. MatchPreset and Cycle identify the current
 * preset by comparing normalized hex strings against the table.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace FenreRen
{
    // Cohesive lyric color scheme (#RRGGBB). Values without '#' accepted too.
    internal static class LyricColors
    {
        /// <summary>
        /// Two cache layers: the _raw fields hold the config strings exactly as last read, and the
        /// _k fields hold their normalized form, so a Color is re-parsed only when its normalized
        /// hex really changes.
        /// </summary>
        private static string _kLit, _kRest, _kSub;
        private static string _rawLit, _rawRest, _rawSub;
        /// <summary>
        /// These colors are served until the first Sync parses the config. They match Parse's
        /// fallbacks, so an unparsable entry looks the same as an unread one.
        /// </summary>
        private static Color _lit = Color.white, _rest = Color.gray, _sub = Color.white;
        /// <summary>
        /// Each getter runs Sync first, so a config value changed anywhere is seen on the next
        /// read. When nothing changed, the cost is three string comparisons.
        /// </summary>
        internal static Color Lit { get { Sync(); return _lit; } }
        internal static Color Rest { get { Sync(); return _rest; } }
        internal static Color Sub { get { Sync(); return _sub; } }

        // Style presets: name + color scheme + animation/material feel
        // (rest alpha, glow, brightness, weight, spacing, size, wiggle, breath,
        // drift, texture motion, enter/exit transitions).
        internal sealed class Preset
        {
            /// <summary>
            /// These field defaults apply to any preset initializer that omits a field. For
            /// example, the first fourteen presets leave Warp unset and so carry 0.
            /// </summary>
            internal string Name = "未命名";
            internal string Lit = "FFFFFF", Rest = "808080", Sub = "E0E0E0";
            internal float RestAlpha = 0.55f;
            /// <summary>
            /// Glow serves as both switch and strength. Apply enables glow when it exceeds 0.01 and
            /// stores it clamped to 0..1 as the strength.
            /// </summary>
            internal float Glow = 0f, Bright = 1.5f;
            internal int Weight = 0;
            internal float Spacing = 0, SizeScale = 1f;
            /// <summary>
            /// Wiggle likewise acts as the on/off switch (above 0.01) and as the amount written to
            /// the config.
            /// </summary>
            internal float Wiggle = 0.5f;
            internal int WiggleFps = 8;
            internal float Breath = 0.01f, Drift = 0f;
            /// <summary>
            /// Motion, Warp, Enter and Exit are copied unchanged into integer config entries. This
            /// class attaches no meaning to their numbers.
            /// </summary>
            internal int Motion = 1;
            internal int Warp = 0;
            internal float GlowPulse = 0.6f;
            internal int Enter = 1;
            internal int Exit = 1;
        }

        /// <summary>
        /// A preset's position in this array is the index saved in LyricColorPreset and the order
        /// Cycle steps through. Inserting or reordering entries changes which preset a saved index
        /// selects.
        /// </summary>
        internal static readonly Preset[] Presets =
        {
            new Preset { Name="暖白·常显", Lit="F7E1D7", Rest="8A7A70", Sub="FFEEDF",
                RestAlpha=0.58f, Glow=0.9f, Bright=1.7f, Weight=0, Spacing=2f, SizeScale=1f,
                Wiggle=0.8f, WiggleFps=8, Breath=0.01f, Drift=0.01f, GlowPulse=0.6f, Motion=1, Enter=1, Exit=1 },
            new Preset { Name="薄荷·点亮", Lit="A6F07A", Rest="3F5A34", Sub="DCF3CB",
                RestAlpha=0.46f, Glow=0.55f, Bright=1.55f, Weight=0, Spacing=3f, SizeScale=1f,
                Wiggle=0.4f, WiggleFps=7, Breath=0.008f, Drift=0.008f, GlowPulse=0.5f, Motion=0, Enter=0, Exit=0 },
            new Preset { Name="霓虹·脉冲", Lit="C9A6FF", Rest="4B3A63", Sub="E5D8FF",
                RestAlpha=0.40f, Glow=1.0f, Bright=1.85f, Weight=1, Spacing=6f, SizeScale=1.02f,
                Wiggle=1.3f, WiggleFps=12, Breath=0.022f, Drift=0.014f, GlowPulse=1.2f, Motion=4, Enter=2, Exit=2 },
            new Preset { Name="琥珀·暖阳", Lit="FFC166", Rest="6B4A24", Sub="FFE5B0",
                RestAlpha=0.55f, Glow=0.85f, Bright=1.7f, Weight=1, Spacing=1f, SizeScale=1f,
                Wiggle=0.5f, WiggleFps=9, Breath=0.012f, Drift=0.02f, GlowPulse=0.7f, Motion=2, Enter=1, Exit=3 },
            new Preset { Name="冰蓝·呼吸", Lit="A8D8FF", Rest="35506B", Sub="DAEAFF",
                RestAlpha=0.62f, Glow=0.35f, Bright=1.42f, Weight=0, Spacing=8f, SizeScale=0.98f,
                Wiggle=0.15f, WiggleFps=6, Breath=0.026f, Drift=0.006f, GlowPulse=0.35f, Motion=1, Enter=0, Exit=0 },
            new Preset { Name="粉樱·轻拂", Lit="FFB8D8", Rest="6E4A58", Sub="F8DCE8",
                RestAlpha=0.50f, Glow=0.8f, Bright=1.6f, Weight=0, Spacing=4f, SizeScale=1f,
                Wiggle=0.6f, WiggleFps=8, Breath=0.016f, Drift=0.022f, GlowPulse=0.55f, Motion=3, Enter=3, Exit=2 },
            new Preset { Name="纯白·锐利", Lit="FFFFFF", Rest="4A4A55", Sub="D8D8E4",
                RestAlpha=0.34f, Glow=0.0f, Bright=1.4f, Weight=1, Spacing=0f, SizeScale=1.02f,
                Wiggle=0f, WiggleFps=8, Breath=0f, Drift=0f, GlowPulse=0.2f, Motion=0, Enter=2, Exit=0 },
            new Preset { Name="赤霞·热烈", Lit="FF8A6B", Rest="5E2A22", Sub="FFC4AE",
                RestAlpha=0.44f, Glow=1.0f, Bright=1.8f, Weight=1, Spacing=2f, SizeScale=1.03f,
                Wiggle=1.0f, WiggleFps=11, Breath=0.014f, Drift=0.018f, GlowPulse=1.1f, Motion=4, Enter=2, Exit=3 },
            new Preset { Name="星尘·漂浮", Lit="E8D9FF", Rest="4A4468", Sub="D6CDFF",
                RestAlpha=0.42f, Glow=0.7f, Bright=1.65f, Weight=0, Spacing=10f, SizeScale=0.97f,
                Wiggle=1.1f, WiggleFps=10, Breath=0.028f, Drift=0.045f, GlowPulse=0.8f, Motion=2, Enter=3, Exit=1 },
            new Preset { Name="墨玉·静水", Lit="C8D6C0", Rest="2E3A33", Sub="AFC2AC",
                RestAlpha=0.70f, Glow=0.25f, Bright=1.3f, Weight=0, Spacing=5f, SizeScale=0.96f,
                Wiggle=0.1f, WiggleFps=5, Breath=0.006f, Drift=0.004f, GlowPulse=0.1f, Motion=5, Enter=0, Exit=2 },
            new Preset { Name="白描·流光", Lit="FFFFFF", Rest="9AA0AE", Sub="E6EAF2",
                RestAlpha=0.30f, Glow=1.0f, Bright=1.85f, Weight=1, Spacing=1f, SizeScale=1.02f,
                Wiggle=0.5f, WiggleFps=9, Breath=0.006f, Drift=0.004f, GlowPulse=1.2f, Motion=1, Enter=0, Exit=0 },
            new Preset { Name="衬线·书页", Lit="F5EBD8", Rest="8A8172", Sub="E8DECB",
                RestAlpha=0.62f, Glow=0.35f, Bright=1.45f, Weight=0, Spacing=7f, SizeScale=0.97f,
                Wiggle=0.15f, WiggleFps=6, Breath=0.01f, Drift=0.006f, GlowPulse=0.15f, Motion=0, Enter=0, Exit=0 },
            new Preset { Name="等宽·字幕", Lit="EDF1F6", Rest="727A88", Sub="C9D0DA",
                RestAlpha=0.70f, Glow=0.15f, Bright=1.32f, Weight=0, Spacing=3f, SizeScale=0.96f,
                Wiggle=0.0f, WiggleFps=8, Breath=0.0f, Drift=0.0f, GlowPulse=0.0f, Motion=0, Enter=0, Exit=0 },
            new Preset { Name="霓彩·涌光", Lit="8EF0FF", Rest="35596B", Sub="CFF4FF",
                RestAlpha=0.38f, Glow=1.0f, Bright=1.95f, Weight=1, Spacing=2f, SizeScale=1.03f,
                Wiggle=1.1f, WiggleFps=12, Breath=0.020f, Drift=0.012f, GlowPulse=1.45f, Motion=4, Enter=2, Exit=2 },
            new Preset { Name="时计·弧光", Lit="BFD8F0", Rest="44566B", Sub="DCE9F7",
                RestAlpha=0.45f, Glow=0.75f, Bright=1.7f, Weight=1, Spacing=3f, SizeScale=1.01f,
                Wiggle=0.25f, WiggleFps=6, Breath=0.008f, Drift=0.004f, GlowPulse=0.7f, Motion=5, Warp=1, Enter=0, Exit=0 },
            new Preset { Name="云阶·错落", Lit="F3E3C8", Rest="6E6250", Sub="EDE2D0",
                RestAlpha=0.55f, Glow=0.55f, Bright=1.62f, Weight=0, Spacing=4f, SizeScale=0.99f,
                Wiggle=0.3f, WiggleFps=7, Breath=0.010f, Drift=0.006f, GlowPulse=0.55f, Motion=0, Warp=2, Enter=3, Exit=2 },
            new Preset { Name="心象·散聚", Lit="DCEBFF", Rest="3E4A5C", Sub="E8F1FF",
                RestAlpha=0.38f, Glow=0.85f, Bright=1.8f, Weight=1, Spacing=1f, SizeScale=1.02f,
                Wiggle=0.9f, WiggleFps=11, Breath=0.012f, Drift=0.008f, GlowPulse=1.1f, Motion=4, Warp=3, Enter=2, Exit=2 },
            new Preset { Name="倾诉·斜行", Lit="FFD9A8", Rest="6B5844", Sub="FFE8CC",
                RestAlpha=0.52f, Glow=0.65f, Bright=1.68f, Weight=0, Spacing=5f, SizeScale=1.0f,
                Wiggle=0.5f, WiggleFps=8, Breath=0.014f, Drift=0.01f, GlowPulse=0.6f, Motion=3, Warp=4, Enter=3, Exit=3 },
            new Preset { Name="潮涌·波浪", Lit="A6F0C8", Rest="3F5B4C", Sub="D6F7E4",
                RestAlpha=0.42f, Glow=0.8f, Bright=1.75f, Weight=1, Spacing=2f, SizeScale=1.02f,
                Wiggle=0.6f, WiggleFps=9, Breath=0.012f, Drift=0.006f, GlowPulse=0.85f, Motion=2, Warp=5, Enter=1, Exit=1 }
        };

        // Index of the preset whose 3 colors all match the current lyric colors, or -1.
        internal static int MatchPreset()
        {
            // These fallbacks match Sync's, so an empty or missing entry compares as white, gray
            // and white. Both sides are normalized, so case and a leading '#' make no difference.
            string lit = Norm(Get(Plugin.LyricColorLit, "FFFFFF"));
            string rest = Norm(Get(Plugin.LyricColorRest, "808080"));
            string sub = Norm(Get(Plugin.LyricColorSub, "FFFFFF"));
            // The first preset whose three colors all match wins. Styles are not compared, so
            // presets whose colors were applied through ApplyColor are recognised by color alone.
            for (int i = 0; i < Presets.Length; i++)
                if (Norm(Presets[i].Lit) == lit && Norm(Presets[i].Rest) == rest && Norm(Presets[i].Sub) == sub) return i;
            return -1;
        }

        internal static string CurrentName()
        {
            int i = MatchPreset();
            // Any color edit that matches no preset's full triple, such as changing a single color
            // by hand, is reported as custom.
            return i < 0 ? "自定义" : Presets[i].Name;
        }

        // Cycle to the next preset (wraps) and apply.
        internal static int Cycle()
        {
            // Matching by color comes first. When the colors match nothing (for instance a
            // hand-edited color), Cycle falls back to the stored preset index.
            int cur = MatchPreset();
            if (cur < 0 && Plugin.LyricColorPreset != null) cur = Plugin.LyricColorPreset.Value;
            // A stored index outside the table is reset to -1, so cycling restarts at preset 0.
            if (cur < 0 || cur >= Presets.Length) cur = -1;
            // The modulo wraps the index. With 19 presets, cur 18 gives 19 % 19 = 0, and cur -1
            // gives 0.
            int next = (cur + 1) % Presets.Length;
            Apply(next);
            return next;
        }

        // Fully apply a preset: colors + animation/material feel + style metadata.
        internal static void Apply(int i)
        {
            // An out-of-range index is ignored with no change and no error.
            if (i < 0 || i >= Presets.Length) return;
            var p = Presets[i];
            // A missing FromStyle entry is treated as true. When the user has chosen independent
            // colors, only the style values below are written.
            if (Plugin.LyricColorFromStyle == null || Plugin.LyricColorFromStyle.Value)
            {
                Set(Plugin.LyricColorLit, p.Lit);
                Set(Plugin.LyricColorRest, p.Rest);
                Set(Plugin.LyricColorSub, p.Sub);
            }
            // The index is recorded even when the colors were skipped, so UseStyleColor can later
            // restore this preset's colors.
            if (Plugin.LyricColorPreset != null) Plugin.LyricColorPreset.Value = i;
            if (Plugin.LyricStyleName != null) Plugin.LyricStyleName.Value = p.Name;
            if (Plugin.LyricRestAlpha != null) Plugin.LyricRestAlpha.Value = p.RestAlpha;
            // For example, Glow 0.55 turns glow on at strength 0.55, while Glow 0 turns it off and
            // stores strength 0.
            if (Plugin.LyricGlow != null) Plugin.LyricGlow.Value = p.Glow > 0.01f;
            if (Plugin.LyricGlowStrength != null) Plugin.LyricGlowStrength.Value = Mathf.Clamp01(p.Glow);
            if (Plugin.LyricBrightness != null) Plugin.LyricBrightness.Value = p.Bright;
            if (Plugin.LyricWeight != null) Plugin.LyricWeight.Value = p.Weight;
            if (Plugin.LyricCharSpacing != null) Plugin.LyricCharSpacing.Value = p.Spacing;
            if (Plugin.LyricSizeScale != null) Plugin.LyricSizeScale.Value = p.SizeScale;
            // A preset with Wiggle 0, such as the sharp white one, disables wiggle and also writes
            // amount 0.
            if (Plugin.LyricWiggle != null) Plugin.LyricWiggle.Value = p.Wiggle > 0.01f;
            if (Plugin.LyricWiggleFps != null) Plugin.LyricWiggleFps.Value = p.WiggleFps;
            if (Plugin.LyricWiggleAmount != null) Plugin.LyricWiggleAmount.Value = p.Wiggle;
            if (Plugin.LyricBreath != null) Plugin.LyricBreath.Value = p.Breath;
            if (Plugin.LyricDrift != null) Plugin.LyricDrift.Value = p.Drift;
            if (Plugin.LyricMotion != null) Plugin.LyricMotion.Value = p.Motion;
            if (Plugin.LyricWarp != null) Plugin.LyricWarp.Value = p.Warp;
            if (Plugin.LyricGlowPulse != null) Plugin.LyricGlowPulse.Value = p.GlowPulse;
            if (Plugin.LyricEnterAnim != null) Plugin.LyricEnterAnim.Value = p.Enter;
            if (Plugin.LyricExitAnim != null) Plugin.LyricExitAnim.Value = p.Exit;
            // Refreshes the cached Colors right away, so readers see the new scheme without
            // waiting for the next getter call.
            Sync();
        }

        // Color-only apply (does not touch animation).
        internal static void ApplyColor(int i)
        {
            // Colors are written whether or not FromStyle is set, and LyricColorPreset is left
            // alone. The style index and the colors can therefore point at different presets.
            if (i < 0 || i >= Presets.Length) return;
            var p = Presets[i];
            Set(Plugin.LyricColorLit, p.Lit);
            Set(Plugin.LyricColorRest, p.Rest);
            Set(Plugin.LyricColorSub, p.Sub);
            // Clearing the flag stops later Apply calls from overwriting these chosen colors.
            if (Plugin.LyricColorFromStyle != null) Plugin.LyricColorFromStyle.Value = false;
            Sync();
        }

        internal static void UseStyleColor()
        {
            if (Plugin.LyricColorFromStyle != null) Plugin.LyricColorFromStyle.Value = true;
            // A missing preset entry defaults to index 0. An out-of-range stored index still sets
            // the flag but leaves the colors unchanged.
            int i = Plugin.LyricColorPreset != null ? Plugin.LyricColorPreset.Value : 0;
            if (i >= 0 && i < Presets.Length)
            {
                var p = Presets[i];
                Set(Plugin.LyricColorLit, p.Lit);
                Set(Plugin.LyricColorRest, p.Rest);
                Set(Plugin.LyricColorSub, p.Sub);
            }
            Sync();
        }

        /// <summary>
        /// Null entries are skipped, so the callers need no null checks of their own.
        /// </summary>
        private static void Set(ConfigEntry<string> e, string v) { if (e != null) e.Value = v; }
        /// <summary>
        /// Null entries and empty strings both yield the fallback. A whitespace-only value is
        /// returned as it is and becomes "" after Norm trims it.
        /// </summary>
        private static string Get(ConfigEntry<string> e, string fallback)
        {
            if (e == null) return fallback;
            string v = e.Value;
            return string.IsNullOrEmpty(v) ? fallback : v;
        }

        private static void Sync()
        {
            string lit = Get(Plugin.LyricColorLit, "FFFFFF");
            string rest = Get(Plugin.LyricColorRest, "808080");
            string sub = Get(Plugin.LyricColorSub, "FFFFFF");
            // Fast path: when all three raw strings equal the last ones seen, nothing is
            // normalized or parsed.
            if (lit == _rawLit && rest == _rawRest && sub == _rawSub) return;
            _rawLit = lit; _rawRest = rest; _rawSub = sub;
            // Comparing normalized text avoids a re-parse when only the spelling changed, such as
            // "#ffffff" becoming "FFFFFF".
            string ln = Norm(lit), rn = Norm(rest), sn = Norm(sub);
            if (ln != _kLit) { _kLit = ln; _lit = Parse(ln, Color.white); }
            if (rn != _kRest) { _kRest = rn; _rest = Parse(rn, Color.gray); }
            if (sn != _kSub) { _kSub = sn; _sub = Parse(sn, Color.white); }
        }
        private static string Norm(string hex)
        {
            // Empty input becomes white. Otherwise Norm trims, strips one leading '#' and
            // upper-cases, so " #a6f07a " becomes "A6F07A". The characters themselves are not
            // checked.
            if (string.IsNullOrEmpty(hex)) return "FFFFFF";
            string h = hex.Trim();
            if (h.StartsWith("#")) h = h.Substring(1);
            return h.ToUpperInvariant();
        }
        private static Color Parse(string hex, Color fallback)
        {
            // Normalizing again here has no effect on already-normalized input, because Norm
            // returns it unchanged.
            string h = Norm(hex);
            // Only 6 or 8 digits are accepted (RRGGBB or RRGGBBAA), so three-digit shorthand falls
            // back. Non-hex characters also fall back, because TryParseHtmlString fails on them.
            if (h.Length != 6 && h.Length != 8) return fallback;
            return ColorUtility.TryParseHtmlString("#" + h, out var c) ? c : fallback;
        }
    }
}
