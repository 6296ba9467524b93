// FenreRen.UI.HomePage —— 首页：网易 / QQ / 本地模式 三张卡，外加界面设置（灵动岛开关）。
using System;
using FenreRen.Core.Sources;
using UnityEngine;

namespace FenreRen.UI {
    /// <summary>
    /// Draws the home page inside the given panel: a centered row of three clickable cards
    /// (Netease, QQ, local mode), an island toggle under "界面设置", and hint text. Card draws one card
    /// and runs its Action when Draw.ClickEdge returns true for "home_" plus the card key; Enter
    /// and ToggleLocal are the actions passed in. Login state and the values under "LocalMode" and
    /// "IslandOn" are read again on every Render call, so the page shows their current values each
    /// time it is drawn. Every position is an offset from panel.x and panel.y.
    /// </summary>
    internal static class HomePage {
        internal static void Render(Rect panel) {
            float y0 = panel.y + 60f;
            Draw.GlowLabel(new Rect(panel.x, y0, panel.width, 34f), "账号与登录", 24, Color.white);
            GUI.Label(new Rect(panel.x, y0 + 42f, panel.width, 20f), "选择音源平台 · 账号歌单一键同步 · 登录态只存在本机", Skin.T(12, Skin.TextDim, TextAnchor.MiddleCenter));

            // 卡片：网易 / QQ / 本地模式
            const float cw = 200f, ch = 250f, gap = 24f;
            // Row width is 200*3 + 24*2 = 648; the next line centers it, e.g. a panel 832 wide
            // leaves (832-648)/2 = 92 px on each side.
            float total = cw * 3 + gap * 2;
            float x = panel.x + (panel.width - total) * 0.5f;
            float cy = panel.y + 150f;
            // Cards step by cw + gap = 224 px, so their x offsets are 0, 224 and 448 from the row
            // start.
            Card(new Rect(x, cy, cw, ch), "ne", "网易云音乐", R.NeteaseLogin() ? "已登录" : "未登录（会员曲会 -110）",
                new Color(0.91f, 0.28f, 0.28f), () => Enter(Platform.Netease));
            Card(new Rect(x + cw + gap, cy, cw, ch), "qq", "QQ 音乐", R.QqLogin() ? "已登录" : "未登录（付费曲取不到）",
                new Color(0.19f, 0.76f, 0.49f), () => Enter(Platform.QQ));
            // This read decides both the state text and the accent color; Card reads "LocalMode"
            // again for its corner badge.
            bool localOn = R.G<bool>("LocalMode", false);
            Card(new Rect(x + (cw + gap) * 2, cy, cw, ch), "local", "本地模式",
                localOn ? "已开启 · 跟随本机播放" : "点击开启 · 跟随本机播放",
                localOn ? new Color(0.42f, 0.78f, 0.62f) : new Color(0.55f, 0.58f, 0.66f), ToggleLocal);

            // 界面设置
            float sy = panel.y + 430f;
            GUI.Label(new Rect(panel.x + 40f, sy, 200f, 16f), "界面设置", Skin.T(10, Skin.TextDim, TextAnchor.MiddleLeft, true));
            // The value read here drives the dot color and the 开/关 text; a click is only handled
            // after drawing, so its effect shows on a later draw.
            bool island = R.G<bool>("IslandOn", true);
            Rect tb = new Rect(panel.x + 40f, sy + 22f, 220f, 38f);
            bool th = Draw.Hover(tb);
            GUI.Box(tb, GUIContent.none, th ? Skin.BtnOn : Skin.Btn);
            Draw.Fill(new Rect(tb.x + 10f, tb.y + 11f, 16f, 16f), island ? new Color32(120, 200, 150, 255) : new Color32(120, 126, 140, 255));
            GUI.Label(new Rect(tb.x + 34f, tb.y, 120f, tb.height), "灵动岛", Skin.T(12, th ? Color.white : Skin.TextMain, TextAnchor.MiddleLeft));
            GUI.Label(new Rect(tb.xMax - 62f, tb.y, 52f, tb.height), island ? "开" : "关", Skin.T(12, island ? (Color)new Color32(120, 200, 150, 255) : Skin.TextDim, TextAnchor.MiddleRight));
            // The id "home_island" is distinct from the card ids home_ne, home_qq and home_local.
            if (Draw.ClickEdge("home_island", tb)) R.Call("ToggleIsland");
            // Starting at x+274 with width panel.width-314 leaves a 40 px right margin, matching
            // the 40 px left margin of the settings row.
            GUI.Label(new Rect(panel.x + 274f, sy + 22f, panel.width - 314f, 38f),
                "顶部那一条（歌名/歌词/FPS/延迟）\n挡画面就关掉，不影响播放和 3D 歌词", Skin.T(10, Skin.TextFaint, TextAnchor.MiddleLeft));

            GUI.Label(new Rect(panel.x + 40f, sy + 74f, panel.width - 80f, 18f),
                "本地模式由 muyun 的 MusicListsGUI 提供数据（需另行安装并启动；未装时该模式不可用）",
                Skin.T(10, Skin.TextFaint, TextAnchor.MiddleLeft));

            GUI.Label(new Rect(panel.x, panel.y + panel.height - 40f, panel.width, 18f),
                "点一张卡进入 · 首次使用建议先登录，会员曲/歌单才完整",
                Skin.T(11, Skin.TextFaint, TextAnchor.MiddleCenter));
        }

        private static void Enter(Platform p) {
            // SwitchPlatform is called only when the value under "_platform" (default Netease)
            // differs from p; the next line sets Draw._uiPage to 1 whether or not a switch
            // happened.
            if (R.G<Platform>("_platform", Platform.Netease) != p) R.Call("SwitchPlatform", p);
            Draw._uiPage = 1;
        }

        private static void ToggleLocal() {
            // The call's outcome is not checked; the log line is written after every click.
            R.Call("ToggleLocalMode");
            Plugin.Log.LogInfo("[UI] 首页 → 本地模式 切换");
        }

        /// <param name="key">卡片标识：<c>ne</c> / <c>qq</c> / <c>local</c>，用于图标文字与点击判定。</param>
        private static void Card(Rect r, string key, string name, string state, Color accent, Action onClick) {
            bool h = Draw.Hover(r);
            GUI.Box(r, GUIContent.none, h ? Skin.BtnOn : Skin.Card);
            Draw.Fill(new Rect(r.x, r.y, r.width, 4f), accent);
            // The 76 px icon square is centered horizontally, e.g. at r.x+62 on a 200-wide card,
            // and sits 44 px below the top.
            Rect ci = new Rect(r.x + r.width * 0.5f - 38f, r.y + 44f, 76f, 76f);
            GUI.Box(ci, GUIContent.none, Skin.Card);
            // The fill is inset 3 px inside the icon box and uses the accent color at alpha 0.16.
            Draw.Fill(new Rect(ci.x + 3f, ci.y + 3f, ci.width - 6f, ci.height - 6f), new Color(accent.r, accent.g, accent.b, 0.16f));
            // Any key other than "ne" and "qq" gets ♪, and the next line gives the larger size 30
            // only to "local".
            string init = key == "ne" ? "网易" : (key == "qq" ? "QQ" : "♪");
            GUI.Label(ci, init, Skin.T(key == "local" ? 30 : 22, accent, TextAnchor.MiddleCenter));
            Draw.GlowLabel(new Rect(r.x, r.y + 136f, r.width, 26f), name, 16, Color.white);
            // Only states starting with 已登录 turn green; the local card's states start with 已开启 or
            // 点击开启, so they always use TextDim.
            Color sc = state.StartsWith("已登录", StringComparison.Ordinal) ? (Color)new Color32(120, 200, 150, 255) : Skin.TextDim;
            GUI.Label(new Rect(r.x + 10f, r.y + 168f, r.width - 20f, 40f), state, Skin.T(11, sc, TextAnchor.UpperCenter));
            // The on/off badge comes from "LocalMode" itself, not from the state string.
            if (key == "local") {
                bool on = R.G<bool>("LocalMode", false);
                GUI.Label(new Rect(r.xMax - 70f, r.y + 10f, 60f, 18f), on ? "已开" : "关闭",
                    Skin.T(10, on ? new Color32(120, 200, 150, 255) : new Color32(160, 166, 180, 255), TextAnchor.MiddleCenter));
            }
            if (Draw.ClickEdge("home_" + key, r)) onClick();
        }
    }
}
