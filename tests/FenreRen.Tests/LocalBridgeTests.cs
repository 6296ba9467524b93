using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace FenreRen.Tests
{
    /// <summary>Local mode in GameHost: FenreRen unpacks the runtime zip and starts the collector, LocalBridge follows it.</summary>
    [Collection(ServicesCollection.Name)]
    public class LocalBridgeTests
    {
        public LocalBridgeTests(ServicesFixture services) { }

        /// <summary>
        /// Polls the screen dump every 200 ms, at most 50 times (about 10 s), and returns the last
        /// dump even without a match so the following assertion shows what was on screen.
        /// </summary>
        static string ScreenUntil(GameHostRun game, Func<string, bool> match)
        {
            string s = "";
            for (int i = 0; i < 50 && !match(s = PluginTests.Ask(game, "screen")); i++) Thread.Sleep(200);
            return s;
        }

        [Fact]
        public void Runtime_unpacks_and_starts_and_the_lyrics_follow_the_players_song_until_the_collector_dies()
        {
            LauncherTests.NoCollector();
            string dir = LocalModeTests.NewDir(), sess = Path.Combine(dir, "sessions.json");
            var psi = new ProcessStartInfo(Path.Combine(LocalModeTests.Bin, "QQMusic"), "\"Night Drive\" Nova/Kite 5000") { RedirectStandardInput = true, RedirectStandardOutput = true };
            psi.Environment["FENREREN_MEDIA_SESSIONS"] = sess;
            using var player = Process.Start(psi);
            // A unique pipe name keeps this collector from clashing with another test's.
            var env = new Dictionary<string, string> { ["FENREREN_MEDIA_SESSIONS"] = sess, ["FENREREN_PROGRESS_PIPE"] = "fenreren-test-" + Guid.NewGuid().ToString("N") };
            Process collector = null, again = null;
            // An older runtime is already unpacked: the new zip replaces it.
            using var game = new GameHostRun(g =>
            {
                g.Cfg("com.fenreren.probe.cfg", "[界面]\nKillHelpersOnExit = false\n");
                string old = Directory.CreateDirectory(Path.Combine(g.Game, "BepInEx", "FenreRen", "Local", "MusicListsGUI")).FullName;
                File.WriteAllText(Path.Combine(old, "MusicListsGUI.exe"), "old");
                // The marker file next to the folder stands for the older install that the new zip
                // replaces.
                File.WriteAllText(old + ".installed", "1:1");
            }, env,
                "FenreRen=" + GameHostRun.Out("FenreRen", "netstandard2.1"),
                "FenreRen=" + Path.Combine(GameHostRun.Root, "stubs", "MusicListsGUI", "bin", GameHostRun.Config, "MusicListsGUI.runtime.zip"),
                "FenreRen.UI=" + GameHostRun.Out("FenreRen.UI", "netstandard2.1"));
            try
            {
                game.WaitFor("[本地] 运行时解压完成");
                collector = Process.GetProcessById(int.Parse(Regex.Match(game.WaitFor("[本地] 已启动 MusicListsGUI"), @"pid (\d+)").Groups[1].Value));
                // The reader from the new zip is present, so the old folder was replaced rather
                // than kept.
                Assert.True(File.Exists(Path.Combine(game.Game, "BepInEx", "FenreRen", "Local", "MusicListsGUI", "MusicProgressReader")));
                game.WaitFor("[本地] 找到 MusicListsGUI：127.0.0.1:");
                game.WaitFor("Chainloader startup complete");
                game.Send("press F1");
                game.Send("click 本地模式");
                game.Send("press F1");
                // The island follows the player's song and its lyric line.
                string island = ScreenUntil(game, s => Regex.IsMatch(s, "Headlights on the empty road|City lights are calling home|Drive on"));
                // The island line joins the title, the artist and the 本机跟随 tag, with full-width
                // spaces around each dot.
                Assert.Contains("Night Drive　·　Nova/Kite　·　本机跟随", island);
                Assert.Matches("Headlights on the empty road|City lights are calling home|Drive on", island);

                // The player switches to another song, and the lyric must follow it.
                player.StandardInput.WriteLine("song 星河|白羽|6000");
                Assert.Matches("抬头是一整条星河|低头是你", ScreenUntil(game, s => Regex.IsMatch(s, "抬头是一整条星河|低头是你")));

                // The player quits: its song goes; a player that starts again brings it back.
                player.StandardInput.WriteLine("quit");
                Assert.DoesNotContain("本机跟随", ScreenUntil(game, s => !s.Contains("本机跟随")));
                // A new player started with the same settings writes the same sessions file again.
                again = Process.Start(psi);
                Assert.Contains("Night Drive　·　Nova/Kite　·　本机跟随", ScreenUntil(game, s => s.Contains("本机跟随")));

                // The collector dies: the song and its lyric go.
                collector.Kill(true);
                Assert.DoesNotContain("本机跟随", ScreenUntil(game, s => !s.Contains("本机跟随")));
            }
            finally
            {
                // Kill(true) also ends the collector's child processes.
                if (collector != null) { collector.Kill(true); collector.WaitForExit(); }
                // again is still null if the test failed before the restart.
                foreach (var p in new[] { player, again }) if (p != null && !p.HasExited) { p.Kill(); p.WaitForExit(); }
            }
        }
    }
}
