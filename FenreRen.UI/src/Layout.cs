// FenreRen.UI.Layout —— 在原版布局之后重新摆放主窗口各控件的位置。
using System;
using UnityEngine;

namespace FenreRen.UI {
    /// <summary>
    /// Places the main window's controls by writing fixed window-local rects, inside an 832x722
    /// window, into named fields through R.SetRect. Postfix runs Apply and logs only the exception
    /// message, so a layout error does not propagate. Apply does nothing until R.Ready, or while
    /// "_collapsed" is true. Otherwise it lays out, in order, the left navigation with the
    /// lyric-effect grid, the header, the search bar and preset tags, the result list with its
    /// pager, the bottom play bar, and the title-bar buttons. Nav items and preset tags are written
    /// into arrays read through R.G instead of through SetRect.
    /// </summary>
    internal static class Layout {
        // 窗口尺寸与各区域常量。
        internal const float W = 832f, H = 722f;
        /// <summary>
        /// The sidebar spans x 12–212 and y 34–710.
        /// </summary>
        internal const float SideX = 12f, SideY = 34f, SideW = 200f, SideH = 676f;
        internal const float PadX = 20f, ItemW = 184f;
        internal const float LyricLabelY = 240f, LyricGridY = 256f;
        /// <summary>
        /// MainX + MainW = 224 + 596 = 820 = MainRight.
        /// </summary>
        internal const float MainX = 224f, MainW = 596f, MainRight = 820f;

        public static void Postfix() {
            try { Apply(); } catch (Exception e) { Plugin.Log.LogError("[UI] 布局异常：" + e.Message); }
        }

        internal static void Apply() {
            if (!R.Ready) return;
            if (R.G<bool>("_collapsed", false)) return;

            // ---------- 左侧导航条：x=12 宽 200 ----------
            R.SetRect("_rNav", new Rect(SideX, SideY, SideW, SideH));
            // The divider sits at x 216, between the sidebar's right edge (212) and MainX (224).
            R.SetRect("_rNavLine", new Rect(MainX - 8f, 40f, 1f, SideH - 12f));
            var items = R.G<Rect[]>("_rNavItem", null);                         // 首页 / 搜索
            // A null array, or one with fewer than two entries, is left untouched.
            if (items != null && items.Length >= 2) {
                items[0] = new Rect(PadX, 44f, ItemW, 46f);
                items[1] = new Rect(PadX, 94f, ItemW, 46f);
            }
            R.SetRect("_rFavNav", new Rect(PadX, 152f, ItemW, 40f));            // 收藏
            R.SetRect("_rQueueNav", new Rect(PadX, 196f, ItemW, 40f));          // 播放队列
            // 歌词效果按钮：两列四行，最后一行"深度"占满宽度
            float gy = LyricGridY;
            // Grid columns start at x 20 and 116 (20 + 88 + 8), so the right column ends at 204 =
            // PadX + ItemW; rows are 34 apart, which is 30 px tall plus a 4 px gap.
            R.SetRect("_rLyricEdge", new Rect(PadX, gy, 88f, 30f));
            R.SetRect("_rLyricHeight", new Rect(116f, gy, 88f, 30f));
            R.SetRect("_rLyricSize", new Rect(PadX, gy + 34f, 88f, 30f));
            R.SetRect("_rLyricDist", new Rect(116f, gy + 34f, 88f, 30f));
            R.SetRect("_rLyricColor", new Rect(PadX, gy + 68f, 88f, 30f));
            R.SetRect("_rLyricPos", new Rect(116f, gy + 68f, 88f, 30f));
            R.SetRect("_rLyricBright", new Rect(PadX, gy + 102f, 88f, 30f));
            R.SetRect("_rLyricFont", new Rect(116f, gy + 102f, 88f, 30f));
            // Depth spans the full 184 px and ends at y 256 + 136 + 30 = 422.
            R.SetRect("_rLyricDepth", new Rect(PadX, gy + 136f, ItemW, 30f));

            // ---------- 头部：封面 / 歌名 / 歌手 / 主题 / 徽标 ----------
            R.SetRect("_rCover", new Rect(232f, 44f, 52f, 52f));
            R.SetRect("_rTitle", new Rect(296f, 46f, 330f, 28f));
            R.SetRect("_rArtist", new Rect(296f, 76f, 330f, 20f));
            // Theme covers x 606–698 and the badge 706–802, with an 8 px gap between them.
            R.SetRect("_rTheme", new Rect(606f, 44f, 92f, 28f));
            R.SetRect("_rBadge", new Rect(706f, 44f, 96f, 28f));
            // The header line at y 104 sits 8 px below the cover, which spans y 44–96.
            R.SetRect("_rHeaderLine", new Rect(MainX, 104f, MainW, 1f));

            // ---------- 搜索区 ----------
            float y0 = 116f;
            // The search field covers x 224–668, leaving 8 px before the button.
            R.SetRect("_rSearch", new Rect(MainX, y0, 444f, 36f));
            // The button ends at 752, leaving 8 px before Clear at 760.
            R.SetRect("_rSearchBtn", new Rect(676f, y0, 76f, 36f));
            // Clear covers x 760–820, flush with MainRight.
            R.SetRect("_rClear", new Rect(MainRight - 60f, y0, 60f, 36f));
            // 快捷标签：按编号读标签（没有则为 null），按标签长度算宽，依次排开
            var presets = R.G<Rect[]>("_rPreset", null);
            if (presets != null) {
                float px = MainX;
                for (int i = 0; i < presets.Length; i++) {
                    string t = R.TagLabel(i);
                    // A missing label gets an empty rect and does not advance px, so the tags
                    // after it close up.
                    if (t == null) { presets[i] = default(Rect); continue; }
                    // For example a 4-character label is 24 + 60 = 84 px wide, and the next tag
                    // starts 92 px further right.
                    float w = 24f + t.Length * 15f;                   // 每个字约 15px，另加 24px 边距
                    presets[i] = new Rect(px, y0 + 46f, w, 26f);
                    px += w + 8f;
                }
            }

            // ---------- 结果区 ----------
            R.SetRect("_rStatus", new Rect(MainX, y0 + 78f, MainW, 18f));
            // The list covers y 218–546, and the pager row starts 10 px below it.
            R.SetRect("_rList", new Rect(MainX, y0 + 102f, MainW, 328f));
            float pgY = y0 + 440f;
            R.SetRect("_rPrev", new Rect(MainX, pgY, 76f, 28f));
            R.SetRect("_rNext", new Rect(MainX + 76f + 8f, pgY, 76f, 28f));
            // Prev covers x 224–300 and Next 308–384; the page info starts at 392 and is 596 - 168
            // = 428 wide, so it ends at 820.
            R.SetRect("_rPageInfo", new Rect(MainX + (76f + 8f) * 2f, pgY, MainW - ((76f + 8f) * 2f), 28f));

            // ---------- 底栏：进度 / 停止 / 循环 / 暂停 / 音量 ----------
            float barY = 596f;
            // barY (596) is just below the pager, which ends at 584. The hint ends at 700,
            // inside H (722).
            R.SetRect("_rBar", new Rect(MainX, barY, MainW, 84f));
            // The progress bar runs x 240–804, inset 16 px from both ends of the bar (224 and
            // 820).
            R.SetRect("_rProgress", new Rect(240f, barY + 10f, 564f, 4f));
            R.SetRect("_rTime", new Rect(240f, barY + 20f, 150f, 18f));
            R.SetRect("_rStop", new Rect(240f, barY + 44f, 72f, 30f));
            R.SetRect("_rRepeat", new Rect(318f, barY + 44f, 66f, 30f));
            // Pause is a larger 40x40 button that starts 6 px higher than the 30 px buttons beside
            // it.
            R.SetRect("_rPause", new Rect(502f, barY + 38f, 40f, 40f));
            R.SetRect("_rVolDown", new Rect(672f, barY + 44f, 32f, 30f));
            R.SetRect("_rVolUp", new Rect(708f, barY + 44f, 32f, 30f));
            R.SetRect("_rVolText", new Rect(744f, barY + 44f, 60f, 20f));
            R.SetRect("_rHint", new Rect(MainX, barY + 88f, MainW, 16f));
            // 右上：关闭 / 折叠 / 放大 / 缩小，剩下的宽度给拖动条
            float rx = 786f;
            // Each button takes a 42 px step leftward: close 786, collapse 744, zoom in 702, zoom
            // out 660, which leaves rx at 618.
            R.SetRect("_rClose", new Rect(rx, 2f, 38f, 22f)); rx -= 42f;
            R.SetRect("_rCollapse", new Rect(rx, 2f, 38f, 22f)); rx -= 42f;
            R.SetRect("_rZoomIn", new Rect(rx, 2f, 38f, 22f)); rx -= 42f;
            R.SetRect("_rZoomOut", new Rect(rx, 2f, 38f, 22f)); rx -= 42f;
            // The grip width is max(40, 618 - 104) = 514, so it spans x 10–524; 40 is the floor if
            // rx ever ends up smaller.
            R.SetRect("_rGrip", new Rect(10f, 2f, Mathf.Max(40f, rx - 104f), 22f));
        }
    }
}
