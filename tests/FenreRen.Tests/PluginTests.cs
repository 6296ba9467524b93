/*
 * Runs the FenreRen plug-in inside GameHostRun against the services fixture and drives it with
 * text commands: key presses, clicks by label or by coordinates, typing, waits, and the printing
 * commands screen, world and audio. Game builds each run from a config file and a user folder
 * passed as XDG_CONFIG_HOME. The shared steps (Ask, Open, Search and the waits in the tests)
 * record the output line count first and only look at lines after it, so an older copy of the same
 * message cannot satisfy a wait. Tester posts to the fixture's endpoints to play the phone side of
 * sign-in or to change account state.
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
    /// <summary>The main plug-in alone in GameHost, against the services stand-in.</summary>
    [Collection(ServicesCollection.Name)]
    public class PluginTests
    {
        /// <summary>
        /// Name of the plug-in's config file, which the game keeps under BepInEx/config.
        /// </summary>
        const string CfgFile = "com.fenreren.probe.cfg";
        // No helper is started or killed by name: other programs of this machine may carry those names.
        const string Quiet = "[界面]\nKillHelpersOnExit = false\n\n[本地]\nAutoStart = false\n\n";
        readonly ServicesFixture _svc;
        public PluginTests(ServicesFixture svc) { _svc = svc; }

        /// <summary>The game with FenreRen; appData is its own user folder (cookies, favourites, history), which must exist.</summary>
        static GameHostRun Game(string cfg = Quiet, string appData = null) =>
            new GameHostRun(g => g.Cfg(CfgFile, cfg), new Dictionary<string, string>
            {
                ["XDG_CONFIG_HOME"] = Directory.CreateDirectory(appData ?? Path.Combine(TestEnv.Home, "app-" + Guid.NewGuid().ToString("N"))).FullName,
            }, "FenreRen=" + GameHostRun.Out("FenreRen", "netstandard2.1"));

        /// <summary>Runs a printing command (screen, world, audio) and returns its block.</summary>
        internal static string Ask(GameHostRun g, string cmd)
        {
            // The line count is taken before sending, and both the wait and the block search start
            // from it.
            int from = g.LineCount;
            g.Send("frames 1");
            g.Send(cmd);
            g.WaitFor("== end ==", 10000, from);
            var lines = g.Output.Split('\n').Skip(from).ToList();
            // s is the first header line other than the end marker, and e is the first end marker
            // after s. The returned text runs from the header to the end marker, both included.
            int s = lines.FindIndex(l => l.StartsWith("== ") && l != "== end =="), e = lines.FindIndex(s, l => l == "== end ==");
            return string.Join("\n", lines.Skip(s).Take(e - s + 1));
        }

        static void Until(Func<bool> ok, int seconds = 10)
        {
            // Re-evaluates ok in a tight loop with no sleep until it holds, and throws
            // TimeoutException once the deadline passes (10 s by default).
            for (var end = DateTime.UtcNow.AddSeconds(seconds); !ok();)
                if (DateTime.UtcNow > end) throw new TimeoutException();
        }

        /// <summary>F1 opens the panel; unsigned, it opens the sign-in window, which Esc closes.</summary>
        internal static void Open(GameHostRun g)
        {
            int from = g.LineCount;
            g.Send("press F1");
            // Waits up to 30 s for the QR line to appear.
            g.WaitFor("二维码已生成", 30000, from);
            g.Send("press Escape");
        }

        internal static void Search(GameHostRun g, string words)
        {
            int from = g.LineCount;
            g.Send("press T");
            g.Send("type " + words);
            g.Send("press Enter");
            // Search presses T, types the words, presses Enter, and waits up to 30 s for a results
            // line after the line count it took first.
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
            // Until waits for the line to appear in the world block. The alpha value has one digit
            // per character of the seven-character line, and it must change after another half
            // second.
            Until(() => (a1 = Alpha()).Length > 0);
            g.Send("wait 0.5");
            string a2 = Alpha();
            Assert.Equal(7, a1.Length);
            Assert.NotEqual(a1, a2);
            string shown = Ask(g, "world");
            Assert.Matches("FenreRen lyric/Original .* alpha \\d+\\n", shown);   // ThroughWall is off: no ztest Always
            // F4 hides the lyric objects, and the material count in the world block must drop
            // along with them.
            g.Send("press F4");
            string hidden = Ask(g, "world");
            Assert.DoesNotContain("FenreRen lyric", hidden);
            int Materials(string w) => int.Parse(Regex.Match(w, "materials (\\d+)").Groups[1].Value);
            Assert.True(Materials(hidden) < Materials(shown), hidden);   // the hidden lines' material copies go with them
        }

        static string Audio(GameHostRun g) => Ask(g, "audio").Split('\n')[1];

        [Fact]
        public void Pause_play_volume_and_stop_act_on_the_playing_song()
        {
            using var g = Game();
            Open(g);
            Search(g, "白羽");
            g.Send("click 海风");
            g.WaitFor("[播放器] 起播 海风");
            g.Send("click 暂停");
            Assert.Contains("playing=False", Audio(g));
            g.Send("click 播放");
            Assert.Contains("playing=True", Audio(g));
            // + raises the shown volume to 85%, and the clip volume becomes 0.85 raised to 1.8,
            // about 0.746, which prints as 0.75.
            g.Send("click +");
            Assert.Contains("volume=0.75", Audio(g));   // 0.85 ^ 1.8
            Assert.Contains("\"85%\"", Ask(g, "screen"));
            g.Send("click 停止");
            // Polls until the audio line shows no clip (clip=-).
            Until(() => Audio(g).Contains("clip=-"));
        }

        [Fact]
        public void With_the_panel_closed_the_end_of_a_song_plays_the_next_one()
        {
            using var g = Game();
            Open(g);
            Search(g, "白羽");                          // 星河 (VIP), 海风, 雪落无声
            g.Send("click 海风");
            g.WaitFor("[播放器] 起播 海风");
            // F1 closes the panel. The next song in the results must start on its own within 15 s
            // after 海风 ends.
            g.Send("press F1");
            g.WaitFor("[播放器] 起播 雪落无声", 15000);
            Assert.Matches("clip=s8 .*playing=True", Audio(g));
        }

        /// <summary>The tester's phone and the tester's own calls on the stand-in; returns the answer (and its cookies).</summary>
        HttpResponseMessage Tester(string path, string cookie = null)
        {
            // With UseCookies off, Set-Cookie replies stay in the response headers for the caller,
            // and the Cookie header goes out exactly as given.
            using var http = new HttpClient(new HttpClientHandler { UseCookies = false });
            var req = new HttpRequestMessage(HttpMethod.Post, _svc.Host.BaseUrl + path);
            if (cookie != null) req.Headers.Add("Cookie", cookie);
            var resp = http.Send(req);
            // The body is read into memory before the client is disposed, so the caller can still
            // read the content afterwards.
            resp.Content.LoadIntoBufferAsync().Wait();
            return resp;
        }

        [Fact]
        public void Netease_QR_sign_in_through_the_phone_gives_the_account_line_and_logout_clears_it()
        {
            using var g = Game();
            g.Send("press F1");
            // The key is taken from the codekey field in the log line that reports the QR code.
            string key = Regex.Match(g.WaitFor("二维码已生成"), "codekey=(\\w+)").Groups[1].Value;
            Assert.Contains("\"code\":200", Tester("/stub/netease/phone/scan?key=" + key).Content.ReadAsStringAsync().Result);
            Until(() => Ask(g, "screen").Contains("已扫码，请在手机上点「确认登录」"));
            Tester("/stub/netease/phone/confirm?key=" + key);
            g.WaitFor("网易云登录成功", 10000);
            g.Send("press Escape");
            Until(() => Ask(g, "screen").Contains("\"网易云已登录 · 非会员（会员曲只能试听）"));
            int from = g.LineCount;
            g.Send("click 网易云");                      // the current platform: the sign-in window
            g.WaitFor("二维码已生成", 10000, from);
            g.Send("click 退出登录");
            g.WaitFor("已退出网易云登录", 10000);
            Until(() => Ask(g, "screen").Contains("\"网易云未登录（会员曲会 -110）"));
        }

        [Fact]
        public void An_imported_VIP_cookie_plays_FLAC_lossless_and_a_track_over_the_length_cap_falls_back_to_320k()
        {
            // Signs in without the game: get a key, scan and confirm it, take the MUSIC_U pair
            // from the login reply's Set-Cookie headers, and raise that cookie to vipType 11.
            var resp = Tester("/api/login/qrcode/unikey");
            string key = Regex.Match(resp.Content.ReadAsStringAsync().Result, "\"unikey\":\"(\\w+)").Groups[1].Value;
            Tester("/stub/netease/phone/scan?key=" + key);
            Tester("/stub/netease/phone/confirm?key=" + key);
            string cookie = Tester("/api/login/qrcode/client/login?key=" + key).Headers.GetValues("Set-Cookie").First(c => c.StartsWith("MUSIC_U=")).Split(';')[0];
            Tester("/stub/netease/vip?vipType=11", cookie);

            // QualityLevel 4 asks for lossless, and clip puts the cookie on the clipboard for the
            // import button.
            using var g = Game(Quiet + "[音质]\nQualityLevel = 4\n");
            g.Send("clip " + cookie);
            g.Send("press F1");
            g.WaitFor("二维码已生成");
            g.Send("click 从剪贴板导入");
            g.WaitFor("从剪贴板导入登录态：成功", 10000);
            g.Send("press Escape");
            Until(() => Ask(g, "screen").Contains("\"网易云已登录 · 黑胶VIP"));
            Search(g, "海风");
            g.Send("click 海风");
            g.WaitFor("起播音质：900kbps · lossless · 海风", 15000);
            // The lossless file must decode (8000 Hz, 16 bit, mono, 5.0 s) and then play as the
            // flac clip.
            g.WaitFor("[无损] 解码完成 8000Hz 16bit ch=1 5.0s", 15000);
            Until(() => Audio(g).Contains("clip=flac"));
            Assert.Matches("clip=flac time=[0-9.]+ length=5.00 .*playing=True", Audio(g));
            g.Send("click 清空");
            Search(g, "长夜");
            g.Send("click 长夜 (Live)");
            // This track is 905 s long, over the 900 s lossless limit, so loading fails and the
            // ordinary clip s7 plays instead.
            g.WaitFor("无损加载失败：时长 905s 超过无损上限 900s", 15000);
            g.WaitFor("[播放器] 起播 长夜", 15000);
            Assert.Matches("clip=s7 .*playing=True", Audio(g));
        }

        [Fact]
        public void With_SendToFolia_on_the_Stage_API_gets_the_lyrics_and_the_progress()
        {
            // Received is a static queue shared by every run, so it is emptied first and only this
            // run's messages are checked.
            while (FenreRen.Stubs.Services.StageApi.Received.TryDequeue(out _)) { }
            using var g = Game(Quiet + "[歌词]\nSendToFolia = true\n");
            Open(g);
            Search(g, "晴天");
            g.Send("click 晴天回声");
            g.WaitFor("[播放器] 起播 晴天回声");
            g.Send("click 暂停");
            var got = FenreRen.Stubs.Services.StageApi.Received;
            // Waits for both a lyrics message and a progress message that reports the pause.
            Until(() => got.Any(r => r.Kind == "lyrics") && got.Any(r => r.Kind == "progress" && r.Json.Contains("\"paused\":true")));
            var lyrics = got.First(r => r.Kind == "lyrics").Json;
            Assert.Contains("\"title\":\"晴天回声\"", lyrics);
            Assert.Contains("[00:02.00]回声落在你身旁", lyrics);
            // Before the pause, a progress message must have carried paused false and a duration
            // of 5.0.
            Assert.Contains(got, r => r.Kind == "progress" && r.Json.Contains("\"paused\":false") && r.Json.Contains("\"duration\":5.0"));
        }

        /// <summary>
        /// Takes the text from the section header onward and returns the trimmed value of the first
        /// line that starts with the key.
        /// </summary>
        static string Value(string cfg, string section, string key) =>
            Regex.Match(cfg.Substring(cfg.IndexOf("[" + section + "]")), "(?m)^" + key + " = (.*)$").Groups[1].Value.Trim();

        [Fact]
        public void The_one_time_migrations_change_an_old_config_once_and_later_hand_edits_stay()
        {
            // Starts the game with cfg, waits for startup, quits cleanly, and returns the config
            // as the plug-in left it on disk.
            string Run(string cfg)
            {
                using var g = Game(cfg);
                g.WaitFor("Chainloader startup complete");
                Assert.True(g.Quit());
                return File.ReadAllText(Path.Combine(g.Game, "BepInEx", "config", CfgFile));
            }
            // On the first run, the old values Enabled false, Size 40 and PanelScale 0.86 become
            // true, 84 and 1.
            string first = Run(Quiet.Replace("[界面]\n", "[界面]\nPanelScale = 0.86\n") + "[歌词]\nEnabled = false\nSize = 40\n");
            Assert.Equal(("true", "84", "1"), (Value(first, "歌词", "Enabled"), Value(first, "歌词", "Size"), Value(first, "界面", "PanelScale")));
            // The same old values are then written back by hand, and the second run must keep
            // them, so each migration runs only once.
            string edited = Regex.Replace(Regex.Replace(Regex.Replace(first, "(?m)^Enabled = true", "Enabled = false"),
                "(?m)^Size = 84", "Size = 40"), "(?m)^PanelScale = 1$", "PanelScale = 0.86");
            string second = Run(edited);
            Assert.Equal(("false", "40", "0.86"), (Value(second, "歌词", "Enabled"), Value(second, "歌词", "Size"), Value(second, "界面", "PanelScale")));
        }

        [Fact]
        public void The_list_wheel_pages_Ctrl_wheel_zooms_and_zoom_drag_collapse_and_theme_survive_a_restart_in_the_cfg()
        {
            string cfg;
            using (var g = Game())
            {
                Open(g);
                // A wheel over the empty list leaves the empty-list text, while Ctrl with wheel -1
                // zooms to 106%.
                g.Send("wheel 1 900 500");                  // over the (empty) list
                Assert.Contains("\"还没有结果，先搜索\"", Ask(g, "screen"));
                g.Send("hold LeftCtrl");
                g.Send("wheel -1 900 500");
                g.Send("release LeftCtrl");
                Assert.Contains("Ctrl+滚轮缩放　106%\"", Ask(g, "screen"));
                g.Send("click 丝绒玫瑰");
                // The click picks a colour theme, the drag moves the panel by 100, 50, and ▾
                // collapses it. All of this must be saved in the cfg on quit.
                g.Send("drag 700 190 800 240");
                g.Send("click ▾");
                g.WaitFor("面板已折叠");
                Assert.True(g.Quit());
                cfg = File.ReadAllText(Path.Combine(g.Game, "BepInEx", "config", CfgFile));
            }
            // The second run uses the saved cfg. The panel must open collapsed at the moved
            // position, and ▸ must show the theme and the 106% zoom again.
            using (var g = Game(cfg))
            {
                Open(g);
                string s = "";
                Until(() => (s = Ask(g, "screen")).Contains("\"FenreRen　未播放\""));
                Assert.Contains("label      661   231   731x23   \"FenreRen　未播放\"", s);   // moved by 100, 50 and 106% big
                g.Send("click ▸");
                Until(() => (s = Ask(g, "screen")).Contains("\"午夜石墨\""));
                Assert.Contains("Ctrl+滚轮缩放　106%\"", s);
            }
        }

        [Fact]
        public void A_history_chip_searches_again_and_a_heart_puts_the_song_in_the_favourites_view()
        {
            // The user folder is made up front with a history file, and its one entry appears as a
            // chip in the panel.
            string app = Path.Combine(TestEnv.Home, "app-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(app, "FenreRen"));
            File.WriteAllText(Path.Combine(app, "FenreRen", "history.txt"), "海风\n");
            using var g = Game(Quiet, app);
            Open(g);
            int from = g.LineCount;
            g.Send("click 海风");                           // the history chip
            g.WaitFor("搜索结果 1 首", 10000, from);
            g.Send("click ♡");
            g.Send("click ♥ 收藏");
            string s = "";
            Until(() => (s = Ask(g, "screen")).Contains("\"已切到「收藏」\""));
            Assert.Contains("\"♥\"", s);
            // The heart writes the song into favorites.txt in the same user folder.
            Assert.Contains("海风", File.ReadAllText(Path.Combine(app, "FenreRen", "favorites.txt")));
        }

        [Fact]
        public void Lyrics_pinned_left_carry_the_translation_and_the_edge_row_moves_them()
        {
            // Side = 1 pins the lyrics to the left at x 0.400. Clicking the edge row moves them to
            // 0.180.
            using var g = Game(Quiet + "[歌词]\nSide = 1\n");
            Open(g);
            Search(g, "night");
            g.Send("click Night Drive");
            string w = "";
            Until(() => (w = Ask(g, "world")).Contains("Translation"));
            Assert.Matches("Original +\\(0\\.400, .*\"Headlights on", w);
            Assert.Matches("Translation +\\(0\\.400, .*\"空荡的路上车灯亮起\"", w);
            g.Send("click 左右 40%");
            Until(() => Regex.IsMatch(Ask(g, "world"), "Original +\\(0\\.180, "));
        }

        [Fact]
        public void The_QQ_platform_signs_in_by_the_app_push_and_by_phone_QQ_then_searches_and_plays_there()
        {
            using var g = Game();
            Open(g);
            int from = g.LineCount;
            g.Send("click QQ音乐");                         // not signed in there: its sign-in window (app push first)
            g.WaitFor("App 推送通道已订阅", 15000, from);
            // These calls act as the QQ app scanning and confirming the push sign-in.
            Tester("/stub/qq/app/scan");
            Tester("/stub/qq/app/confirm");
            g.WaitFor("QQ 登录成功", 10000, from);
            g.Send("press Escape");
            Until(() => Ask(g, "screen").Contains("\"QQ音乐已登录　·"));
            from = g.LineCount;
            g.Send("click QQ音乐");                         // the current platform again: the window, with logout
            g.WaitFor("QQ 二维码已生成", 15000, from);
            g.Send("click 退出登录");
            g.WaitFor("已退出 QQ 音乐登录", 10000, from);
            g.Send("click 改用手机QQ扫码");
            g.WaitFor("手机 QQ 二维码", 15000, from);
            Tester("/stub/qq/phone/scan");
            Tester("/stub/qq/phone/confirm");
            // The logged cookie has its uin value masked.
            g.WaitFor("QQ 登录成功，cookie=uin=***; p_uin=", 15000, from);
            g.Send("press Escape");
            Search(g, "晴天");
            g.Send("click 晴天回声");
            // The play URL must be requested through the QQ platform with that song's id.
            g.WaitFor("取播放地址[QQ音乐] QQ:001FrA1xQ01Zt", 10000, from);
            g.WaitFor("[播放器] 起播 晴天回声", 10000, from);
        }

        [Fact]
        public void With_RepeatOne_the_song_starts_again_when_it_ends()
        {
            using var g = Game(Quiet + "[播放]\nRepeatOne = true\n");
            Open(g);
            Search(g, "白羽");
            g.Send("click 雪落无声");
            int from = g.LineCount;
            g.WaitFor("[播放器] 起播 雪落无声", 10000, from);
            // from is reset after the end line, so the second start line must come after the song
            // has ended.
            g.WaitFor("播放结束", 15000, from);
            from = g.LineCount;
            g.WaitFor("[播放器] 起播 雪落无声", 10000, from);
        }

        [Fact]
        public void The_probe_plays_seeks_pauses_stops_stresses_and_checks_the_slow_link_on_F5_to_F11()
        {
            string b = _svc.Host.BaseUrl;
            // The probe config sets a 3 s seek, two fixture URLs and one on the slow path. Keys F5
            // to F11 trigger its actions.
            using var g = Game(Quiet + $"[探针]\nEnableProbe = true\nSeekSeconds = 3\nUrlA = {b}/media/s2.mp3\nUrlB = {b}/media/s1.mp3\nUrlSlow = {b}/slow/s3.mp3\n");
            g.Send("press F7");
            g.WaitFor("[探针] 起播成功 [A]", 10000);
            g.Send("press F8");
            Assert.EndsWith("=> PASS", g.WaitFor("[探针] seek 测试", 10000));
            g.Send("press F9");
            g.WaitFor("[探针] 已暂停", 5000);
            g.Send("press F9");
            g.WaitFor("[探针] 已恢复", 5000);
            g.Send("press F11");
            Until(() => Ask(g, "audio").Split('\n').Count(l => l.Contains("clip=-")) == 2);   // the panel's player and the probe's
            g.Send("press F10");
            Assert.Contains("（正常）", g.WaitFor("[探针] 换歌压测结束：clips 0 → 1", 60000));
            g.Send("press F5");
            // The slow-link start reports its network time, which must be over 3000 ms.
            int net = int.Parse(Regex.Match(g.WaitFor("[探针] 起播成功 [慢链]", 20000), "网络=(\\d+)ms").Groups[1].Value);
            Assert.True(net > 3000, "the slow link took " + net + " ms");
            Assert.EndsWith("=> PASS", g.WaitFor("[探针] 慢链远距 seek", 15000));
        }

        [Fact]
        public void In_the_classic_panel_the_lyric_colour_row_cycles_the_styles_and_later_clicks_still_act()
        {
            using var g = Game();
            Open(g);
            int from = g.LineCount;
            g.Send("click 暖白·常显");
            string one = g.WaitFor("[面板] 歌词样式 → ", 5000, from);
            from = g.LineCount;
            // Clicking by coordinates hits the same row even after its label has changed.
            g.Send("click 600 627");                        // the same row, now named after the next style
            // Only the text after the arrow, the style name, is compared.
            Assert.NotEqual(one.Split('→')[1], g.WaitFor("[面板] 歌词样式 → ", 5000, from).Split('→')[1]);
            g.Send("click 丝绒玫瑰");
            g.WaitFor("[面板] 配色 → 午夜石墨", 5000, from);
        }

        [Fact]
        public void The_sign_in_QR_texture_keeps_the_PNG_colours_and_puts_its_top_row_on_top()
        {
            // 2x2 RGBA, top row red then green, bottom row blue then white, written by a reference encoder.
            byte[] rgba = { 255, 0, 0, 255, 0, 255, 0, 255, 0, 0, 255, 255, 255, 255, 255, 255 };
            var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(rgba, 2, 2, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            // PngToTexture is a private static method on MusicPanel, so the test reaches it by
            // reflection.
            var tex = (UnityEngine.Texture2D)typeof(MusicPanel).GetMethod("PngToTexture", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .Invoke(null, new object[] { ms.ToArray() });
            // Texture rows start at the bottom.
            var px = tex.GetPixels32().Select(c => (c.r, c.g, c.b)).ToArray();
            // Pixels come out bottom row first: blue, white, then the top row's red, green.
            Assert.Equal(new (byte, byte, byte)[] { (0, 0, 255), (255, 255, 255), (255, 0, 0), (0, 255, 0) }, px);
        }
    }
}
