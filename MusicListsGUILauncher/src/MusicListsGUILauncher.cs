/*
 * Launches the MusicListsGUI.exe panel when the game starts and can close it again when the game
 * exits. The plugin's Boot coroutine waits for an optional delay, then locates the exe beside the
 * plugin dll with ResolveExe and starts it with Launch. The handle is kept in a static field that
 * OnDestroy later passes to Shutdown. LauncherCore reports failure through null returns and out
 * strings instead of exceptions. A panel that was already running is reused and never stored, so
 * the game never closes it.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace MusicListsGUILauncher
{
    /// <summary>
    /// 纯逻辑内核（无 BepInEx/Unity 依赖），便于本地静态校验。
    /// 插件 = 定位 exe → 启动 → 保存进程句柄 → 游戏退出时关闭。
    /// </summary>
    public static class LauncherCore
    {
        public const string ExeName = "MusicListsGUI.exe";

        /// <summary>是否已有面板进程在运行（避免重复开两个）。</summary>
        public static bool IsAlreadyRunning()
        {
            try
            {
                // The name is matched without its extension. A process whose HasExited throws
                // counts as not running, and if enumeration itself fails the result is false, so
                // Launch goes ahead.
                return Process.GetProcessesByName("MusicListsGUI")
                              .Any(p => { try { return !p.HasExited; } catch { return false; } });
            }
            catch { return false; }
        }

        /// <summary>按固定文件名在插件目录找 exe；找不到返回 null。</summary>
        public static string ResolveExe(string pluginDir)
        {
            var p = Path.Combine(pluginDir, ExeName);
            return File.Exists(p) ? p : null;
        }

        /// <summary>
        /// 启动进程。已有面板正在运行则复用（返回 null 但不算失败）。
        /// error 通过 out 返回，绝不抛出。
        /// </summary>
        public static Process Launch(string exePath, string extraArgs, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
            { error = "exe not found: " + exePath; return null; }
            // Boot compares against this exact text to log a reuse instead of an error, so both
            // places must change together.
            if (IsAlreadyRunning())
            { error = "already running"; return null; }
            try
            {
                // The working directory is the exe's own folder rather than the game's.
                // UseShellExecute is false so Process.Start returns the process object for later
                // shutdown.
                var psi = new ProcessStartInfo
                {
                    FileName = exePath,
                    WorkingDirectory = Path.GetDirectoryName(exePath),
                    UseShellExecute = false,
                    CreateNoWindow = false,
                };
                if (!string.IsNullOrEmpty(extraArgs)) psi.Arguments = extraArgs;
                var p = Process.Start(psi);
                if (p == null) { error = "Process.Start returned null"; return null; }
                return p;
            }
            catch (Exception ex) { error = ex.GetType().Name + ": " + ex.Message; return null; }
        }

        /// <summary>
        /// 结束面板进程。graceful：给主窗口一次机会自行退出，
        /// 等 graceMs 毫秒不退再强制结束，最后短等回收。绝不抛、绝不死等。
        /// </summary>
        public static void Shutdown(Process p, bool graceful, int graceMs)
        {
            if (p == null) return;
            try
            {
                // The graceful path sends a close to the main window and returns if the process
                // exits within graceMs. Otherwise, or when graceful is false, it kills the process
                // and waits up to 2000 ms. With graceMs 3000 the call can block about 5 seconds.
                // Any exception, such as the process exiting between checks, is swallowed.
                if (p.HasExited) return;
                if (graceful)
                {
                    try { p.CloseMainWindow(); } catch { }
                    if (p.WaitForExit(graceMs)) return;
                }
                p.Kill();
                p.WaitForExit(2000);
            }
            catch { }
        }
    }

    [BepInPlugin(GUID, NAME, VERSION)]
    public class MusicListsGUILauncherPlugin : BaseUnityPlugin
    {
        public const string GUID = "com.peak.musiclistsgui.launcher";
        public const string NAME = "MusicListsGUILauncher";
        public const string VERSION = "1.1.26";

        internal static ManualLogSource Log;
        /// <summary>
        /// This is set only when this plugin started the panel. It stays null when the plugin is
        /// disabled, the exe is missing or the panel is reused, and OnDestroy then does nothing.
        /// </summary>
        private static Process _proc;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _closeWithGame;
        private static ConfigEntry<int> _startDelaySec;
        private static ConfigEntry<string> _extraArgs;

        private void Awake()
        {
            Log = Logger;
            _enabled = Config.Bind("Startup", "Enabled", true,
                "游戏启动时自动打开 MusicListsGUI 面板。");
            _closeWithGame = Config.Bind("Startup", "CloseWithGame", true,
                "游戏退出时关闭这个面板（先正常关闭，3 秒不退再强制结束）。");
            _startDelaySec = Config.Bind("Startup", "StartDelaySec", 0,
                "延迟多少秒再启动，给游戏加载留点余量。");
            _extraArgs = Config.Bind("Startup", "ExtraArgs", "",
                "传给 MusicListsGUI.exe 的额外参数（一般留空）。");
            if (!_enabled.Value) { Log.LogInfo("[MusicListsGUILauncher] disabled by config, skip."); return; }
            StartCoroutine(Boot());
        }

        private IEnumerator Boot()
        {
            // Values are clamped to 0..60: 90 gives sixty one-second waits and -5 gives none.
            // Realtime waits are not slowed by the game's time scale.
            var delay = Mathf.Clamp(_startDelaySec.Value, 0, 60);
            for (var i = 0; i < delay; i++) yield return new WaitForSecondsRealtime(1f);

            // The exe must sit in the same folder as this plugin's dll.
            var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var exe = LauncherCore.ResolveExe(dir);
            if (exe == null)
            {
                Log.LogWarning("[MusicListsGUILauncher] " + LauncherCore.ExeName + " not found beside the dll: " + dir);
                yield break;
            }
            string err;
            var p = LauncherCore.Launch(exe, _extraArgs.Value, out err);
            if (p == null)
            {
                // 已有面板在跑算复用，属正常
                if (err == "already running")
                    Log.LogInfo("[MusicListsGUILauncher] panel already running, reuse it.");
                else
                    Log.LogError("[MusicListsGUILauncher] launch failed: " + err);
                yield break;
            }
            _proc = p;
            Log.LogInfo("[MusicListsGUILauncher] panel started, pid=" + p.Id + " exe=" + exe);
        }

        private void OnDestroy()
        {
            if (_proc == null) return;
            // If the config entries were never bound, graceful is false and Shutdown kills the
            // panel directly. If CloseWithGame is false, the handle is dropped and the panel keeps
            // running.
            bool graceful = _closeWithGame != null && _closeWithGame.Value;
            if (_closeWithGame != null && !_closeWithGame.Value) { _proc = null; return; }
            Log.LogInfo("[MusicListsGUILauncher] shutting panel down (graceful=" + graceful + ")");
            // 3000 ms is the three-second grace period promised in the CloseWithGame description.
            LauncherCore.Shutdown(_proc, graceful, 3000);
            _proc = null;
        }
    }
}
