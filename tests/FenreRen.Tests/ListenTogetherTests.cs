/*
 * Runs two GameHost games, a host and a guest, in one freshly named room on the relay of the
 * shared services fixture. It drives them with console commands (press, click, type, clip) and
 * waits for their log lines. Player starts one game and blocks until it reports its master flag,
 * so the host, started first, is the master. Search, Then and Ask wrap the command-and-wait steps,
 * and each wait starts from the line count taken before the command. The tests cover room counts,
 * synced play, pause and stop, song requests, and the fallbacks used when the host has no song
 * URL.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace FenreRen.Tests
{
    /// <summary>Listen together: two games with FenreRen in one Photon room on the relay of the services stand-in.</summary>
    [Collection(ServicesCollection.Name)]
    public class ListenTogetherTests
    {
        readonly ServicesFixture _svc;
        public ListenTogetherTests(ServicesFixture svc) { _svc = svc; }

        /// <summary>
        /// A game with FenreRen (and more plug-ins: then local mode starts its collector) that joins the room;
        /// the host joins first and is the master.
        /// </summary>
        static GameHostRun Player(string room, string nick, Dictionary<string, string> env, string[] more)
        {
            // Each player gets its own XDG_CONFIG_HOME under the test home, so the two games never
            // share stored files; copying the dictionary leaves the caller's copy unchanged.
            env = new Dictionary<string, string>(env ?? new Dictionary<string, string>()) { ["XDG_CONFIG_HOME"] = Path.Combine(TestEnv.Home, "app-" + Guid.NewGuid().ToString("N")) };
            var g = new GameHostRun(g =>
            {
                // Without extra plug-ins, local mode's AutoStart is switched off, so only games
                // given more plug-ins start a collector.
                g.Cfg("com.fenreren.probe.cfg", "[界面]\nKillHelpersOnExit = false\n" + (more.Length > 0 ? "" : "\n[本地]\nAutoStart = false\n"));
                g.Args.AddRange(new[] { "--room", room, "--nick", nick });
            }, env, more.Prepend("FenreRen=" + GameHostRun.Out("FenreRen", "netstandard2.1")).ToArray());
            // Blocks until the game has joined and reported whether it is the master, so the guest
            // joins only after the host.
            g.WaitFor(nick == "Host" ? "房主=True" : "房主=False");
            return g;
        }

        static void Together(Action<GameHostRun, GameHostRun> test, Dictionary<string, string> hostEnv = null, params string[] hostPlugins)
        {
            // A fresh room name per test keeps runs apart on the shared relay.
            string room = "r" + Guid.NewGuid().ToString("N");
            using var host = Player(room, "Host", hostEnv, hostPlugins);
            using var guest = Player(room, "Guest", null, new string[0]);
            test(host, guest);
        }

        static string Ask(GameHostRun g, string cmd) => PluginTests.Ask(g, cmd);

        /// <summary>Opens the panel (with a cookie, imported from the clipboard in the sign-in window first) and searches.</summary>
        static void Search(GameHostRun g, string words, string cookie = null)
        {
            if (cookie == null) PluginTests.Open(g);
            else
            {
                // The waits look only at lines after this count, so an earlier success line from
                // the same game cannot match.
                int from = g.LineCount;
                g.Send("press F1");
                g.WaitFor("二维码已生成", 30000, from);
                // The clip command puts the cookie on the game's clipboard before the import
                // button reads it.
                g.Send("clip " + cookie);
                g.Send("click 从剪贴板导入");
                g.WaitFor("从剪贴板导入登录态：成功", 30000, from);
                g.Send("press Escape");
            }
            PluginTests.Search(g, words);
        }

        /// <summary>Clicks on a drawn text in one game and waits for a line in (maybe) the other.</summary>
        static string Then(GameHostRun g, string click, string waitFor, GameHostRun on)
        {
            int from = on.LineCount;
            g.Send("click " + click);
            return on.WaitFor(waitFor, 30000, from);
        }

        [Fact]
        public void The_host_panel_counts_the_guest_as_modded()
        {
            Together((host, guest) =>
            {
                Search(host, "晴天");
                Assert.Contains("一起听：房主 · 房间内装模组 2 人", Ask(host, "screen"));
                // The player's own row carries " (me)"; it is cut so only the name and mod version
                // are compared.
                Assert.Contains("2 Guest {pmv=1.4.7}", Ask(guest, "room").Replace(" (me)", ""));
            });
        }

        [Fact]
        public void A_song_the_host_plays_plays_on_the_guest_from_the_same_position()
        {
            Together((host, guest) =>
            {
                Search(host, "晴天");
                // The click happens on the host but the wait happens on the guest: the host's play
                // must reach the guest.
                Then(host, "晴天回声", "[播放器] 起播 晴天回声", guest);
                Assert.Contains("收到播放指令：晴天回声 @ 0.0s", guest.Output);
                Assert.Matches(@"clip=s1 time=[0-9.]+ length=5\.\d+ volume=[0-9.]+ playing=True", Ask(guest, "audio"));
            });
        }

        [Fact]
        public void Pause_resume_and_stop_on_the_host_reach_the_guest()
        {
            Together((host, guest) =>
            {
                Search(host, "长夜");
                Then(host, "长夜 (Live)", "[播放器] 起播 长夜", guest);
                host.WaitFor("[播放器] 起播 长夜");   // a pause before the host's own clip is loaded sends nothing
                // Pause and resume both arrive on the guest as code=91, so only the audio state
                // tells them apart.
                Then(host, "暂停", "code=91", guest);
                Assert.Contains("clip=s7", Ask(guest, "audio"));
                Assert.Contains("playing=False", Ask(guest, "audio"));
                Then(host, "播放", "code=91", guest);
                Assert.Contains("playing=True", Ask(guest, "audio"));
                // Stop arrives as code=92.
                Then(host, "停止", "code=92", guest);
                // After stop, the guest has no clip, which shows as "-".
                Assert.Contains("clip=- ", Ask(guest, "audio"));
            });
        }

        [Fact]
        public void A_guest_click_queues_the_song_with_its_requester_and_the_host_approval_plays_it_on_both()
        {
            // The host's QQ service takes connections and never answers: a search there stays busy until it stops.
            var mute = new TcpListener(IPAddress.Loopback, 0);
            mute.Start();
            Together((host, guest) =>
            {
                Search(host, "海风");
                Search(guest, "海风");
                // A guest's click does not play the song; it queues a request under the guest's
                // name on the host.
                Then(guest, "海风", "点歌入队：海风（Guest）", host);
                guest.WaitFor("一起听：队列更新（1 首）");
                // Opens the host's queue, where the request shows its requester.
                host.Send("click ♪ 一起听");
                Assert.Contains("\"点歌：Guest\"", Ask(host, "screen"));
                // The host clicking the queued song approves it and plays it on both games.
                Then(host, "海风", "一起听：同步播放 海风 - 白羽", guest);
                Assert.Contains("批准点歌：海风", host.Output);
                guest.WaitFor("[播放器] 起播 海风");
                // The host's song ends while its search is busy: the queued song plays once the search is over.
                Then(guest, "海风", "点歌入队：海风（Guest）", host);
                int from = host.LineCount;
                // Switches the host to QQ Music and starts a search for 星河, which hangs on the
                // silent listener.
                foreach (var c in new[] { "click QQ音乐", "press Escape", "press T", "type 星河", "press Enter" }) host.Send(c);
                // The current song ends while that search is still waiting.
                host.WaitFor("播放结束", 30000, from);
                // Closing the listener ends the hung search; only then does the queued song start.
                mute.Stop();
                host.WaitFor("[播放器] 起播 海风", 30000, from);
            }, new Dictionary<string, string> { ["FENREREN_QQ_BASE"] = "https://127.0.0.1:" + ((IPEndPoint)mute.LocalEndpoint).Port });
        }

        [Fact]
        public void When_the_host_cannot_fetch_the_approved_song_it_plays_the_requesters_URL()
        {
            // The guest signs in to Netease on the stand-in's phone and is made VIP; the host stays unpaid.
            using var web = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(_svc.Host.BaseUrl) };
            // Pulls the unikey out of the JSON reply with a regex.
            string key = Regex.Match(web.GetStringAsync("/api/login/qrcode/unikey").Result, "\"unikey\":\"(\\w+)").Groups[1].Value;
            foreach (var step in new[] { "scan", "confirm" }) web.PostAsync("/stub/netease/phone/" + step + "?key=" + key, null).Wait();
            var login = web.GetAsync("/api/login/qrcode/client/login?key=" + key).Result;
            // Keeps only the MUSIC_U=value pair from the Set-Cookie header that carries it.
            string cookie = login.Headers.GetValues("Set-Cookie").First(c => c.StartsWith("MUSIC_U=")).Split(';')[0];
            web.PostAsync("/stub/netease/vip?vipType=11", null).Wait();
            Together((host, guest) =>
            {
                Search(host, "Paper");
                Search(guest, "Paper", cookie);
                // The request carries the guest's own song URL, which this suffix on the host's
                // line marks.
                Assert.EndsWith("〔带点歌人直链〕", Then(guest, "Paper Moon", "点歌入队：Paper Moon（Guest）", host));
                host.Send("click ♪ 一起听");
                Then(host, "Paper Moon", "一起听：同步播放 Paper Moon - Kite", guest);
                // The unpaid host cannot fetch the song itself, so it plays the requester's URL.
                host.WaitFor("改用点歌人直链：Paper Moon");
                host.WaitFor("[播放器] 起播 Paper Moon");
            });
        }

        [Fact]
        public void A_local_mode_song_the_host_has_no_URL_for_is_found_by_the_guest_who_then_follows_its_pause()
        {
            LauncherTests.NoCollector();
            string sess = Path.Combine(LocalModeTests.NewDir(), "sessions.json");
            var psi = new ProcessStartInfo(Path.Combine(LocalModeTests.Bin, "QQMusic"), "\"Paper Moon\" Kite 4000") { RedirectStandardInput = true, RedirectStandardOutput = true };
            psi.Environment["FENREREN_MEDIA_SESSIONS"] = sess;
            using var player = Process.Start(psi);
            using var web = new HttpClient { BaseAddress = new Uri(_svc.Host.BaseUrl) };
            Process collector = null;
            try
            {
                // Only the host gets the sessions file, a unique progress pipe, the runtime zip
                // and FenreRen.UI, so only the host starts a collector.
                Together((host, guest) =>
                {
                    // The collector's pid comes from the host's log and is kept for the cleanup
                    // below.
                    collector = Process.GetProcessById(int.Parse(Regex.Match(host.WaitFor("[本地] 已启动 MusicListsGUI"), @"pid (\d+)").Groups[1].Value));
                    // The guest signs in to QQ Music through the app push and is made VIP; the host stays unpaid.
                    PluginTests.Open(guest);
                    int from = guest.LineCount;
                    guest.Send("click QQ音乐");
                    guest.WaitFor("QQ 二维码已生成", 30000, from);
                    foreach (var step in new[] { "scan", "confirm" }) web.PostAsync("/stub/qq/app/" + step, null).Wait();
                    guest.WaitFor("QQ 登录成功", 30000, from);
                    web.PostAsync("/stub/qq/vip", null).Wait();
                    host.Send("press F1");
                    // F1 opens the panel, the click switches the host to local mode, and F1 is
                    // pressed again afterwards.
                    host.Send("click 本地模式");
                    host.Send("press F1");
                    // The host has no URL for the player's song, so its broadcast tells guests to
                    // search for the song themselves.
                    Assert.Contains("〔无直链，队友自行搜索〕", host.WaitFor("房主广播播放（本地模式）：Paper Moon"));
                    guest.WaitFor("一起听：自行匹配到 Paper Moon - Kite");
                    guest.WaitFor("[播放器] 起播 Paper Moon");
                    from = guest.LineCount;
                    // The pause is typed into the player, not the game: the host follows the
                    // player and the guest follows the host.
                    player.StandardInput.WriteLine("pause");
                    guest.WaitFor("code=91", 30000, from);
                    Assert.Contains("playing=False", Ask(guest, "audio"));
                }, new Dictionary<string, string> { ["FENREREN_MEDIA_SESSIONS"] = sess, ["FENREREN_PROGRESS_PIPE"] = "fenreren-test-" + Guid.NewGuid().ToString("N") },
                    "FenreRen=" + Path.Combine(GameHostRun.Root, "stubs", "MusicListsGUI", "bin", GameHostRun.Config, "MusicListsGUI.runtime.zip"),
                    "FenreRen.UI=" + GameHostRun.Out("FenreRen.UI", "netstandard2.1"));
            }
            finally
            {
                web.PostAsync("/stub/qq/vip?on=false", null).Wait();
                // Kill(true) ends the collector's whole process tree.
                if (collector != null) { collector.Kill(true); collector.WaitForExit(); }
                player.Kill(); player.WaitForExit();
            }
        }
    }
}
