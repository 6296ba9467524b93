using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

namespace FenreRen.Tests
{
    /// <summary>The launcher plug-in in GameHost, with the MusicListsGUI stand-in beside its dll.</summary>
    public class LauncherTests
    {
        private static string[] Plugins()
        {
            // The collector's own files only: without a MusicProgressReader beside it, it starts none.
            string gui = GameHostRun.Out("stubs/MusicListsGUI", "net10.0");
            return new[] { GameHostRun.Out("MusicListsGUILauncher", "netstandard2.1") }
                .Concat(new[] { "MusicListsGUI.exe", "MusicListsGUI", "MusicListsGUI.dll", "MusicListsGUI.runtimeconfig.json", "MusicListsGUI.deps.json" }
                    .Select(f => Path.Combine(gui, f)))
                .Select(s => "MusicListsGUILauncher=" + s).ToArray();
        }

        // The launcher reuses any process named MusicListsGUI: a first start waits until none is left (another test's).
        internal static void NoCollector()
        {
            // Waits at most 150 × 200 ms = 30 s, then goes on anyway.
            for (int i = 0; i < 150 && Process.GetProcessesByName("MusicListsGUI").Length > 0; i++) System.Threading.Thread.Sleep(200);
        }

        private static GameHostRun Start(string startup) => new GameHostRun(g => g.Cfg("com.peak.musiclistsgui.launcher.cfg", "[Startup]\n" + startup), null, Plugins());

        /// <summary>
        /// Takes the digits after "pid=" in a log line; a line without them makes int.Parse throw.
        /// </summary>
        private static int Pid(string line) => int.Parse(Regex.Match(line, @"pid=(\d+)").Groups[1].Value);

        /// <summary>
        /// True when the process exits within 5 s or no longer exists, since GetProcessById throws
        /// ArgumentException for an unknown pid.
        /// </summary>
        private static bool Gone(int pid)
        {
            try { using var p = Process.GetProcessById(pid); return p.WaitForExit(5000); }
            catch (ArgumentException) { return true; }
        }

        [Fact]
        public void Starts_the_collector_after_the_delay_a_second_game_reuses_it_and_quitting_closes_it()
        {
            NoCollector();
            using var game = Start("StartDelaySec = 1\n");
            var loaded = DateTime.UtcNow;
            game.WaitFor("Chainloader startup complete");
            int pid = Pid(game.WaitFor("panel started, pid="));
            // The start time is taken before the loader finishes, so this shows the collector
            // started at least one second after the game began.
            Assert.True(DateTime.UtcNow - loaded >= TimeSpan.FromSeconds(1));
            // The port is the number at the end of the listening line.
            string port = Regex.Match(game.WaitFor("MusicListsGUI listening on"), @":(\d+)$").Groups[1].Value;
            using (var http = new HttpClient())
                Assert.Contains("\"ok\":true", http.GetStringAsync($"http://127.0.0.1:{port}/api/health").Result);

            using (var second = Start(""))
            {
                second.WaitFor("panel already running, reuse it.");
                Assert.True(second.Quit());
            }
            // The second game reused the first game's collector, so quitting the second game must
            // leave it running.
            Assert.False(Gone(pid));

            Assert.True(game.Quit());
            // The first game started the collector, so quitting it shuts the collector down.
            Assert.Contains("shutting panel down (graceful=True)", game.Output);
            Assert.True(Gone(pid));
        }

        [Fact]
        public void With_CloseWithGame_false_the_collector_outlives_the_game()
        {
            int pid;
            NoCollector();
            using (var game = Start("CloseWithGame = false\n"))
            {
                pid = Pid(game.WaitFor("panel started, pid="));
                Assert.True(game.Quit());
                Assert.DoesNotContain("shutting panel down", game.Output);
            }
            using var p = Process.GetProcessById(pid);
            // The test kills the collector itself, since the game no longer does.
            try { Assert.False(p.HasExited); }
            finally { p.Kill(); p.WaitForExit(5000); }
        }
    }
}
