using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace FenreRen.Tests
{
    /// <summary>The main plug-in (001) alone in GameHost, against the services stand-in.</summary>
    [Collection(ServicesCollection.Name)]
    public class PluginTests
    {
        const string CfgFile = "com.fenreren.probe.cfg";
        // No helper is started or killed by name: other programs of this machine may carry those names.
        const string Quiet = "[界面]\nKillHelpersOnExit = false\n\n[本地]\nAutoStart = false\n\n";
        readonly ServicesFixture _svc;
        public PluginTests(ServicesFixture svc) { _svc = svc; }

        /// <summary>The game with 001; appData is its own user folder (cookies, favourites, history).</summary>
        static GameHostRun Game(string cfg = Quiet, string appData = null) =>
            new GameHostRun(g => g.Cfg(CfgFile, cfg), new Dictionary<string, string>
            {
                ["XDG_CONFIG_HOME"] = appData ?? Path.Combine(TestEnv.Home, "app-" + Guid.NewGuid().ToString("N")),
            }, "FenreRen=" + GameHostRun.Out("001_FenreRen", "netstandard2.1"));

        /// <summary>Runs a printing command (screen, world, audio) and returns its block.</summary>
        internal static string Ask(GameHostRun g, string cmd)
        {
            int from = g.LineCount;
            g.Send("frames 1");
            g.Send(cmd);
            g.WaitFor("== end ==", 10000, from);
            var lines = g.Output.Split('\n').Skip(from).ToList();
            int s = lines.FindIndex(l => l.StartsWith("== ") && l != "== end =="), e = lines.FindIndex(s, l => l == "== end ==");
            return string.Join("\n", lines.Skip(s).Take(e - s + 1));
        }

        /// <summary>F1 opens the panel; unsigned, it opens the sign-in window, which Esc closes.</summary>
        internal static void Open(GameHostRun g)
        {
            int from = g.LineCount;
            g.Send("press F1");
            g.WaitFor("二维码已生成", 30000, from);
            g.Send("press Escape");
        }

        internal static void Search(GameHostRun g, string words)
        {
            int from = g.LineCount;
            g.Send("press T");
            g.Send("type " + words);
            g.Send("press Enter");
            g.WaitFor("搜索结果", 30000, from);
        }

        [Fact]
        public void Search_and_a_click_on_a_row_play_the_song_with_its_header_and_karaoke_3D_lyrics_F4_hides_them()
        {
            using var g = Game();
            g.WaitFor("Chainloader startup complete");
            Open(g);
            Search(g, "晴天");
            Assert.Contains("\"搜到 1 首 · 第 1/1 页，点一行播放\"", Ask(g, "screen"));
            g.Send("click 晴天回声");
            g.WaitFor("[播放器] 起播 晴天回声");
            Assert.Matches(@"clip=s1 time=[0-9.]+ length=5\.\d+ volume=[0-9.]+ playing=True", Ask(g, "audio"));
            string screen = Ask(g, "screen");
            Assert.Contains("\"林间　·　回声\"", screen);
            Assert.Contains("\"● 播放中\"", screen);
            Assert.Contains("texture ", screen.Split('\n').First(l => l.Contains("682   219")));   // the cover
            // The line 回声落在你身旁 (2.0-3.5 s): its characters light up one after another.
            string Alpha() => Regex.Match(Ask(g, "world"), "Original .*\"回声落在你身旁\" alpha (\\d+)").Groups[1].Value;
            string a1 = "";
            for (var until = DateTime.UtcNow.AddSeconds(10); a1.Length == 0 && DateTime.UtcNow < until; ) a1 = Alpha();
            g.Send("wait 0.5");
            string a2 = Alpha();
            Assert.Equal(7, a1.Length);
            Assert.NotEqual(a1, a2);
            g.Send("press F4");
            Assert.DoesNotContain("FenreRen lyric", Ask(g, "world"));
        }
    }
}
