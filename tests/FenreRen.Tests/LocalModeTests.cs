using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using Xunit;

namespace FenreRen.Tests
{
    /// <summary>Local mode: MusicProgressReader on the media-session stand-in.</summary>
    public class LocalModeTests
    {
        internal static readonly string Bin = AppContext.BaseDirectory;

        /// <summary>
        /// A unique folder under the test home for each test keeps session files apart.
        /// </summary>
        internal static string NewDir()
        {
            var d = Path.Combine(TestEnv.Home, "local-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Writes the media-session stand-in's file: one QQ Music session.</summary>
        internal static void WriteSession(string file, string title, string artist, string status, double posMs, double durMs, DateTimeOffset at)
        {
            // The anonymous object's property names become the JSON keys of the session file, and
            // updatedAt is in Unix milliseconds.
            var s = new[] { new { appId = "QQMusic.exe", title, artist, album = "", status, positionMs = posMs, durationMs = durMs, updatedAt = at.ToUnixTimeMilliseconds() } };
            File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(s));
            // Writing a temporary file and moving it over the target means a reader never sees a
            // half-written file.
            File.Move(file + ".tmp", file, true);
        }

        internal static Process Start(string exe, string sessions, string args)
        {
            var psi = new ProcessStartInfo(Path.Combine(Bin, exe), args) { RedirectStandardOutput = true, UseShellExecute = false };
            psi.Environment["FENREREN_MEDIA_SESSIONS"] = sessions;
            return Process.Start(psi);
        }

        [Fact]
        public void Reader_once_prints_the_session_line_extrapolated_and_writes_json_out()
        {
            var dir = NewDir();
            string sess = Path.Combine(dir, "sessions.json"), outFile = Path.Combine(dir, "progress.json");
            // Playing at 60 s as of one second ago, so the reader should report about 61 s.
            WriteSession(sess, "晴天回声", "林间", "Playing", 60000, 200000, DateTimeOffset.UtcNow.AddSeconds(-1));
            using var p = Start("MusicProgressReader", sess, "--once --json-out " + outFile);
            // Standard output is read to the end before waiting for exit, so a full output pipe
            // cannot block the reader.
            var line = JsonDocument.Parse(p.StandardOutput.ReadToEnd()).RootElement;
            Assert.True(p.WaitForExit(10000));
            Assert.Equal(0, p.ExitCode);
            Assert.Equal("晴天回声", line.GetProperty("title").GetString());
            Assert.Equal("smtc", line.GetProperty("source").GetString());
            Assert.Equal(200000, line.GetProperty("end").GetDouble());
            // The range from 61000 to 64000 leaves up to 3 s for starting the process.
            Assert.InRange(line.GetProperty("pos").GetDouble(), 61000, 64000);
            var mod = JsonDocument.Parse(File.ReadAllText(outFile)).RootElement;
            Assert.Equal("Playing", mod.GetProperty("status").GetString());
            // The --json-out file uses the session's field names and holds the same position as
            // the printed line.
            Assert.Equal(line.GetProperty("pos").GetDouble(), mod.GetProperty("positionMs").GetDouble());
        }

        [Fact]
        public void Reader_service_broadcasts_on_its_pipe_and_a_second_instance_exits_3()
        {
            var dir = NewDir();
            string sess = Path.Combine(dir, "sessions.json"), log = Path.Combine(dir, "reader.log");
            string pipe = "fenreren-test-" + Guid.NewGuid().ToString("N");
            // Paused two seconds ago: a paused position is not advanced, so the reader must report
            // exactly 30000.
            WriteSession(sess, "Night Drive", "Nova/Kite", "Paused", 30000, 200000, DateTimeOffset.UtcNow.AddSeconds(-2));
            using var p = Start("MusicProgressReader", sess, "--smtc-only --pipe " + pipe + " --log " + log + " --interval 20");
            try
            {
                using var stalled = new NamedPipeClientStream(".", pipe, PipeDirection.In);   // connected, never reads
                stalled.Connect(10000);
                using var c = new NamedPipeClientStream(".", pipe, PipeDirection.In);
                c.Connect(10000);
                using var r = new StreamReader(c);
                JsonElement line;
                // Lines without a string title are skipped until the session shows up.
                do line = JsonDocument.Parse(r.ReadLine()).RootElement;
                while (line.GetProperty("title").ValueKind != JsonValueKind.String);
                Assert.Equal("Paused", line.GetProperty("status").GetString());
                Assert.Equal(30000, line.GetProperty("pos").GetDouble());
                // Once the stalled client's pipe is full, the reading one still gets its lines.
                for (int i = 0; i < 300; i++) Assert.True(r.ReadLineAsync().Wait(5000), "line " + i);

                // A second reader on the same pipe name exits with code 3 while the first still
                // holds the pipe.
                using var second = Start("MusicProgressReader", sess, "--pipe " + pipe);
                Assert.True(second.WaitForExit(10000));
                Assert.Equal(3, second.ExitCode);
                // The --log file records the broadcast lines, including the session title.
                Assert.Contains("\"title\":\"Night Drive\"", File.ReadAllText(log));
            }
            finally { p.Kill(); p.WaitForExit(); }
        }
        /// <summary>Reads the reader's pipe lines until one matches, for at most 30 s.</summary>
        static JsonElement Until(StreamReader r, Func<JsonElement, bool> match)
        {
            // Returns the first matching line; after 30 s of non-matching lines, it throws
            // TimeoutException.
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed < TimeSpan.FromSeconds(30))
            {
                var line = JsonDocument.Parse(r.ReadLine()).RootElement;
                if (match(line)) return line;
            }
            throw new TimeoutException("no such line");
        }

        [Fact]
        public void Reader_locks_onto_the_players_position_in_memory_reports_a_seek_and_unlocks_when_the_session_disagrees()
        {
            var dir = NewDir();
            string sess = Path.Combine(dir, "sessions.json"), pipe = "fenreren-test-" + Guid.NewGuid().ToString("N");
            var psi = new ProcessStartInfo(Path.Combine(Bin, "QQMusic"), "\"Night Drive\" Nova/Kite 200000 40000") { RedirectStandardInput = true, RedirectStandardOutput = true };
            psi.Environment["FENREREN_MEDIA_SESSIONS"] = sess;
            using var player = Process.Start(psi);
            using var reader = Start("MusicProgressReader", sess, "--pipe " + pipe + " --verify-sec 1");
            try
            {
                // The player's first output line ends with an address, and the reader's memory
                // lock must report the same address, compared ignoring case.
                string at = player.StandardOutput.ReadLine().Split(' ')[^1];
                using var c = new NamedPipeClientStream(".", pipe, PipeDirection.In);
                c.Connect(10000);
                using var r = new StreamReader(c);
                // Once the reader takes the position from the player's memory, it reports source
                // memory and locked true.
                var locked = Until(r, l => l.GetProperty("source").GetString() == "memory");
                Assert.True(locked.GetProperty("locked").GetBoolean());
                Assert.Equal(at, locked.GetProperty("addr").GetString(), ignoreCase: true);

                // A seek to 100 s must show up as a line flagged seek, with the position between
                // 100 and 105 s.
                player.StandardInput.WriteLine("seek 100000");
                var seek = Until(r, l => l.GetProperty("seek").GetBoolean());
                Assert.InRange(seek.GetProperty("pos").GetDouble(), 100000, 105000);

                // A new song makes the session disagree with the locked value, so the reader drops
                // the lock and falls back to the session (smtc).
                player.StandardInput.WriteLine("song 星河|白羽|300000");
                Until(r, l => l.GetProperty("title").GetString() == "星河");
                var unlocked = Until(r, l => !l.GetProperty("locked").GetBoolean());
                Assert.Equal("smtc", unlocked.GetProperty("source").GetString());
            }
            finally
            {
                // Both processes are killed even when an assertion fails, so neither outlives the
                // test.
                reader.Kill(); player.Kill();
                reader.WaitForExit(); player.WaitForExit();
            }
        }
    }
}
