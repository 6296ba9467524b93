/*
 * Plays one song at a time from a direct URL as a Unity component. Play starts the LoadAndPlay
 * coroutine, which first tears down the previous song through StopCore and upgrades the URL to
 * https. It then either loads a .flac through FlacLoader or downloads mp3 with UnityWebRequest and
 * decodes it into an AudioClip. When the lossless load fails, a static hook is polled for a
 * replacement mp3 URL before the mp3 path runs. The clip, request, FLAC enumerator and running
 * coroutine live in fields shared by the load, stop and destroy paths, so each new load or stop
 * releases what the previous one left behind.
 */
using System;
using System.Collections;
using System.Threading.Tasks;
using BepInEx.Logging;
using FenreRen.Core.Netease;
using UnityEngine;
using UnityEngine.Networking;

namespace FenreRen
{
    /// <summary>
    /// 网易云音乐播放器：挂在插件根 GameObject 上，下载 mp3 →
    /// <see cref="DownloadHandlerAudioClip"/> 解码 → <see cref="AudioSource"/> 播放。
    /// <br/>播放整首音频（2D，不做空间音频）。
    /// <br/><see cref="Play"/> 的 <c>startAt</c>：从指定秒数起播，不从头。
    /// <br/>无损：URL 带 .flac 走 <see cref="FlacLoader"/>；
    ///   失败回退 320k mp3（<see cref="Mp3FallbackAsync"/> 由外部注入取流）。
    /// </summary>
    internal sealed class MusicPlayer : MonoBehaviour
    {
        /// <summary>
        /// Prefix put in front of every log line from this class.
        /// </summary>
        private const string Tag = "[播放器]";

        /// <summary>
        /// Reads the plugin's shared logger on every use rather than caching it.
        /// </summary>
        private static ManualLogSource Log => Plugin.Log;

        /// <summary>当前活动实例（单机一个播放器）；销毁时清空，避免悬空引用。</summary>
        public static MusicPlayer Active { get; private set; }

        /// <summary>URL 是否指向无损 .flac。</summary>
        private static bool IsFlacUrl(string url)
            => !string.IsNullOrEmpty(url) && url.IndexOf(".flac", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Created in Awake; every playback, pause, seek and stop path goes through this one
        /// source.
        /// </summary>
        private AudioSource _src;
        /// <summary>
        /// The clip this component owns; StopCore and OnDestroy destroy it, so no other code should
        /// keep a reference to it.
        /// </summary>
        private AudioClip _clip;
        /// <summary>
        /// Kept in a field so a later Play or Stop can abort and dispose a download that is still
        /// running.
        /// </summary>
        private UnityWebRequest _req;
        private IEnumerator _flacLoad;   // 无损下载；停掉的协程不会走它的 using，由 StopCore 释放
        /// <summary>
        /// Handle of the running LoadAndPlay; every exit path of that coroutine clears it, so a
        /// non-null value means a load is in flight.
        /// </summary>
        private Coroutine _loading;
        /// <summary>
        /// Starts far in the past, so the first StopCore is already more than 30 seconds past it
        /// and unloads unused assets.
        /// </summary>
        private float _lastUnload = -100f;

        public SongInfo Current { get; private set; }
        /// <summary>
        /// Plain text written by each step of loading, playing and stopping; the last writer wins.
        /// </summary>
        public string Status = "未播放";
        public bool Loading { get; private set; }
        /// <summary>
        /// Holds the slider value from 0 to 1, not the gain actually applied to the AudioSource.
        /// </summary>
        public float Volume { get; private set; }

        public bool HasClip => _clip != null;

        public bool IsPlaying => _src != null && _src.isPlaying;

        /// <summary>当前播放秒数；没有 clip 时为 0。</summary>
        public float Time => _clip != null && _src != null ? _src.time : 0f;

        /// <summary>当前 clip 长度（秒）；没有 clip 时为 0。</summary>
        public float Length => _clip != null ? _clip.length : 0f;

        /// <summary>
        /// mp3 回退钩子：无损加载失败时异步返回 320k 直链。
        /// </summary>
        public static Func<SongInfo, Task<string>> Mp3FallbackAsync;

        private void Awake()
        {
            // Registered on creation; OnDestroy clears it only if it still points here.
            Active = this;
            _src = gameObject.AddComponent<AudioSource>();
            // The source stays silent until a clip is attached, and it plays the song once without
            // looping.
            _src.playOnAwake = false;
            _src.loop = false;
            // A spatialBlend of 0 makes the sound fully 2D, so the position of the plugin object
            // has no effect on it.
            _src.spatialBlend = 0f;
            _src.bypassReverbZones = true;
            // The config value is clamped here, so a value edited out of range cannot reach the
            // gain.
            Volume = Mathf.Clamp01(Plugin.Volume.Value);
            // Example: a stored volume of 0.5 gives an output gain of 0.5^1.8 ≈ 0.29, while 1
            // stays 1 and 0 stays 0.
            _src.volume = OutGain(Volume);
        }

        // 滑块值按 1.8 次幂映射为输出增益；=1 时数值不变
        private static float OutGain(float v) => Mathf.Pow(Mathf.Clamp01(v), 1.8f);

        /// <summary>设置音量（0..1），立即作用到当前 AudioSource，并写回配置。</summary>
        public void SetVolume(float v)
        {
            Volume = Mathf.Clamp01(v);
            // Before Awake has created the source, only the stored value changes, but the config
            // is still written.
            if (_src != null)
            {
                _src.volume = OutGain(Volume);
            }

            Plugin.Volume.Value = Volume;
        }

        /// <summary>
        /// 跳转：把播放头移到 <paramref name="seconds"/>（钳到 0..len-1）。
        /// <br/>写完读回与目标相差小于 1.2s 才返回 true。
        /// </summary>
        public bool SeekTo(float seconds)
        {
            if (_clip == null || _src == null)
            {
                return false;
            }

            // For a clip of 1 second or less, len-1 would fall at or below 0, so the clamp range
            // would be empty or reversed.
            if (_clip.length <= 1f)
            {
                return false;   // 短/空 clip：跳转无意义且 Mathf.Clamp 会逆转，直接报 false
            }

            // Example: on a 200 s clip, a seek to 250 goes to 199 and a seek to -5 goes to 0.
            float target = Mathf.Clamp(seconds, 0f, _clip.length - 1f);
            try
            {
                _src.time = target;
                // The position is read back because the source may not land exactly on the
                // requested time.
                bool ok = Mathf.Abs(_src.time - target) < 1.2f;
                if (ok)
                {
                    Log.LogInfo($"{Tag} 跳转到 {target:F1}s");
                }
                return ok;
            }
            catch
            {
                // An exception from setting time is reported the same way as a missed seek.
                return false;
            }
        }

        /// <summary>挂上已解码的 clip 并起播；startAt 超过 0.5s 时从该处开始。</summary>
        private void AttachAndPlay(AudioClip clip, float startAt, bool stream)
        {
            _clip = clip;
            _src.clip = clip;
            _src.volume = OutGain(Volume);
            _src.priority = 0;
            _src.Play();

            // Example: startAt 0.3 plays from the start, while startAt 42 on a 200 s clip starts
            // at 42 s, because playback begins first and the play head is moved afterwards.
            if (startAt > 0.5f && clip.length > 1f)
            {
                float at = Mathf.Clamp(startAt, 0f, clip.length - 1f);
                _src.time = at;
                Log.LogInfo($"{Tag} 从 {at:F1}s 起播");
            }

            // The song name comes from Current, which LoadAndPlay sets before it attaches any
            // clip.
            Log.LogInfo($"{Tag} 起播 " + (Current != null ? Current.Name : "?") + $" len={clip.length:F2}s freq={clip.frequency} ch={clip.channels} stream={stream}");
        }

        /// <summary>播放一个已拿到直链的歌。协程下载 + 解码 + 起播。startAt 秒起播（非法/0 则从头）。</summary>
        public void Play(SongInfo song, string url, float startAt = 0f)
        {
            if (string.IsNullOrEmpty(url))
            {
                Status = "播放地址为空";
                return;
            }

            // Stopping the old coroutine leaves its request and FLAC enumerator in their fields;
            // the StopCore at the start of the new coroutine releases them.
            if (_loading != null)
            {
                StopCoroutine(_loading);
            }

            _loading = StartCoroutine(LoadAndPlay(song, url, startAt));
        }

        /// <summary>
        /// LoadAndPlay —— startAt>0.5 时关闭流式、整曲下载完成后解码并跳到 startAt；
        /// 否则预缓冲 512KB 或 10s 后，仍等下载完成再解码起播。
        /// </summary>
        private IEnumerator LoadAndPlay(SongInfo song, string url, float startAt)
        {
            Loading = true;
            Current = song;
            Status = "加载中：" + (song != null ? song.Name : url);
            // Waits for the full teardown, including any unload of unused assets, before the new
            // download starts.
            yield return StopCore();

            // 直链协议强制 https
            string httpsUrl = NeteaseClient.ForceHttps(url);
            // The comparison ignores case, so the rewrite is logged only when ForceHttps returned
            // a different URL.
            if (!string.Equals(httpsUrl, url, StringComparison.OrdinalIgnoreCase))
            {
                Log.LogInfo($"{Tag} 直链协议 http→https：{ShortenUrl(httpsUrl)}");
                url = httpsUrl;
            }

            bool needFull = startAt > 0.5f;

            if (IsFlacUrl(url))
            {
                Status = "无损准备…";
                FlacLoader.Result fr = null;
                // FlacLoader reports progress into Status, and its result is caught in the local
                // fr once the enumerator has run to the end.
                _flacLoad = FlacLoader.Load(url, msg => Status = msg, r => fr = r);
                yield return _flacLoad;
                // On success the FLAC path ends here and never reaches the mp3 request code.
                if (fr != null && fr.Ok)
                {
                    AttachAndPlay(fr.Clip, startAt, stream: false);
                    Status = "播放中（无损）：" + (song != null ? song.Name : "?");
                    Loading = false;
                    _loading = null;
                    yield break;
                }

                string why = fr != null ? fr.Error : "未知";
                Log.LogWarning($"{Tag} 无损加载失败：{why}");

                // 回退 320k：由注入的钩子异步换 mp3 直链
                string fb = null;
                // With no hook assigned, or no song to pass to it, no fallback is tried and the
                // lossless error is shown.
                if (Mp3FallbackAsync != null && song != null)
                {
                    Status = "无损不可用，回退 320k…";
                    var task = Mp3FallbackAsync(song);
                    if (task != null)
                    {
                        // A coroutine cannot await, so the Task is polled once per frame until it
                        // completes.
                        while (!task.IsCompleted)
                        {
                            yield return null;
                        }
                        // Result rethrows a faulted or cancelled task's failure as an
                        // AggregateException, which is only logged, leaving fb null.
                        try { fb = task.Result; }
                        catch (Exception fbEx) { Log.LogWarning($"{Tag} 回退取流异常：{fbEx.Message}"); }
                    }
                }

                // A fallback that is empty or again points at .flac ends the load, so the mp3 code
                // below only ever gets a non-flac URL.
                if (string.IsNullOrEmpty(fb) || IsFlacUrl(fb))
                {
                    Status = "无损加载失败：" + why;
                    Loading = false;
                    _loading = null;
                    yield break;
                }

                url = fb;
                Log.LogInfo($"{Tag} 已回退 320k：{ShortenUrl(url)}");
            }

            // AudioType.MPEG tells the handler to decode the body as mp3; the FLAC fallback also
            // ends up here.
            UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(url, AudioType.MPEG);   // 网易云 mp3
            _req = req;   // 缓冲中被 Play/Stop 打断时，由 StopCore 中止并释放
            if (req.downloadHandler is DownloadHandlerAudioClip dh)
            {
                dh.streamAudio = !needFull;   // needFull 时关闭流式，只在下载完成后才能 GetContent
            }
            int timeoutSec = Plugin.TimeoutSeconds.Value;
            // A timeout of zero or less becomes 0, which UnityWebRequest treats as no timeout.
            req.timeout = timeoutSec > 0 ? timeoutSec : 0;

            UnityWebRequestAsyncOperation op;
            try
            {
                op = req.SendWebRequest();
            }
            catch (Exception e)
            {
                // A request that could not even be sent is disposed here, because it was never
                // handed to StopCore through a finished load.
                Status = "加载失败：" + e.Message;
                Log.LogError($"{Tag} 发起请求就失败：{e.GetType().Name}: {e.Message} url={ShortenUrl(url)}");
                try
                {
                    req.Dispose();
                }
                catch
                {
                    // 忽略清理错误。
                }
                Loading = false;
                _loading = null;
                yield break;
            }

            // 缓冲进度 + 预缓冲判据
            const float StreamPrebuffer = 10f;   // 预缓冲最长等待秒数
            const int ProgressEvery = 25;        // 每下 25% 记一行
            int lastProgressLog = -10;
            float startedAt = UnityEngine.Time.unscaledTime;

            // 第一轮：显示缓冲进度；非 needFull 时预缓冲够了或超时就提前退出。
            while (!op.isDone)
            {
                float pct = req.downloadProgress;   // 0..1；未知时为负，改显示字节数
                // Example: a progress of 0.437 shows as 44%; a negative progress means the size is
                // unknown, so only kilobytes are shown.
                int pctInt = pct < 0 ? -1 : Mathf.Clamp(Mathf.RoundToInt(pct * 100f), 0, 100);
                Status = pctInt < 0
                    ? "缓冲中 " + (req.downloadedBytes / 1024) + " KB"
                    : "缓冲 " + pctInt + "% " + (req.downloadedBytes / 1024) + " KB";
                // Because lastProgressLog starts at -10, the first line is logged at 15% or later,
                // then about every 25%, such as at 15, 40, 65 and 90.
                if (pctInt >= 0 && pctInt - lastProgressLog >= ProgressEvery)
                {
                    lastProgressLog = pctInt;
                    Log.LogInfo($"{Tag} 缓冲 {pctInt}% {req.downloadedBytes / 1024}KB");
                }

                if (!needFull)
                {
                    // 524288 bytes is 512 × 1024, the 512 KB prebuffer threshold.
                    bool ready = req.downloadedBytes >= 524288;                   // 已下 512KB
                    // UnityEngine.Time is written in full because the Time property of this class
                    // would otherwise be picked up.
                    bool timedOut = UnityEngine.Time.unscaledTime - startedAt > StreamPrebuffer;
                    if (ready || timedOut)
                    {
                        if (ready)
                        {
                            Log.LogInfo($"{Tag} 预缓冲 {req.downloadedBytes / 1024}KB 就绪，等下载完成后起播");
                        }
                        break;
                    }
                }

                yield return null;
            }

            // 第二轮：第一轮提前退出时，整曲下完之前不 GetContent，否则解出来是残片/空
            bool needsSecondPhase = !op.isDone;
            // When the first loop ran to the end, the result can be checked at once.
            if (!needsSecondPhase && req.result != UnityWebRequest.Result.Success)
            {
                Status = "加载失败：" + req.error + " (code=" + req.responseCode + ")";
                Log.LogError($"{Tag} 加载失败 code={req.responseCode} err={req.error} url={ShortenUrl(url)}");
                req.Dispose();
                Loading = false;
                _loading = null;
                yield break;
            }

            AudioClip clip = null;
            if (needsSecondPhase)
            {
                while (!op.isDone)
                {
                    yield return null;
                }
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Status = "加载失败：" + req.error + " (code=" + req.responseCode + ")";
                    Log.LogError($"{Tag} 加载失败 code={req.responseCode} err={req.error}");
                    req.Dispose();
                    Loading = false;
                    _loading = null;
                    yield break;
                }
            }

            // No earlier step assigns clip, so the decode below always runs once the download has
            // finished.
            if (clip == null)
            {
                clip = DownloadHandlerAudioClip.GetContent(req);
            }

            if (clip == null)
            {
                Status = "解码失败（GetContent 返回 null）";
                Log.LogError($"{Tag} GetContent 为 null —— audioType 或编码不匹配");
                req.Dispose();
                Loading = false;
                _loading = null;
                yield break;
            }

            _clip = clip;
            // The finished request stays in _req, so the next StopCore or OnDestroy disposes it
            // along with the clip.
            _req = req;   // 本次请求的释放交给 StopCore。
            _src.clip = clip;
            _src.volume = OutGain(Volume);
            _src.priority = 0;
            _src.Play();

            // Only the full-download mode seeks here; streamed loads always start from the
            // beginning.
            if (needFull && clip.length > 1f)
            {
                float at = Mathf.Clamp(startAt, 0f, clip.length - 1f);
                _src.time = at;
                Log.LogInfo($"{Tag} 从 {at:F1}s 起播（整曲下载模式）");
            }

            Status = "播放中：" + (song != null ? song.Name : "?");
            Log.LogInfo($"{Tag} 起播 " + (song != null ? song.Name : "?") + $" len={clip.length:F2}s freq={clip.frequency} ch={clip.channels} stream={!needFull}");
            Loading = false;
            _loading = null;
        }

        /// <summary>暂停/继续。</summary>
        public void TogglePause()
        {
            // Without a clip there is nothing to pause, so only the status changes.
            if (_clip == null || _src == null)
            {
                Status = "还没有正在播放的歌";
                return;
            }

            if (_src.isPlaying)
            {
                _src.Pause();
                Status = "已暂停";
            }
            else
            {
                _src.UnPause();
                Status = "播放中";
            }
        }

        /// <summary>停播并清理资源。</summary>
        public void Stop()
        {
            // Cancels any pending load first, so it cannot attach a clip after the stop.
            if (_loading != null)
            {
                StopCoroutine(_loading);
                _loading = null;
            }

            // Runs as a coroutine because StopCore waits a frame and may wait for an asset unload.
            StartCoroutine(StopAndReport());
        }

        /// <summary>停播协程：清理资源后更新状态。</summary>
        private IEnumerator StopAndReport()
        {
            // Loading stays true while teardown runs, so the stop shows as busy until StopCore
            // finishes.
            Loading = true;
            yield return StopCore();
            Status = "已停止";
            Loading = false;
        }

        private IEnumerator StopCore()
        {
            if (_src != null)
            {
                // The source is stopped and emptied before the clip is destroyed, so it never
                // plays a destroyed clip.
                _src.Stop();
                _src.clip = null;
            }

            if (_req != null)
            {
                try
                {
                    // Dispose is still tried even if Abort throws.
                    _req.Abort();
                }
                catch
                {
                    // 请求可能已完成；Dispose 会做最终清理。
                }

                try
                {
                    _req.Dispose();
                }
                catch
                {
                    // 忽略清理错误。
                }

                _req = null;
            }

            (_flacLoad as IDisposable)?.Dispose();
            // Clearing the field lets a second StopCore skip the enumerator it has already
            // disposed.
            _flacLoad = null;

            if (_clip != null)
            {
                Destroy(_clip);
                _clip = null;
            }

            // 至多每 30 秒卸载一次未使用的资源。
            yield return null;
            // Example: stops at 10 s and 25 s after startup both unload, because the first is
            // measured against -100 and the second is 15 s after it is not; a stop at 20 s after
            // the last unload skips it, while one at 31 s after does unload.
            if (UnityEngine.Time.unscaledTime - _lastUnload > 30f)
            {
                _lastUnload = UnityEngine.Time.unscaledTime;
                // Yielding the AsyncOperation holds the coroutine, and a LoadAndPlay waiting on
                // it, until the unload finishes.
                yield return Resources.UnloadUnusedAssets();
            }
        }

        private static string ShortenUrl(string u)
        {
            if (string.IsNullOrEmpty(u))
            {
                return "(空)";
            }

            int q = u.IndexOf('?');
            return q > 0 ? u.Substring(0, q) + "?…" : u;
        }

        private void OnDestroy()
        {
            // Clearing only when Active still points here keeps a newer instance's registration in
            // place.
            if (Active == this)
            {
                Active = null;
            }

            try
            {
                if (_src != null)
                {
                    _src.Stop();
                    _src.clip = null;
                }

                if (_req != null)
                {
                    // Abort comes before Dispose so that a download still running is cancelled
                    // before its resources are released.
                    _req.Abort();
                    _req.Dispose();
                    _req = null;
                }

                if (_clip != null)
                {
                    Destroy(_clip);
                }

                Log.LogInfo($"{Tag} 已销毁，资源已释放。");
            }
            catch (Exception e)
            {
                // Any failure during teardown is logged as a warning and does not escape
                // OnDestroy.
                Log.LogWarning($"{Tag} 销毁时异常：{e.Message}");
            }
        }
    }
}
