/*
 * Shows lyrics from an external player in the game's built-in 3D lyric renderer by reaching it
 * through reflection. Read polls a progress JSON file at most every 250 ms and parses its fields
 * with regexes; when the title or artist changes, ApplyLyrics passes the parsed, metadata-filtered
 * lines to the renderer's SetLyrics. Each frame the Host component calls Pump, which chooses
 * between yielding to the built-in MusicPlayer, hiding, or calling TickWorld. TickWorld swaps
 * MusicPlayer's Current backing field to FakeSong and sets InTick, so the Harmony patches
 * installed by Mount replace Time, Current, FindIndex and Animate inputs with PositionSec for the
 * length of one Tick call; the real song is restored afterwards. Mount must run after EnsureBound
 * has resolved the renderer type, and the patches only change values while InTick is true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using FenreRen.Core;
using FenreRen.Core.Netease;
using FenreRen.Core.Sources;

namespace FenreRen.UI
{
    /// <summary>
    /// 歌词跟随的 3D 路线 —— 通过反射复用内置的 WorldLyricRenderer。
    ///
    /// 轮询磁盘上的进度 JSON，歌曲有变时把过滤掉元信息行的歌词交给渲染器；
    /// 每帧调用渲染器的 Tick，并在这一瞬间把 MusicPlayer 的 Current / Time
    /// 以及渲染器 FindIndex / Animate 的输入换成本模组的曲目与位置，结束后复原。
    /// 内置播放器在放时让路。
    /// </summary>
    internal static class Follow3D
    {
        // —— 补丁读写的状态 ——
        internal static bool InTick;

        // JSON 新鲜（8 秒内）、状态非 None 且有标题时为 true
        internal static bool Active;
        /// <summary>
        /// Read sets this to the raw JSON position, and TickWorld overwrites it with the
        /// extrapolated, offset value from PosNow just before Tick.
        /// </summary>
        internal static float PositionSec;          // TimePostfix / FindIndexPrefix / AnimatePrefix 读
        /// <summary>
        /// TickWorld rebuilds this only when the title or artist differs from the JSON, so one
        /// instance is reused for the whole song.
        /// </summary>
        internal static SongInfo FakeSong;          // 本模组驱动时替换的当前曲目

        // —— 反射句柄 ——
        static object _overlay;      // LyricOverlay.Instance（反射取得）
        /// <summary>
        /// Created lazily by World through the type's parameterless constructor, not found in the
        /// scene.
        /// </summary>
        static object _world;        // WorldLyricRenderer 实例
        static Type _overlayType;
        static Type _worldType;
        /// <summary>
        /// Any of these may be null after binding; each caller checks the handle it needs before
        /// invoking it.
        /// </summary>
        static MethodInfo _mSetLyrics, _mTick, _mHide;

        /// <summary>
        /// Set on the first EnsureBound call, even if binding then fails, so the lookup is
        /// attempted once per session.
        /// </summary>
        static bool _bound;          // 是否已尝试绑定
        /// <summary>
        /// Pump sets this before TickWorld and clears it whenever it hides, so Pump hides the
        /// renderer only after this class has shown something in it.
        /// </summary>
        static bool _owned;          // 渲染器当前是否由本模组驱动
        /// <summary>
        /// Only used so the yield and resume log lines are written once per transition.
        /// </summary>
        static bool _yielding;       // 内置播放器在放 → 让路
        /// <summary>
        /// Once true, Mount, ApplyLyrics and Hide all return immediately for the rest of the
        /// session.
        /// </summary>
        static bool _bindFailed;     // 绑定失败 → 本次保持 2D
        static string _jsonPath;
        /// <summary>
        /// Built as title + U+0001 + artist; empty means nothing has been handed over, and Hide
        /// resets it so the same song is sent again.
        /// </summary>
        static string _lyricKey = ""; // 当前已交给渲染器的歌词键（标题 + 歌手）
        static string _lastStatus = "None";
        static string _title = "", _artist = "", _platform = "", _lyricsRaw = "";
        static long _posMs, _endMs;
        /// <summary>
        /// PosNow adds the wall time elapsed since this moment to the last read position while the
        /// status is Playing.
        /// </summary>
        static DateTime _posWallAt = DateTime.UtcNow;   // 上次读到 positionMs 的墙钟（Playing 时外推）
        static FieldInfo _curField;  // MusicPlayer.Current（auto 属性 backing field）
        static Type _mpType;         // MusicPlayer（内置播放器）
        static PropertyInfo _mpActive;
        static FieldInfo _srcField;  // MusicPlayer._src（AudioSource）
        /// <summary>
        /// Ensures the _src field lookup happens only once; the result, null or not, is reused
        /// afterwards.
        /// </summary>
        static bool _srcLooked;      // 是否已查找过 _src
        static string _posLoggedKey = ""; // 上次打印过的歌；换歌则重打
        static string _errKey;            // 上次 Tick 失败时的歌词键；同一首只记一次
        /// <summary>
        /// Binds first and installs no patches if binding failed. Each patch is applied only if its
        /// target is found; an exception stops the remaining patches and is only logged.
        /// </summary>
        internal static void Mount(Harmony harmony)
        {
            EnsureBound();
            if (_bindFailed) return;

            // 把 Time / Current / FindIndex / Animate 的输入换成本模组的位置与曲目
            try
            {
                var mp = AccessTools.TypeByName("FenreRen.MusicPlayer");
                if (mp != null)
                {
                    var timeGetter = AccessTools.PropertyGetter(mp, "Time");
                    if (timeGetter != null)
                        harmony.Patch(timeGetter,
                            postfix: new HarmonyMethod(AccessTools.Method(typeof(Follow3D), nameof(TimePostfix))));
                    var curGetter = AccessTools.PropertyGetter(mp, "Current");
                    if (curGetter != null)
                        harmony.Patch(curGetter,
                            postfix: new HarmonyMethod(AccessTools.Method(typeof(Follow3D), nameof(CurrentPostfix))));
                    // SetCurrent and RestoreCurrent write this field directly, so code that reads
                    // the field sees FakeSong too, not just callers of the getter.
                    _curField = mp.GetField("<Current>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
                }

                var findIdx = AccessTools.Method(_worldType, "FindIndex");
                if (findIdx != null)
                    harmony.Patch(findIdx,
                        prefix: new HarmonyMethod(AccessTools.Method(typeof(Follow3D), nameof(FindIndexPrefix))));

                var anim = AccessTools.Method(_worldType, "Animate");
                if (anim != null)
                    harmony.Patch(anim,
                        prefix: new HarmonyMethod(AccessTools.Method(typeof(Follow3D), nameof(AnimatePrefix))));

                Plugin.Log.LogInfo("[跟随3D] 补丁：LateUpdate/TickTime/FindIndex/Animate 已挂");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[跟随3D] 挂补丁失败：" + e.Message); }
        }

        /// <summary>
        /// Returns true to let the original method run: when following is off, when the built-in
        /// player is playing, or when there is nothing to follow (hiding leftover lyrics first).
        /// Returns false after driving the renderer itself through TickWorld.
        /// </summary>
        static bool LateUpdatePrefix()
        {
            if (Plugin.Use3D == null || !Plugin.Use3D.Value) return true; // 关掉跟随 → 交还内置播放器

            // 内置播放器自己在放 → 让路
            if (ModIsPlaying()) return true;

            if (!Active)
            {
                // 本模组没在跟随：若渲染器里还有歌词就收起
                if (_lyricKey.Length > 0) Hide();
                return true;
            }

            // 由本模组驱动 WorldLyricRenderer.Tick
            TickWorld();
            return false;
        }

        // Current：驱动期间返回 FakeSong
        static void CurrentPostfix(ref SongInfo __result)
        {
            // Leaves the real result unchanged until TickWorld has built a FakeSong.
            if (InTick && FakeSong != null) __result = FakeSong;
        }

        // ---- Host：常驻组件；每帧调用 Pump ----
        internal sealed class Host : MonoBehaviour
        {
            void LateUpdate()
            {
                // Any exception is swallowed so a failure in Pump does not escape into Unity's
                // frame loop on every frame.
                try { Pump(); } catch { /* 异常不外抛 */ }
            }
        }
        // 驱动期间把 Time 换成本模组的位置
        static void TimePostfix(ref float __result)
        {
            if (InTick) __result = PositionSec;
        }

        // FindIndex prefix：驱动期间用本模组的位置找下标
        static void FindIndexPrefix(ref float seconds)
        {
            if (InTick) seconds = PositionSec;
        }

        // Animate prefix：同一位置，换算成毫秒
        static void AnimatePrefix(ref double positionMs)
        {
            // For example, PositionSec 12.5 becomes 12500.0.
            if (InTick) positionMs = PositionSec * 1000.0;
        }

        // 元信息行（【…】标题、版权声明、作词/作曲等署名）不交给渲染器
        static readonly string[] MetaPrefixes =
        {
            "作词", "作曲", "编曲", "制作人", "出品人", "监制", "混音", "母带", "录音",
            "和声", "吉他", "贝斯", "键盘", "弦乐", "鼓", "统筹", "策划", "出品",
            "发行", "词", "曲", "OP", "SP", "Lyrics", "Composed", "Arranged", "Produced",
            "Mixed", "Mastered"
        };

        /// <summary>
        /// Matching is ordinal and case-sensitive. A whole line in 【】 brackets or containing the
        /// licensing phrase counts as metadata. A prefix only counts if a colon (full- or
        /// half-width) or a space (ASCII or ideographic) follows it: "作词：X" and "Lyrics by X"
        /// match, while "OPEN" and a bare "作词" do not. Order matters for short prefixes: "词曲" does
        /// not match "词" because '曲' is not a separator.
        /// </summary>
        static bool IsMetaLine(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            string t = text.Trim();
            if (t.Length >= 2 && t[0] == '【' && t[t.Length - 1] == '】') return true;
            if (t.IndexOf("正版授权", StringComparison.Ordinal) >= 0) return true;
            for (int i = 0; i < MetaPrefixes.Length; i++)
            {
                string p = MetaPrefixes[i];
                if (t.StartsWith(p, StringComparison.Ordinal) && t.Length > p.Length)
                {
                    char n = t[p.Length];
                    if (n == '：' || n == ':' || n == ' ' || n == '　') return true;
                }
            }
            return false;
        }

        static List<LrcLine> FilterMeta(List<LrcLine> src)
        {
            // Null or empty input is returned as is; otherwise a new list keeps the remaining
            // lines in their original order.
            if (src == null || src.Count == 0) return src;
            var keep = new List<LrcLine>(src.Count);
            for (int i = 0; i < src.Count; i++)
                if (!IsMetaLine(src[i].Text)) keep.Add(src[i]);
            return keep;
        }

        // 读 Current 的 backing field
        static object GetCurrent(object player)
        {
            // A failed read returns null, which RestoreCurrent would later write back.
            try { return _curField != null ? _curField.GetValue(player) : null; } catch { return null; }
        }

        // 退出时把真实当前曲目还回去
        static void RestoreCurrent(object player, object value)
        {
            try { if (_curField != null) _curField.SetValue(player, value); } catch { }
        }

        // 把 Current 的 backing field 换成 FakeSong
        static void SetCurrent(object player)
        {
            // Skipped until FakeSong exists, so the real song is never replaced with null.
            if (player == null || FakeSong == null) return;
            try { if (_curField != null) _curField.SetValue(player, FakeSong); } catch { }
        }
        // —— 绑定运行时 3D 歌词渲染器 ——
        static void EnsureBound()
        {
            // Sets _bound before trying, so a failure partway through is never retried.
            if (_bound || _bindFailed) return;
            _bound = true;
            try
            {
                _overlayType = AccessTools.TypeByName("FenreRen.LyricOverlay");
                _worldType   = AccessTools.TypeByName("FenreRen.WorldLyricRenderer");

                if (_overlayType == null || _worldType == null)
                {
                    _bindFailed = true;
                    Plugin.Log.LogWarning("[跟随3D] 找不到 LyricOverlay / WorldLyricRenderer，保持 2D 卡片");
                    return;
                }

                // The method handles are resolved separately, so a missing Tick or Hide leaves
                // only that handle null without setting _bindFailed.
                _mSetLyrics = AccessTools.Method(_worldType, "SetLyrics");
                _mTick      = AccessTools.Method(_worldType, "Tick");
                _mHide      = AccessTools.Method(_worldType, "Hide");

                Plugin.Log.LogInfo("[跟随3D] 已绑定 WorldLyricRenderer（SetLyrics="
                    + (_mSetLyrics != null) + " Tick=" + (_mTick != null) + "）");
            }
            catch (Exception e)
            {
                _bindFailed = true;
                Plugin.Log.LogWarning("[跟随3D] 绑定失败：" + e.Message);
            }
        }

        static object OverlayInstance()
        {
            // Cached once found. The static Instance property is tried first, then a scene search
            // by type.
            if (_overlay != null) return _overlay;
            try
            {
                var prop = _overlayType.GetProperty("Instance",
                    BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                if (prop != null) _overlay = prop.GetValue(null, null);
                if (_overlay == null) _overlay = UnityEngine.Object.FindObjectOfType(_overlayType);
            }
            catch { }
            return _overlay;
        }

        static object World()
        {
            // Cached after the first success; if construction throws, the next call tries again.
            if (_world != null) return _world;
            if (_worldType == null) return null;
            try { _world = Activator.CreateInstance(_worldType); }
            catch (Exception e) { Plugin.Log.LogWarning("[跟随3D] 渲染器创建失败：" + e.Message); }
            return _world;
        }

        static string JsonPath()
        {
            // Only a non-empty path is cached. When neither source gives one, null is returned and
            // the lookup runs again on the next call.
            if (!string.IsNullOrEmpty(_jsonPath)) return _jsonPath;
            try
            {
                // 优先用 Overlay 已知的路径
                var p = Overlay.JsonPathValue;
                if (!string.IsNullOrEmpty(p)) return _jsonPath = p;

                var dir = Plugin.Dir;
                if (string.IsNullOrEmpty(dir)) return null;
                return _jsonPath = Path.Combine(dir, "music_progress.json");
            }
            catch { return _jsonPath = null; }
        }
        // —— 读 JSON 并维护状态 ——
        static DateTime _lastWrite = DateTime.MinValue;
        static DateTime _pausedSince = DateTime.MinValue;
        static DateTime _nextRead = DateTime.MinValue;

        internal static void Read()
        {
            var now = DateTime.Now;
            // Uses local time for the throttle; for example, a call 100 ms after the previous read
            // returns without doing anything.
            if (now < _nextRead) return;                 // 4 Hz 足以扫歌词
            _nextRead = now.AddMilliseconds(250);

            var path = JsonPath();
            if (string.IsNullOrEmpty(path)) { Active = false; return; }

            try
            {
                // 文件可能正被写入：共享方式读，读失败则下次再试
                var fi = new FileInfo(path);
                if (!fi.Exists) { Active = false; return; }
                // The file is re-parsed only when its write time changes. The staleness check
                // below still runs on every poll.
                if (fi.LastWriteTimeUtc != _lastWrite)
                {
                    DateTime newWrite = fi.LastWriteTimeUtc;
                    string json;
                    // Sharing ReadWrite and Delete lets the writing process keep the file open; a
                    // failed read returns without updating _lastWrite, so the next poll retries.
                    try { using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                          using (var r = new StreamReader(fs)) json = r.ReadToEnd(); }
                    catch { return; }
                    // Stored only after a successful read, so an unreadable change is not treated
                    // as already seen.
                    _lastWrite = newWrite;
                    _lastStatus = Str(json, "status", "None");
                    _title = Str(json, "title", "");
                    _artist = Str(json, "artist", "");
                    _lyricsRaw = Str(json, "lyrics", "");
                    _platform = Str(json, "platform", "");
                    _posMs = Num(json, "positionMs");
                    _endMs = Num(json, "endMs");
                    _posWallAt = DateTime.UtcNow;
                }
                // 状态为 None、没有标题或文件 8 秒未更新 → 不跟随
                Active = (DateTime.UtcNow - _lastWrite.ToUniversalTime()).TotalSeconds < 8 && _lastStatus != "None" && !string.IsNullOrEmpty(_title);

                PositionSec = _posMs / 1000f;

                if (!Active) return;
                // Runs only while Active, so lyrics are not replaced while the source is stale.
                ApplyLyrics();
            }
            catch { Active = false; }
        }

        // 歌曲有变才把整首歌词交给渲染器
        static void ApplyLyrics()
        {
            EnsureBound();
            if (_bindFailed) return;

            var world = World();
            if (world == null || _mSetLyrics == null) return;

            // The U+0001 separator keeps title and artist boundaries distinct in the key.
            var key = _title + "\u0001" + _artist;
            if (key != _lyricKey)
            {
                // Set before the call, so a failing SetLyrics is not retried for the same song.
                _lyricKey = key;
                try
                {
                    // 过滤掉歌曲开头的【元信息行】
                    // 元信息行必须无视是第几行、且不能靠「和内文差多少拍子」猜
                    var lines = FilterMeta(LrcDocument.Parse(_lyricsRaw ?? "").Lines);
                    _mSetLyrics.Invoke(world, new object[] { key, lines });

                    Plugin.Log.LogInfo("[跟随3D] 歌词已交给 3D 渲染器：" + _title + " - " + _artist + "，" + lines.Count + " 行");
                }
                catch (Exception e) { Plugin.Log.LogWarning("[跟随3D] SetLyrics 失败：" + e.Message); }
            }
        }
        // —— 内置播放器是否正在放（反射） ——
        static bool ModIsPlaying()
        {
            // MusicPlayer.Active 是内置播放器的实例 —— 看它的 _src 判断是否在放
            object player = PlayerActive();
            // Returns false when there is no MusicPlayer instance.
            return player != null && ModIsPlaying(player);
        }

        /// <summary>
        /// Looks up the clip and isPlaying properties on whatever runtime type _src has. A source
        /// with no clip counts as not playing, even if Loading is true; with a clip, either
        /// isPlaying or Loading counts. Any reflection failure also returns false.
        /// </summary>
        static bool ModIsPlaying(object player)
        {
            try
            {
                if (!_srcLooked)
                {
                    _srcLooked = true;
                    if (_mpType != null) _srcField = _mpType.GetField("_src", BindingFlags.NonPublic | BindingFlags.Instance);
                }
                var src = _srcField != null ? _srcField.GetValue(player) : null;
                if (src == null) return false;

                var t = src.GetType();
                var clip = t.GetProperty("clip")?.GetValue(src, null);
                if (clip == null) return false;                  // 没有 clip → 不算在放
                var playing = t.GetProperty("isPlaying");
                if (playing != null)
                {
                    try { if ((bool)playing.GetValue(src, null)) return true; } catch { }
                }

                // 加载中也算在放
                if (_mpType != null)
                {
                    var loading = _mpType.GetProperty("Loading", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                    if (loading != null)
                    {
                        try { if ((bool)loading.GetValue(player, null)) return true; } catch { }
                    }
                }
                return false;
            }
            catch { return false; }
        }

        static object PlayerActive()
        {
            try
            {
                // Resolves the type and its static Active property only once; after that, only the
                // property value is read.
                if (_mpType == null)
                {
                    _mpType = AccessTools.TypeByName("FenreRen.MusicPlayer");
                    if (_mpType != null)
                        _mpActive = _mpType.GetProperty("Active", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                }
                if (_mpActive == null) return null;
                return _mpActive.GetValue(null, null);
            }
            catch { return null; }
        }
        // —— 按 JSON 位置加墙钟外推得到当前播放位置 ——
        static float PosNow()
        {
            double pos = _posMs / 1000.0;
            if (_lastStatus == "Playing")
                pos += (DateTime.UtcNow - _posWallAt).TotalSeconds; // 两次写盘之间按墙钟外推
            double end = _endMs > 0 ? _endMs / 1000.0 : 0;
            if (end > 0 && pos > end + 2) pos = end + 2;          // 最多超出结尾 2 秒
            if (pos < 0) pos = 0;
            pos -= Overlay.OffsetFor(_platform);                  // 平台补偿（按播放平台取，统一在 Overlay）
            if (pos < 0) pos = 0;
            return (float)pos;
        }

        // —— 逐帧：用当前位置驱动渲染器 ——
        internal static void TickWorld()
        {
            Read();
            if (!Active) return;

            var world = World();
            if (world == null || _mTick == null) return;

            // 换歌才重建 FakeSong
            if (FakeSong == null || FakeSong.Name != _title || FakeSong.Artists != _artist)
                FakeSong = new SongInfo { Name = _title, Artists = _artist, DurationMs = _endMs, Platform = Platform.Netease };

            object player = PlayerActive();
            if (player == null) return; // 没有播放器实例 → 等下一帧

            // 内置正在放 → 让路
            if (ModIsPlaying(player)) return;

            Camera cam = Camera.main;
            // Falls back to any camera in the scene when there is no main camera.
            if (cam == null) cam = UnityEngine.Object.FindObjectOfType<Camera>();
            if (cam == null) return;

            // Saved before the swap and written back in the finally block, so the real song
            // survives even if Tick throws.
            var saved = GetCurrent(player);
            SetCurrent(player);                       // 本帧把「当前歌」换成 FakeSong
            if (_posLoggedKey != _lyricKey)
            {
                _posLoggedKey = _lyricKey;
                Plugin.Log.LogInfo("[跟随3D] 开始驱动渲染： " + _title + " - " + _artist
                    + " @ " + PositionSec.ToString("F1") + "s / " + (_endMs/1000f).ToString("F0") + "s");
            }
            // The previous value is restored afterwards rather than forced to false, so a nested
            // call does not end an outer Tick window early.
            bool wasInTick = InTick;

            InTick = true;
            try
            {
                // Tick 前取当前位置
                PositionSec = PosNow();
                // The patches feed the same PositionSec to any Time, FindIndex or Animate call
                // made during this Tick, keeping every part of the renderer on one position.
                _mTick.Invoke(world, new object[] { player, cam, PositionSec });
            }
            catch (Exception e)
            {
                // Logged once per song, so a Tick that fails every frame does not flood the log.
                if (_errKey != _lyricKey) { _errKey = _lyricKey; Plugin.Log.LogWarning("[跟随3D] Tick 失败：" + e.Message); }
            }
            finally
            {
                InTick = wasInTick;
                RestoreCurrent(player, saved);        // 出来时还原真实当前歌
            }
        }

        // —— 每帧出口：决定谁驱动（让度 / 本模组 / 收起） ——
        internal static void Pump()
        {
            if (Plugin.Use3D == null || !Plugin.Use3D.Value) return;   // 关掉跟随 → 交还内置播放器的 2D

            // 非播放状态超过 5 秒就收起
            if (Active && !string.Equals(_lastStatus, "Playing", StringComparison.Ordinal))
            {
                // The first non-Playing frame starts the timer; any Playing frame or inactive
                // state resets it below.
                if (_pausedSince == DateTime.MinValue) _pausedSince = DateTime.UtcNow;
                else if ((DateTime.UtcNow - _pausedSince).TotalSeconds > 5 && _owned)
                {
                    Hide();
                    _owned = false;
                }
            }
            else _pausedSince = DateTime.MinValue;

            // 「强制 2D」：不使用 3D
            if (Overlay.Force2D)
            {
                // Hides only what this class itself showed.
                if (_owned) { Hide(); _owned = false; }
                return;
            }

            // 内置播放器正在放 → 让路
            if (ModIsPlaying())
            {
                if (!_yielding) { _yielding = true; Plugin.Log.LogInfo("[跟随3D] 内置播放器正在放，跟随让路（点面板「停止」后自动恢复）"); }
                if (_owned) { Hide(); _owned = false; }
                return;
            }
            // Reached on the first frame after the built-in player stops, so following resumes
            // without user action.
            if (_yielding) { _yielding = false; Plugin.Log.LogInfo("[跟随3D] 内置播放器已停，跟随恢复"); }

            Read();
            if (!Active) { if (_owned) { Hide(); _owned = false; } return; } // 只有当初用它显示过，我们才收起来

            // Paused for more than 5 s: stay hidden (Read above still runs, so Playing brings it back).
            if (_pausedSince != DateTime.MinValue && (DateTime.UtcNow - _pausedSince).TotalSeconds > 5) return;
            // Set before TickWorld; TickWorld may still return early without drawing, and
            // ownership is kept anyway.
            _owned = true;
            TickWorld();
        }

        // 调渲染器的 Hide 并清空歌词键
        internal static void Hide()
        {
            // When binding failed, _lyricKey is left unchanged.
            if (_bindFailed) return;
            var world = World();
            if (world == null || _mHide == null) return;
            try { _mHide.Invoke(world, null); } catch { }
            // Cleared after the call so the next ApplyLyrics sends the current song's lyrics
            // again.
            _lyricKey = "";
        }
        // —— 常驻宿主 ——
        internal static void EnsureHost()
        {
            try
            {
                var go = new GameObject("FenreRen.Follow3D");
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.hideFlags = HideFlags.HideAndDontSave;
                go.AddComponent<Host>();
                Plugin.Log.LogInfo("[跟随3D] 已挂常驻宿主（不依赖内置播放器）");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[跟随3D] 宿主创建失败：" + e.Message); }
        }
        #region tiny json
        static string Str(string json, string key, string fallback)
        {
            // Takes the first "key": "..." pair anywhere in the text, allowing backslash escapes
            // inside the value. Regex.Unescape then decodes them, so "A\"B" becomes A"B. The key
            // is inserted into the pattern unescaped.
            var m = System.Text.RegularExpressions.Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"");
            return m.Success ? System.Text.RegularExpressions.Regex.Unescape(m.Groups[1].Value) : fallback;
        }
        static long Num(string json, string key)
        {
            // 仅匹配整数部分
            var m = System.Text.RegularExpressions.Regex.Match(json, "\"" + key + "\"\\s*:\\s*(-?\\d+)");
            long v;
            // A missing key, or digits that overflow a long, gives 0.
            return m.Success && long.TryParse(m.Groups[1].Value, out v) ? v : 0L;
        }
        #endregion
    }
}
