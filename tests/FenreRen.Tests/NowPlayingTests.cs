/*
 * Checks the FenreRen.NowPlaying program, which reports media sessions read from the JSON file
 * named by FENREREN_MEDIA_SESSIONS. Play writes that file with one chosen session plus a paused
 * browser session, so a count over all sessions is 2. The single-shot modes run Main in this
 * process through Run, which captures the console text. The repeating modes (--file alone,
 * --follow) run as a separate dotnet process that the test kills afterwards, and WaitFor polls the
 * file they write. Lyric lookups go to the services fixture shared through the collection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using FenreRen.Core.Netease;
using Xunit;

namespace FenreRen.Tests
{
    /// <summary>FenreRen.NowPlaying run with its own flags on a media-session file.</summary>
    [Collection(ServicesCollection.Name)]
    public class NowPlayingTests
    {
        /// <summary>
        /// Every test in the collection writes this same sessions file under the test home.
        /// </summary>
        static readonly string Sessions = Path.Combine(TestEnv.Home, "np-sessions.json");

        static void Play(string app, string title, string artist, string status, long posMs = 2000, long durMs = 5000)
        {
            // Every session is stamped with the current time in updatedAt.
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Written aside and moved in, so a reader never sees half a file.
            File.WriteAllText(Sessions + ".tmp", "[{\"appId\":\"" + app + "\",\"title\":\"" + title + "\",\"artist\":\"" + artist + "\",\"status\":\"" + status
                + "\",\"positionMs\":" + posMs + ",\"durationMs\":" + durMs + ",\"updatedAt\":" + now + "},"
                + "{\"appId\":\"chrome.exe\",\"title\":\"clip\",\"status\":\"Paused\",\"positionMs\":1000,\"durationMs\":9000,\"updatedAt\":" + now + "}]");
            // Moving with overwrite replaces the old file in one step.
            File.Move(Sessions + ".tmp", Sessions, true);
            // The variable is set for this process, so both Main called through Run and any child
            // process started later inherit it.
            Environment.SetEnvironmentVariable("FENREREN_MEDIA_SESSIONS", Sessions);
        }

        /// <summary>Runs the program's Main in this process and returns its exit code and console text.</summary>
        static (int Rc, string Out) Run(params string[] args)
        {
            // Console.Out is swapped for a StringWriter and restored in finally even if Main
            // throws, so later output goes back to the real console.
            var was = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            // The assembly's entry point is Main, and its return value is cast to int as the exit
            // code.
            try { return ((int)Assembly.Load("FenreRen.NowPlaying").EntryPoint.Invoke(null, new object[] { args }), sw.ToString()); }
            finally { Console.SetOut(was); }
        }

        [Fact]
        public void Snapshots_list_the_music_session_and_bring_its_lyric()
        {
            Play("cloudmusic.exe", "Night Drive", "Nova", "Playing");
            string file = Path.Combine(TestEnv.Home, "np-snap.json");
            // With --quiet and --file the console stays empty, so the result must be exit code 0
            // and an empty string.
            var r = Run("--once", "--json", "--file", file, "--quiet");
            Assert.Equal((0, ""), r);
            var now = MiniJson.Dict(MiniJson.AsObject(MiniJson.Parse(File.ReadAllText(file))), "now");
            Assert.Equal("netease", MiniJson.Str(now, "platform", ""));
            // --all also lists the paused browser session, which makes the count 2.
            Assert.Contains("\"count\":2", Run("--once", "--json", "--all").Out);
            Assert.Contains("结论：能读到播放器", Run("--pretty", "--once").Out);
            // --file=F is --file F: the snapshot repeats into the file (no resident mode).
            string eq = Path.Combine(TestEnv.Home, "np-snap-eq.json");
            var psi = new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(AppContext.BaseDirectory, "FenreRen.NowPlaying.dll"), "--file=" + eq, "--quiet" } };
            // The child process tree is killed in finally whatever the assertion does, because in
            // this mode it never exits on its own.
            using (var p = Process.Start(psi))
                try { Assert.Contains("\"now\"", WaitFor(eq, "\"now\"")); }
                finally { p.Kill(true); p.WaitForExit(); }
            // The lyric fills in behind the snapshots; a later one carries it.
            string text = "";
            // Polls up to 50 times at 200 ms apart, about ten seconds, until a snapshot carries
            // the tlyric field.
            for (int i = 0; i < 50 && !text.Contains("\"tlyric\""); i++) { Thread.Sleep(200); text = Run("--once", "--json").Out; }
            Assert.Contains("Headlights on the empty road", text);
        }

        [Fact]
        public void Lyric_test_hits_a_catalogue_song_and_misses_an_unknown_one()
        {
            // The argument is title|artist|milliseconds. A match exits 0 and prints the lyric, an
            // unknown song exits 3, and a missing argument exits 1.
            var hit = Run("--lyric-test", "星河|白羽|6000");
            Assert.Equal(0, hit.Rc);
            Assert.Contains("抬头是一整条星河", hit.Out);
            Assert.Equal(3, Run("--lyric-test", "没有这首歌|无名|1000").Rc);
            Assert.Equal(1, Run("--lyric-test").Rc);
        }

        [Fact]
        public void Diag_and_watch_report_the_sessions_and_their_changes()
        {
            Play("QQMusic.exe", "旧城", "林间", "Playing");
            Assert.Contains("★ 音乐 qq  QQMusic.exe  [Playing]  旧城 - 林间", Run("--diag").Out);
            // --watch 5 runs on a background task. The status change is written 2.5 s in, while it
            // is still watching, so its output must show both states.
            var watch = Task.Run(() => Run("--watch", "5"));
            Thread.Sleep(2500);
            Play("QQMusic.exe", "旧城", "林间", "Paused");
            var r = watch.Result;
            Assert.Contains("[Playing] 旧城 - 林间  (qq, QQMusic.exe)", r.Out);
            Assert.Contains("[Paused] 旧城 - 林间", r.Out);
        }

        [Fact]
        public void Resident_mode_keeps_the_file_current_and_strict_counts_only_playing_music()
        {
            Play("cloudmusic.exe", "晴天回声", "林间", "Paused");
            string file = Path.Combine(TestEnv.Home, "np-follow.json");
            // The old file is deleted so WaitFor cannot pass on text left by an earlier run.
            File.Delete(file);
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "FenreRen.NowPlaying.dll"), "--follow", "--out", file, "--interval", "200", "--strict" })
                psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            try
            {
                // With --strict a paused session is not counted, so the first write has a null
                // title. Once the session is playing, the file fills in with the platform and the
                // lyric.
                Assert.Contains("\"title\":null", WaitFor(file, "\"title\""));
                Play("cloudmusic.exe", "晴天回声", "林间", "Playing", 3000);
                string text = WaitFor(file, "\"lyric\"");
                Assert.Contains("\"platform\":\"netease\"", text);
                Assert.Contains("回声落在你身旁", text);
            }
            finally { p.Kill(true); p.WaitForExit(); }
        }

        [Fact]
        public void Scan_mem_finds_the_players_position_and_peek_reads_it()
        {
            Play("chrome.exe", "clip", "", "Paused");
            // The KuGou helper program is started from the test output folder with its title,
            // artist and two millisecond values, and with stdin and stdout redirected.
            var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "KuGou"), "旧城 林间 240000 60000") { RedirectStandardInput = true, RedirectStandardOutput = true };
            using var player = Process.Start(psi);
            try
            {
                // The stand-in player's first line ends with the address of its position.
                string at = player.StandardOutput.ReadLine().Split(' ')[^1];
                // --scan-mem takes a process name and id. Its output must list the printed address
                // in upper-case hex with a lower-case 0x prefix, followed by two spaces.
                var scan = Run("--scan-mem", "KuGou", player.Id.ToString());
                Assert.Equal(0, scan.Rc);
                Assert.Contains(at.ToUpperInvariant().Replace("0X", "0x") + "  ", scan.Out);
                // --peek reads 4 bytes at that address as an int32, and the value must lie between
                // 60000 and 120000. Without a byte count, a peek at 0x10 exits 1.
                var peek = Run("--peek", "KuGou", at, "4");
                Assert.Equal(0, peek.Rc);
                Assert.InRange(int.Parse(peek.Out.Split("int32 = ")[1].Trim()), 60000, 120000);
                Assert.Equal(1, Run("--peek", "KuGou", "0x10").Rc);
            }
            finally { player.Kill(true); player.WaitForExit(); }
        }

        static string WaitFor(string file, string part)
        {
            // Polls up to 100 times at 100 ms apart, about ten seconds. On timeout it returns
            // whatever the file holds, or an empty string, so the caller's Contains assertion
            // shows the text it actually got.
            for (int i = 0; i < 100; i++)
            {
                string t = File.Exists(file) ? File.ReadAllText(file) : "";
                if (t.Contains(part)) return t;
                Thread.Sleep(100);
            }
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }
    }
}
