// Stands in for the game and BepInEx's chainloader: lays out a game folder (BepInEx/plugins, BepInEx/config),
// loads the plug-in assemblies under BepInEx/plugins, creates each BepInPlugin class on its own GameObject in
// dependency order, makes the main camera, runs frames at 60 fps and takes commands from the terminal or a
// script file (see `help`).
// With --room it joins that Photon room (the relay at FENREREN_PHOTON_RELAY) under the nick name, as a player would.
//   GameHost [--game DIR] [--plugin NAME=FILE_OR_DIR]... [--script FILE] [--room NAME [--nick NAME]]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace GameHost
{
    public static class Program
    {
        private static readonly BlockingCollection<string> Commands = new BlockingCollection<string>();
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");
        private static string _plugins;

        public static int Main(string[] args)
        {
            string game = "game", script = null, room = null, nick = "Player";
            var adds = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--game") game = args[++i];
                else if (args[i] == "--plugin") adds.Add(args[++i]);
                else if (args[i] == "--script") script = Path.GetFullPath(args[++i]);
                else if (args[i] == "--room") room = args[++i];
                else if (args[i] == "--nick") nick = args[++i];
                else { Console.Error.WriteLine("unknown argument " + args[i]); return 2; }
            }
            Layout(game, adds);
            // Like the game's process, this one runs in the game folder (plug-ins keep files relative to it).
            Directory.SetCurrentDirectory(Paths.GameRootPath);
            // The scene's main camera, as the game has one before the plug-ins start.
            var cam = new GameObject("Main Camera") { tag = "MainCamera" };
            cam.AddComponent<Camera>();
            cam.AddComponent<AudioListener>();
            cam.transform.position = new Vector3(0f, 1.6f, 0f);
            var loaded = LoadPlugins();
            Log.LogInfo($"Chainloader startup complete. {loaded} plugins loaded.");
            if (room != null)
            {
                Photon.Pun.PhotonNetwork.NickName = nick;
                if (!Photon.Pun.PhotonNetwork.JoinOrCreateRoom(room)) Log.LogError("Cannot join room " + room + ": FENREREN_PHOTON_RELAY is not set");
            }
            var reader = new Thread(() => Read(script)) { IsBackground = true };
            reader.Start();
            Commands.Add("__frame");
            return new Loop().Run();
        }

        // ---------- the game folder ----------
        private static void Layout(string game, List<string> adds)
        {
            Directory.CreateDirectory(game);
            Paths.SetGameRoot(game);
            _plugins = Paths.PluginPath;
            Directory.CreateDirectory(_plugins);
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), "");
            // The OS fonts folder (SpecialFolder.Fonts, ~/.fonts here) holds Windows' Microsoft YaHei, which FenreRen's 3D
            // lyrics look up by file name: this machine's DejaVu Sans (Debian fonts-dejavu-core) stands in for it.
            string yahei = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts, Environment.SpecialFolderOption.Create), "msyh.ttc");
            try { if (!File.Exists(yahei)) File.CreateSymbolicLink(yahei, "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"); }
            catch (IOException e) { Log.LogWarning("No system font for the lyrics: " + e.Message); }
            EngineHost.LogSink = (level, m) => new ManualLogSource("Unity Log").Log(level == "Error" ? LogLevel.Error : level == "Warning" ? LogLevel.Warning : LogLevel.Info, m);
            // The host's own assemblies (the engine and BepInEx stand-ins and theirs) are never copied beside a plug-in.
            var own = new HashSet<string>(Directory.GetFiles(AppContext.BaseDirectory, "*.dll").Select(Path.GetFileName), StringComparer.OrdinalIgnoreCase);
            foreach (var a in adds)
            {
                int eq = a.IndexOf('=');
                if (eq <= 0) throw new ArgumentException("--plugin wants NAME=FILE_OR_DIR: " + a);
                string dest = Path.Combine(_plugins, a.Substring(0, eq)), src = a.Substring(eq + 1);
                Directory.CreateDirectory(dest);
                var files = Directory.Exists(src) ? Directory.GetFiles(src) : new[] { src };
                foreach (var f in files.Where(f => !own.Contains(Path.GetFileName(f))))
                    CopyFile(f, Path.Combine(dest, Path.GetFileName(f)));
            }
        }

        private static void CopyFile(string from, string to)
        {
            File.Copy(from, to, true);
            // A copied program keeps its execute bit.
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(to, File.GetUnixFileMode(from));
        }

        // ---------- loading the plug-ins ----------
        private static int LoadPlugins()
        {
            AssemblyLoadContext.Default.Resolving += (ctx, name) =>
            {
                var f = Directory.GetFiles(_plugins, name.Name + ".dll", SearchOption.AllDirectories).FirstOrDefault();
                return f == null ? null : ctx.LoadFromAssemblyPath(Path.GetFullPath(f));
            };
            var loadedNames = new HashSet<string>(AppDomain.CurrentDomain.GetAssemblies().Select(x => x.GetName().Name));
            var found = new List<(Type type, BepInPlugin meta, BepInDependency[] deps)>();
            foreach (var dll in Directory.GetFiles(_plugins, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                Type[] types;
                try
                {
                    var an = AssemblyName.GetAssemblyName(dll);
                    if (loadedNames.Contains(an.Name)) continue;
                    var asm = AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.GetFullPath(dll));
                    loadedNames.Add(an.Name);
                    try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                }
                catch (BadImageFormatException) { continue; }
                catch (Exception e) { Log.LogError($"Could not load {dll}: {e.Message}"); continue; }
                foreach (var t in types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var meta = t.GetCustomAttribute<BepInPlugin>();
                    if (meta != null) found.Add((t, meta, t.GetCustomAttributes<BepInDependency>().ToArray()));
                }
            }
            var byGuid = found.GroupBy(f => f.meta.GUID).ToDictionary(g => g.Key, g => g.First());
            var done = new HashSet<string>();
            int count = 0;
            void Create((Type type, BepInPlugin meta, BepInDependency[] deps) p, HashSet<string> path)
            {
                if (done.Contains(p.meta.GUID) || !path.Add(p.meta.GUID)) return;
                foreach (var d in p.deps)
                {
                    if (byGuid.TryGetValue(d.DependencyGUID, out var dep)) Create(dep, path);
                    else if ((d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                    {
                        Log.LogError($"Could not load [{p.meta.Name} {p.meta.Version}] because it is missing the dependency {d.DependencyGUID}");
                        done.Add(p.meta.GUID);
                        return;
                    }
                }
                done.Add(p.meta.GUID);
                Log.LogInfo($"Loading [{p.meta.Name} {p.meta.Version}]");
                try { new GameObject(p.meta.Name).AddComponent(p.type); count++; }
                catch (Exception e) { Log.LogError($"Error loading [{p.meta.Name}]: {e}"); }
            }
            foreach (var p in byGuid.Values.OrderBy(p => p.meta.GUID, StringComparer.Ordinal)) Create(p, new HashSet<string>());
            return count;
        }

        // ---------- commands ----------
        private static void Read(string script)
        {
            try
            {
                var input = script != null ? new StreamReader(script) : Console.In;
                string line;
                while ((line = input.ReadLine()) != null) Commands.Add(line);
            }
            catch (Exception e) { Console.Error.WriteLine("command input: " + e.Message); }
            Commands.Add("quit");
        }

        internal static bool TryNext(out string cmd) => Commands.TryTake(out cmd);
    }
}
