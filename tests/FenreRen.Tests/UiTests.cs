/*
 * Drives the UI plug-in, loaded over the main plug-in inside a GameHostRun process. Tests send it
 * press and click commands and read back its text screen dumps, its log lines and its config
 * files. Each test starts its own game with a fresh XDG_CONFIG_HOME folder and a probe config that
 * turns off helper killing and local auto-start; the UI config text can be passed in. The helpers
 * chain Game → PluginTests.Open or SignIn → ListPage → Play, and each waits on a log line or
 * screen text before the next step. Log waits get a `from` line count taken before the action, so
 * lines from earlier steps can't satisfy them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

namespace FenreRen.Tests
{
    /// <summary>The UI plug-in over the main plug-in in GameHost, against the services stand-in.</summary>
    [Collection(ServicesCollection.Name)]
    public class UiTests
    {
        readonly ServicesFixture _svc;
        public UiTests(ServicesFixture svc) { _svc = svc; }

        static GameHostRun Game(string uiCfg = "")
        {
            // A new GUID folder per game keeps runs from sharing config under XDG_CONFIG_HOME.
            string app = Path.Combine(TestEnv.Home, "app-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(app);
            // The two FenreRen entries point at the main plug-in's build folder and at the UI
            // plug-in's dll. The empty uiCfg default writes an empty UI config file.
            var g = new GameHostRun(g => g.Cfg("com.fenreren.probe.cfg", "[界面]\nKillHelpersOnExit = false\n\n[本地]\nAutoStart = false\n")
                    .Cfg("peak.music.ui.cfg", uiCfg), new Dictionary<string, string> { ["XDG_CONFIG_HOME"] = app },
                "FenreRen=" + GameHostRun.Out("FenreRen", "netstandard2.1"), "FenreRen=" + Path.Combine(GameHostRun.Out("FenreRen.UI", "netstandard2.1"), "FenreRen.UI.dll"));
            // Returns only after the plug-in loader finishes, so the first command isn't sent
            // before the plug-ins exist.
            g.WaitFor("Chainloader startup complete");
            return g;
        }

        /// <summary>Screens until one shows text (or time is up) and returns the last.</summary>
        static string Until(GameHostRun g, string text)
        {
            string s = "";
            // Polls the screen with no delay for up to 15 seconds. On a timeout it still returns
            // the last screen, so callers Assert.Contains on the result and a failure shows what
            // was on screen.
            for (var until = DateTime.UtcNow.AddSeconds(15); !s.Contains(text) && DateTime.UtcNow < until; ) s = PluginTests.Ask(g, "screen");
            return s;
        }

        static string Cfg(GameHostRun g, string file) => File.ReadAllText(Path.Combine(g.Game, "BepInEx", "config", file));

        /// <summary>F1 opens the home page and, unsigned, the sign-in window (seen is called then); the tester's phone scans its code.</summary>
        void SignIn(GameHostRun g, Action seen = null)
        {
            // The count is taken before F1 so that a codekey line from an earlier sign-in can't be
            // matched.
            int from = g.LineCount;
            g.Send("press F1");
            string key = Regex.Match(g.WaitFor("codekey=", 30000, from), @"codekey=(\w+)").Groups[1].Value;
            // seen runs while the sign-in window is still unsigned, before the scan, so callers
            // can check the unsigned text there.
            seen?.Invoke();
            using var http = new HttpClient();
            // The scan must come before the confirm, and each reply must contain "code":200.
            foreach (var step in new[] { "scan", "confirm" })
                Assert.Contains("\"code\":200", http.PostAsync(_svc.Host.BaseUrl + "/stub/netease/phone/" + step + "?key=" + key, null).Result.Content.ReadAsStringAsync().Result);
            g.WaitFor("网易云登录成功", 30000, from);
            // Escape closes the sign-in window so later clicks reach the home page.
            g.Send("press Escape");
        }

        /// <summary>Home page → the Netease card → the list page, searching words.</summary>
        static void ListPage(GameHostRun g, string words = null)
        {
            g.Send("click 网易云音乐");
            // The search box's placeholder shows that the list page is up.
            Assert.Contains("\"搜歌名 / 歌手\"", Until(g, "\"搜歌名 / 歌手\""));
            if (words != null) PluginTests.Search(g, words);
        }

        static void Play(GameHostRun g, string song)
        {
            // Play always searches 林间, so the song named must be among that search's results.
            ListPage(g, "林间");
            int from = g.LineCount;
            g.Send("click " + song);
            g.WaitFor("[播放器] 起播 " + song, 30000, from);
        }

        [Fact]
        public void Home_page_shows_each_sign_in_and_its_tiles_switch_local_mode_and_the_island()
        {
            using var g = Game();
            // `from` is taken before SignIn, so the later panel log waits search everything since
            // the test began.
            int from = g.LineCount;
            SignIn(g, () =>
            {
                string unsigned = Until(g, "\"账号与登录\"");
                Assert.Contains("\"未登录（会员曲会 -110）\"", unsigned);
                Assert.Contains("\"未登录（付费曲取不到）\"", unsigned);
            });
            string home = Until(g, "\"已登录\"");
            // After the Netease sign-in the QQ line must still read unsigned.
            Assert.Contains("\"未登录（付费曲取不到）\"", home);
            g.Send("click 本地模式");
            Assert.Contains("\"已开启 · 跟随本机播放\"", Until(g, "\"已开\""));
            g.Send("click 灵动岛");
            g.WaitFor("[面板] 灵动岛 关", 10000, from);
            Assert.Contains("Island = false", Cfg(g, "com.fenreren.probe.cfg"));
        }

        [Fact]
        public void List_page_searches_keeps_a_favourite_and_plays_a_row_through_001()
        {
            using var g = Game();
            PluginTests.Open(g);
            ListPage(g, "林间");
            string list = PluginTests.Ask(g, "screen");
            Assert.Contains("\"晴天回声\"", list);
            Assert.Contains("\"第 1 / 1 页　·　共 3 首\"", list);
            // The leading space is part of the tag's text on screen.
            Assert.Contains("\" 无版权\"", list);   // FenreRen's static FeeTag on 旧城
            g.Send("click ♡");
            // Waits until the favourites count "1" shows, then expects two hearts on that screen.
            Assert.Equal(2, Regex.Matches(Until(g, "\"1\""), "\"♥\"").Count);   // the row's and the sidebar's
            int from = g.LineCount;
            g.Send("click 晴天回声");
            g.WaitFor("[播放器] 起播 晴天回声", 30000, from);
            Assert.Contains("\"‹ 返回列表\"", Until(g, "\"‹ 返回列表\""));   // a new song turns to the now-playing page
        }

        [Fact]
        public void After_a_sign_in_liked_songs_fill_the_favourites_and_the_sidebar_opens_an_account_playlist()
        {
            using var g = Game();
            int from = g.LineCount;
            SignIn(g);
            // The liked songs must sync, with 3 songs, before the list page is opened.
            g.WaitFor("[UI] 账号收藏已同步：3 首", 30000, from);
            ListPage(g);
            // The sidebar's playlist section, with two account playlists, appears after clicking
            // 就绪.
            g.Send("click 就绪");
            string side = Until(g, "\"我的歌单 (2)\"");
            Assert.Contains("\"我喜欢的音乐\"", side);
            g.Send("click 夜里听");
            g.WaitFor("[UI] 歌单已载入：夜里听 · 4 首", 30000, from);
            Assert.Contains("\"星河\"", Until(g, "\"星河\""));
            // This checks the sidebar screen captured before the playlist was opened, not the one
            // after it loaded.
            Assert.Contains("\"3\"", side);   // the favourites' count
        }

        [Fact]
        public void Now_playing_page_shows_the_lyric_lines_and_its_prev_play_pause_next_drive_the_player()
        {
            using var g = Game();
            PluginTests.Open(g);
            Play(g, "晴天回声");
            string np = Until(g, "\"风吹过旧窗台\"");
            Assert.Contains("\"林间\"", np);
            Assert.Contains("\"回声落在你身旁\"", np);
            // These clicks are screen coordinates, so they depend on the now-playing page's
            // layout.
            g.Send("click 960 601");   // play/pause, in the middle under the progress bar
            Assert.Contains("playing=False", PluginTests.Ask(g, "audio"));
            int from = g.LineCount;
            g.Send("click 1054 601");   // next: 旧城, which has no copyright
            g.WaitFor("[面板] 手动下一首（2/3）：旧城", 30000, from);
            g.WaitFor("拿不到播放地址", 30000, from);
            g.Send("click 866 601");   // prev, from the first song round to the last
            g.WaitFor("[播放器] 起播 雪落无声", 30000, from);
        }

        [Fact]
        public void Repeat_one_button_sets_001s_repeat_one()
        {
            using var g = Game();
            PluginTests.Open(g);
            ListPage(g);
            int from = g.LineCount;
            g.Send("click ↻ 单曲");
            g.WaitFor("[面板] 单曲循环 开", 10000, from);
            Assert.Contains("RepeatOne = true", Cfg(g, "com.fenreren.probe.cfg"));
        }

        [Fact]
        public void Theme_pill_goes_through_all_six_themes_and_001s_cover_keeps_its_texture()
        {
            using var g = Game();
            PluginTests.Open(g);
            ListPage(g);
            // Six clicks on ▸ cycle through all six themes, and each name must show on the pill
            // before the next click.
            foreach (var name in new[] { "翡翠夜", "霓虹紫", "琥珀金", "赤霞橙", "钛银灰", "冰川蓝" })
            {
                g.Send("click ▸");
                Assert.Contains("\"" + name + " ▸\"", Until(g, "\"" + name + " ▸\""));
            }
            // The saved theme value is checked after the full cycle of six clicks.
            Assert.Contains("Theme = 1", Cfg(g, "peak.music.ui.cfg"));
            // The empty cover is drawn with FenreRen's styles, whose textures FenreRen's CycleTheme destroys.
            Assert.Contains("[", PluginTests.Ask(g, "screen").Split('\n').First(l => l.StartsWith("box") && l.Contains("776   223")));
        }

        [Fact]
        public void Style_page_applies_a_style_a_colour_and_an_effect_and_closes()
        {
            using var g = Game();
            PluginTests.Open(g);
            ListPage(g);
            int from = g.LineCount;
            g.Send("click 样式 暖白");
            Until(g, "\"歌词样式\"");
            // Only output after `from` is searched, so opening the style page must not log a
            // colour change.
            Assert.DoesNotContain("歌词配色", string.Join("\n", g.Output.Split('\n').Skip(from)));   // not the opening click
            g.Send("click 薄荷·点亮");
            g.WaitFor("歌词样式 → 薄荷·点亮", 10000, from);
            g.Send("click 琥珀");
            g.WaitFor("歌词配色 → 琥珀·暖阳", 10000, from);
            g.Send("click 花火");
            g.WaitFor("歌词特效 → 2 花火", 10000, from);
            g.Send("click 完成 ✓");
            // Once 完成 ✓ is clicked, the list page's placeholder must return and the style page's
            // title must be gone.
            Assert.DoesNotContain("\"歌词样式\"", Until(g, "\"搜歌名 / 歌手\""));
            string cfg = Cfg(g, "com.fenreren.probe.cfg");
            Assert.Contains("StyleName = 薄荷·点亮", cfg);
            // Picking a colour by hand sets ColorFromStyle to false.
            Assert.Contains("ColorFromStyle = false", cfg);
            Assert.Contains("Fx = 2", cfg);
        }

        [Fact]
        public void Island_shows_the_title_the_lyric_and_the_frame_rate()
        {
            using var g = Game();
            PluginTests.Open(g);
            Play(g, "晴天回声");
            g.Send("press F1");
            string s = Until(g, "\"回声落在你身旁\"");
            Assert.Contains("\"晴天回声　·　林间\"", s);
            // The frame rate must be a non-zero number with no leading zero.
            Assert.Matches("\"帧率 [1-9][0-9]*\"", s);
        }

        [Fact]
        public void Lyric_depth_patch_draws_001s_lyric_materials_over_everything()
        {
            using var g = Game();
            PluginTests.Open(g);
            Play(g, "晴天回声");
            g.WaitFor("[UI] 歌词材质已切到 Overlay shader（TextMeshPro/Distance Field → TextMeshPro/Distance Field Overlay）");
            // Lines shown and hidden again leave no material behind.
            int Materials() => int.Parse(Regex.Match(PluginTests.Ask(g, "world"), "materials (\\d+)").Groups[1].Value);
            // F4 toggles the lyric lines; the first press hides them, and the material count is
            // taken while they are hidden.
            g.Send("press F4");
            int hidden = Materials();
            g.Send("press F4");
            // Busy-waits up to 15 seconds for the lyric to reappear in the world dump. It doesn't
            // fail on a timeout; the final material count is the check.
            for (var until = DateTime.UtcNow.AddSeconds(15); !PluginTests.Ask(g, "world").Contains("FenreRen lyric") && DateTime.UtcNow < until; ) { }
            g.Send("press F4");
            Assert.Equal(hidden, Materials());
        }

        [Fact]
        public void NewPanel_false_leaves_the_classic_panel()
        {
            // The [UI] section turns the new panel off, so the classic drag handle shows instead
            // of the home page.
            using var g = Game("[UI]\nNewPanel = false\n");
            PluginTests.Open(g);
            string s = Until(g, "按住这里拖动");
            Assert.Contains("按住这里拖动", s);
            Assert.DoesNotContain("账号与登录", s);
        }
    }
}
