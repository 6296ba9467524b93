using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace FenreRen.Tests
{
    /// <summary>
    /// Runs stubs/GameHost as its own process (the engine stand-in is process-wide) on a fresh game folder,
    /// sends it commands and collects what it prints. Dispose quits it and removes the folder.
    /// </summary>
    sealed class GameHostRun : IDisposable
    {
        public static readonly string Root = FindRoot();
        /// <summary>The build configuration this test assembly was built in (bin/CONFIG/net10.0).</summary>
        public static readonly string Config = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/', '\\')).Parent.Name;
        public static string Out(string project, string tfm) => Path.Combine(Root, project, "bin", Config, tfm);

        public readonly string Game = Path.Combine(TestEnv.Home, "game-" + Guid.NewGuid().ToString("N"));
        /// <summary>More GameHost arguments (e.g. --room R --nick N), set before start.</summary>
        public readonly List<string> Args = new List<string>();
        private readonly Process _p;
        private readonly List<string> _lines = new List<string>();

        private static string FindRoot()
        {
            var d = new DirectoryInfo(AppContext.BaseDirectory);
            while (d != null && !File.Exists(Path.Combine(d.FullName, "FenreRen.slnx"))) d = d.Parent;
            return d?.FullName ?? throw new InvalidOperationException("FenreRen.slnx not found above " + AppContext.BaseDirectory);
        }

        /// <summary>Writes a cfg file into the game folder before start (BepInEx/config/NAME).</summary>
        public GameHostRun Cfg(string file, string text)
        {
            Directory.CreateDirectory(Path.Combine(Game, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(Game, "BepInEx", "config", file), text);
            return this;
        }

        public GameHostRun(Action<GameHostRun> before, IDictionary<string, string> env, params string[] plugins)
        {
            Directory.CreateDirectory(Game);
            before?.Invoke(this);
            var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            psi.ArgumentList.Add(Path.Combine(Out("stubs/GameHost", "net10.0"), "GameHost.dll"));
            psi.ArgumentList.Add("--game"); psi.ArgumentList.Add(Game);
            foreach (var p in plugins) { psi.ArgumentList.Add("--plugin"); psi.ArgumentList.Add(p); }
            foreach (var a in Args) psi.ArgumentList.Add(a);
            if (env != null) foreach (var kv in env) psi.Environment[kv.Key] = kv.Value;
            _p = Process.Start(psi);
            _p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) { _lines.Add(e.Data); Monitor.PulseAll(_lines); } };
            _p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_lines) { _lines.Add("! " + e.Data); Monitor.PulseAll(_lines); } };
            _p.BeginOutputReadLine(); _p.BeginErrorReadLine();
        }

        public string Output { get { lock (_lines) return string.Join("\n", _lines); } }
        public bool Exited => _p.HasExited;

        public void Send(string command) { _p.StandardInput.WriteLine(command); _p.StandardInput.Flush(); }

        /// <summary>Waits for a printed line containing text (after line number from) and returns it.</summary>
        public string WaitFor(string text, int ms = 30000, int from = 0)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            lock (_lines)
                while (true)
                {
                    var hit = _lines.Skip(from).FirstOrDefault(l => l.Contains(text));
                    if (hit != null) return hit;
                    var left = until - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) throw new TimeoutException($"no line with \"{text}\" in:\n{string.Join("\n", _lines)}");
                    Monitor.Wait(_lines, left);
                }
        }

        public int LineCount { get { lock (_lines) return _lines.Count; } }

        /// <summary>Sends quit and waits for the process to end.</summary>
        public bool Quit(int ms = 20000)
        {
            if (_p.HasExited) return true;
            try { Send("quit"); } catch (IOException) { }
            return _p.WaitForExit(ms);
        }

        public void Dispose()
        {
            if (!Quit()) try { _p.Kill(true); } catch { }
            _p.Dispose();
            try { Directory.Delete(Game, true); } catch { }
        }
    }
}
