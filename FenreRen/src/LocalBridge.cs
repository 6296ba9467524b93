using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using FenreRen.Core.Netease;
using UnityEngine;

namespace FenreRen
{
    /// <summary>
    /// 本地模式：在 MusicListsGUI 端跑的上游播放器。
    /// 每 0.5 秒轮询一次 /api/progress → 进度 / 歌词 / 播放态。
    /// </summary>
    internal sealed class LocalBridge : MonoBehaviour
    {
        private const string Tag = "[本地]";
        private const int PortFrom = 8765;
        private const int PortTo = 8775;
        private const int PollMs = 500;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy, so it refers to the most recently woken bridge.
        /// </summary>
        internal static LocalBridge Instance { get; private set; }

        internal bool Alive { get { lock (_gate) return _alive; } }
        internal string Title { get { lock (_gate) return _title; } }
        internal string Artist { get { lock (_gate) return _artist; } }
        internal string Source { get { lock (_gate) return _source; } }
        internal string Lrc { get { lock (_gate) return _lrc; } }
        internal bool Playing { get { lock (_gate) return _playing; } }
        /// <summary>
        /// Read without the lock; -1 while no port is known.
        /// </summary>
        internal int Port { get { return _port; } }
        // 歌名|歌手；换歌时变一次。轮询线程在锁里一起算好了存着，这里O(1)读
        internal string SongKey { get { lock (_gate) return _songKey; } }

        // 当前播放位置 ms：上次轮询 + 内插已播时间（下一轮轮询会收口）
        internal double PositionMsNow
        {
            get
            {
                lock (_gate)
                {
                    double pos = _posMs;
                    // Extrapolation runs only while playing and after at least one successful
                    // poll. A paused position stays at the last reported value.
                    if (_playing && _recvTicks > 0)
                    {
                        // Stopwatch ticks are converted to milliseconds. For example, 10000
                        // reported with 300 ms since that poll gives 10300.
                        pos += (Clock.Elapsed.Ticks - _recvTicks) * 1000.0 / TimeSpan.TicksPerSecond;
                    }
                    // Clamped only when the length exceeds one second, so an unknown length of 0
                    // does not pin the position to 0.
                    if (_lenMs > 1000 && pos > _lenMs) pos = _lenMs;
                    return pos;
                }
            }
        }

        internal double LengthMs { get { lock (_gate) return _lenMs; } }

        // 当前时间点那行歌词文本；歌词变了才重建有序行表，之后 O(log n) 二分
        internal string LineTextAt(double ms)
        {
            string raw = Lrc;
            if (string.IsNullOrEmpty(raw)) return "";
            // The reference check is cheap. The string compare is what prevents a re-parse every
            // poll, because Poll builds a new LRC string each time even when the lyrics are
            // unchanged.
            if (!ReferenceEquals(raw, _lineRaw) && !string.Equals(raw, _lineRaw, StringComparison.Ordinal))
            {
                _lineRaw = raw;
                _lineCache = null;
                var doc = Core.LrcDocument.Parse(raw);
                if (doc?.Lines != null && doc.Lines.Count > 0)
                {
                    var sorted = new List<Core.LrcLine>(doc.Lines.Count);
                    for (int i = 0; i < doc.Lines.Count; i++)
                    {
                        var ln = doc.Lines[i];
                        if (string.IsNullOrEmpty(ln.Text)) continue;
                        // Meta lines are dropped only when the config entry exists and is enabled.
                        if (Plugin.LyricFilterMeta != null && Plugin.LyricFilterMeta.Value && LyricOverlay.IsMetaLine(ln.Text)) continue;
                        sorted.Add(ln);
                    }
                    // The binary search below needs lines in time order.
                    sorted.Sort((a, b) => a.Time.CompareTo(b.Time));
                    _lineCache = sorted;
                }
            }
            if (_lineCache == null || _lineCache.Count == 0) return "";
            int lo = 0, hi = _lineCache.Count - 1, best = -1;
            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1;
                // Finds the last line whose time is at or before ms. For example, with lines at 0,
                // 5000 and 9000, an ms of 7000 selects the 5000 line.
                if (_lineCache[mid].Time.TotalMilliseconds <= ms) { best = mid; lo = mid + 1; }
                else hi = mid - 1;
            }
            // Before the first timestamp no line applies.
            if (best < 0) return "";
            return _lineCache[best].Text;
        }

        void Awake()
        {
            Instance = this;
            _stop = false;
            _thread = new Thread(Loop);
            // A background thread does not keep the process alive on exit.
            _thread.IsBackground = true;
            _thread.Name = "FenreRen.LocalBridge";
            _thread.Start();
        }

        void OnDestroy()
        {
            _stop = true;
            Instance = null;
            // Waits at most one poll interval. A thread still blocked in a request can outlive
            // this and exits at its next loop check.
            try { if (_thread != null) _thread.Join(PollMs); } catch { }
        }

        private void Loop()
        {
            while (!_stop)
            {
                // Swallowing exceptions keeps the thread running; a failed poll is simply retried
                // after the sleep.
                try { Poll(); } catch { }
                try { Thread.Sleep(PollMs); } catch { }
            }
        }

        private void Poll()
        {
            // With no known port every poll reruns discovery: up to 11 probes, each bounded by the
            // 2 s HttpClient timeout.
            if (_port < 0 && !Discover()) return;

            string json = Get("/api/progress");
            if (json == null)
            {
                // 端口探出来过，但这一轮连不上了 → 端口可能换了；置为待探
                _port = -1;
                MarkDead();
                return;
            }

            var root = MiniJson.AsObject(MiniJson.Parse(json));
            var prog = MiniJson.Dict(root, "progress"); // 没在播时上游回 {"progress": null}
            if (prog == null)
            {
                MarkDead();
                return;
            }

            string title = MiniJson.Str(prog, "title", "") ?? "";
            if (string.IsNullOrEmpty(title))
            {
                // 上游"没歌"时仍然可能保留着一段过期进度，必须当成没歌
                MarkDead();
                return;
            }

            double pos = MiniJson.Dbl(prog, "positionMs", 0);
            double len = MiniJson.Dbl(prog, "endMs", 0);
            double rem = MiniJson.Dbl(prog, "remainingMs", 0);
            // When the end time is missing it is rebuilt. For example, endMs 0, positionMs 5000
            // and remainingMs 175000 give 180000.
            if (len <= 1000 && rem > 0) len = pos + rem;
            // The lyrics are built before taking the lock, which keeps the lock held only for
            // plain assignments.
            string lrc = BuildLrc(MiniJson.List(prog, "lyricsLines"));

            lock (_gate)
            {
                _alive = true;
                _title = title;
                _artist = MiniJson.Str(prog, "artist", "") ?? "";
                _songKey = string.IsNullOrEmpty(_title) ? "" : (_title + "|" + _artist);
                _source = MiniJson.Str(prog, "source", "") ?? "";
                _posMs = pos;
                _lenMs = len;
                _playing = MiniJson.Bool(prog, "playing", false);
                _ageMs = MiniJson.Dbl(prog, "ageMs", 0);
                _lrc = lrc;
                // Marks when this snapshot arrived; PositionMsNow extrapolates from it.
                _recvTicks = Clock.Elapsed.Ticks;
            }
        }

        private void MarkDead()
        {
            lock (_gate)
            {
                // Title, artist and position keep their last values. Only Alive, the lyrics and
                // SongKey are reset, so LineTextAt returns "" and SongKey reads as a song change.
                _alive = false;
                _lrc = "";
                _songKey = "";
            }
        }

        private bool Discover()
        {
            for (int p = PortFrom; p <= PortTo; p++)
            {
                // Ports are tried in ascending order, and the first one that answers with a
                // success status is used.
                if (Get(p, "/api/health") != null)
                {
                    _port = p;
                    Plugin.Log.LogInfo(Tag + " 找到 MusicListsGUI：127.0.0.1:" + p);
                    return true;
                }
            }
            return false;
        }

        private string Get(string path) { return Get(_port, path); }
        private static string Get(int port, string path)
        {
            // A port of zero or below means unknown, so no request is made.
            if (port <= 0) return null;
            try
            {
                // Blocks on the async call, which is acceptable because it runs on the polling
                // thread. Any network error, timeout or non-success status gives null, which Poll
                // treats as a lost connection.
                using (var resp = Http.GetAsync("http://127.0.0.1:" + port + path).GetAwaiter().GetResult())
                {
                    if (!resp.IsSuccessStatusCode) return null;
                    return resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                }
            }
            catch { return null; }
        }

        // lyricsLines[{timeMs,text}] → [mm:ss.xxx]text\n，库里解析器自己会按时间排
        private static string BuildLrc(List<object> lines)
        {
            if (lines == null || lines.Count == 0) return "";
            var sb = new StringBuilder(lines.Count * 32);
            for (int i = 0; i < lines.Count; i++)
            {
                var o = MiniJson.AsObject(lines[i]);
                if (o == null) continue;
                double ms = MiniJson.Dbl(o, "timeMs", 0);
                string text = MiniJson.Str(o, "text", "") ?? "";
                if (text.Length == 0) continue;
                // Negative times clamp to 0 and fractional milliseconds are truncated.
                int t = (int)Math.Max(0, ms);
                // For example, 83456 ms gives m=1, s=23, x=456, so "[01:23.456]". Minutes above 99
                // print with more digits.
                int m = t / 60000, s = (t / 1000) % 60, x = t % 1000;
                sb.Append('[')
                  .Append(m.ToString("00", CultureInfo.InvariantCulture)).Append(':')
                  .Append(s.ToString("00", CultureInfo.InvariantCulture)).Append('.')
                  .Append(x.ToString("000", CultureInfo.InvariantCulture)).Append(']')
                  .Append(text).Append('\n');
            }
            return sb.ToString();
        }

        private readonly object _gate = new object();
        private bool _alive;
        private string _title = "";
        private string _songKey = "";
        private string _artist = "";
        private string _source = "";
        private double _posMs;
        private double _lenMs;
        private bool _playing;
        private double _ageMs;
        private string _lrc = "";
        private long _recvTicks;
        private int _port = -1;      // -1=待探测；>0=上游端口；连不上时重置
        private Thread _thread;
        private volatile bool _stop;
        private string _lineRaw;
        private List<Core.LrcLine> _lineCache;

        /// <summary>
        /// Shared by every request; the 2 s timeout bounds each discovery probe and each poll.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        /// <summary>
        /// A monotonic clock keeps extrapolation unaffected by changes to the system time.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
    }
}
