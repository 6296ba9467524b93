/*
 * Reads the Windows system media transport controls (SMTC) and reports what media sessions are
 * playing, either as a readable report or as one JSON object per tick written to stdout and
 * optionally to a file. Main parses the flags, then either runs a one-shot mode (lyric lookup
 * tests, diagnostics, memory peek or scan, watch), hands off to the resident loop in
 * Compat.RunAsync, or polls the session manager itself. In the polling path each tick builds a
 * snapshot per session, picks the current track, asks LyricProvider for its lyrics and serializes
 * everything by hand with Esc. WriteAtomic lets a reader of the output file see whole documents.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Windows.Media.Control;

namespace FenreRen.NowPlaying {

    // 直接读 Windows「系统媒体传输控制」(SMTC)。任何在线音乐 App，只要把曲目交给
    // Windows 媒体控件，这里读得到——歌名/歌手/封面/播放状态/进度 一次到位。

    internal static class Program {
        /// <summary>
        /// Matches by case-insensitive substring of the session's app id, so any id that contains
        /// one of these fragments anywhere counts as a music app; null or empty ids never do.
        /// </summary>
        internal static bool IsMusicApp(string app) {
            if (string.IsNullOrEmpty(app)) return false;
            string a = app.ToLowerInvariant();
            return a.Contains("cloudmusic") || a.Contains("netease")
                || a.Contains("qqmusic") || a.Contains("kugou") || a.Contains("kgmusic");
        }

        /// <summary>
        /// Maps an app id to a short platform key using the same substrings as IsMusicApp, checked
        /// in this order, so an id that contains several fragments gets the first matching key;
        /// anything unmatched, including empty, becomes "other".
        /// </summary>
        internal static string PlatformOf(string app) {
            if (string.IsNullOrEmpty(app)) return "other";
            string a = app.ToLowerInvariant();
            if (a.Contains("cloudmusic") || a.Contains("netease")) return "netease";
            if (a.Contains("qqmusic")) return "qq";
            if (a.Contains("kugou") || a.Contains("kgmusic")) return "kugou";
            return "other";
        }

        /// <summary>
        /// A case-insensitive match counts, and so does the "--file=x" form that ValueOf reads, so
        /// "--file=x" satisfies Has(args, "--file").
        /// </summary>
        private static bool Has(string[] args, string flag) {
            // Only whole-token or "flag=" matches count, so a longer flag that merely starts with
            // the same letters, like "--filed", does not satisfy Has(args, "--file").
            foreach (string a in args)
                if (string.Equals(a, flag, StringComparison.OrdinalIgnoreCase) || a.StartsWith(flag + "=", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Returns the value of the first occurrence only, in either "--flag value" or
        /// "--flag=value" form.
        /// </summary>
        private static string ValueOf(string[] args, string flag) {
            for (int i = 0; i < args.Length; i++) {
                if (string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase)) {
                    // The next token is taken as-is even if it is another flag, so "--file --once"
                    // yields "--once"; a flag given last yields null.
                    return (i + 1 < args.Length) ? args[i + 1] : null;
                }
                string pre = flag + "=";
                if (args[i].StartsWith(pre, StringComparison.OrdinalIgnoreCase)) return args[i].Substring(pre.Length);
            }
            return null;
        }

        /// <summary>
        /// Writes the full text to a sibling ".tmp" file first and then swaps it in, so a reader
        /// polling the path does not see a half-written document. Every failure, including a
        /// missing drive or denied access, is swallowed and the write is simply skipped.
        /// </summary>
        internal static void WriteAtomic(string path, string text) {
            try {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                string tmp = path + ".tmp";
                // UTF8Encoding(false) emits no byte-order mark, so a JSON reader sees "{" as the
                // first byte.
                var bytes = new UTF8Encoding(false).GetBytes(text);
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None)) {
                    fs.Write(bytes, 0, bytes.Length);
                    // Flush(true) pushes the bytes through to disk before the temp file replaces
                    // the target.
                    fs.Flush(true);
                }
                // File.Replace needs an existing destination, so the first write of a new path
                // always goes through the copy below.
                if (File.Exists(path)) {
                    try { File.Replace(tmp, path, null); return; } catch { /* reader may hold a handle; fallback copy */ }
                }
                File.Copy(tmp, path, true);
                try { File.Delete(tmp); } catch { /* keep fallback copy even if temp cleanup fails */ }
            } catch { /* adapter remains operational even when status output fails */ }
        }

        /// <summary>
        /// Escapes a string for inclusion between JSON quotes. Quotes, backslashes, newlines and
        /// tabs get backslash escapes, carriage returns are dropped and any other control character
        /// below 0x20 becomes a space, so "a\r\nb" comes out as a\nb with a literal backslash-n.
        /// Non-ASCII text passes through unchanged, which JSON allows; null becomes an empty
        /// string.
        /// </summary>
        internal static string Esc(string s) {
            if (s == null) return "";
            var sb = new StringBuilder(s.Length + 8);
            for (int si = 0; si < s.Length; si++) { char c = s[si];
                switch (c) {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': break;
                    case '\t': sb.Append("\\t"); break;
                    default: if (c < 0x20) sb.Append(' '); else sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Used by the probe wait: true only when some music-app session reports Playing and
        /// already has a non-empty title, so a player that has started but not yet published
        /// metadata still counts as not playing.
        /// </summary>
        private static async Task<bool> AnyPlaying(GlobalSystemMediaTransportControlsSessionManager mgr) {
            try {
                foreach (var s in mgr.GetSessions()) {
                    if (!IsMusicApp(s.SourceAppUserModelId ?? "")) continue;
                    var info = s.GetPlaybackInfo();
                    if (info == null || info.PlaybackStatus != GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing)
                        continue;
                    var props = await s.TryGetMediaPropertiesAsync();
                    if (props != null && !string.IsNullOrEmpty(props.Title)) return true;
                }
            } catch { /* SMTC query failure means no source yet */ }
            return false;
        }

        /// <summary>
        /// Exit codes used below: 0 for normal completion, 1 for a missing lyric-test spec, 2 when
        /// the session manager cannot be obtained, 3 for a lyric-test miss; the diagnostic
        /// hand-offs return whatever their callee returns.
        /// </summary>
        private static async Task<int> Main(string[] args) {
            bool probe  = Has(args, "--probe");
            // Probe implies a single pass and the readable report.
            bool once   = Has(args, "--once") || probe;
            bool pretty = Has(args, "--pretty") || probe;   // probe prints human diagnostics
            bool all    = Has(args, "--all");
            bool cover  = Has(args, "--cover");
            bool quiet  = Has(args, "--quiet");
            string file = ValueOf(args, "--file");
            int interval = 400;
            string iv = ValueOf(args, "--interval");
            // int.TryParse sets the value to 0 when parsing fails, so "--interval abc" ends up as
            // 100 after the clamp below, not the 400 default.
            if (!string.IsNullOrEmpty(iv)) int.TryParse(iv, out interval);
            // The tick interval is kept within 100..5000 ms, e.g. 50 becomes 100 and 9000 becomes
            // 5000.
            if (interval < 100) interval = 100;
            if (interval > 5000) interval = 5000;
            if (!string.IsNullOrEmpty(file)) {
                // A path that cannot be resolved disables file output instead of ending the
                // program.
                try { file = Path.GetFullPath(file); } catch { file = null; }
            }

            try { Console.OutputEncoding = Encoding.UTF8; } catch { }

            // The spec is the first argument not starting with "--", split on '|' into title,
            // artist, duration in ms and an optional fourth field naming the platform key.
            if (Has(args, "--lyric-debug")) {
                LyricProvider.Debug = true;
                string spec = null;
                foreach (string a in args) { if (!a.StartsWith("--")) { spec = a; break; } }
                if (string.IsNullOrEmpty(spec)) {
                    Console.WriteLine("用法: --lyric-debug \"歌名|歌手|时长ms\"");
                    return 1;
                }
                var pp = spec.Split('|');
                string pplat = pp.Length > 3 ? pp[3] : "netease";
                string pTitle = pp[0], pArtist = pp.Length > 1 ? pp[1] : "";
                long pDur = pp.Length > 2 ? long.Parse(pp[2]) : 0;
                LyricProvider.Entry pe = LyricProvider.Get(pplat, pTitle, pArtist, pDur);
                // Polls for up to 50 × 200 ms, about 10 seconds, because the entry returned by
                // LyricProvider.Get is waited on here until its Lyric text is filled in.
                for (int t = 0; t < 50; t++) {
                    if (!string.IsNullOrEmpty(pe.Lyric)) break;
                    await Task.Delay(200);
                }
                Console.WriteLine(!string.IsNullOrEmpty(pe.Lyric)
                    ? "HIT " + pe.Lyric.Length + " 字 / " + pe.Source
                    : "MISS");
                return 0;
            }
            if (Has(args, "--lyric-test")) {
                string spec = null;
                foreach (string a in args) { if (!a.StartsWith("--")) { spec = a; break; } }
                if (string.IsNullOrEmpty(spec)) {
                    Console.WriteLine("用法: FenreRen.NowPlaying.exe --lyric-test \"歌名|歌手|时长ms\"");
                    return 1;
                }
                var p = spec.Split('|');
                string title = p.Length > 0 ? p[0] : "", artist = p.Length > 1 ? p[1] : "";
                long dur = p.Length > 2 ? long.Parse(p[2]) : 0;
                // Unlike the debug mode above, this test always queries one fixed platform key and
                // ignores any fourth field.
                LyricProvider.Entry e = LyricProvider.Get("netease", title, artist, dur);
                for (int t = 0; t < 50; t++) {
                    if (!string.IsNullOrEmpty(e.Lyric)) break;
                    await Task.Delay(200);
                }
                if (string.IsNullOrEmpty(e.Lyric)) {
                    Console.WriteLine("MISS  " + title + " - " + artist);
                    return 3;
                }
                Console.WriteLine("HIT   " + title + " - " + artist);
                Console.WriteLine("来源  " + e.Source);
                Console.WriteLine("原文  " + e.Lyric.Length + " 字符, 翻译 " + e.Trans.Length + " 字符");
                var lines = e.Lyric.Replace("\r", "").Split('\n');
                // Only the first six lines of the lyric are echoed as a sample.
                for (int i = 0; i < lines.Length && i < 6; i++) Console.WriteLine("      " + lines[i]);
                return 0;
            }

            // Diagnostic modes
            if (Has(args, "--diag")) {
                Compat.Diagnose();               // compatibility diagnostics
                return 0;
            }

            // ---- process-memory diagnostic ----
            //   NowPlaying.exe --peek KuGou
            if (Has(args, "--peek")) {
                // Every non-flag token counts as a positional argument, including a value that
                // follows some other flag, so the order is process name, address, length.
                var pargs = new List<string>();
                for (int i = 0; i < args.Length; i++)
                    if (!string.Equals(args[i], "--peek", StringComparison.OrdinalIgnoreCase)
                        && !args[i].StartsWith("--")) pargs.Add(args[i]);
                string pproc = (pargs.Count > 0) ? pargs[0] : "KuGou";
                long paddr = 0;
                if (pargs.Count > 1) {
                    string v = pargs[1];
                    // An address with a 0x or 0X prefix is read as hex, otherwise as decimal; a
                    // value that fails to parse leaves the address at 0.
                    if (v.StartsWith("0x") || v.StartsWith("0X"))
                        long.TryParse(v.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out paddr);
                    else long.TryParse(v, out paddr);
                }
                // The length defaults to 20 when no third positional argument is given.
                int plen = (pargs.Count > 2) ? int.Parse(pargs[2]) : 20;
                return MemScan.Peek(pproc, paddr, plen);
            }
            if (Has(args, "--scan-mem")) {
                var sargs = new List<string>();
                for (int i = 0; i < args.Length; i++)
                    if (!string.Equals(args[i], "--scan-mem", StringComparison.OrdinalIgnoreCase)
                        && !args[i].StartsWith("--")) sargs.Add(args[i]);
                // The optional second positional argument is a process id; when it is absent or
                // unparsable the id stays 0.
                string sproc = (sargs.Count > 0) ? sargs[0] : "KuGou";
                long spid = 0;
                if (sargs.Count > 1) long.TryParse(sargs[1], out spid);
                return MemScan.Run(sproc, spid);
            }

            // ---- watch mode ----
            //   NowPlaying.exe --watch [seconds]
            if (Has(args, "--watch")) {
                int wsec = 60;
                string wstr = ValueOf(args, "--watch");
                // A non-numeric value such as "--watch abc", or a following flag picked up by
                // ValueOf, falls back to 60 seconds; a bare "--watch" also gets 60.
                if (!string.IsNullOrEmpty(wstr) && !int.TryParse(wstr, out wsec)) wsec = 60;
                return await Compat.WatchAsync(wsec);
            }

            // By this point every one-shot mode has already returned, so in practice this is true
            // only for --once, --probe, --json or --file.
            bool jsonMode = once || Has(args, "--json") || Has(args, "--lyric-test") || Has(args, "--diag")
                            || Has(args, "--file") || Has(args, "--watch")
                            || Has(args, "--scan-mem") || Has(args, "--peek");
            // With no output flag at all the program runs in resident mode, and --follow forces it
            // even when --once or --file is present; for example "--pretty" alone goes to
            // Compat.RunAsync rather than printing the report.
            if (Has(args, "--follow") || !jsonMode) {
                // resident mode
                string outFile = ValueOf(args, "--out") ?? file;
                int residentInterval = interval;
                string residentIv = ValueOf(args, "--interval");
                // This repeats the parsing and clamping above and produces the same value.
                if (!string.IsNullOrEmpty(residentIv)) int.TryParse(residentIv, out residentInterval);
                if (residentInterval < 100) residentInterval = 100;
                if (residentInterval > 5000) residentInterval = 5000;
                return await Compat.RunAsync(outFile, residentInterval, Has(args, "--verbose"), Has(args, "--strict"));
            }

            GlobalSystemMediaTransportControlsSessionManager mgr = null;
            string mgrErr = null;
            // Tries up to six times, waiting 400 ms after each failed attempt, so a failing
            // manager request costs about 2.4 seconds before exit code 2; the last exception
            // message is kept for the readable report.
            for (int i = 0; i < 6 && mgr == null; i++) {
                try { mgr = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync(); }
                catch (Exception e) { mgrErr = e.Message; }
                if (mgr == null) await Task.Delay(400);
            }
            if (mgr == null) {
                if (pretty) Console.WriteLine("× 读不到系统媒体控制（需要 Windows 10 1809 或更高）。" +
                                              (mgrErr != null ? " 原因：" + mgrErr : ""));
                else { Console.WriteLine("{\"ok\":false,\"error\":\"no-manager\"}"); Console.Out.Flush(); }
                return 2;
            }

            // The probe waits up to 12 seconds, checking every 500 ms, for a music session to be
            // playing with a title, and then falls through to print one report either way.
            if (probe) {
                Console.WriteLine("正在等播放器出声（最多 12 秒）…… 现在去点一首歌，或先让网易云放起来。");
                Console.WriteLine();
                DateTime endAt = DateTime.UtcNow.AddSeconds(12);
                while (DateTime.UtcNow < endAt) {
                    if (await AnyPlaying(mgr)) break;
                    await Task.Delay(500);
                }
            }

            // Each tick builds the text once and sends it to the file, if set, and then to stdout
            // unless --quiet; with --once or --probe the loop runs exactly one pass.
            while (true) {
                string outText = pretty
                    ? await Pretty(mgr, all)
                    : await Json(mgr, all, cover);
                if (!string.IsNullOrEmpty(file)) WriteAtomic(file, outText);
                if (!quiet) { Console.WriteLine(outText); Console.Out.Flush(); }
                if (once) break;
                await Task.Delay(interval);
            }
            return 0;
        }

        /// <summary>
        /// Builds the readable session report. The music and playing flags are computed for every
        /// session before the --all filter, so the closing verdict reflects hidden sessions too.
        /// </summary>
        private static async Task<string> Pretty(GlobalSystemMediaTransportControlsSessionManager mgr, bool all) {
            var sb = new StringBuilder();
            IReadOnlyList<GlobalSystemMediaTransportControlsSession> sessions = mgr.GetSessions();
            sb.AppendLine("系统里有 " + sessions.Count + " 个媒体会话：");
            bool anyMusic = false, anyPlaying = false;

            foreach (GlobalSystemMediaTransportControlsSession s in sessions) {
                string app = s.SourceAppUserModelId ?? "";
                bool isMusic = IsMusicApp(app);
                if (isMusic) anyMusic = true;

                GlobalSystemMediaTransportControlsSessionPlaybackInfo info = s.GetPlaybackInfo();
                GlobalSystemMediaTransportControlsSessionTimelineProperties tl = s.GetTimelineProperties();
                string status = StatusOf(info);
                if (isMusic && status == "正在播放") anyPlaying = true;

                if (!all && !isMusic) continue;
                sb.AppendLine();
                sb.AppendLine((isMusic ? "★ " : "  ") + PickAppId(app) + "  [" + status + "]");

                // A metadata failure for one session is written into the report as a line instead
                // of aborting the whole report.
                try {
                    var props = await s.TryGetMediaPropertiesAsync();
                    if (props != null) {
                        sb.AppendLine("    歌曲：" + Nvl(props.Title));
                        sb.AppendLine("    歌手：" + Nvl(props.Artist));
                        if (!string.IsNullOrEmpty(props.AlbumTitle)) sb.AppendLine("    专辑：" + props.AlbumTitle);
                    }
                } catch (Exception e) { sb.AppendLine("    （读不到歌曲信息：" + e.Message + "）"); }

                // Progress is shown only when the session reports a positive end time, which
                // leaves out sources without a timeline.
                if (tl != null && tl.EndTime.TotalMilliseconds > 0) {
                    sb.AppendLine("    进度：" + Clock(tl.Position) + " / " + Clock(tl.EndTime));
                }
            }

            sb.AppendLine();
            if (anyPlaying) sb.AppendLine("==> 结论：能读到播放器，方案可行。");
            else if (anyMusic) sb.AppendLine("==> 结论：能看到网易云/QQ音乐，但现在没在放歌（或暂停中）。");
            else sb.AppendLine("==> 结论：没发现网易云/QQ音乐。可能没装、没开，或版本太旧不上报系统媒体控制。");

            // TrimEnd removes the trailing newline so the caller's WriteLine does not add a blank
            // line.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Shortens an app id to the text after its last '\\', '/' or '!', so "Foo.App!Main" shows
        /// as "Main". If the separator is the last character the whole id is returned.
        /// </summary>
        private static string PickAppId(string app) {
            if (string.IsNullOrEmpty(app)) return "?";
            int bang = app.LastIndexOfAny(new char[] { '\\', '/', '!' });
            if (bang >= 0 && bang < app.Length - 1) return app.Substring(bang + 1);
            return app;
        }

        private static string Nvl(string s) { return string.IsNullOrEmpty(s) ? "（空）" : s; }

        /// <summary>
        /// Every status other than playing, paused and stopped, such as opened or changing, shares
        /// the closed label, as does any status read from a session that has become closed.
        /// </summary>
        private static string StatusOf(GlobalSystemMediaTransportControlsSessionPlaybackInfo info) {
            if (info == null) return "未知";
            switch (info.PlaybackStatus) {
                case GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing: return "正在播放";
                case GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused: return "暂停";
                case GlobalSystemMediaTransportControlsSessionPlaybackStatus.Stopped: return "已停止";
                default: return "已关闭";
            }
        }

        /// <summary>
        /// Hours are printed whole and minutes stay within 0..59 from the format, so 3725 s prints
        /// "1:02:05" and 245 s prints "04:05".
        /// </summary>
        private static string Clock(TimeSpan t) {
            if (t.TotalHours >= 1) return ((int)t.TotalHours) + ":" + t.ToString("mm\\:ss");
            return t.ToString("mm\\:ss");
        }

        /// <summary>
        /// Per-session values for one tick. The defaults keep every string non-null, so the
        /// serializer needs no null checks, and a session whose status is not playing, paused or
        /// stopped keeps "closed".
        /// </summary>
        private sealed class Snap {
            public long Pos, Dur;
            public bool Music, Playing;
            public string App = "", Platform = "other", Title = "", Artist = "", Album = "";
            public string Status = "closed", CoverB64 = "";
        }

        /// <summary>
        /// Builds one JSON document per tick: a snapshot per session (music sessions only unless
        /// --all), a chosen current entry and the full list. The current entry is the last music
        /// session in enumeration order that is playing and has a title, otherwise the first listed
        /// session, which may be paused or non-music.
        /// </summary>
        private static async Task<string> Json(GlobalSystemMediaTransportControlsSessionManager mgr,
                                               bool all, bool cover) {
            var list = new List<Snap>();
            Snap now = null;

            foreach (GlobalSystemMediaTransportControlsSession s in mgr.GetSessions()) {
                string app = s.SourceAppUserModelId ?? "";
                bool music = IsMusicApp(app);
                if (!all && !music) continue;

                var snap = new Snap { App = app, Music = music, Platform = PlatformOf(app) };

                GlobalSystemMediaTransportControlsSessionPlaybackInfo info = s.GetPlaybackInfo();
                GlobalSystemMediaTransportControlsSessionTimelineProperties tl = s.GetTimelineProperties();
                if (info != null) {
                    switch (info.PlaybackStatus) {
                        case GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing:
                            snap.Status = "playing"; snap.Playing = true; break;
                        case GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused: snap.Status = "paused"; break;
                        case GlobalSystemMediaTransportControlsSessionPlaybackStatus.Stopped: snap.Status = "stopped"; break;
                    }
                }

                try {
                    var props = await s.TryGetMediaPropertiesAsync();
                    if (props != null) {
                        snap.Title = props.Title ?? "";
                        snap.Artist = props.Artist ?? "";
                        snap.Album = props.AlbumTitle ?? "";
                        // Cover art is read only when --cover is set, since the base64 text can
                        // run to megabytes per tick.
                        if (cover && props.Thumbnail != null) snap.CoverB64 = await ReadCover(props.Thumbnail);
                    }
                } catch { /* SMTC metadata can be unavailable */ }

                // The timeline values are cast from fractional milliseconds to whole milliseconds,
                // dropping the fraction.
                if (tl != null) { snap.Pos = (long)tl.Position.TotalMilliseconds; snap.Dur = (long)tl.EndTime.TotalMilliseconds; }

                list.Add(snap);
                if (music && snap.Playing && snap.Title.Length > 0) now = snap;
            }

            if (now == null && list.Count > 0) now = list[0];

            // Lyrics are requested only for the current entry, once per tick, using its platform
            // key and duration.
            LyricProvider.Entry lyr = now != null
                ? LyricProvider.Get(now.Platform, now.Title, now.Artist, now.Dur)
                : null;

            var parts = new List<string>(list.Count);
            int nowIndex = -1;
            for (int i = 0; i < list.Count; i++) {
                Snap x = list[i];
                bool isNow = ReferenceEquals(x, now);
                if (isNow) nowIndex = i;
                // The capacity is only a sizing hint: 384 characters for the fixed fields, plus
                // room for the lyric text on the current entry.
                int cap = 384;
                if (isNow && lyr != null && lyr.Lyric.Length > 0)
                    cap += lyr.Lyric.Length + lyr.Trans.Length;
                var cp = new StringBuilder(cap);
                cp.Append("{\"app\":\"").Append(Esc(x.App)).Append('"');
                // Platform and status come from fixed sets of plain words, so they are written
                // without Esc, while app, title, artist and album go through it.
                cp.Append(",\"platform\":\"").Append(x.Platform).Append('"');
                cp.Append(",\"music\":").Append(x.Music ? "true" : "false");
                cp.Append(",\"title\":\"").Append(Esc(x.Title)).Append('"');
                cp.Append(",\"artist\":\"").Append(Esc(x.Artist)).Append('"');
                cp.Append(",\"album\":\"").Append(Esc(x.Album)).Append('"');
                cp.Append(",\"status\":\"").Append(x.Status).Append('"');
                cp.Append(",\"pos\":").Append(x.Pos);
                cp.Append(",\"dur\":").Append(x.Dur);
                // Lyric fields appear only on the current entry and only when text was found; the
                // translation is added only when it is non-empty.
                if (isNow && lyr != null && lyr.Lyric.Length > 0) {
                    cp.Append(",\"lyric\":\"").Append(Esc(lyr.Lyric)).Append('"');
                    if (lyr.Trans.Length > 0) cp.Append(",\"tlyric\":\"").Append(Esc(lyr.Trans)).Append('"');
                    cp.Append(",\"lyricSource\":\"").Append(Esc(lyr.Source)).Append('"');
                }
                // Base64 text has no characters needing JSON escaping.
                if (x.CoverB64.Length > 0) cp.Append(",\"cover\":\"").Append(x.CoverB64).Append('"');
                cp.Append('}');
                parts.Add(cp.ToString());
            }

            var sb = new StringBuilder(800);
            sb.Append("{\"ok\":true,\"pid\":").Append(Process.GetCurrentProcess().Id);
            sb.Append(",\"ts\":").Append(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            sb.Append(",\"now\":");
            // The "now" value repeats the same object text that also appears in "all"; with no
            // sessions the document is "now":null, "count":0 and an empty "all" array.
            sb.Append(nowIndex >= 0 ? parts[nowIndex] : "null");
            sb.Append(",\"count\":").Append(parts.Count);
            sb.Append(",\"all\":[");
            sb.Append(string.Join(",", parts.ToArray()));
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// Returns the thumbnail as base64, or an empty string when the stream is missing, empty,
        /// larger than 4 MiB or fails to read, so the cover field is simply left out.
        /// </summary>
        private static async Task<string> ReadCover(Windows.Storage.Streams.IRandomAccessStreamReference thumb) {
            try {
                using (var stream = await thumb.OpenReadAsync()) {
                    if (stream == null || stream.Size == 0 || stream.Size > 4 * 1024 * 1024) return "";
                    // The 4 MiB limit above keeps this int cast in range.
                    var ms = new MemoryStream((int)stream.Size);
                    using (Stream inStream = stream.AsStreamForRead()) await inStream.CopyToAsync(ms);
                    return Convert.ToBase64String(ms.ToArray());
                }
            } catch { return ""; }
        }
    }
}
