/*
 * Hotkeys drive a test bench that streams MP3 files over UnityWebRequest into a looping 2D
 * AudioSource and checks start time, seeking, pausing, a far seek on a slow link, repeated clip
 * swaps and stop cleanup, logging timings and AudioClip counts. Update polls the keys through
 * KeyPressed, which reads the Input System first and the legacy Input second, switching off
 * whichever throws. The longer actions run as coroutines gated by _busy, and each new clip first
 * goes through StopCore, which releases the previous clip and request. The coroutines write
 * _status, _lastMs and _playCount for the OnGUI panel, and OnDestroy repeats StopCore's release
 * without waiting a frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using Input = UnityEngine.Input;
using Debug = UnityEngine.Debug;

namespace FenreRen
{
    /// <summary>
    /// 一次性探针组件：用热键验证播放、seek、暂停、换歌清理和输入后端。
    /// </summary>
    internal sealed class AudioProbe : MonoBehaviour
    {
        /// <summary>
        /// Prefix on every log line this component writes, so its output can be filtered out of the
        /// game log.
        /// </summary>
        private const string Tag = "[探针]";

        /// <summary>
        /// Created in Start on this GameObject; every play, seek and pause acts on this one source.
        /// </summary>
        private AudioSource _src;
        /// <summary>
        /// Clip owned by this component: StopCore and OnDestroy destroy it, so it must never be a
        /// clip the game itself uses.
        /// </summary>
        private AudioClip _clip;
        /// <summary>
        /// Request behind the current clip, kept alive while the clip plays and released only by
        /// StopCore or OnDestroy.
        /// </summary>
        private UnityWebRequest _activeRequest;

        /// <summary>
        /// Filled in Start with UrlA then UrlB; the stress test cycles through it by index modulo
        /// its count.
        /// </summary>
        private readonly List<string> _urls = new List<string>();
        private bool _showGui = true;

        // 两套输入 API 都要试：哪套读的时候出异常，就停用哪套。
        private bool _inputSystemOk = true;
        private bool _legacyInputOk = true;
        /// <summary>
        /// Set by the first successful key read, so the backend in use is logged once per
        /// component, not on every press.
        /// </summary>
        private bool _inputBackendLogged;

        /// <summary>
        /// Records which input path produced the first real key press; later calls return at once.
        /// </summary>
        private void LogInputBackendOnce(string backend)
        {
            if (_inputBackendLogged) return;
            _inputBackendLogged = true;
            // 热键实际走哪条路要成为结论之一。
            Log.LogInfo($"{Tag} 热键实际走的是： {backend} —— 这个结论要写进 notes.md");
        }
        /// <summary>
        /// Set and cleared by TogglePause and cleared by StopCore; it only chooses the status text.
        /// </summary>
        private bool _paused;
        /// <summary>
        /// While true, Update starts no new coroutine, but F9 (pause) and F6 (panel) still work.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// Built lazily on the first OnGUI call, because GUI.skin may only be read during OnGUI.
        /// </summary>
        private GUIStyle _style;
        private bool _styleReady;
        private string _status = "空闲 · F7 开始播放";
        /// <summary>
        /// -1 means no successful start yet, and the panel then leaves out the start-time field.
        /// </summary>
        private long _lastMs = -1;
        private int _playCount;

        private static ManualLogSource Log => Plugin.Log;

        // ---------------------------------------------------------------
        // 生命周期
        // ---------------------------------------------------------------

        private void Start()
        {
            // The source must exist before any hotkey, since TogglePause, SeekCoroutine and
            // StopCore all read _src.
            _src = gameObject.AddComponent<AudioSource>();
            _src.playOnAwake = false;
            _src.loop = true;           // 循环播放：整句唱完从头接着来
            _src.spatialBlend = 0f;     // 强制 2D —— 避免受游戏场景 3D 音频设定影响
            // Volume is read here once and again on each PlayCoroutine start, so a config change
            // takes effect on the next F7.
            _src.volume = Plugin.Volume.Value;
            _src.bypassReverbZones = true;

            // Clearing first keeps the list at exactly the two configured URLs if Start ever runs
            // again.
            _urls.Clear();
            _urls.Add(Plugin.UrlA.Value);
            _urls.Add(Plugin.UrlB.Value);

            Log.LogInfo($"{Tag} AudioSource 就绪。spatialBlend=0 loop=true volume={_src.volume}");
            Log.LogInfo($"{Tag} 当前 AudioClip 计数（含游戏自带）= {CountClips()}");
        }

        private void Update()
        {
            // In this else-if chain at most one hotkey is handled per frame, and earlier keys win:
            // when F7 and F8 go down in the same frame, only F7 runs.
            if (KeyPressed(KeyCode.F7, Key.F7, "F7")) { if (!_busy) StartCoroutine(PlayCoroutine(Plugin.UrlA.Value, "A")); }
            else if (KeyPressed(KeyCode.F8, Key.F8, "F8")) { if (!_busy) StartCoroutine(SeekCoroutine()); }
            else if (KeyPressed(KeyCode.F9, Key.F9, "F9")) TogglePause();
            else if (KeyPressed(KeyCode.F10, Key.F10, "F10")) { if (!_busy) StartCoroutine(StressCoroutine(20)); }
            else if (KeyPressed(KeyCode.F11, Key.F11, "F11")) { if (!_busy) StartCoroutine(StopAndReport()); }
            else if (KeyPressed(KeyCode.F6, Key.F6, "F6")) _showGui = !_showGui;
            // F5：慢链故障注入。真实 seek 要对着慢链做，否则远距 seek 测不出来。
            else if (KeyPressed(KeyCode.F5, Key.F5, "F5")) { if (!_busy) StartCoroutine(SlowLinkCoroutine()); }
        }

        /// <summary>
        /// 同时认两套输入系统。返回带键的那一次。
        /// </summary>
        private bool KeyPressed(KeyCode legacy, Key modern, string name)
        {
            // When a keyboard exists, its answer is returned as is, even when false, so legacy
            // Input is consulted only when Keyboard.current is null or the read threw.
            if (_inputSystemOk)
            {
                try
                {
                    var kb = Keyboard.current;
                    if (kb != null)
                    {
                        var ctrl = kb[modern];
                        var ok = ctrl != null && ctrl.wasPressedThisFrame;
                        if (ok) LogInputBackendOnce("Input System");
                        return ok;
                    }
                }
                catch (Exception e)
                {
                    // The flag is never reset, so after a single exception every later call on
                    // this component goes straight to legacy Input.
                    _inputSystemOk = false;
                    Log.LogWarning($"{Tag} 读 Input System 失败，回退旧版 Input：{e.GetType().Name} {e.Message}");
                }
            }
            // With both backends switched off, every hotkey reads as not pressed for the rest of
            // the component's life.
            if (!_legacyInputOk) return false;
            try
            {
                var ok = Input.GetKeyDown(legacy);
                if (ok) LogInputBackendOnce("旧版 Input（InputSystem 拿不到键盘）");
                return ok;
            }
            catch (Exception e)
            {
                // Switches legacy Input off for good, so this error is logged once, not every
                // frame.
                _legacyInputOk = false;
                Log.LogError($"{Tag} 旧版 Input 也不可用（Active Input Handling 可能只开了新系统），{name} 热键失效，需要用 InputSystem 的 action 方案：{e.GetType().Name}");
                return false;
            }
        }

        // ---------------------------------------------------------------
        // 播放 / 暂停 / seek
        // ---------------------------------------------------------------

        private static void ApplyTimeout(UnityWebRequest req)
        {
            var t = Plugin.TimeoutSeconds.Value;
            // A zero or negative setting becomes 0, which UnityWebRequest takes as no timeout at
            // all.
            req.timeout = t > 0 ? t : 0;
        }

        private IEnumerator SendWithProgress(UnityWebRequest req, string tag)
        {
            var op = req.SendWebRequest();
            // Starting at -10 lets the first known percentage, 0, pass the 10-point gap and be
            // logged.
            int lastLogged = -10;
            while (!op.isDone)
            {
                var p = req.downloadProgress; // -1 = 总大小未知
                // downloadProgress is -1 while the total size is unknown; otherwise it becomes
                // 0–100, e.g. 0.374 becomes 37.
                int pct = p < 0 ? -1 : Mathf.Clamp(Mathf.RoundToInt(p * 100f), 0, 100);
                long dl = (long)(req.downloadedBytes / 1024UL);
                _status = pct < 0 ? $"缓冲中 {dl} KB" : $"缓冲 {pct}%  {dl} KB";
                // Logs only after at least 10 more points: a run of 0, 13, 22, 23 logs 0, 13 and
                // 23, because 22 is only 9 past 13.
                if (pct >= 0 && pct - lastLogged >= 10)
                {
                    lastLogged = pct;
                    Log.LogInfo($"{Tag} 缓冲 {pct}% {dl}KB {tag}");
                }
                // Yields one frame per loop and returns when the request finishes, whatever its
                // result; callers must check req.result.
                yield return null;
            }
        }

        /// <summary>
        /// Stops the game's MusicPlayer and any earlier probe clip, streams the URL as MPEG, and
        /// starts playback, recording how long it took until the source was playing.
        /// </summary>
        private IEnumerator PlayCoroutine(string url, string tag)
        {
            // Every exit path below clears this again before yield break.
            _busy = true;
            _status = $"准备播放 {tag}";

            // 先让正在放歌的 MusicPlayer 停下。
            var player = MusicPlayer.Active;
            if (player != null && player.HasClip)
            {
                player.Stop();
            }

            // Runs to completion before the new request exists, so the old clip and request are
            // released first and only one of each is held.
            yield return StopCore();

            // The stopwatch spans download, decode and Play; netMs takes its value after the
            // download only.
            var sw = Stopwatch.StartNew();

            // The request is declared as MPEG; audio in another format can succeed over the
            // network yet yield no clip, the case logged at 196.
            var req = UnityWebRequestMultimedia.GetAudioClip(url, AudioType.MPEG);
            // Stored at once, so OnDestroy can abort it while it downloads.
            _activeRequest = req;
            // 流式：起播不必等整曲下完。代价是 AudioClip.length 可能在未知时 < 实际长度，
            // 且 clip.length=0 会让 seek 无法成功——这条风险必须在这里验证。
            var dh = req.downloadHandler as DownloadHandlerAudioClip;
            if (dh != null) dh.streamAudio = true;
            ApplyTimeout(req);

            yield return SendWithProgress(req, $"[{tag}]");

            var netMs = sw.ElapsedMilliseconds;

            // A failed request is disposed here and cleared from _activeRequest.
            if (req.result != UnityWebRequest.Result.Success)
            {
                Log.LogError($"{Tag} 起播失败 [{tag}] code={req.responseCode} err={req.error} 耗时={netMs}ms");
                _status = $"起播失败：{req.error}";
                req.Dispose();
                _activeRequest = null;
                _busy = false;
                yield break;
            }

            var clip = DownloadHandlerAudioClip.GetContent(req);
            if (clip == null)
            {
                Log.LogError($"{Tag} GetContent 返回 null，但请求成功了。audioType 或编码可能不匹配。");
                _status = "GetContent 为 null";
                req.Dispose();
                _activeRequest = null;
                _busy = false;
                yield break;
            }

            // Assigned only once the clip is known to be non-null, so StopCore and TogglePause
            // never see a half-loaded state.
            _clip = clip;
            // The request is kept, not disposed, while the clip plays; StopCore or
            // OnDestroy releases it.

            _src.clip = clip;
            _src.volume = Plugin.Volume.Value;
            _src.Play();

            sw.Stop();
            // _lastMs also includes GetContent and Play, so it is never below netMs.
            _lastMs = sw.ElapsedMilliseconds;
            // Counts only successful starts; failed requests leave it unchanged.
            _playCount++;

            Log.LogInfo($"{Tag} 起播成功 [{tag}] 网络={netMs}ms 出声={sw.ElapsedMilliseconds}ms " +
                        $"len={clip.length:F2}s freq={clip.frequency} ch={clip.channels} loadState={clip.loadState} " +
                        $"isPlaying={_src.isPlaying} clips={CountClips()}");

            // Anything at or below 0.01 s is treated as an unknown length.
            if (clip.length <= 0.01f)
            {
                Log.LogWarning($"{Tag} clip.length≈0 —— 流式模式下常见，seek 会因此不确定，记一笔。");
            }

            _status = $"播放中 [{tag}] 起播 {sw.ElapsedMilliseconds}ms";
            _busy = false;
        }

        /// <summary>
        /// Picks pause or resume from isPlaying, not from _paused, so a source that is not playing
        /// for any reason goes through UnPause.
        /// </summary>
        private void TogglePause()
        {
            if (_src == null || _clip == null) { Log.LogWarning($"{Tag} 还没播任何东西。"); return; }
            if (_src.isPlaying) { _src.Pause(); _paused = true; Log.LogInfo($"{Tag} 已暂停，time={_src.time:F2}"); }
            else { _src.UnPause(); _paused = false; Log.LogInfo($"{Tag} 已恢复，time={_src.time:F2}"); }
            _status = _paused ? "已暂停" : "播放中";
        }

        private IEnumerator SeekCoroutine()
        {
            // A paused source fails the isPlaying check, so seeking while paused is refused.
            if (_src == null || _clip == null || !_src.isPlaying)
            {
                Log.LogWarning($"{Tag} seek 需要先有正在播放的曲子（按 F7）。");
                yield break;
            }
            // Set only after the guard above, so the early exit leaves _busy as it was.
            _busy = true;

            // 「从第 N 秒开始播」就靠这一下。
            // 但流式模式下，只要目标点还没被缓冲，这一下就不落位。
            var target = Plugin.SeekSeconds.Value;
            var len = _clip.length;
            // Keeps 5 s before the end: with len 200 and a setting of 198 the target becomes 195;
            // clips of 5 s or less, including a 0 length from streaming, are not clamped.
            if (len > 5f && target > len - 5f) target = len - 5f; // 离曲尾至少留 5 秒

            _src.time = target;
            // Read back at once to log whether the assignment itself was accepted, before playback
            // moves on.
            var atSeek = _src.time;
            yield return new WaitForSecondsRealtime(0.5f);
            var at05 = _src.time;
            yield return new WaitForSecondsRealtime(0.5f);
            var at1 = _src.time;

            // The seek counts as landed when time after 0.5 s is at least 0.5 s short of the
            // target, e.g. target 60 needs at05 ≥ 59.5.
            var landed = at05 >= target - 0.5f;
            // Without this, a source stuck at the target would still count as a pass.
            var progressed = at1 > at05; // seek 后片刻内必须确实在推进
            var ok = landed && progressed;

            Log.LogInfo($"{Tag} seek 测试 目标={target:F1}s 立即={atSeek:F2}s +500ms={at05:F2}s +1000ms={at1:F2}s => " +
                        (ok ? "PASS" : "FAIL"));

            if (!ok)
            {
                Log.LogWarning($"{Tag} seek 没落到位。streamAudio=true 时只能跳到已缓冲区间——把 AudioProbe 里 streamAudio 改成 false 再测一次（代价是等整曲下完才播）。");
            }
            _status = ok ? $"seek PASS ({at05:F1}s)" : "seek FAIL";
            _busy = false;
        }

        // ---------------------------------------------------------------
        // 慢链路故障注入：真实观众场景 seek 在慢链下才是最难的
        // ---------------------------------------------------------------

        /// <summary>
        /// F5：先按 Plugin.UrlSlow 起播，再 seek 到远处。
        /// 快链测不出流式模式在远距离 seek 时是不是立刻回退到已缓冲区间。
        /// </summary>
        private IEnumerator SlowLinkCoroutine()
        {
            // The status text stays 慢链验证中 only until PlayCoroutine overwrites _status while
            // buffering.
            _busy = true;
            _status = "慢链验证中";

            // 先起一首慢链播放，给 seek 一个正在读的 stream
            yield return StartCoroutine(PlayCoroutine(Plugin.UrlSlow.Value, "慢链"));
            // PlayCoroutine clears _busy when it ends; the waits below still need it.
            _busy = true;
            // A failed start leaves _clip null, because StopCore cleared it and PlayCoroutine
            // returned before assigning it.
            if (_clip == null) { _status = "慢链起播失败"; _busy = false; yield break; }

            var len = _clip.length;
            // 远距但别跳出曲子：曲长超过 30s 就跳到倒数 15s，否则跳到 80% 处
            var far = len > 30f ? len - 15f : len * 0.8f;
            var atSeek = _src.time;

            // The numbers in this log text are fixed text; nothing here computes them.
            Log.LogInfo($"{Tag} 慢链：len={len:F1}s 起播后 time={atSeek:F2}s isPlaying={_src.isPlaying}" +
                        "（512KB/s 下整曲约需 7.2s）");

            // 先等 3 秒，再 seek
            yield return new WaitForSecondsRealtime(3f);
            var at3s = _src.time;
            Log.LogInfo($"{Tag} 慢链 3s 后 time={at3s:F2}s；按 128kbps 估算，3s 内网络侧只下到约 1.5MB≈96s 音频，所以 seek 到 {far:F0}s 已经超出已缓冲区间");

            _src.time = far;
            var j0 = _src.time;
            yield return new WaitForSecondsRealtime(0.5f);
            var j05 = _src.time;
            yield return new WaitForSecondsRealtime(0.5f);
            var j1 = _src.time;

            // The tolerance is wider than in SeekCoroutine: far 225 counts as landed if j05 ≥ 223.
            var landed = j05 >= far - 2f; // 允许 2s 误差（流式跳转就是粗粒度）
            var progressed = j1 > j05;
            Log.LogInfo($"{Tag} 慢链远距 seek 目标={far:F0}s 立即={j0:F2}s +500ms={j05:F2}s +1000ms={j1:F2}s => " +
                        ((landed && progressed) ? "PASS" : "FAIL"));
            // Only a missed landing gets the warning; a seek that lands but does not move shows
            // only as FAIL in the log and status.
            if (!landed)
            {
                Log.LogWarning($"{Tag} 流式下远距 seek 不落位 —— 阶段 3 的「从第 N 秒开始播」不能只靠 AudioSource.time，必须用 Range 头重新请求（CDN 支持 206 才行）或者改整曲下载后 seek。这条要写进 notes.md。");
            }

            _status = $"慢链 seek {(landed && progressed ? "PASS" : "FAIL")}";
            _busy = false;
        }

        // ---------------------------------------------------------------
        // 压力测试：连续换歌 N 次，每次清理旧 clip/请求
        // ---------------------------------------------------------------

        /// <summary>
        /// 模拟连续切歌，检查换歌清理后 clip 数量是否还在涨。
        /// </summary>
        private IEnumerator StressCoroutine(int times)
        {
            _busy = true;
            var before = CountClips();
            Log.LogInfo($"{Tag} 换歌压测开始：{times} 次，每首整曲下载，起始 clips={before}");

            for (int i = 0; i < times; i++)
            {
                // With two URLs, the iterations alternate A, B, A, B.
                var url = _urls[i % _urls.Count];
                // Releases the previous iteration's clip and request, so each pass adds at most
                // one clip.
                yield return StopCore();

                var req = UnityWebRequestMultimedia.GetAudioClip(url, AudioType.MPEG);
                _activeRequest = req;
                var dh = req.downloadHandler as DownloadHandlerAudioClip;
                if (dh != null) dh.streamAudio = true;
                ApplyTimeout(req);

                yield return SendWithProgress(req, $"[压测 {i + 1}]");

                if (req.result != UnityWebRequest.Result.Success)
                {
                    Log.LogError($"{Tag} 压测第 {i + 1} 次请求失败：{req.error}");
                    req.Dispose();
                    _activeRequest = null;
                    _status = $"压测中断于第 {i + 1} 次";
                    _busy = false;
                    yield break;
                }

                // On a null clip, req is not disposed here, but _activeRequest still points to it,
                // so the next StopCore or OnDestroy releases it.
                _clip = DownloadHandlerAudioClip.GetContent(req);
                if (_clip == null)
                {
                    Log.LogError($"{Tag} 压测第 {i + 1} 次 GetContent 返回 null，音频解不出来。");
                    _status = $"压测中断于第 {i + 1} 次";
                    _busy = false;
                    yield break;
                }
                _src.clip = _clip;
                // Volume is not reapplied here, unlike PlayCoroutine, so the source keeps whatever
                // volume it last had.
                _src.Play();

                _status = $"压测 {i + 1}/{times}";
                Log.LogInfo($"{Tag} 压测 {i + 1}/{times} ok clips={CountClips()}");

                // 留一点时间让它出声，再换下一首
                yield return new WaitForSecondsRealtime(0.4f);
            }

            // Unloading before the second count keeps clips that are only awaiting collection out
            // of the comparison.
            yield return Resources.UnloadUnusedAssets();
            var after = CountClips();
            Log.LogInfo($"{Tag} 换歌压测结束：clips {before} → {after}" +
                        (after - before <= 3 ? " （正常）" : " （在涨，清理逻辑要查）"));
            _status = $"压测完成 clips={after}";
            _busy = false;
        }

        private IEnumerator StopAndReport()
        {
            _busy = true;
            yield return StopCore();
            _status = "已停止并清理";
            _busy = false;
        }

        /// <summary>
        /// Releases, in order, the source's clip, the live request and the owned clip, then waits a
        /// frame and unloads unused assets; every new playback runs this first.
        /// </summary>
        private IEnumerator StopCore()
        {
            // Detaching the clip before destroying it means the source never holds a destroyed
            // clip.
            if (_src != null) { _src.Stop(); _src.clip = null; }
            if (_activeRequest != null)
            {
                // Each call is wrapped separately, so a throwing Abort still lets Dispose and the
                // null reset run.
                try { _activeRequest.Abort(); } catch { }
                try { _activeRequest.Dispose(); } catch { }
                _activeRequest = null;
            }
            if (_clip != null)
            {
                UnityEngine.Object.Destroy(_clip);
                _clip = null;
            }
            _paused = false;
            // Object.Destroy takes effect at the end of the frame, so waiting one frame lets the
            // clip be gone before the unload.
            yield return null;
            // Yielding the AsyncOperation holds the caller until the unload has finished.
            yield return Resources.UnloadUnusedAssets();
        }

        // ---------------------------------------------------------------
        // 计数
        // ---------------------------------------------------------------

        private static int CountClips()
        {
            try
            {
                var all = Resources.FindObjectsOfTypeAll<AudioClip>();
                return all == null ? -1 : all.Length;
            }
            catch { return -1; }
        }

        // ---------------------------------------------------------------
        // 界面：IMGUI，游戏里最省事且不依赖 UI 面板
        // ---------------------------------------------------------------

        private void OnGUI()
        {
            // F6 hides the panel without touching playback or coroutines.
            if (!_showGui) return;

            if (!_styleReady)
            {
                // Set before the attempt, so a failed font load is not tried again on every OnGUI
                // call.
                _styleReady = true;
                try
                {
                    // 优先用系统里的中文字体；拿不到就用皮肤默认字体。
                    var f = Font.CreateDynamicFontFromOSFont(
                        new[] { "Microsoft YaHei", "Malgun Gothic", "Tahoma" }, 14);
                    _style = new GUIStyle(GUI.skin.label) { fontSize = 14, richText = false };
                    if (f != null) _style.font = f;
                }
                catch (Exception e)
                {
                    Log.LogWarning($"{Tag} 加载中文字体失败，界面可能显示方块：{e.Message}");
                }
            }

            // Four 20-px rows placed 24 px apart fit inside this 108-px box.
            const float w = 430f, h = 108f;
            var rect = new Rect(12f, 12f, w, h);
            GUI.Box(rect, GUIContent.none);

            GUI.Label(new Rect(rect.x + 10f, rect.y + 6f, w - 20f, 20f), $"FenreRen 阶段1 探针  {_status}", _style);
            GUI.Label(new Rect(rect.x + 10f, rect.y + 30f, w - 20f, 20f), "F7 播放   F8 seek   F9 暂停   F10 压测x20   F11 停止   F5 慢链", _style);
            GUI.Label(new Rect(rect.x + 10f, rect.y + 54f, w - 20f, 20f),
                (_lastMs >= 0 ? $"上次起播 {_lastMs}ms   " : "") + $"clips={CountClips()}   vol={(_src != null ? _src.volume.ToString("F2") : "-")}", _style);
            GUI.Label(new Rect(rect.x + 10f, rect.y + 78f, w - 20f, 20f),
                $"playCount={_playCount}" + (_busy ? "   [忙]" : ""), _style);
        }

        private void OnDestroy()
        {
            try
            {
                // The same release as StopCore, done at once without waiting a frame.
                if (_src != null) { _src.Stop(); _src.clip = null; }
                // These steps are not guarded one by one: if one throws, the rest are skipped and
                // only the warning below runs.
                if (_activeRequest != null) { _activeRequest.Abort(); _activeRequest.Dispose(); _activeRequest = null; }
                if (_clip != null) UnityEngine.Object.Destroy(_clip);
                Log.LogInfo($"{Tag} AudioProbe 已销毁，资源已释放。");
            }
            catch (Exception e) { Log.LogWarning($"{Tag} 销毁清理时异常：{e.Message}"); }
        }
    }
}
