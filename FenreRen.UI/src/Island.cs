// FenreRen.UI.Island —— 顶部灵动岛：左封面、中间当前歌词（渐变）、右 FPS/延迟/时钟。
using System;
using System.Reflection;
using FenreRen.Core;
using FenreRen.Core.Netease;
using UnityEngine;

namespace FenreRen.UI {
    /// <summary>
    /// Draws a top-centered status bar, scaled by screen height, with a ♪ cover placeholder, title
    /// and artist, the current lyric line, and frame rate, ping and clock. Render counts frames
    /// itself, then calls RefreshStatus, which rebuilds the cached strings at most every 0.5 s and
    /// only when a value changed, so most draws just pass stored strings to GUI.Label. When
    /// "IslandLocal" is set, title, artist and lyric come from the keys IslandTitle, IslandArtist
    /// and IslandLyric. Otherwise they come from R.Current, and through CurrentLine from R.Lyrics
    /// and R.Time. Ping reads PhotonNetwork.GetPing by reflection and falls back to 0. All state is
    /// static and shared between calls.
    /// </summary>
    internal static class Island {
        // 帧率按 0.5 秒窗口统计；状态文字（标题/帧率/延迟/时钟）每 0.5 秒重拼一次；歌词行每 0.2 秒取一次。
        private static int _fpsShown;
        private static int _fpsFrames;
        // -1 表示尚未开始计数
        private static int _fpsFrame = -1;
        /// <summary>
        /// -1 means no counting window yet; the first Render starts one.
        /// </summary>
        private static float _fpsWindowStart = -1f;
        /// <summary>
        /// Reflection results are cached once found; a type that is not found stays null, so the
        /// lookup is tried again on each Ping call.
        /// </summary>
        private static Type _photonType;
        private static MethodInfo _getPing;
        /// <summary>
        /// Both timers start at 0, so the first Render fills the status strings and the lyric line
        /// at once.
        /// </summary>
        private static float _nextStatusAt;
        private static float _nextLineAt;
        // 预拼出的几行文字：每帧只做 GUI.Label，不 new string
        private static string _sTitle = "", _sFps = "帧率 0", _sPing = "延迟 0ms", _sClock = "", _sLine = "";
        private static string _titleKey = "";
        /// <summary>
        /// The -1 values make sure the first RefreshStatus builds the frame rate, ping and clock
        /// strings.
        /// </summary>
        private static int _lastFps = -1, _lastPing = -1, _lastMinute = -1;

        internal static void Render() {
            // The bar needs "IslandOn" (default true) and "IslandShow" (default false) both true;
            // outside local mode it also needs a current song.
            if (!R.G<bool>("IslandOn", true)) return;
            if (!R.G<bool>("IslandShow", false)) return;
            bool loc = R.G<bool>("IslandLocal", false);
            SongInfo cur = loc ? null : R.Current();
            if (!loc && cur == null) return;

            // 按屏幕高度等比；下限 1：小分辨率别变小，上限 2.4
            float s = Mathf.Clamp(Screen.height / 1080f, 1f, 2.4f);
            // FPS：一帧内会多次进入这里，只按 frameCount 数新帧
            if (Time.frameCount != _fpsFrame) { _fpsFrame = Time.frameCount; _fpsFrames++; }
            // Frame rate is frames divided by the real elapsed time, e.g. 31 frames in 0.52 s
            // gives 59.6, shown as 60.
            if (_fpsWindowStart < 0f) _fpsWindowStart = Time.unscaledTime;
            float elapsed = Time.unscaledTime - _fpsWindowStart;
            if (elapsed >= 0.5f) { _fpsShown = Mathf.RoundToInt(_fpsFrames / elapsed); _fpsFrames = 0; _fpsWindowStart = Time.unscaledTime; }

            float barH = 60f * s, pad = 8f * s;
            // At 1920x1080, s = 1 and the width is min(1420.8, 760) = 760; only screens narrower
            // than about 1027 px fall back to 74% of the width.
            float w = Mathf.Min(Screen.width * 0.74f, 760f * s);
            Rect r = new Rect((Screen.width - w) * 0.5f, pad, w, barH);
            GUI.Box(r, GUIContent.none, Skin.Card);

            // 左：封面占位（♪）
            float ci = barH - 16f * s;
            // The cover square is barH - 16s (44 px at s = 1), centered vertically with 8s of
            // space above and below.
            Rect c = new Rect(r.x + 12f * s, r.y + (barH - ci) * 0.5f, ci, ci);
            GUI.Box(c, GUIContent.none, Skin.Btn);
            GUI.Label(c, "♪", Skin.T((int)(17f * s), Skin.Accent, TextAnchor.MiddleCenter));

            float ly = c.xMax + 14f * s;
            float rightW = 206f * s;
            // At s = 1, ly - r.x is 12 + 44 + 14 = 70, so the lyric column is 760 - 70 - 206 - 12
            // = 472 px wide.
            float lyW = r.width - (ly - r.x) - rightW - 12f * s;

            // 歌名 · 歌手（字符串由 RefreshStatus 定时拼好）
            RefreshStatus(loc, cur);
            GUI.Label(new Rect(ly, r.y + 5f * s, lyW, 20f * s), _sTitle, Skin.T((int)(11f * s), Skin.TextDim, TextAnchor.MiddleLeft));
            // 当前歌词：光晕发光 + 白字
            if (Time.unscaledTime >= _nextLineAt) { _nextLineAt = Time.unscaledTime + 0.2f; _sLine = loc ? R.G<string>("IslandLyric", "") : CurrentLine(); }
            // The cached line is refreshed every 0.2 s, so it can lag the song by up to that much.
            string line = _sLine;
            if (!string.IsNullOrEmpty(line))                                           // 当前没行歌词就不画，别拿一行"(暂无歌词)"顶着
                Draw.GlowLabel(new Rect(ly, r.y + 26f * s, lyW, 26f * s), line, (int)(13f * s), Color.white, TextAnchor.MiddleLeft);

            // 右：帧率 / 延迟 / 时间
            float rx = r.xMax - rightW;
            // The right-hand cells 72 + 2 + 76 + 2 + 54 add up to exactly rightW (206 at s = 1).
            GUI.Label(new Rect(rx, r.y, 72f * s, barH), _sFps, Skin.T((int)(11f * s), Skin.TextDim, TextAnchor.MiddleLeft));
            GUI.Label(new Rect(rx + 74f * s, r.y, 76f * s, barH), _sPing, Skin.T((int)(11f * s), Skin.TextDim, TextAnchor.MiddleLeft));
            GUI.Label(new Rect(rx + 152f * s, r.y, 54f * s, barH), _sClock, Skin.T((int)(11f * s), new Color32(232, 236, 244, 255), TextAnchor.MiddleLeft));
        }

        /// <summary>每 0.5 秒重拼一次顶部的状态文字（不是每帧）。</summary>
        private static void RefreshStatus(bool loc, SongInfo cur) {
            // The next refresh is scheduled from now rather than from the old deadline, so missed
            // intervals are not made up.
            if (Time.unscaledTime < _nextStatusAt) return;
            _nextStatusAt = Time.unscaledTime + 0.5f;
            string title = loc ? R.G<string>("IslandTitle", "") : (cur != null ? cur.Name : "");
            string artist = loc ? R.G<string>("IslandArtist", "") : (cur != null ? cur.Artists : "");
            // The \x1 separator keeps "ab"+"c" apart from "a"+"bc", and the "\x1L" suffix forces a
            // rebuild when local mode is turned on or off.
            string key = title + "\x1" + artist + (loc ? "\x1L" : "");
            if (key != _titleKey) {
                _titleKey = key;
                // The 本机跟随 tag is added only when an artist is present; \x3000 is the full-width
                // ideographic space used around the dot.
                if (loc && !string.IsNullOrEmpty(artist)) artist += "\x3000·\x3000本机跟随";
                _sTitle = string.IsNullOrEmpty(artist) ? title : title + "\x3000·\x3000" + artist;
            }
            // Each string is rebuilt only when its number differs from the last one shown.
            if (_fpsShown != _lastFps) { _lastFps = _fpsShown; _sFps = "帧率 " + _fpsShown; }
            int ping = Ping();
            if (ping != _lastPing) { _lastPing = ping; _sPing = "延迟 " + ping + "ms"; }
            int min = DateTime.Now.Minute;
            // The clock string changes only when the minute changes, and uses the 24-hour HH:mm
            // form.
            if (min != _lastMinute) { _lastMinute = min; _sClock = DateTime.Now.ToString("HH:mm"); }
        }

        private static string CurrentLine() {
            var lines = R.Lyrics();
            if (lines == null || lines.Count == 0) return "";
            // An empty or null list, or a negative index from CurLine, gives "", so Render then
            // draws no lyric.
            int i = NowPlaying.CurLine(lines, R.Time());
            return i < 0 ? "" : lines[i].Text;
        }

        private static int Ping() {
            try {
                // The type is looked up by assembly-qualified name; Type.GetType returns null when
                // that assembly is not loaded, and Ping then reports 0.
                if (_photonType == null) _photonType = Type.GetType("Photon.Pun.PhotonNetwork, PhotonUnityNetworking");
                if (_photonType == null) return 0;
                if (_getPing == null) _getPing = _photonType.GetMethod("GetPing", BindingFlags.Public | BindingFlags.Static);
                if (_getPing == null) return 0;
                // The result is unboxed to int; any exception from the lookup, the invoke or the
                // cast also gives 0.
                return (int)_getPing.Invoke(null, null);
            } catch { return 0; }
        }
    }
}
