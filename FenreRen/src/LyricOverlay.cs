/*
 * Keeps the parsed lyric and translation lines for the current song and, each LateUpdate, drives a
 * WorldLyricRenderer with the player's time. When the local bridge is alive and the panel is in
 * local mode, and this player has been idle for 1.5 s, it instead renders the bridge's lyrics. It
 * re-parses them when the song key or text changes, or when the drawn line differs from the
 * bridge's for 2 s, and logs a sync probe every 3 s. Credit and metadata lines are dropped while
 * parsing when the filter setting is on.
 */
using System;
using System.Collections.Generic;
using FenreRen.Core;
using FenreRen.Core.Netease;
using TMPro;
using UnityEngine;

namespace FenreRen
{
    /// <summary>
    /// 「歌词」功能的入口组件。
    /// 每帧取全局 MusicPlayer 的播放进度，把歌词交给
    /// <see cref="WorldLyricRenderer"/>，它在游戏摄像机前的 3D 文本上
    /// 渲染（TMP SDF 字形，逐字动画）。
    /// </summary>
    public sealed class LyricOverlay : MonoBehaviour
    {
        const string Tag = "[歌词]";

        // 被判定为「非歌词正文」的行直接刨掉——只影响显示，不动 LRC 文件：
        //  ① 【……】    网易制作人员条，如「【正版授权】」「【制作人：…】」
        //  ② 作词/作曲/编曲： 这类前缀的 署名/版权 行
        static readonly string[] MetaPrefixes = {
            "作词", "作曲", "编曲", "制作人", "出品人", "监制", "混音", "母带", "录音",
            "和声", "演唱", "原唱", "人声", "后期", "封面", "企划", "制作", "设计",
            "助理", "词曲", "吉他", "贝斯", "键盘", "弦乐", "鼓", "统筹", "策划", "出品",
            "发行", "词", "曲",
            "OP", "SP", "Lyrics", "Composed", "Arranged", "Produced", "Mixed", "Mastered",
        };

        /// <summary>
        /// Taken from MusicPlayer.Active in LateUpdate while null, then kept.
        /// </summary>
        MusicPlayer _player;
        SongInfo _song;
        readonly List<LrcLine> _lines = new List<LrcLine>();   // 原文
        readonly List<LrcLine> _trans = new List<LrcLine>();   // 翻译
        /// <summary>
        /// Raw text, passed unchanged to FoliaStageBridge.
        /// </summary>
        string _lrcRaw = "";

        WorldLyricRenderer _world;

        // ----------------------------------------------------------------------
        // 单例
        public static LyricOverlay Instance { get; private set; }

        /// <summary>
        /// A later instance replaces Instance; OnDestroy clears it only if it still points here.
        /// </summary>
        void Awake()
        {
            Instance = this;
            _world = new WorldLyricRenderer();
        }

        void OnDestroy()
        {
            if (_world != null) { _world.Dispose(); _world = null; }
            if (Instance == this) Instance = null;
        }

        public void SetLyrics(SongInfo song, string lrc) { SetLyrics(song, lrc, null); }

        public void SetLyrics(SongInfo song, string lrc, string translated)
        {
            _song = song;
            _lrcRaw = lrc ?? "";
            _lines.Clear();
            _trans.Clear();
            // Both lists are already empty; this returns before the renderer or bridge is told
            // anything.
            if (string.IsNullOrEmpty(_lrcRaw))
            {
                if (Plugin.Log != null) Plugin.Log.LogInfo(Tag + " 这首没有歌词，只显示歌名。");
                return;
            }
            FillLines(_lines, _lrcRaw);
            FillLines(_trans, translated);
            // With no song the renderer gets the key "".
            if (_world != null) _world.SetLyrics(song != null ? song.Key : "", _lines, _trans);
            // Any exception from the bridge push is discarded, so the log line below still runs;
            // with no active player it sends time 0, length 0 and paused.
            try
            {
                var p = MusicPlayer.Active;
                FoliaStageBridge.PushLyrics(song, _lrcRaw, translated,
                    p != null ? p.Time : 0f, p != null ? p.Length : 0f,
                    p == null || !p.IsPlaying);
            }
            catch { }
            if (Plugin.Log != null)
                Plugin.Log.LogInfo(Tag + " 歌词就绪：" + _lines.Count + " 行"
                    + (_trans.Count > 0 ? "（含翻译 " + _trans.Count + " 行）" : "")
                    + " · " + (song != null ? song.Name : "?") + " · 世界空间 3D（TMP SDF，逐字动画）");
        }

        // --------------------------------------------------------------- public API
        public void Clear()
        {
            _song = null;
            _lines.Clear();
            _trans.Clear();
            _lrcRaw = "";
            if (_world != null) _world.SetLyrics("", new List<LrcLine>());
        }

        // ============================================================ 数据
        static void FillLines(List<LrcLine> dst, string raw)
        {
            // Null, empty and whitespace-only lines are skipped; metadata lines are dropped only
            // while LyricFilterMeta is on.
            if (string.IsNullOrEmpty(raw)) return;
            var doc = LrcDocument.Parse(raw);
            if (doc == null || doc.Lines == null) return;
            foreach (var ln in doc.Lines)
            {
                if (ln == null || string.IsNullOrEmpty(ln.Text) || ln.Text.Trim().Length == 0) continue;
                if (Plugin.LyricFilterMeta != null && Plugin.LyricFilterMeta.Value && IsMetaLine(ln.Text)) continue;
                dst.Add(ln);
            }
        }

        /// <summary>
        /// For example "作词：X" matches prefix "作词" followed by '：', but "曲终" does not match "曲"
        /// because '终' is not a separator.
        /// </summary>
        internal static bool IsMetaLine(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            string t = text.Trim();
            // ① 【……】 这种制作人员条（不管里面写的什么）
            if (t.Length >= 2 && t[0] == '【' && t[t.Length - 1] == '】') return true;
            if (t.IndexOf("正版授权", StringComparison.Ordinal) >= 0) return true;
            // ② 作词/作曲/编曲：/作词+作曲：/作词：…… 这类（前缀+任意冒号变体）
            for (int i = 0; i < MetaPrefixes.Length; i++)
            {
                string k = MetaPrefixes[i];
                // At least one character must follow the prefix, so a line that is only "作词" is
                // kept.
                if (!t.StartsWith(k, StringComparison.Ordinal) || t.Length <= k.Length) continue;
                char nx = t[k.Length];
                // The separators are the full-width colon, ASCII colon, ASCII space and
                // ideographic space.
                if (nx == '：' || nx == ':' || nx == ' ' || nx == '　') return true;
            }
            return false;
        }

        // ============================================================ 跟随（3D）
        bool InWorldScene
        {
            get
            {
                // 世界空间歌词要求有一个激活的游戏相机，
                // 否则文本会投到一个不在屏幕上的 3D mesh 上。
                var cam = Camera.main;
                if (cam == null) return false;
                if (!cam.enabled) return false;
                var cgo = cam.gameObject;
                if (cgo == null || !cgo.activeInHierarchy) return false;
                return true;
            }
        }

        void LateUpdate()
        {
            if (_player == null) _player = MusicPlayer.Active;
            if (_world == null) return;
            // When the bridge handled this frame, local playback is not drawn.
            if (TryLocalFollow()) return;
            // A non-empty _extKey means bridge lyrics were shown last; they are swapped out for
            // local lyrics once.
            if (_extKey.Length > 0)     // 刚从端口回收：清掉缓存，换回本机歌词
            {
                _extKey = ""; _extLines.Clear();
                _world.SetLyrics(_song != null ? _song.Key : "", _lines, _trans);
            }
            if (_player == null) return;
            // When the player moves to another song, the old lyrics are cleared, and the check
            // below hides the text until SetLyrics arrives.
            if (_player.Current != null && _song != null && _player.Current.Key != _song.Key) Clear();

            if (!Plugin.LyricEnabled.Value || !_player.HasClip || _lines.Count == 0 || !InWorldScene)
            {
                _world.Hide();
                return;
            }
            // Player time is passed in seconds.
            _world.Tick(_player, Camera.main, _player.Time);
        }

        /// <summary>
        /// Unscaled time at which the next sync probe may log.
        /// </summary>
        float _extProbeAt;
        /// <summary>
        /// Last unscaled time this player was playing or busy; the bridge takes over only 1.5 s
        /// after it.
        /// </summary>
        float _ownIdleSince;

        // 本地模式：本机没有在播时，改画本地桥接端口提供的歌词。
        bool TryLocalFollow()
        {
            var lb = LocalBridge.Instance;
            if (lb == null || !lb.Alive || MusicPanel.Active == null || !MusicPanel.Active.LocalMode)
                return false;
            // 本机有自己的曲子在播/解析 → 游戏相机画的是自己的歌词，不归端口
            if (_player != null && (_player.HasClip || MusicPanel.Active.IsBusy))
            { _ownIdleSince = Time.unscaledTime; return false; }
            if (Time.unscaledTime - _ownIdleSince < 1.5f) return false;   // 本机空闲 1.5 s 后才让端口接管
            string key = lb.SongKey;
            if (string.IsNullOrEmpty(key)) return false;
            string lrc = lb.Lrc ?? "";
            // Fresh means a different song; the same key with changed text re-parses without
            // counting as new.
            bool fresh = _extKey != key;
            if (fresh || _extLrc != lrc && !string.Equals(_extLrc, lrc, StringComparison.Ordinal))
            {
                _extKey = key; _extLrc = lrc;
                _extLines.Clear(); FillLines(_extLines, lrc);
                _world.SetLyrics(key, _extLines);            // 歌变了 / 歌词内容更新了 → 重建
                // Logs only for a new song or a changed line count, not for every content refresh.
                if (fresh || _extLines.Count != _extCount)
                {
                    _extCount = _extLines.Count;
                    Plugin.Log.LogInfo(Tag + " 本地模式歌词：" + lb.Title + " - " + lb.Artist
                        + " · " + _extLines.Count + " 行 · 端口 " + lb.Port + (fresh ? "" : "（内容更新）"));
                }
            }
            if (!Plugin.LyricEnabled.Value || _extLines.Count == 0 || !InWorldScene) { _world.Hide(); return true; }
            // The bridge position is in milliseconds; the renderer takes seconds.
            _world.Tick(key, Camera.main, (float)(lb.PositionMsNow / 1000.0));
            // _extDriftSince is -1 while the drawn line matches; the first mismatch records the
            // time, and 2 s of continuous mismatch forces a re-parse, while any matching frame
            // resets it.
            string expected = lb.LineTextAt(lb.PositionMsNow);
            if (!string.IsNullOrEmpty(expected) && !string.Equals(expected, WorldLyricRenderer.LastLineText, StringComparison.Ordinal))
            { if (_extDriftSince < 0f) _extDriftSince = Time.unscaledTime;
              else if (Time.unscaledTime - _extDriftSince > 2f)     // 连续 2s 漂移 → 重建
              { _extDriftSince = -1f; _extLines.Clear(); FillLines(_extLines, lrc);
                _world.SetLyrics(key, _extLines); _extCount = _extLines.Count;
                Plugin.Log.LogWarning(Tag + " 本地歌词漂移 2s，已按最新歌词重建（" + _extLines.Count + " 行）· 期望「" + expected + "」"); } }
            else _extDriftSince = -1f;
            if (Time.unscaledTime >= _extProbeAt)      // 每 3s 探针：显示漂移
            { _extProbeAt = Time.unscaledTime + 3f;
              // This only logs; rebuilding is left to the drift check above.
              double posMs = lb.PositionMsNow;
              string line = lb.LineTextAt(posMs), drawn = WorldLyricRenderer.LastLineText;
              if (!string.IsNullOrEmpty(line) && !string.Equals(line, drawn, StringComparison.Ordinal))
                  Plugin.Log.LogWarning(Tag + " 本地歌词不同步：3D「" + drawn + "」/ 源「" + line + "」 pos=" + (posMs / 1000.0).ToString("F1") + "s"); }
            return true;
        }
        /// <summary>
        /// Key and raw text of the bridge lyrics now loaded; "" means none.
        /// </summary>
        string _extKey = "", _extLrc = "";
        /// <summary>
        /// Line count at the last log, so content updates log only when the count changes.
        /// </summary>
        int _extCount = -1;
        float _extDriftSince = -1f;
        readonly List<LrcLine> _extLines = new List<LrcLine>();
    }
}
