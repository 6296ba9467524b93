/*
 * Sends the current lyrics and playback position as small JSON POSTs to a local endpoint without
 * making the game thread wait. PushLyrics is called per song or lyric change and always sends.
 * Tick is called every frame and sends progress once a second, or at once when play/pause flips.
 * Post queues a blocking HttpClient call on the thread pool; the shared _busy flag keeps at most
 * one progress post in flight, and a failure is logged once until a post succeeds.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using FenreRen.Core.Netease;
using UnityEngine;

namespace FenreRen
{
    /// <summary>
    /// 把歌词与播放进度推给 Folia 的本机 Stage API（[歌词] SendToFolia 打开时）。
    /// <br/>POST {地址}/lyrics：换歌/歌词就绪时一次；POST {地址}/progress：每秒一次，暂停/继续时立刻一次。
    /// <br/>地址默认本机，环境变量 FENREREN_STAGE_API 可改。请求在线程池上发，上一条没回来就不发下一条，永不卡帧。
    /// </summary>
    internal static class FoliaStageBridge
    {
        private const string Tag = "[Stage]";
        private const float ProgressEvery = 1f;

        /// <summary>
        /// Read once when the class loads; the trailing slash is dropped so BaseUrl + "/lyrics"
        /// never has a double slash.
        /// </summary>
        internal static readonly string BaseUrl =
            (Environment.GetEnvironmentVariable("FENREREN_STAGE_API") ?? "http://127.0.0.1:23330/stage").TrimEnd('/');

        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        private static int _busy;            // 1 = 有请求在路上
        private static float _nextAt;
        /// <summary>
        /// Starts as paused with _nextAt 0, so the first Tick during playback differs and is sent
        /// at once.
        /// </summary>
        private static bool _lastPaused = true;
        private static string _key = "";
        private static bool _warned;

        private static bool On => Plugin.SendToFolia != null && Plugin.SendToFolia.Value;

        public static void PushLyrics(SongInfo song, string lrc, string translated, float posSec, float lenSec, bool paused)
        {
            if (!On) return;
            _key = song != null ? song.Key : "";
            var sb = new StringBuilder("{");
            Field(sb, "key", _key).Append(',');
            Field(sb, "title", song != null ? song.Name : "").Append(',');
            Field(sb, "artist", song != null ? song.Artists : "").Append(',');
            Field(sb, "lrc", lrc).Append(',');
            Field(sb, "translation", translated).Append(',');
            Times(sb, posSec, lenSec, paused).Append('}');
            Post("/lyrics", sb.ToString(), force: true);
        }

        public static void Tick(MusicPlayer player)
        {
            if (!On || player == null || !player.HasClip) return;
            bool paused = !player.IsPlaying;
            float now = Time.unscaledTime;
            // Unscaled time keeps the interval at one real second whatever the time scale.
            if (paused == _lastPaused && now < _nextAt) return;
            var sb = new StringBuilder("{");
            Field(sb, "key", player.Current != null ? player.Current.Key : _key).Append(',');
            Times(sb, player.Time, player.Length, paused).Append('}');
            // Interval and pause state move on only once a post is queued, so a tick skipped
            // because a post was in flight retries next frame.
            if (Post("/progress", sb.ToString(), force: paused != _lastPaused))
            {
                _lastPaused = paused;
                _nextAt = now + ProgressEvery;
            }
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal point; "0.###" turns 12.34567 into 12.346 and
        /// 5 into 5.
        /// </summary>
        private static StringBuilder Times(StringBuilder sb, float pos, float len, bool paused)
            => sb.Append("\"position\":").Append(pos.ToString("0.###", CultureInfo.InvariantCulture))
                 .Append(",\"duration\":").Append(len.ToString("0.###", CultureInfo.InvariantCulture))
                 .Append(",\"paused\":").Append(paused ? "true" : "false");

        private static StringBuilder Field(StringBuilder sb, string name, string value)
            => sb.Append('"').Append(name).Append("\":").Append(MiniJson.Quote(value));

        // 进度包一次只飞一条（在途就跳过这一拍）；歌词包和暂停切换（force）不跳过。
        private static bool Post(string path, string json, bool force)
        {
            // _busy becomes 1 only if it was 0; forced posts neither test nor set it, so only
            // non-forced ones clear it afterwards. True means queued, not delivered.
            if (!force && Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return false;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    using (var body = new StringContent(json, Encoding.UTF8, "application/json"))
                    using (var resp = Http.PostAsync(BaseUrl + path, body).GetAwaiter().GetResult())
                    {
                        if (!resp.IsSuccessStatusCode) Warn("HTTP " + (int)resp.StatusCode);
                        else _warned = false;
                    }
                }
                catch (Exception e) { Warn(e.GetBaseException().Message); }
                finally { if (!force) Interlocked.Exchange(ref _busy, 0); }
            });
            return true;
        }

        // 连不上只记一次，免得 Folia 没开时每秒刷日志
        private static void Warn(string why)
        {
            if (_warned) return;
            _warned = true;
            Plugin.Log?.LogWarning($"{Tag} 推送到 {BaseUrl} 失败：{why}");
        }
    }
}
