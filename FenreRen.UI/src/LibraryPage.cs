/*
 * Keeps the sidebar's playlist list and opens a clicked playlist as the current track list.
 * Network calls run on background tasks, and their results reach the UI thread through volatile
 * pending fields. Tick first applies any pending list or song result, then starts at most one
 * playlist fetch when the platform changed or a refresh was forced. DrawSidebar draws the
 * scrollable list, detects clicks and calls Load, whose task posts songs that the next Tick passes
 * to ApplySongs. LibrarySync uses the same pending-field, single-task pattern to fill the
 * favorites list from the account's favorites playlist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FenreRen.Core.Netease;
using FenreRen.Core.Sources;
using UnityEngine;

namespace FenreRen.UI
{
    /// <summary>歌单列表 + 打开歌单变曲目（用主 mod 现成的 GetPlaylistSongsAsync）。</summary>
    internal static class LibraryPage
    {
        // ── 私有桥接 ──
        private static volatile List<PlaylistInfo> _pendingLists;
        /// <summary>
        /// Set by a Load task and cleared by Tick, which hands it to ApplySongs together with
        /// _pendingTitle.
        /// </summary>
        private static volatile List<SongInfo> _pendingSongs;
        /// <summary>
        /// Only ever replaced whole inside Tick, so DrawSidebar indexes a list that never changes
        /// under it; it starts empty, so no rows draw until the first fetch succeeds.
        /// </summary>
        private static List<PlaylistInfo> _lists = new List<PlaylistInfo>();
        private static string _pendingTitle = "";
        private static volatile PlaylistInfo _loading;   // 最后点开的歌单；先点的慢结果不再盖掉它
        /// <summary>
        /// Earliest time Tick may start a fetch: MinValue means fetch now, and MaxValue means wait
        /// until ForceRefresh or a platform change resets it.
        /// </summary>
        private static DateTime _next = DateTime.MinValue;
        /// <summary>
        /// Is 1 while a fetch task runs; it is claimed with Interlocked.CompareExchange and cleared
        /// in the task's finally.
        /// </summary>
        private static int _running;
        private static Platform _lastPlatform;
        /// <summary>
        /// Click state from the previous DrawSidebar call, so a row or the scrollbar reacts once
        /// per press instead of on every frame the button is reported down.
        /// </summary>
        private static bool _prevClick;
        internal static bool Syncing { get { return _running != 0; } }
        internal static void ForceRefresh() { _next = DateTime.MinValue; }

        // 翻页滚动
        private const int MaxRows = 8;            // 左栏一屏露出几行（按滚轮/拖右侧细条再下一“页”）
        private static float _scroll;             // 列表滚动偏移（像素）
        private static bool _dragging;            // 拖右侧细条中
        private static float _dragOffset;         // 细条上按下点相对细条顶端的距离

        internal static void Tick()
        {
            // Each pending field is read once into a local and nulled before use, so a result
            // posted by a task is applied exactly once.
            var pl = _pendingLists;
            if (pl != null) { _pendingLists = null; _lists = pl; Plugin.Log.LogInfo("[UI] 歌单列表已同步：" + pl.Count + " 个"); }
            var ps = _pendingSongs;
            if (ps != null) { _pendingSongs = null; ApplySongs(ps, _pendingTitle); }

            // A platform change forces an immediate refetch; for example, switching from Netease
            // to QQ resets _next to MinValue so the list matches the new platform.
            var plat = R.G<Platform>("_platform", Platform.Netease);
            if (plat != _lastPlatform) { _lastPlatform = plat; _next = DateTime.MinValue; }

            if (DateTime.UtcNow < _next) return;
            // Only the caller that flips _running from 0 to 1 goes on; a Tick that arrives while a
            // fetch is in flight returns here.
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) return;
            var client = R.G<MusicSources>("_client", null);
            // Without a client the claim is released and _next is left as it was, so the very next
            // Tick can try again.
            if (client == null) { _running = 0; return; }
            // _next stays MaxValue even after the fetch finishes, so the list is fetched once per
            // platform change or ForceRefresh rather than on a timer.
            _next = DateTime.MaxValue;
            Task.Run(async () =>
            {
                try
                {
                    List<PlaylistInfo> lists = plat == Platform.QQ
                        ? await client.QQ.GetPlaylistsAsync(System.Threading.CancellationToken.None).ConfigureAwait(false)
                        : await client.Netease.GetPlaylistsAsync(0, System.Threading.CancellationToken.None).ConfigureAwait(false);
                    // An empty or null result leaves the previous list in place, and a failure is
                    // only logged.
                    if (lists != null && lists.Count > 0) _pendingLists = lists;
                }
                catch (Exception ex) { Plugin.Log.LogWarning("[UI] 歌单拉取失败：" + ex.Message); }
                finally { _running = 0; }
            });
        }

        internal static void DrawSidebar()
        {
            float x = Layout.PadX, w = Layout.ItemW;
            float y = 434f;

            var caption = _lists.Count > 0 ? "我的歌单 (" + _lists.Count + ")" : "我的歌单";
            GUI.Label(new Rect(x, y, w, 14f), caption, Skin.T(9, Skin.TextFaint, TextAnchor.MiddleLeft, true));
            y += 18f;

            bool clicked = R.G<bool>("_clicked", false);
            bool mouseValid = R.G<bool>("_mouseValid", false);
            var mouse = R.VecOf("_lm");
            int total = _lists.Count;
            float rowH = 27f;
            // Scroll geometry, e.g. for 20 playlists: visible = 8, list height = 8 × 27 = 216 px,
            // maxScroll = (20 − 8) × 27 = 324 px.
            int visible = Math.Min(total, MaxRows);
            float listH = visible * rowH;
            var listRect = new Rect(x, y, w, listH);
            float maxScroll = Mathf.Max(0f, (total - visible) * rowH);

            var e = Event.current;
            // The wheel only scrolls while the mouse is over the list, and Use() consumes the
            // event so no other GUI handles it too.
            if (e != null && e.type == EventType.ScrollWheel && mouseValid && listRect.Contains(mouse))
            {
                _scroll -= e.delta.y * 22f;
                e.Use();
            }
            // The offset is clamped every call, so a shrinking list or a large wheel step can
            // never leave it out of range.
            _scroll = Mathf.Clamp(_scroll, 0f, maxScroll);
            // The offset splits into a first row and a pixel remainder; e.g. _scroll = 100 gives
            // start = 3 and frac = 100 − 81 = 19, so rows 3–10 draw shifted 19 px up.
            int start = Mathf.FloorToInt(_scroll / rowH);
            float frac = _scroll - start * rowH;

            bool held = R.G<bool>("_held", false);

            for (int k = 0; k < visible; k++)
            {
                int i = start + k;
                if (i >= total) break;
                var pl = _lists[i];
                var b = new Rect(x, y + k * rowH - frac, w, 26f);
                // The extra listRect test keeps the part of the top row that frac pushes above the
                // list's edge from reacting to the mouse.
                bool hov = mouseValid && b.Contains(mouse) && listRect.Contains(mouse);
                if (hov) GUI.Box(b, GUIContent.none, Skin.NavOff);
                var label = pl.IsFavorites ? "我喜欢的音乐" : pl.Name;
                GUI.Label(new Rect(b.x + 8f, b.y, b.width - 44f, b.height), label,
                    Skin.T(10, hov ? Skin.TextMain : Skin.TextDim, TextAnchor.MiddleLeft, false));
                if (pl.TrackCount > 0)
                    GUI.Label(new Rect(b.xMax - 38f, b.y, 34f, b.height), pl.TrackCount.ToString(),
                        Skin.T(9, Skin.TextFaint, TextAnchor.MiddleRight, false));
                // Fires only on the edge of a press, so holding the button does not start a new
                // load every frame.
                if (clicked && !_prevClick && hov) Load(pl);
            }

            // ── 右侧滚动条（细长，类似 macOS；轨道常显，滑块可拖）──
            if (maxScroll > 0.5f)
            {
                float barX = x + w + 2f;
                var track = new Rect(barX, y, 3f, listRect.height);
                Bar(track, new Color(1f, 1f, 1f, 0.07f));                       // 细轨道
                // Thumb height is proportional to the visible share but at least 20 px; with 20
                // playlists it is max(20, 216 × 8 / 20) = 86.4 px, and at _scroll = 100 its top
                // sits at y + (216 − 86.4) × 100 / 324 = y + 40.
                float th = Mathf.Max(20f, listRect.height * ((float)visible / total));
                float ty = y + (listRect.height - th) * (_scroll / maxScroll);
                var thumb = new Rect(barX - 3f, ty, 9f, th);                    // 滑块可命中区
                // _dragOffset records where on the thumb the press landed, so the thumb does not
                // jump under the cursor when a drag starts.
                if (clicked && !_prevClick && thumb.Contains(mouse)) { _dragging = true; _dragOffset = mouse.y - ty; }
                // A drag ends as soon as the button is no longer held, even if the cursor has left
                // the bar.
                if (!held) _dragging = false;
                if (_dragging)
                {
                    float denom = Mathf.Max(1f, listRect.height - th);
                    // Inverts the thumb-position formula: a thumb top at y + 40 maps back to 40 /
                    // 129.6 × 324 = 100 px. The denominator is kept at 1 or more so it is never
                    // zero.
                    _scroll = Mathf.Clamp(((mouse.y - _dragOffset) - y) / denom * maxScroll, 0f, maxScroll);
                }
                else if (clicked && !_prevClick && track.Contains(mouse) && !thumb.Contains(mouse))
                {
                    // Clicking the track above or below the thumb pages by one full list height,
                    // i.e. eight rows.
                    _scroll = Mathf.Clamp(_scroll + (mouse.y < ty ? -listRect.height : listRect.height), 0f, maxScroll);
                }
                Bar(new Rect(barX, ty, 3f, th), new Color(Skin.Accent.r, Skin.Accent.g, Skin.Accent.b, 0.55f));   // 当前位置
            }
            else _dragging = false;

            // The hint appears only when some playlists are hidden beyond the visible rows.
            if (total > visible)
                GUI.Label(new Rect(x, y + listRect.height - 2f, w, 16f), "滚轮或拖右侧细条 · 共 " + total + " 个",
                    Skin.T(9, Skin.TextFaint, TextAnchor.MiddleLeft, false));

            // Stored last, so every hit test in this call compares against the previous call's
            // click state.
            _prevClick = clicked;
        }

        /// <summary>
        /// Draws a solid rectangle by tinting Unity's white texture, then restores GUI.color so
        /// later drawing keeps its own tint.
        /// </summary>
        private static void Bar(Rect r, Color c)
        {
            var prev = GUI.color; GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = prev;
        }

        /// <summary>
        /// Nothing gates this, so several loads can run at once; only the last clicked is applied.
        /// Netease ids must parse as a positive long, or the load quietly does nothing. At most 300
        /// songs are requested.
        /// </summary>
        private static void Load(PlaylistInfo pl)
        {
            var client = R.G<MusicSources>("_client", null);
            if (client == null || pl == null) return;
            // Setting _loading before the task starts makes this the only playlist whose result
            // may be applied; a slower task from an earlier click fails the reference check below.
            _loading = pl;
            // The title is set here rather than in the task, so it always belongs to the latest
            // click.
            _pendingTitle = pl.IsFavorites ? "我喜欢的音乐" : pl.Name;
            Plugin.Log.LogInfo("[UI] 打开歌单：" + _pendingTitle + " (" + pl.Id + ")");
            Task.Run(async () =>
            {
                try
                {
                    List<SongInfo> s;
                    if (pl.Platform == Platform.QQ)
                        s = await client.QQ.GetPlaylistSongsAsync(pl, 300, System.Threading.CancellationToken.None).ConfigureAwait(false);
                    else { long id; if (!long.TryParse(pl.Id, out id) || id <= 0) return; s = await client.Netease.GetPlaylistSongsAsync(id, 300, System.Threading.CancellationToken.None).ConfigureAwait(false); }
                    // The comparison is by reference, so a result for any playlist other than the
                    // latest click is dropped; a null result is ignored as well.
                    if (s != null && _loading == pl) _pendingSongs = s;
                }
                catch (Exception ex) { Plugin.Log.LogWarning("[UI] 歌单曲目失败：" + ex.Message); }
            });
        }

        /// <summary>
        /// Runs from Tick after the pending field was already cleared, so if writing fails the
        /// songs are logged as lost and not retried.
        /// </summary>
        private static void ApplySongs(List<SongInfo> songs, string title)
        {
            try
            {
                R.S("_songs", songs);   // ← 替换右侧“当前曲目列表”指向这个歌单
                R.S("_page", 0);        // 重置翻页
                R.S("_view", 0);        // 切回列表页
                R.S("_status", "歌单：" + title + " · " + songs.Count + " 首");
                Plugin.Log.LogInfo("[UI] 歌单已载入：" + title + " · " + songs.Count + " 首");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[UI] 写入歌单曲目失败：" + ex.Message); }
        }
    }

    /// <summary>收藏页：把账号那份「我喜欢的音乐」灌进 _favorites。</summary>
    internal static class LibrarySync
    {
        /// <summary>
        /// Favorite songs from the latest successful sync, waiting for Tick to write them.
        /// </summary>
        private static volatile List<SongInfo> _pending;
        private static DateTime _next = DateTime.MinValue;
        private static int _running;
        /// <summary>
        /// Platform and login state seen at the last check, such as "QQ:1"; any different value
        /// triggers an immediate refetch.
        /// </summary>
        private static string _lastTag = "";
        internal static bool Syncing { get { return _running != 0; } }

        /// <summary>清掉 _favorites 后立刻调一下，让下次 Tick 重新拉取。</summary>
        internal static void ForceRefresh() { _next = DateTime.MinValue; _lastTag = ""; }

        internal static void Tick()
        {
            var p = _pending;
            if (p != null)
            {
                // Nulled before the write, so each result is written at most once, even if the
                // write throws.
                _pending = null;
                try { R.S("_favorites", p); Plugin.Log.LogInfo("[UI] 账号收藏已同步：" + p.Count + " 首"); }
                catch (Exception ex) { Plugin.Log.LogWarning("[UI] 写收藏列表失败：" + ex.Message); }
            }
            var client = R.G<MusicSources>("_client", null);
            var plat = R.G<Platform>("_platform", Platform.Netease);
            // 换了平台 / 登录状态变了就立刻重拉（不然顶栏已经换成 QQ，收藏页还停在网易）
            if (client != null)
            {
                // For example, logging into Netease turns "Netease:0" into "Netease:1", which
                // resets _next so favorites are fetched again.
                var tag = plat.ToString() + ":" + (plat == Platform.QQ
                    ? (client.QQ.HasLogin ? "1" : "0") : (client.Netease.HasLogin ? "1" : "0"));
                if (tag != _lastTag) { _lastTag = tag; _next = DateTime.MinValue; }
            }
            if (DateTime.UtcNow < _next) return;   // 只同步歌单本身，不拉每首的链接
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) return;
            if (client == null) { _running = 0; return; }   // 没登录就别占着，登录完下次 Tick 再拉
            // As in LibraryPage, _next stays MaxValue after the run, so later syncs come only from
            // a tag change or ForceRefresh.
            _next = DateTime.MaxValue;

            Task.Run(async () =>
            {
                try
                {
                    List<PlaylistInfo> lists = plat == Platform.QQ
                        ? await client.QQ.GetPlaylistsAsync(System.Threading.CancellationToken.None).ConfigureAwait(false)
                        : await client.Netease.GetPlaylistsAsync(0, System.Threading.CancellationToken.None).ConfigureAwait(false);
                    // The first playlist flagged IsFavorites is used and any others are ignored;
                    // no such playlist ends the run with a log line only.
                    var fav = lists == null ? null : lists.FirstOrDefault(x => x.IsFavorites);
                    if (fav == null) { Plugin.Log.LogInfo("[UI] " + plat + " 没有找到「我喜欢的音乐」歌单"); return; }

                    List<SongInfo> songs;
                    if (plat == Platform.QQ)
                        songs = await client.QQ.GetPlaylistSongsAsync(fav, 300, System.Threading.CancellationToken.None).ConfigureAwait(false);
                    else { long id; if (!long.TryParse(fav.Id, out id) || id <= 0) return; songs = await client.Netease.GetPlaylistSongsAsync(id, 300, System.Threading.CancellationToken.None).ConfigureAwait(false); }
                    if (songs != null && songs.Count > 0) _pending = songs;   // 空列表别覆盖掉原有的
                    else Plugin.Log.LogInfo("[UI] " + plat + " 的「我喜欢的音乐」里没有歌（账号收藏是空的）");
                }
                catch (Exception ex) { Plugin.Log.LogWarning("[UI] 收藏同步失败：" + ex.Message); }
                finally { _running = 0; }
            });
        }
    }
}
