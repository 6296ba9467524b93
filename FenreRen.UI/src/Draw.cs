/*
 * Draws the whole control panel with Unity IMGUI in place of the classic one, and routes between
 * the themes page, the home page, the now-playing page and a list layout made of chrome, sidebar,
 * main area and footer. Prefix is the entry point and decides each pass whether Render runs or the
 * classic drawing goes ahead. Render reads panel state by string key through R, ticks the library
 * helpers, sets a scaled and translated GUI.matrix, and draws only on Repaint events. Clicks are
 * found by comparing the current "_clicked" value with the value stored on the previous call,
 * either per key in _edgeDown or in _prevClick, so a click fires once and only on the pass where
 * the button goes down. Page changes are made by writing _uiPage, and Render forwards a changed
 * page through SetUiPage on its next pass.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using FenreRen.Core;
using FenreRen.Core.Netease;
using FenreRen.Core.Sources;
using UnityEngine;

namespace FenreRen.UI
{
    // Replaces the classic panel drawing; falls back to it when disabled, not ready, or after a fault.
    internal static class Draw
    {
        /// <summary>
        /// Checked first in Prefix; while false, Render never runs and the classic panel draws.
        /// </summary>
        internal static bool Enabled = true;
        /// <summary>
        /// Time.frameCount of the pass on which StylePickerOpen went from false to true; stays -1
        /// until the picker first opens.
        /// </summary>
        internal static int StyleOpenFrame = -1;
        /// <summary>
        /// Set only in Prefix's catch block; once true, Prefix returns true at once on every later
        /// call.
        /// </summary>
        private static bool _faulted;
        /// <summary>
        /// Last "_clicked" value seen by ClickEdge for each button key. A key is added on its first
        /// ClickEdge call, and the capacity of 8 is only an initial size.
        /// </summary>
        private static readonly Dictionary<string, bool> _edgeDown = new Dictionary<string, bool>(8);
        /// <summary>
        /// Previous "_clicked" value for the account card, which does its own edge check instead of
        /// using ClickEdge.
        /// </summary>
        private static bool _prevClick;

        // UiPage: 0 首页 1 列表页 2 正播页
        internal static int _uiPage = 0;
        /// <summary>
        /// Page last sent through SetUiPage. Starting at int.MinValue makes the first Render send
        /// whatever _uiPage holds, because no page value can equal it.
        /// </summary>
        private static int _sentPage = int.MinValue;

        /// <summary>
        /// StylePickerOpen value from the previous Render pass, used to spot the moment the picker
        /// opens.
        /// </summary>
        private static bool _styleWasOpen;
        /// <summary>
        /// "_open" value from the previous pass; a false to true change forces both library
        /// refreshes.
        /// </summary>
        private static bool _wasOpen;

        // Key of the last seen song; a new one switches the list page to the now-playing page.
        private static string _lastSongKey = "";

        /// <summary>
        /// Harmony prefix: returning true lets the classic panel draw, returning false skips it.
        /// Any exception sets _faulted, which is never cleared, and puts FenreRen's UiPage back to -1,
        /// so the classic panel draws for the rest of the run.
        /// </summary>
        internal static bool Prefix()
        {
            // The disabled and faulted checks come before R.Ready, so a faulted run never asks
            // again whether it is ready.
            if (!Enabled || _faulted) return true;
            if (!R.Ready) return true;
            // Returning false only after Render finishes means a pass that throws partway still
            // lets the classic panel draw that same call.
            try { Render(); return false; }
            catch (Exception e) { _faulted = true; R.S("UiPage", -1); Plugin.Log.LogError("[UI] 新界面绘制异常，本次运行退回经典界面：" + e); return true; }
        }

        /// <summary>
        /// Runs on every IMGUI event, but draws panel content only on Repaint. Every ClickEdge and
        /// account-card check sits inside the repaint branch, so clicks are sampled once per
        /// Repaint pass.
        /// </summary>
        private static void Render()
        {
            bool open = R.G<bool>("_open", false);
            // Refreshes only on the pass where the panel opens, not while it stays open.
            if (open && !_wasOpen) { LibrarySync.ForceRefresh(); LibraryPage.ForceRefresh(); }
            _wasOpen = open;
            // Skin.Refresh and Island.Render run before the open check, so the island draws even
            // while the panel is closed.
            Skin.Refresh();

            // Rendered outside the panel matrix, because GUI.matrix is only replaced further down.
            Island.Render();
            // When closed, the sync ticks, the EnsureStyles and SetUiPage calls, and the
            // song-change check are all skipped.
            if (!open) return;

            LibrarySync.Tick();
            LibraryPage.Tick();

            // FenreRen's CycleTheme (the theme pill also hits its _rTheme) destroys its style textures, and
            // only EnsureStyles rebuilds them; it returns at once while they are built.
            R.Call("EnsureStyles");
            // Push page to the manager so its Tick (media-key detection) knows the current view.
            if (_sentPage != _uiPage) { _sentPage = _uiPage; R.Call("SetUiPage", _uiPage); }
            // StyleOpenFrame is written only on the opening edge, so it keeps the frame on which
            // the picker opened for as long as the picker stays open.
            bool pickerOpen = R.G<bool>("StylePickerOpen", false);
            if (pickerOpen && !_styleWasOpen) StyleOpenFrame = Time.frameCount;
            _styleWasOpen = pickerOpen;

            // Runs on every event type while open. A page switch it makes shows on the next
            // Repaint and reaches SetUiPage on the next pass.
            DetectSongChange();

            Event e = Event.current;
            // A missing current event is treated like Repaint, so drawing still happens outside a
            // normal OnGUI event.
            bool repaint = e == null || e.type == EventType.Repaint;
            // The panel rect and every later R.RectOf rect are used under the matrix below, so
            // they are panel-local, unscaled coordinates.
            Rect win = R.RectOf("_rPanel");
            bool collapsed = R.G<bool>("_collapsed", false);

            // With "_panelPos" at (100, 50) and scale 1.5, a local point (10, 20) lands on screen
            // at (115, 80). Scale applies first, then the translation.
            float scale = R.G<float>("_scale", 1f);
            Vector2 pos = R.VecOf("_panelPos");
            Matrix4x4 prev = GUI.matrix;
            // Only X and Y are scaled; Z stays 1 so depth is untouched.
            GUI.matrix = Matrix4x4.TRS(new Vector3(pos.x, pos.y, 0f), Quaternion.identity, new Vector3(scale, scale, 1f));

            // StylePickerOpen is read again here instead of using pickerOpen, and it takes
            // priority over _uiPage. Page 0 and page 2 have their own renderers, and any other
            // value falls through to the list layout.
            if (repaint)
            {
                Skin.Shadow(win, 5f);
                GUI.Box(win, GUIContent.none, Skin.Panel);
                if (R.G<bool>("StylePickerOpen", false))
                    StylePage.Render(win); // full themes page replaces the control panel
                else if (_uiPage == 0) HomePage.Render(win);
                else if (_uiPage == 2) NowPlaying.Render(win);
                else
                {
                    // When collapsed, only the chrome row is drawn and the sidebar, main area and
                    // footer are skipped.
                    Chrome(collapsed);
                    if (!collapsed) { Sidebar(); MainArea(); Footer(); }
                }
            }

            // Restored before DrawLogin, so the login view draws with whatever matrix was active
            // before Render.
            GUI.matrix = prev;

            // The login view is drawn on every event type, not only on Repaint.
            if (R.G<bool>("_loginOpen", false))
            {
                // For the length of DrawLogin, "_lm" holds the "_mousePos" value. The finally
                // block restores the saved value even if DrawLogin throws, so later Hover checks
                // read the original.
                Vector2 savedLm = R.VecOf("_lm");
                R.S("_lm", R.VecOf("_mousePos"));
                try { R.Call("DrawLogin"); }
                finally { R.S("_lm", savedLm); }
            }
        }

        // When the playing song changes while the list page is shown, jump to the now-playing page.
        private static void DetectSongChange()
        {
            // A missing song or an empty key clears _lastSongKey, so the same song counts as new
            // once it plays again after a gap.
            var song = R.Current();
            string key = song != null ? song.Key : "";
            if (string.IsNullOrEmpty(key)) { _lastSongKey = ""; return; }
            // With key "a" seen first while _uiPage is 1, the page becomes 2. On page 0 or 2 the
            // key is still stored, but the page stays the same.
            if (key != _lastSongKey)
            {
                _lastSongKey = key;
                // Only the list page jumps; the home page is never left automatically.
                if (_uiPage == 1) _uiPage = 2;
            }
        }

        // ------------------------------------------------------------------ chrome

        private static void Chrome(bool collapsed)
        {
            // The brand label is 90 px narrower than the grip, and the song title starts 104 px
            // in.
            Rect grip = R.RectOf("_rGrip");
            GUI.Label(new Rect(grip.x + 8f, grip.y, grip.width - 90f, grip.height),
                "FENREREN", Skin.T(12, Skin.TextDim, TextAnchor.MiddleLeft, true));
            if (!collapsed)
            {
                var song = R.Current();
                if (song != null)
                    GUI.Label(new Rect(grip.x + 104f, grip.y, grip.width - 108f, grip.height),
                        song.Name, Skin.T(11, Skin.TextDim, TextAnchor.MiddleLeft, false));
            }

            // trailing controls: [⌂ 主页] [−] [+] [▾/▸] [×]
            Rect closeR = R.RectOf("_rClose");
            Rect zoomOutR = R.RectOf("_rZoomOut");
            // The home button exists only when the zoom-out rect has width. It sits 96 px left of
            // that rect and is 88 px wide, which leaves an 8 px gap.
            if (zoomOutR.width > 0f)
            {
                Rect hr = new Rect(zoomOutR.x - 96f, zoomOutR.y, 88f, zoomOutR.height);
                bool h = Hover(hr);
                GUI.Box(hr, GUIContent.none, h ? Skin.BtnOn : Skin.Btn);
                GUI.Label(new Rect(hr.x + 6f, hr.y, 26f, hr.height), "⌂",
                    Skin.T(15, h ? Color.white : new Color32(228, 232, 240, 255), TextAnchor.MiddleRight, false));
                GUI.Label(new Rect(hr.x + 34f, hr.y, 50f, hr.height), "主页",
                    Skin.T(12, h ? Color.white : new Color32(228, 232, 240, 255), TextAnchor.MiddleLeft, false));
                // ClickEdge is skipped, and its "chrome_home" state is not updated, on any pass
                // where the zoom-out rect has no width.
                if (ClickEdge("chrome_home", hr)) _uiPage = 0;
            }
            // The rects are drawn only; TopBtn makes no click check.
            TopBtn(R.RectOf("_rZoomOut"), "−");
            TopBtn(R.RectOf("_rZoomIn"), "+");
            TopBtn(R.RectOf("_rCollapse"), collapsed ? "▸" : "▾");
            TopBtn(closeR, "×");
        }

        private static void TopBtn(Rect r, string text)
        {
            // A zero or negative width stands for a button that is not there, so nothing is drawn.
            if (r.width <= 0f) return;
            bool h = Hover(r);
            GUI.Box(r, GUIContent.none, h ? Skin.BtnOn : Skin.Btn);
            GUI.Label(r, text, Skin.T(15, h ? Color.white : new Color32(228, 232, 240, 255), TextAnchor.MiddleCenter, false));
        }

        // ------------------------------------------------------------------ sidebar

        private static void Sidebar()
        {
            GUI.Box(R.RectOf("_rNav"), GUIContent.none, Skin.SideBox);
            // The loop stops at the shorter of the rect array and Platforms.All, so extra rects or
            // extra platforms are left undrawn.
            Rect[] items = R.G<Rect[]>("_rNavItem", null);
            Platform cur = R.G<Platform>("_platform", default(Platform));
            if (items != null)
            {
                for (int i = 0; i < items.Length && i < Platforms.All.Length; i++)
                {
                    Platform p = Platforms.All[i];
                    bool active = p == cur;
                    bool hover = Hover(items[i]);
                    // Active beats hover: the active item keeps its NavOn style even under the
                    // mouse.
                    GUI.Box(items[i], GUIContent.none, active ? Skin.NavOn : (hover ? Skin.RowHi : Skin.NavOff));
                    // Draws a 3 px accent stripe on the left edge, inset 9 px at top and bottom.
                    if (active) Fill(new Rect(items[i].x, items[i].y + 9f, 3f, items[i].height - 18f), Skin.Accent);
                    // brand dot
                    Fill(new Rect(items[i].x + 16f, items[i].y + items[i].height * 0.5f - 4f, 8f, 8f), R.BrandColor(p));
                    GUI.Label(new Rect(items[i].x + 32f, items[i].y, items[i].width - 38f, items[i].height),
                        Platforms.DisplayName(p), active ? Skin.NavText : Skin.NavTextOff);
                    if (active) GUI.Label(new Rect(items[i].xMax - 46f, items[i].y, 38f, items[i].height), "●",
                        Skin.T(8, Skin.Accent, TextAnchor.MiddleRight, false));
                }
            }
            // A "_view" of 1 marks favourites as selected and a "_view" of 2 marks the queue.
            int v = R.G<int>("_view", 0);
            var favs = R.ListOf("_favorites");
            SideItem(R.RectOf("_rFavNav"), "♥", "我的收藏", favs != null ? favs.Count : 0, v == 1);
            // A count of 0 is always passed here, so the queue item never shows a number.
            SideItem(R.RectOf("_rQueueNav"), "♪", "一起听", 0, v == 2);

            GUI.Label(new Rect(Layout.PadX, Layout.LyricLabelY, Layout.ItemW, 14f), "歌词",
                Skin.T(10, Skin.TextDim, TextAnchor.MiddleLeft, true));
            // Each button shows a fixed label followed by the current LyricConfig value; clicks
            // are not handled here.
            LyricBtn(R.RectOf("_rLyricEdge"), "边缘 " + LyricConfig.Edge);
            LyricBtn(R.RectOf("_rLyricHeight"), "高度 " + LyricConfig.Y);
            LyricBtn(R.RectOf("_rLyricSize"), "字号 " + LyricConfig.Size);
            LyricBtn(R.RectOf("_rLyricDist"), "距离 " + LyricConfig.Distance);
            LyricBtn(R.RectOf("_rLyricColor"), "样式 " + LyricConfig.StyleShort);
            LyricBtn(R.RectOf("_rLyricPos"), "开关 " + LyricConfig.Enabled);
            LyricBtn(R.RectOf("_rLyricBright"), "亮度 " + LyricConfig.Brightness);
            LyricBtn(R.RectOf("_rLyricFont"), "字体 " + LyricConfig.Font);
            LyricBtn(R.RectOf("_rLyricDepth"), "立体 " + LyricConfig.Depth);
            LibraryPage.DrawSidebar();

            AccountCard();
        }

        /// <summary>
        /// Hover only changes the title style; the box stays NavOn or NavOff.
        /// </summary>
        private static void SideItem(Rect r, string icon, string title, int count, bool active)
        {
            // A rect with no width hides the item entirely.
            if (r.width <= 0f) return;
            bool hover = Hover(r);
            GUI.Box(r, GUIContent.none, active ? Skin.NavOn : Skin.NavOff);
            if (active) Fill(new Rect(r.x, r.y + 8f, 3f, r.height - 16f), Skin.Accent);
            GUI.Label(new Rect(r.x + 16f, r.y, 20f, r.height), icon,
                Skin.T(13, active ? Skin.Accent : Skin.TextDim, TextAnchor.MiddleLeft, false));
            GUI.Label(new Rect(r.x + 38f, r.y, r.width - 76f, r.height), title,
                active || hover ? Skin.NavText : Skin.NavTextOff);
            // Counts of zero or below are hidden.
            if (count > 0)
                GUI.Label(new Rect(r.xMax - 38f, r.y, 30f, r.height), count.ToString(),
                    Skin.T(10, Skin.TextFaint, TextAnchor.MiddleRight, false));
        }

        /// <summary>
        /// Hover swaps both the box style and the text colour; the text is drawn with GlowLabel.
        /// </summary>
        private static void LyricBtn(Rect r, string text)
        {
            if (r.width <= 0f) return;
            bool h = Hover(r);
            GUI.Box(r, GUIContent.none, h ? Skin.BtnOn : Skin.Btn);
            GlowLabel(r, text, 11, h ? Color.white : new Color32(232, 236, 244, 255));
        }

        // Account card — the control panel's entry point for logging in / switching accounts.
        private static void AccountCard()
        {
            // The card is placed at a fixed y of 640 in panel coordinates, not from a layout rect.
            string line = R.G<string>("_loginLine", "");
            // Bottom of the sidebar.
            Rect card = new Rect(Layout.PadX, 640f, Layout.ItemW, 56f);
            bool hover = Hover(card);
            GUI.Box(card, GUIContent.none, hover ? Skin.BtnOn : Skin.Btn);

            Fill(new Rect(card.x + 10f, card.y + 14f, 28f, 28f), new Color(1f, 1f, 1f, 0.10f));
            GUI.Label(new Rect(card.x + 10f, card.y + 14f, 28f, 28f), "♪",
                Skin.T(13, Skin.TextDim, TextAnchor.MiddleCenter, false));

            string name = line;
            string state = "";
            // Splits on the first "·": "abc · xyz" gives the name "abc" and the state "xyz".
            // Because sep must be above 0, a line that starts with "·" is not split.
            int sep = line.IndexOf("·", StringComparison.Ordinal);
            if (sep > 0) { name = line.Substring(0, sep).Trim(); state = line.Substring(sep + 1).Trim(); }
            // An empty name, from an empty line or from text like " · x", replaces both the name
            // and the state with the placeholder pair.
            if (string.IsNullOrEmpty(name)) { name = "未登录"; state = "点这里扫码"; }

            GUI.Label(new Rect(card.x + 46f, card.y + 8f, card.width - 56f, 18f), name,
                Skin.T(11, Skin.TextMain, TextAnchor.MiddleLeft, false));
            // An empty state, including a line with no "·", shows the switch-account hint.
            GUI.Label(new Rect(card.x + 46f, card.y + 28f, card.width - 56f, 16f), string.IsNullOrEmpty(state) ? "点这里切换账号" : state,
                Skin.T(10, Skin.TextDim, TextAnchor.MiddleLeft, false));

            bool click = R.G<bool>("_clicked", false);
            // Rising-edge check against _prevClick. _prevClick only updates while the card is
            // drawn, so after the card has been hidden the first value it sees is compared with a
            // stale one.
            if (click && !_prevClick && hover)
            {
                R.Call("StartLogin");
                Plugin.Log.LogInfo("[UI] 侧栏账号卡 → 打开扫码登录");
            }
            _prevClick = click;
        }

        // ------------------------------------------------------------------ main

        private static void MainArea()
        {
            // Call order is draw order, so later parts such as the player bar paint over earlier
            // ones where they overlap.
            Header();
            SearchRow();
            Presets();
            StatusLine();
            SongList();
            Pager();
            PlayerBar();
        }

        private static void Header()
        {
            // Called with a possibly null song; R.DrawCover receives that null too.
            var song = R.Current();
            // cover (from library)
            R.DrawCover(R.RectOf("_rCover"), song);
            GUI.Label(R.RectOf("_rTitle"), song != null ? song.Name : "未播放", Skin.H1);
            // Because of the &&, ClickEdge runs, and updates its "hdr_cover" state, only while a
            // clip exists. A hit switches to page 2 and returns, so the artist line, theme pill,
            // badge and divider are not drawn that pass.
            if (R.HasClip() && ClickEdge("hdr_cover", R.RectOf("_rCover"))) { _uiPage = 2; return; }
            // artist line: artists · album (kept separate from title)
            string second = "搜一首歌，点一行开始放";
            if (song != null)
            {
                second = song.Artists;
                // The album is appended only when it is non-empty, after a full-width separator.
                if (!string.IsNullOrEmpty(song.Album)) second += "　·　" + song.Album;
            }
            GUI.Label(R.RectOf("_rArtist"), second, Skin.Dim);

            // theme pill
            Rect pill = R.RectOf("_rTheme");
            bool ph = Hover(pill);
            GUI.Box(pill, GUIContent.none, ph ? Skin.BtnOn : Skin.Btn);
            GUI.Label(pill, Theme.Name + " ▸", Skin.T(12, ph ? Color.white : new Color32(228, 232, 240, 255), TextAnchor.MiddleCenter, false));
            // Theme.Next runs here. Render's EnsureStyles call on the next pass is what rebuilds
            // the styles.
            if (ClickEdge("theme", pill)) { Theme.Next(); }

            // sync badge
            Rect badge = R.RectOf("_rBadge");
            // The badge shows busy if "_busy" or either library helper reports that it is syncing.
            bool busy = R.G<bool>("_busy", false) || LibrarySync.Syncing || LibraryPage.Syncing;
            bool bh = Hover(badge);
            Color dot = busy ? Skin.Accent : new Color32(120, 200, 150, 255);
            GUI.Box(badge, GUIContent.none, bh ? Skin.BtnOn : Skin.Btn);
            Fill(new Rect(badge.x + 10f, badge.y + badge.height * 0.5f - 3f, 6f, 6f), dot);
            GUI.Label(new Rect(badge.x + 20f, badge.y, badge.width - 24f, badge.height),
                busy ? "同步中" : (bh ? "点我同步" : "就绪"),
                Skin.T(12, busy ? Skin.Accent : (bh ? Color.white : new Color32(228, 232, 240, 255)), TextAnchor.MiddleLeft, false));
            // Forces both refreshes. Their ticks on later passes do the work; this only flags it
            // and sets the status text.
            if (ClickEdge("badge", badge))
            {
                LibrarySync.ForceRefresh();
                LibraryPage.ForceRefresh();
                R.S("_status", "正在同步账号收藏与歌单…");
                Plugin.Log.LogInfo("[UI] 手动同步：账号收藏 + 歌单列表");
            }

            Divider(R.RectOf("_rHeaderLine"));
        }

        private static void SearchRow()
        {
            Rect r = R.RectOf("_rSearch");
            bool typing = R.G<bool>("_typing", false);
            GUI.Box(r, GUIContent.none, typing ? Skin.FieldOn : Skin.FieldBox);
            string kw = R.G<string>("_keyword", "");
            // The placeholder appears only when the keyword is empty and the field is not being
            // typed in; while typing, an empty label is drawn instead.
            if (string.IsNullOrEmpty(kw))
                GUI.Label(new Rect(r.x + 13f, r.y, r.width - 26f, r.height), typing ? "" : "搜歌名 / 歌手",
                    Skin.T(12, Skin.TextFaint, TextAnchor.MiddleLeft, false));
            else
                GUI.Label(new Rect(r.x + 13f, r.y, r.width - 26f, r.height), kw, Skin.Body);
            // Mathf.Repeat wraps unscaled time into the range 0 to 1, so the caret shows for the
            // first half of every second. Its x comes from Measure: for "ab中", 13 + 29 + 1 = 43 px
            // past the field's left edge.
            if (typing && Mathf.Repeat(Time.unscaledTime, 1f) < 0.5f)
                Fill(new Rect(r.x + 13f + Measure(kw) + 1f, r.y + 10f, 1.5f, 16f), Skin.Accent);

            // The search button is the only primary (accent) button here. It is always enabled and
            // gets no click check in this method.
            Btn(R.RectOf("_rSearchBtn"), "搜索", true, true);
            Btn(R.RectOf("_rClear"), "清空", false);
        }

        private static void Presets()
        {
            Rect[] rs = R.G<Rect[]>("_rPreset", null);
            if (rs == null) return;
            // Preset chips are only drawn here. A slot is skipped when its rect has no width or
            // R.TagLabel returns an empty label for that index.
            for (int i = 0; i < rs.Length; i++)
            {
                if (rs[i].width <= 0f) continue;
                string label = R.TagLabel(i);
                if (string.IsNullOrEmpty(label)) continue;
                bool h = Hover(rs[i]);
                GUI.Box(rs[i], GUIContent.none, h ? Skin.ChipOn : Skin.Chip);
                GUI.Label(rs[i], label, Skin.T(10, h ? Skin.TextMain : Skin.TextDim, TextAnchor.MiddleCenter, false));
            }
        }

        private static void StatusLine()
        {
            string status = R.G<string>("_status", "");
            if (string.IsNullOrEmpty(status)) return;
            // Ordinal prefix checks pick the red error colour. "加载失败" does not start with "失败", so
            // it needs its own test.
            bool err = status.StartsWith("失败", StringComparison.Ordinal)
                    || status.StartsWith("拿不到", StringComparison.Ordinal)
                    || status.StartsWith("加载失败", StringComparison.Ordinal);
            GUI.Label(R.RectOf("_rStatus"), status,
                Skin.T(10, err ? new Color32(240, 110, 110, 255) : Skin.TextDim, TextAnchor.MiddleLeft, false));
        }

        private static void SongList()
        {
            Rect r = R.RectOf("_rList");
            GUI.Box(r, GUIContent.none, Skin.Card);
            var songs = R.ActiveSongs();
            int page = R.G<int>("_page", 0);
            int view = R.G<int>("_view", 0);
            // The empty message depends on "_view": 2 is the queue, 1 is favourites, and anything
            // else is search, which shows a searching text while "_busy" is set.
            if (songs == null || songs.Count == 0)
            {
                string blank;
                if (view == 2) blank = "队列空　·　客机点歌后会排到这里";
                else if (view == 1) blank = "还没有收藏　·　点列表行右侧的 ♡ 收藏喜欢的歌";
                else blank = R.G<bool>("_busy", false) ? "正在搜索…" : "还没有结果　·　上面输入歌名，或点一个预设词";
                GUI.Label(new Rect(r.x, r.y + r.height * 0.5f - 10f, r.width, 20f), blank, Skin.Center);
                return;
            }
            SongInfo cur = R.Current();
            // "_page" is an absolute start index, not a page number. With a page of 16 and 20
            // songs, the rows show indices 16 to 19 and the loop stops at the break.
            for (int slot = 0; slot < 8; slot++)
            {
                int index = page + slot;
                if (index >= songs.Count) break;
                Row(slot, index, songs[index], cur, view);
            }
        }

        private static void Row(int slot, int index, SongInfo song, SongInfo cur, int view)
        {
            // RowRect must run before "_rFavBtn" is read below, because it writes this slot's
            // button rect into that array.
            Rect r = RowRect(slot);
            // Songs with an empty key never show as active, even when the current song also has an
            // empty key.
            bool active = cur != null && !string.IsNullOrEmpty(cur.Key) && cur.Key == song.Key;
            bool hover = Hover(r);
            if (active) GUI.Box(r, GUIContent.none, Skin.RowOn);
            else if (hover) GUI.Box(r, GUIContent.none, Skin.RowHi);
            if (active || hover) Fill(new Rect(r.x, r.y + 8f, 3f, r.height - 16f), Skin.Accent);

            // Shows the 1-based position as two digits: index 0 shows "01" and index 99 shows
            // "100".
            GUI.Label(new Rect(r.x + 9f, r.y, 22f, r.height), active ? "▶" : (index + 1).ToString("00"),
                Skin.T(10, active ? Skin.Accent : Skin.TextFaint, TextAnchor.MiddleLeft, false));

            // cover (from library) + title + artists — three distinct fields
            R.DrawCover(new Rect(r.x + 34f, r.y + 4f, 30f, 30f), song);
            float tx = r.x + 72f;
            // Leaves room for the number and cover on the left and 150 px on the right for
            // duration, tag and button. For a 600 px row the title is 344 px wide.
            float tw = r.width - 34f - 72f - 150f;
            GUI.Label(new Rect(tx, r.y + 3f, tw, 17f), song.Name,
                (active || hover) ? Skin.T(12, Skin.TextMain, TextAnchor.MiddleLeft, false) : Skin.T(12, new Color32(210, 213, 222, 255), TextAnchor.MiddleLeft, false));
            GUI.Label(new Rect(tx, r.y + 20f, tw, 14f), song.Artists,
                Skin.T(10, Skin.TextFaint, TextAnchor.MiddleLeft, false));

            // duration + 免费 tag
            string dur = song.DurationText;
            GUI.Label(new Rect(r.xMax - 152f, r.y, 56f, r.height), dur, Skin.Num);
            string tag = R.FeeTag(song);
            if (!string.IsNullOrEmpty(tag))
                GUI.Label(new Rect(r.xMax - 96f, r.y, 42f, r.height), tag,
                    Skin.T(9, Skin.Accent, TextAnchor.MiddleRight, false));

            // favorite toggle button
            Rect[] favBtns = R.G<Rect[]>("_rFavBtn", null);
            // Slots past the end of the button array get no favourite glyph.
            if (favBtns != null && slot < favBtns.Length)
            {
                bool isFav = LibraryStore.IsFavorite(song.Key);
                Rect fr = favBtns[slot];
                bool fh = Hover(fr);
                if (fh) GUI.Box(fr, GUIContent.none, Skin.RowHi);
                // In the queue view the glyph is always "✕", but its colour still follows the
                // favourite state.
                GUI.Label(fr, view == 2 ? "✕" : (isFav ? "♥" : "♡"),
                    Skin.T(13, isFav ? Skin.Accent : (fh ? Skin.TextMain : Skin.TextFaint), TextAnchor.MiddleCenter, false));
            }
        }

        /// <summary>
        /// Rows are 38 px tall on a 40 px pitch, inset 4 px inside the list: slot 2 starts 84 px
        /// below the list top.
        /// </summary>
        private static Rect RowRect(int i)
        {
            Rect r = R.RectOf("_rList");
            var rect = new Rect(r.x + 4f, r.y + 4f + i * 40f, r.width - 8f, 38f);
            // cache fav button rect for click handling
            Rect[] favBtns = R.G<Rect[]>("_rFavBtn", null);
            if (favBtns != null && i < favBtns.Length)
                favBtns[i] = new Rect(rect.xMax - 46f, rect.y + (rect.height - 32f) * 0.5f, 38f, 32f);
            return rect;
        }

        private static void Pager()
        {
            var songs = R.ActiveSongs();
            int total = songs != null ? songs.Count : 0;
            int page = R.G<int>("_page", 0);
            // At least one page even when the list is empty. With 20 songs this gives ceil(2.5) =
            // 3 pages.
            int pageCount = Mathf.Max(1, Mathf.CeilToInt(total / 8f));
            Btn(R.RectOf("_rPrev"), "‹ 上一页", page > 0);
            // Next is enabled only while another full step of 8 starts inside the list: with page
            // 16 and a total of 20, 24 < 20 is false, so it is disabled.
            Btn(R.RectOf("_rNext"), "下一页 ›", page + 8 < total);
            // Page info is derived from the start index: 16 / 8 + 1 = 3, giving "3 / 3". An empty
            // list shows no text at all.
            GUI.Label(R.RectOf("_rPageInfo"),
                total == 0 ? "" : ("第 " + (page / 8 + 1) + " / " + pageCount + " 页　·　共 " + total + " 首"),
                Skin.T(10, Skin.TextFaint, TextAnchor.MiddleRight, false));
        }

        private static void PlayerBar()
        {
            Rect bar = R.RectOf("_rBar");
            GUI.Box(bar, GUIContent.none, Skin.BarBox);

            float now = R.Time();
            float dur = R.Duration();
            // A zero or negative duration gives 0 progress instead of dividing by it, and Clamp01
            // caps overrun at 1.
            float pct = dur > 0f ? Mathf.Clamp01(now / dur) : 0f;

            Rect prog = R.RectOf("_rProgress");
            GUI.Box(prog, GUIContent.none, Skin.Bar);
            // Below 0.2 percent nothing is filled. Above it, the fill is at least 4 px wide, and a
            // 7 px white knob is placed 3 px back from the fill's end. With a duration of 200, a
            // time of 50 and a 400 px bar, the fill is 100 px and the knob starts at x + 97.
            if (pct > 0.002f)
            {
                GUI.Box(new Rect(prog.x, prog.y, Mathf.Max(4f, prog.width * pct), prog.height), GUIContent.none, Skin.BarFill);
                Fill(new Rect(prog.x + Mathf.Max(4f, prog.width * pct) - 3f, prog.y - 2f, 7f, prog.height + 4f), Color.white);
            }

            // Click empty playerbar space to open now-playing page.
            if (R.HasClip())
            {
                var lm = R.VecOf("_lm");
                // Clicks over the player buttons are excluded so they do not also open the
                // now-playing page. The test uses "_lm" directly rather than Hover.
                bool onBtn = R.RectOf("_rStop").Contains(lm) || R.RectOf("_rRepeat").Contains(lm) ||
                             R.RectOf("_rPause").Contains(lm) || R.RectOf("_rVolDown").Contains(lm) ||
                             R.RectOf("_rVolUp").Contains(lm);
                // "bar_open" state only updates while a clip exists and the mouse is off the
                // buttons, because of the short-circuit.
                if (!onBtn && ClickEdge("bar_open", bar)) { _uiPage = 2; }
            }

            string status = R.HasClip() ? (R.IsPlaying() ? "播放中" : "已暂停") : "空闲";
            // With no clip, a fixed zero text is shown; otherwise both times go through Mmss.
            GUI.Label(R.RectOf("_rTime"),
                R.HasClip() ? (Mmss(now) + "　/　" + Mmss(dur)) : "0:00　/　0:00",
                Skin.T(12, new Color32(232, 236, 244, 255), TextAnchor.MiddleLeft, false));
            GUI.Label(new Rect(prog.x + 160f, prog.y + 10f, 120f, 18f), "● " + status,
                Skin.T(10, R.IsPlaying() ? Skin.Accent : Skin.TextFaint, TextAnchor.MiddleLeft, false));

            // ---- buttons: vector icons ----
            bool playing = R.IsPlaying();
            Rect pauseR = R.RectOf("_rPause");
            bool pauseH = Hover(pauseR);
            GUI.Box(pauseR, GUIContent.none, Skin.Circle);
            // The pause/play glyph follows R.IsPlaying, and this method makes no click check on
            // it.
            Icons.Draw(pauseR, playing ? Icons.Kind.Pause : Icons.Kind.Play, 15f, Color.white);

            // Btn draws the box and text first; the stop icon is then drawn over the left 18 px of
            // the same rect.
            Btn(R.RectOf("_rStop"), "停止", R.HasClip());
            Rect stopR = R.RectOf("_rStop");
            Icons.Draw(new Rect(stopR.x + 10f, stopR.y, 18f, stopR.height), Icons.Kind.Stop, 10f,
                R.HasClip() ? Color.white : Skin.TextFaint);

            // single-song repeat toggle
            Rect repR = R.RectOf("_rRepeat");
            bool rep = R.G<bool>("RepeatOne", false);
            bool repH = Hover(repR);
            // The on state uses the chip style and wins over hover.
            GUI.Box(repR, GUIContent.none, rep ? Skin.ChipOn : (repH ? Skin.BtnOn : Skin.Btn));
            GUI.Label(repR, "↻ 单曲", Skin.T(11, rep ? Skin.Accent : (repH ? Color.white : Skin.TextDim), TextAnchor.MiddleCenter, false));
            if (ClickEdge("bar_repeat", repR))
            {
                // The toggle goes through R.Call; "RepeatOne" is read again on the next pass, so
                // the new state shows then.
                R.Call("ToggleRepeatOne");
            }

            Btn(R.RectOf("_rVolDown"), "−", true);
            Btn(R.RectOf("_rVolUp"), "+", true);
            // The volume is multiplied by 100 and rounded: 0.456 shows "46%".
            GUI.Label(R.RectOf("_rVolText"), Mathf.RoundToInt(R.Volume() * 100f) + "%",
                Skin.T(12, new Color32(232, 236, 244, 255), TextAnchor.MiddleRight, false));
        }

        private static void Footer()
        {
            _ = R.G<string>("_loginLine", "");
            string hint = "拖标题栏移动　·　Ctrl+滚轮缩放　·　T 输入　·　回车搜索";
            GUI.Label(R.RectOf("_rHint"), hint, Skin.T(11, new Color32(196, 201, 214, 255), TextAnchor.MiddleLeft, false));
        }

        // ------------------------------------------------------------------ primitives

        internal static bool Hover(Rect r)
            => R.G<bool>("_mouseValid", false) && r.Contains(R.VecOf("_lm"));

        /// <summary>
        /// True only on the call where "_clicked" changes from false to true while hovering. The
        /// stored value updates whatever the hover state, so pressing outside and dragging in does
        /// not fire. With "_clicked" going false, true, true across three calls, only the second
        /// call can return true. A key that isn't called for some passes keeps its older value.
        /// </summary>
        internal static bool ClickEdge(string key, Rect r)
        {
            bool down = R.G<bool>("_clicked", false);
            bool was;
            // An unseen key leaves was false, so a button first drawn while the mouse is already
            // held down fires at once if hovered.
            _edgeDown.TryGetValue(key, out was);
            _edgeDown[key] = down;
            return down && !was && Hover(r);
        }

        // Solid color fill using the white texture tinted by GUI.color.
        internal static void Fill(Rect r, Color c)
        {
            // GUI.color is saved and restored so the tint does not leak into the GUI calls that
            // follow.
            Color prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Skin.White);
            GUI.color = prev;
        }

        internal static void Divider(Rect r)
        {
            // A rect with no height draws nothing.
            if (r.height <= 0f) return;
            Fill(r, Skin.Line);
        }

        internal static void GlowLabel(Rect r, string text, int size, Color core, TextAnchor anchor = TextAnchor.MiddleCenter)
        {
            // The glow uses the core colour at alpha 0.32.
            Color glow = new Color(core.r, core.g, core.b, 0.32f);
            GUIStyle gs = Skin.T(size, glow, anchor, false);
            // Four copies offset 1 px left, right, up and down make the halo. The core label is
            // drawn last so it sits on top of them.
            GUI.Label(new Rect(r.x - 1f, r.y, r.width, r.height), text, gs);
            GUI.Label(new Rect(r.x + 1f, r.y, r.width, r.height), text, gs);
            GUI.Label(new Rect(r.x, r.y - 1f, r.width, r.height), text, gs);
            GUI.Label(new Rect(r.x, r.y + 1f, r.width, r.height), text, gs);
            GUI.Label(r, text, Skin.T(size, core, anchor, false));
        }

        /// <summary>
        /// Shorthand for a non-primary button.
        /// </summary>
        internal static void Btn(Rect r, string text, bool enabled)
            => Btn(r, text, enabled, false);

        internal static void Btn(Rect r, string text, bool enabled, bool primary)
        {
            if (r.width <= 0f) return;
            // A disabled button never shows hover.
            bool h = enabled && Hover(r);
            GUI.Box(r, GUIContent.none, primary ? (h ? Skin.BtnAccentHot : Skin.BtnAccent) : (h ? Skin.BtnOn : Skin.Btn));
            Color face = !enabled ? new Color32(152, 157, 172, 255)
                       : primary ? Color.white
                       : (h ? Color.white : new Color32(238, 241, 248, 255));
            // Primary buttons get a plain label; the others use the glow.
            if (primary) GUI.Label(r, text, Skin.T(12, face, TextAnchor.MiddleCenter, false));
            else GlowLabel(r, text, 12, face);
        }

        /// <summary>
        /// Reads a "Name" property, then a "Name" field, public or not, from the "_pal" object by
        /// reflection. A null object, a missing member, a non-string value or any exception all
        /// give the fallback text.
        /// </summary>
        private static string ThemeName()
        {
            var pal = R.G<object>("_pal", null);
            if (pal == null) return "主题";
            try
            {
                var p = pal.GetType().GetProperty("Name", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (p != null) return p.GetValue(pal, null) as string ?? "主题";
                var f = pal.GetType().GetField("Name", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null) return f.GetValue(pal) as string ?? "主题";
            }
            catch { }
            return "主题";
        }

        /// <summary>
        /// A width estimate, not a text measurement: 7.5 px for each character below 128 and 14 px
        /// for any other, so "ab中" measures 29. Empty or null gives 0.
        /// </summary>
        private static float Measure(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0f;
            float w = 0f;
            for (int i = 0; i < s.Length; i++) w += s[i] < 128 ? 7.5f : 14f;
            return w;
        }

        /// <summary>
        /// Negative input is clamped to 0 and fractions are cut off: 125.7 gives "02:05" and −3
        /// gives "00:00". Minutes are not capped at 59.
        /// </summary>
        private static string Mmss(float sec)
        {
            if (sec < 0f) sec = 0f;
            int s = (int)sec;
            return (s / 60).ToString("00") + ":" + (s % 60).ToString("00");
        }
    }
}
