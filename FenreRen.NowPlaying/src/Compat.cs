/*
 * Reads the Windows global media transport control sessions in three modes. Diagnose lists every
 * session once. WatchAsync polls for a fixed time and prints only changes. RunAsync loops until
 * Ctrl+C and writes one JSON snapshot per interval to a file or the console. All three get the
 * manager from Manager and turn each session into a Now with Read; Watch and Run then pick one
 * session with Pick. RunAsync carries the last song, position and tick between rounds so it can
 * flag seeks, which Json writes out along with any lyric.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Media.Control;

namespace FenreRen.NowPlaying {

    // 兼容模式：诊断本机媒体控制、盯着看变化、常驻写进度文件（MusicProgressReader --json-out 同款格式）。

    internal static class Compat {

        /// <summary>What one media session says at one moment.</summary>
        private sealed class Now {
            /// <summary>
            /// These defaults let a session with no playback info or media properties still print
            /// and serialise without nulls; Pos and Dur stay 0 when there is no timeline.
            /// </summary>
            public string App = "", Platform = "other", Title = "", Artist = "", Status = "Closed";
            public bool Music, Playing;
            public long Pos, Dur;
        }

        /// <summary>
        /// Manager returns null when every try fails. If why is then empty, RequestAsync returned
        /// null each time without throwing. The delay also follows the third try, so a total
        /// failure waits 1.2 s.
        /// </summary>
        private static async Task<GlobalSystemMediaTransportControlsSessionManager> Manager(StringBuilder why) {
            // Three tries 400 ms apart; the last error goes into why.
            for (int i = 0; i < 3; i++) {
                try { var m = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync(); if (m != null) return m; }
                catch (Exception e) { why.Clear().Append(e.Message); }
                await Task.Delay(400);
            }
            return null;
        }

        private static async Task<Now> Read(GlobalSystemMediaTransportControlsSession s) {
            var n = new Now { App = s.SourceAppUserModelId ?? "" };
            n.Music = Program.IsMusicApp(n.App);
            n.Platform = Program.PlatformOf(n.App);
            var info = s.GetPlaybackInfo();
            // When info is null, Status keeps "Closed" and Playing stays false.
            if (info != null) n.Status = info.PlaybackStatus.ToString();
            n.Playing = info != null && info.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
            var props = await s.TryGetMediaPropertiesAsync();
            if (props != null) { n.Title = props.Title ?? ""; n.Artist = props.Artist ?? ""; }
            var tl = s.GetTimelineProperties();
            if (tl != null) {
                // The session's position is as of LastUpdatedTime; while playing it runs on since.
                double pos = tl.Position.TotalMilliseconds;
                // Example: Position 60000 ms, last updated 2.5 s ago, playing, gives 62500.
                // Math.Max stops a LastUpdatedTime ahead of the clock from pulling the position
                // back.
                if (n.Playing) pos += Math.Max(0, (DateTimeOffset.UtcNow - tl.LastUpdatedTime).TotalMilliseconds);
                n.Dur = (long)tl.EndTime.TotalMilliseconds;
                // The run-on can pass the end, so the position is clamped to Dur: Dur 180000 and
                // pos 181200 give 180000. An EndTime of 0 means no clamp.
                n.Pos = (long)(n.Dur > 0 ? Math.Min(pos, n.Dur) : pos);
            }
            return n;
        }

        /// <summary>
        /// The now-playing session: a playing music app with a title (the last one wins); else,
        /// unless strict, the first music app, else the first playing session. Null for none.
        /// </summary>
        private static async Task<Now> Pick(GlobalSystemMediaTransportControlsSessionManager mgr, bool strict) {
            Now playing = null, music = null, other = null;
            foreach (var s in mgr.GetSessions()) {
                Now n;
                try { n = await Read(s); } catch { continue; /* the session went away meanwhile */ }
                // A playing music app with an empty title falls through to the music bucket. A
                // playing non-music app only ever lands in other.
                if (n.Music && n.Playing && n.Title.Length > 0) playing = n;
                else if (n.Music) music = music ?? n;
                else if (n.Playing) other = other ?? n;
            }
            // In strict mode a paused music app yields null, so Json writes a null song.
            return strict ? playing : playing ?? music ?? other;
        }

        internal static void Diagnose() {
            Console.WriteLine("系统：" + RuntimeInformation.OSDescription + " / .NET " + Environment.Version);
            var why = new StringBuilder();
            // Diagnose blocks on the tasks with GetAwaiter().GetResult(), whereas the other modes
            // await them.
            var mgr = Manager(why).GetAwaiter().GetResult();
            if (mgr == null) {
                Console.WriteLine("× 系统媒体控制不可用" + (why.Length > 0 ? "：" + why : ""));
                return;
            }
            var sessions = mgr.GetSessions();
            Console.WriteLine("√ 系统媒体控制可用，" + sessions.Count + " 个会话");
            int music = 0;
            foreach (var s in sessions) {
                // The try is per session, so one unreadable session prints a "?" line with its id
                // and error while the rest still list.
                try {
                    Now n = Read(s).GetAwaiter().GetResult();
                    if (n.Music) music++;
                    // Times print as whole seconds by integer division: 62500 / 1000 = 62.
                    Console.WriteLine((n.Music ? "  ★ 音乐 " + n.Platform : "  · 其他") + "  " + n.App + "  [" + n.Status + "]  "
                        + n.Title + (n.Artist.Length > 0 ? " - " + n.Artist : "") + "  " + n.Pos / 1000 + "/" + n.Dur / 1000 + "s");
                } catch (Exception e) { Console.WriteLine("  ? " + s.SourceAppUserModelId + "  读不到：" + e.Message); }
            }
            Console.WriteLine(music > 0 ? "==> 能读到音乐 App。" : "==> 没有音乐 App 的会话（网易云/QQ音乐/酷狗）。");
        }

        /// <summary>
        /// Returns 2 when there is no manager and 0 once the time is up. The printed line leaves
        /// out the position, so progress alone never prints a line; only a song, status or app
        /// change does.
        /// </summary>
        internal static async Task<int> WatchAsync(int seconds) {
            var why = new StringBuilder();
            var mgr = await Manager(why);
            if (mgr == null) { Console.WriteLine("× 系统媒体控制不可用：" + why); return 2; }
            Console.WriteLine("盯 " + seconds + " 秒，歌或状态一变就打一行……");
            string last = null;
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end) {
                Now n;
                // A failed read counts as nothing playing, so the "nothing playing" line prints
                // once, unless it was already the last line.
                try { n = await Pick(mgr, false); } catch (Exception e) { n = null; Console.WriteLine("读取失败：" + e.Message); }
                string line = n == null ? "（没有在放的）"
                    : "[" + n.Status + "] " + n.Title + (n.Artist.Length > 0 ? " - " + n.Artist : "") + "  (" + n.Platform + ", " + n.App + ")";
                if (line != last) { Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + "  " + line); last = line; }
                await Task.Delay(500);
            }
            return 0;
        }

        /// <summary>
        /// Returns 2 without a manager and 0 after Ctrl+C.
        /// </summary>
        internal static async Task<int> RunAsync(string outFile, int intervalMs, bool verbose, bool strict) {
            var why = new StringBuilder();
            var mgr = await Manager(why);
            if (mgr == null) { Console.WriteLine("× 系统媒体控制不可用：" + why); return 2; }
            if (verbose) Console.WriteLine("常驻：每 " + intervalMs + "ms 写 " + (outFile ?? "控制台") + (strict ? "（只认在放的音乐 App）" : ""));
            var stop = new CancellationTokenSource();
            // Setting e.Cancel keeps the process alive, so the loop ends normally; the token also
            // cuts the current delay short.
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Cancel(); };
            string lastSong = null;
            long lastPos = 0, lastAt = 0;
            while (!stop.IsCancellationRequested) {
                Now n = null;
                try { n = await Pick(mgr, strict); } catch (Exception e) { if (verbose) Console.WriteLine("读取失败：" + e.Message); }
                // The song key is app|title|artist. It is null when nothing is picked, so going
                // from nothing to a song, or back, counts as a change.
                string song = n == null ? null : n.App + "|" + n.Title + "|" + n.Artist;
                // TickCount64 is monotonic milliseconds, so wall-clock changes do not feed into
                // the seek test.
                long at = Environment.TickCount64;
                // A jump of more than 2 s against where the last reading should have got to is a seek.
                bool seek = n != null && song == lastSong
                    && Math.Abs(n.Pos - (lastPos + (n.Playing ? at - lastAt : 0))) > 2000;
                if (verbose && song != lastSong) Console.WriteLine("现在：" + (n == null ? "无" : n.Title + " - " + n.Artist + " [" + n.Status + "]"));
                // These update even when n is null, so lastPos resets to 0.
                lastSong = song; lastPos = n?.Pos ?? 0; lastAt = at;
                string json = Json(n, seek);
                if (outFile != null) Program.WriteAtomic(outFile, json);
                else Console.WriteLine(json);
                // The cancellation is swallowed so the while condition ends the loop.
                try { await Task.Delay(intervalMs, stop.Token); } catch (OperationCanceledException) { }
            }
            return 0;
        }

        /// <summary>MusicProgressReader's --json-out object plus platform and the lyric.</summary>
        private static string Json(Now n, bool seek) {
            // Every base key is always written. A null n gives null strings, status "Unknown" and
            // zero times. Lyric keys appear only for a non-empty title with a non-empty lyric from
            // LyricProvider.Get; tlyric appears only with a translation.
            var sb = new StringBuilder(512);
            sb.Append("{\"title\":").Append(Q(n?.Title));
            sb.Append(",\"artist\":").Append(Q(n?.Artist));
            sb.Append(",\"status\":").Append(Q(n?.Status ?? "Unknown"));
            sb.Append(",\"positionMs\":").Append(n?.Pos ?? 0);
            sb.Append(",\"endMs\":").Append(n?.Dur ?? 0);
            sb.Append(",\"playerApp\":").Append(Q(n?.App));
            sb.Append(",\"seek\":").Append(seek ? "true" : "false");
            sb.Append(",\"platform\":").Append(Q(n?.Platform));
            if (n != null && n.Title.Length > 0) {
                var lyr = LyricProvider.Get(n.Platform, n.Title, n.Artist, n.Dur);
                if (lyr.Lyric.Length > 0) {
                    sb.Append(",\"lyric\":").Append(Q(lyr.Lyric));
                    if (lyr.Trans.Length > 0) sb.Append(",\"tlyric\":").Append(Q(lyr.Trans));
                    sb.Append(",\"lyricSource\":").Append(Q(lyr.Source));
                }
            }
            return sb.Append('}').ToString();
        }

        /// <summary>
        /// A null string becomes the JSON null literal; anything else is quoted after Program.Esc.
        /// </summary>
        private static string Q(string s) => s == null ? "null" : "\"" + Program.Esc(s) + "\"";
    }
}
