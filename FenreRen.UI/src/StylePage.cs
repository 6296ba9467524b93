// FenreRen.UI.StylePage —— 歌词样式页：样式 / 配色 / 特效三组按钮，走主 mod 留给它的接口。
using System;
using HarmonyLib;
using UnityEngine;

namespace FenreRen.UI {
    internal static class StylePage {
        /// <summary>
        /// These are filled by Load on the first Render. Afterwards they are non-null even when
        /// empty, so Load runs only once.
        /// </summary>
        private static string[] _styles, _colors, _fx;

        internal static void Render(Rect panel) {
            // The click that opened the page is still down on its first frame, so it counts for
            // nothing here.
            bool live = Time.frameCount != Draw.StyleOpenFrame;
            Draw.GlowLabel(new Rect(panel.x + 40f, panel.y + 18f, 300f, 40f), "歌词样式", 22, Color.white, TextAnchor.MiddleLeft);
            var back = new Rect(panel.xMax - 168f, panel.y + 14f, 148f, 40f);
            bool bh = Draw.Hover(back);
            GUI.Box(back, GUIContent.none, bh ? Skin.BtnOn : Skin.Btn);
            Draw.GlowLabel(back, "完成 ✓", 15, bh ? Color.white : (Color)new Color32(240, 243, 250, 255));
            // ClickEdge is evaluated every frame; live only decides whether the click has an
            // effect.
            if (Draw.ClickEdge("sp_back", back) && live) R.S("StylePickerOpen", false);

            if (_styles == null) Load();
            object si = R.Prop("StyleIndex");
            // A missing or non-int StyleIndex gives -1, so no style chip is highlighted.
            int style = si is int ? (int)si : -1;
            bool fromStyle = R.G<bool>("ColorFromStyle", true);
            float x = panel.x + 40f, y = panel.y + 70f;
            int i = Grid("sp_style", "样式（颜色 / 光晕 / 动效一起换）", _styles, x, ref y, style, live);
            if (i >= 0) R.Call("ApplyStyleIndex", i);
            // Chip 0 means follow the style. The highlight is 0 while ColorFromStyle is set and
            // style + 1 otherwise, which is also 0 when style is -1. A click on i > 0 maps back to
            // preset i - 1.
            i = Grid("sp_color", "配色（只换颜色，动效不变）", _colors, x, ref y, fromStyle ? 0 : style + 1, live);
            if (i == 0) R.Call("UseStyleColor");
            else if (i > 0) R.Call("ApplyStyleColor", i - 1);
            i = Grid("sp_fx", "特效", _fx, x, ref y, R.G<int>("FxIndex", 0), live);
            if (i >= 0) R.Call("SetFx", i);
        }

        /// <summary>
        /// Names come from FenreRen's internal LyricColors.Presets and MusicPanel.FxLabels; a miss
        /// leaves that group empty.
        /// </summary>
        private static void Load() {
            var presets = AccessTools.Field(AccessTools.TypeByName("FenreRen.LyricColors"), "Presets")?.GetValue(null) as Array;
            // Without Presets, n is 0, so the style grid is empty and the colour grid holds only
            // the follow chip.
            int n = presets != null ? presets.Length : 0;
            _styles = new string[n];
            _colors = new string[n + 1];
            _colors[0] = "跟随样式";
            for (int i = 0; i < n; i++) {
                // A null name shows "?". The colour label is the part of the name before the first
                // '·', or the whole name if there is none.
                _styles[i] = Traverse.Create(presets.GetValue(i)).Field("Name").GetValue<string>() ?? "?";
                _colors[i + 1] = _styles[i].Split('·')[0];
            }
            // Without FxLabels the array is empty, and the grid draws only its caption.
            _fx = AccessTools.Field(R.PanelType, "FxLabels")?.GetValue(null) as string[] ?? new string[0];
        }

        /// <summary>
        /// Caption, then the names as chips five to a row from y; y moves below them. Returns the
        /// clicked index or -1.
        /// </summary>
        private static int Grid(string key, string caption, string[] names, float x, ref float y, int on, bool live) {
            GUI.Label(new Rect(x, y, 400f, 18f), caption, Skin.T(10, Skin.TextDim, TextAnchor.MiddleLeft, true));
            y += 24f;
            int hit = -1;
            for (int i = 0; i < names.Length; i++) {
                // Example: i = 7 is column 2 of row 1, so the chip sits at x + 300, y + 32.
                var r = new Rect(x + (i % 5) * 150f, y + (i / 5) * 32f, 142f, 26f);
                bool h = Draw.Hover(r);
                GUI.Box(r, GUIContent.none, i == on ? Skin.ChipOn : (h ? Skin.BtnOn : Skin.Chip));
                GUI.Label(r, names[i], Skin.T(10, i == on ? Skin.Accent : (h ? Skin.TextMain : Skin.TextDim), TextAnchor.MiddleCenter, false));
                if (Draw.ClickEdge(key + i, r) && live) hit = i;
            }
            // Rows are rounded up: 7 names give (7 + 4) / 5 = 2 rows, so y moves 64 + 14; 0 names
            // move y only by 14.
            y += (names.Length + 4) / 5 * 32f + 14f;
            return hit;
        }
    }
}
