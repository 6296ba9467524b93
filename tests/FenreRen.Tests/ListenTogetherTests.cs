using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

namespace FenreRen.Tests
{
    /// <summary>Listen together: two games with 001 in one Photon room on the relay of the services stand-in.</summary>
    [Collection(ServicesCollection.Name)]
    public class ListenTogetherTests
    {
        readonly ServicesFixture _svc;
        public ListenTogetherTests(ServicesFixture svc) { _svc = svc; }

        /// <summary>A game with 001 that joins the room; the host joins first and is the master.</summary>
        static GameHostRun Player(string room, string nick)
        {
            var g = new GameHostRun(g =>
            {
                g.Cfg("com.fenreren.probe.cfg", "[界面]\nKillHelpersOnExit = false\n\n[本地]\nAutoStart = false\n");
                g.Args.AddRange(new[] { "--room", room, "--nick", nick });
            }, new Dictionary<string, string> { ["XDG_CONFIG_HOME"] = Path.Combine(TestEnv.Home, "app-" + Guid.NewGuid().ToString("N")) },
                "FenreRen=" + GameHostRun.Out("001_FenreRen", "netstandard2.1"));
            g.WaitFor(nick == "Host" ? "房主=True" : "房主=False");
            return g;
        }

        static void Together(Action<GameHostRun, GameHostRun> test)
        {
            string room = "r" + Guid.NewGuid().ToString("N");
            using var host = Player(room, "Host");
            using var guest = Player(room, "Guest");
            test(host, guest);
        }

        /// <summary>Runs a printing command and returns what it printed (with any log lines between).</summary>
        static string Ask(GameHostRun g, string cmd)
        {
            int from = g.LineCount;
            g.Send(cmd);
            g.WaitFor("== end ==", 10000, from);
            return string.Join("\n", g.Output.Split('\n').Skip(from));
        }

        /// <summary>
        /// F1 opens the panel (unsigned, with the sign-in window, which Esc closes; with a cookie, it is
        /// imported from the clipboard there first) and searches.
        /// </summary>
        static void Search(GameHostRun g, string words, string cookie = null)
        {
            int from = g.LineCount;
            g.Send("press F1");
            g.WaitFor("二维码已生成", 30000, from);
            if (cookie != null)
            {
                g.Send("clip " + cookie);
                g.Send("click 从剪贴板导入");
                g.WaitFor("从剪贴板导入登录态：成功", 30000, from);
            }
            g.Send("press Escape");
            g.Send("press T");
            g.Send("type " + words);
            g.Send("press Enter");
            g.WaitFor("搜索结果", 30000, from);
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
                Assert.Contains("2 Guest {pmv=1.4.7}", Ask(guest, "room").Replace(" (me)", ""));
            });
        }

        [Fact]
        public void A_song_the_host_plays_plays_on_the_guest_from_the_same_position()
        {
            Together((host, guest) =>
            {
                Search(host, "晴天");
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
                Then(host, "暂停", "code=91", guest);
                Assert.Contains("clip=s7", Ask(guest, "audio"));
                Assert.Contains("playing=False", Ask(guest, "audio"));
                Then(host, "播放", "code=91", guest);
                Assert.Contains("playing=True", Ask(guest, "audio"));
                Then(host, "停止", "code=92", guest);
                Assert.Contains("clip=- ", Ask(guest, "audio"));
            });
        }

        [Fact]
        public void A_guest_click_queues_the_song_with_its_requester_and_the_host_approval_plays_it_on_both()
        {
            Together((host, guest) =>
            {
                Search(host, "海风");
                Search(guest, "海风");
                Then(guest, "海风", "点歌入队：海风（Guest）", host);
                guest.WaitFor("一起听：队列更新（1 首）");
                host.Send("click ♪ 一起听");
                Assert.Contains("\"点歌：Guest\"", Ask(host, "screen"));
                Then(host, "海风", "一起听：同步播放 海风 - 白羽", guest);
                Assert.Contains("批准点歌：海风", host.Output);
                guest.WaitFor("[播放器] 起播 海风");
            });
        }

        [Fact]
        public void When_the_host_cannot_fetch_the_approved_song_it_plays_the_requesters_URL()
        {
            // The guest signs in to Netease on the stand-in's phone and is made VIP; the host stays unpaid.
            using var web = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(_svc.Host.BaseUrl) };
            string key = Regex.Match(web.GetStringAsync("/api/login/qrcode/unikey").Result, "\"unikey\":\"(\\w+)").Groups[1].Value;
            foreach (var step in new[] { "scan", "confirm" }) web.PostAsync("/stub/netease/phone/" + step + "?key=" + key, null).Wait();
            var login = web.GetAsync("/api/login/qrcode/client/login?key=" + key).Result;
            string cookie = login.Headers.GetValues("Set-Cookie").First(c => c.StartsWith("MUSIC_U=")).Split(';')[0];
            web.PostAsync("/stub/netease/vip?vipType=11", null).Wait();
            Together((host, guest) =>
            {
                Search(host, "Paper");
                Search(guest, "Paper", cookie);
                Assert.EndsWith("〔带点歌人直链〕", Then(guest, "Paper Moon", "点歌入队：Paper Moon（Guest）", host));
                host.Send("click ♪ 一起听");
                Then(host, "Paper Moon", "一起听：同步播放 Paper Moon - Kite", guest);
                host.WaitFor("改用点歌人直链：Paper Moon");
                host.WaitFor("[播放器] 起播 Paper Moon");
            });
        }
    }
}
