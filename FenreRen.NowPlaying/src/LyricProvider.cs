using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using FenreRen.Core;
using FenreRen.Core.Netease;
using FenreRen.Core.Sources;

namespace FenreRen.NowPlaying {

    // 给正在放的歌配歌词：按 平台/歌名/歌手/时长 到对应平台搜，挑最像的一首取 LRC。
    // Get 从不阻塞：立即返回该歌的缓存条目，歌词在后台填进去。

    internal static class LyricProvider {
        internal static bool Debug;

        internal sealed class Entry {
            // Lyric is set last, so a caller that sees it also sees Trans and Source.
            public volatile string Lyric = "", Trans = "", Source = "";
        }

        private static readonly ConcurrentDictionary<string, Entry> Cache = new ConcurrentDictionary<string, Entry>();
        private static readonly Lazy<MusicSources> Sources = new Lazy<MusicSources>(() => {
            // With Debug the clients' own log lines show too.
            if (Debug) { PluginHooks.LogInfo = Log; PluginHooks.LogWarn = Log; }
            return new MusicSources();
        });

        internal static Entry Get(string platform, string title, string artist, long durMs) {
            title = (title ?? "").Trim(); artist = (artist ?? "").Trim();
            bool made = false;
            // One entry per song; the lookup runs once, for the call that made it.
            Entry e = Cache.GetOrAdd(platform + "|" + title + "|" + artist, _ => { made = true; return new Entry(); });
            if (made && title.Length > 0) Task.Run(() => Fill(e, platform, title, artist, durMs));
            return e;
        }

        private static async Task Fill(Entry e, string platform, string title, string artist, long durMs) {
            try {
                Platform p = platform == "qq" ? Platform.QQ : Platform.Netease;
                string kw = (title + " " + artist).Trim();
                Log("搜索 " + p + "「" + kw + "」 时长 " + durMs + "ms");
                List<SongInfo> list = await Sources.Value.SearchAsync(p, kw, 12, 0);
                Log("结果 " + (list?.Count ?? 0) + " 首");
                if (Debug && list != null)
                    foreach (SongInfo s in list) Log("  候选 " + s.Key + " " + s + " " + s.DurationMs + "ms");
                SongInfo best = PickBest(list, title, artist, durMs);
                if (best == null) { Log("没有够格的匹配"); return; }
                Log("选中 " + best.Key + " " + best);
                LyricResult lr = await Sources.Value.GetLyricAsync(best);
                Log("歌词 " + (lr?.Lrc ?? "").Length + " 字符，翻译 " + (lr?.Translated ?? "").Length + " 字符");
                if (lr == null || string.IsNullOrEmpty(lr.Lrc)) return;
                e.Trans = lr.Translated ?? "";
                e.Source = best.Key + " " + best;
                e.Lyric = lr.Lrc;
            } catch (Exception ex) { Log("失败：" + ex.GetType().Name + ": " + ex.Message); }
        }

        /// <summary>
        /// The panel's rule for matching a song across sources: the title must equal (100) or
        /// contain / be contained in (60) the wanted one; the first wanted artist adds 40; with
        /// both lengths over 5 s, within 3 s adds 30, within 8 s 10, else -25; live, accompaniment,
        /// remix and cover versions lose 20. Below 60 nothing is picked; ties keep the earlier.
        /// </summary>
        private static SongInfo PickBest(List<SongInfo> list, string title, string artist, double lenMs) {
            if (list == null || title.Length == 0) return null;
            int cut = artist.IndexOfAny(new[] { '/', '&', ',' });
            string first = cut > 0 ? artist.Substring(0, cut).Trim() : artist;
            SongInfo best = null;
            double top = -1;
            foreach (SongInfo s in list) {
                string name = (s?.Name ?? "").Trim();
                if (name.Length == 0) continue;
                double sc;
                if (name.Equals(title, StringComparison.OrdinalIgnoreCase)) sc = 100;
                else if (Has(name, title) || Has(title, name)) sc = 60;
                else continue;
                if (first.Length > 0 && Has(s.Artists ?? "", first)) sc += 40;
                if (lenMs > 5000 && s.DurationMs > 5000) {
                    double gap = Math.Abs(s.DurationMs - lenMs);
                    sc += gap <= 3000 ? 30 : gap <= 8000 ? 10 : -25;
                }
                string low = name.ToLowerInvariant();
                foreach (string tag in new[] { "live", "伴奏", "remix", "cover", "翻唱" })
                    if (low.Contains(tag)) { sc -= 20; break; }
                if (sc > top) { top = sc; best = s; }
            }
            return top >= 60 ? best : null;
        }

        private static bool Has(string s, string part) => s.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

        private static void Log(string m) {
            if (Debug) Console.WriteLine("[歌词] " + m);
        }
    }
}
