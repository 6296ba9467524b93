/*
 * Unpacks and launches a bundled MusicListsGUI helper program at most once per game session
 * without blocking the caller. Boot checks the auto-start setting and hands off to Worker on a
 * background thread. Worker looks for an existing exe, extracts the runtime zip into InstalledDir
 * when needed, leaves a legacy install that has its own launcher alone, and passes the chosen exe
 * to StartIfNeeded. Extract keeps a stamp file beside the install folder recording the zip's size
 * and write time, so an unchanged zip is not unpacked again. StartIfNeeded skips launching when a
 * process with that name already runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using BepInEx;

namespace FenreRen
{
    /// <summary>
    /// 本地模式的在端启动器：
    ///
    /// • 运行时解压在 Peak 根目录的 .\BepInEx\FenreRen\Local\MusicListsGUI\。
    /// • .\BepInEx\plugins\FenreRen\MusicListsGUI.runtime.zip → 连目录解到 ...\Local\MusicListsGUI\，
    /// 用 .installed 记录解压状态（压缩包没变就不重解），再 Process.Start。
    /// • 兼容老装法：若 plugins\MusicListsGUI\ 下已有 exe 且带启动器插件，就不碰（交给该启动器管）。
    /// • 只在 BepInEx/FenreRen/ 与 plugins\MusicListsGUI\ 下找 exe，不在游戏里的其它位置乱扫。
    /// 任何失败都只打一行日志，不影响其它功能，玩家仍可自己点开 exe。
    /// </summary>
    internal static class LocalRuntime
    {
        private const string Tag = "[本地]";
        private const string FolderName = "MusicListsGUI";
        private const string ExeName = "MusicListsGUI.exe";
        /// <summary>
        /// Set on the first Boot call even when auto-start is off or the thread fails to start, so
        /// later calls do nothing.
        /// </summary>
        private static bool _started;

        internal static string InstalledDir
        {
            // Null on failure. ExePath passes the null through, and Extract rejects it.
            get { try { return Path.Combine(Paths.BepInExRootPath, "FenreRen", "Local", FolderName); } catch { return null; } }
        }

        internal static string ExePath
        {
            get { string d = InstalledDir; return d == null ? null : Path.Combine(d, ExeName); }
        }

        internal static string LegacyExe
        {
            // 老装法的位置
            get { try { return Path.Combine(Paths.PluginPath, FolderName, ExeName); } catch { return null; } }
        }

        internal static string RuntimeZipPath
        {
            get { try { return Path.Combine(Paths.PluginPath, "FenreRen", "MusicListsGUI.runtime.zip"); } catch { return null; } }
        }

        internal static void Boot()
        {
            if (_started) return;
            _started = true;
            try
            {
                // A missing config entry counts as enabled; only an explicit false stops the
                // launch.
                if (Plugin.LocalAutoStart != null && !Plugin.LocalAutoStart.Value)
                {
                    Plugin.Log.LogInfo(Tag + " 自动启动已关闭（[本地] AutoStart=false），需要时请手动运行 " + ExeName);
                    return;
                }
                // Extraction and process start run off the caller's thread, so a large zip does
                // not stall it.
                Thread th = new Thread(Worker);
                th.IsBackground = true;
                th.Name = "FenreRen-LocalBoot";
                th.Start();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(Tag + " 启动本地模式运行时失败：" + ex.Message);
            }
        }

        private static void Worker()
        {
            try
            {
                // Once an exe exists at the legacy location the zip is not consulted. An extracted
                // exe goes through Extract's stamp check, so a changed zip is unpacked again.
                string exe = FindExe();
                if (exe == null || exe == ExePath && File.Exists(RuntimeZipPath))
                {
                    string zip = RuntimeZipPath;
                    if (zip == null || !File.Exists(zip))
                    {
                        Plugin.Log.LogInfo(Tag + " 没找到运行时压缩包，本地模式需要手动安装 MusicListsGUI");
                        return;
                    }
                    string dir = InstalledDir;
                    if (!Extract(zip, dir)) return;
                    exe = Path.Combine(dir, ExeName);
                }
                else if (IsLegacyWithLauncher(exe))
                {
                    Plugin.Log.LogInfo(Tag + " 检测到她的启动器插件，交给它启动，本模组不重复拉起");
                    return;
                }
                // Reached for a legacy exe without a launcher DLL, an installed exe whose zip is
                // gone, or an install that Extract has just confirmed or rebuilt.
                StartIfNeeded(exe);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(Tag + " 准备本地运行时出错：" + ex.Message);
            }
        }

        private static bool IsLegacyWithLauncher(string exe)
        {
            try
            {
                string legacy = LegacyExe;
                if (legacy == null || exe == null) return false;
                // Only the legacy path can count; an exe in InstalledDir never does.
                if (!string.Equals(exe, legacy, StringComparison.OrdinalIgnoreCase)) return false;
                string dir = Path.GetDirectoryName(exe);
                // The presence of the launcher DLL beside the exe is the only test.
                return File.Exists(Path.Combine(dir, "MusicListsGUILauncher.dll"));
            }
            catch { return false; }
        }

        // 先找老位置，再找安装目录
        private static string FindExe()
        {
            // The legacy location wins when both copies exist, which is what makes Worker skip the
            // zip.
            try { if (File.Exists(LegacyExe)) return LegacyExe; } catch { }
            try { if (File.Exists(ExePath)) return ExePath; } catch { }
            return null;
        }

        private static bool Extract(string zip, string dir)
        {
            if (string.IsNullOrEmpty(dir)) return false;
            // The stamp sits beside the folder rather than inside it, so deleting the folder for
            // re-extraction leaves it alone. For example, ...\Local\MusicListsGUI.installed.
            string stamp = dir.TrimEnd('\\', '/') + ".installed";
            string bundle;
            // Size and last-write ticks identify the zip, so a zip with a different size or write
            // time counts as changed. If reading them fails, "?" is compared instead.
            try { FileInfo fi = new FileInfo(zip); bundle = fi.Length + ":" + fi.LastWriteTimeUtc.Ticks; }
            catch { bundle = "?"; }

            try
            {
                // Needs both the exe and a matching stamp, so a deleted exe forces a fresh
                // extraction.
                if (File.Exists(Path.Combine(dir, ExeName)) && File.Exists(stamp) &&
                    string.Equals(File.ReadAllText(stamp).Trim(), bundle, StringComparison.Ordinal))
                {
                    Plugin.Log.LogInfo(Tag + " 运行时已就绪：" + dir);
                    return true;
                }
                Stopwatch sw = Stopwatch.StartNew();
                // The old folder is wiped first because this ExtractToDirectory overload throws
                // when a target file already exists.
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
                ZipFile.ExtractToDirectory(zip, dir);
                // A failed stamp write is ignored; the next session then extracts again.
                try { File.WriteAllText(stamp, bundle); } catch { }
                Plugin.Log.LogInfo(Tag + " 运行时解压完成（" + sw.ElapsedMilliseconds + " ms）：" + dir);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(Tag + " 解压运行时失败：" + ex.Message + "（本地模式会显示「未检测到」，其余功能不受影响）");
                return false;
            }
        }

        private static void StartIfNeeded(string exe)
        {
            if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) return;
            try
            {
                // Process names carry no extension, so the folder name matches the exe's base
                // name. If this check throws, the start is still attempted.
                Process[] running = Process.GetProcessesByName(FolderName);
                if (running != null && running.Length > 0)
                {
                    Plugin.Log.LogInfo(Tag + " " + FolderName + " 已在运行（pid " + running[0].Id + "），不重复启动");
                    return;
                }
            }
            catch { }
            try
            {
                // The working directory is the exe's own folder, so relative paths the program
                // uses resolve there. The program starts directly rather than through the shell.
                ProcessStartInfo psi = new ProcessStartInfo(exe)
                {
                    WorkingDirectory = Path.GetDirectoryName(exe),
                    UseShellExecute = false
                };
                Process p = Process.Start(psi);
                Plugin.Log.LogInfo(Tag + " 已启动 " + FolderName + (p != null ? "（pid " + p.Id + "）" : ""));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(Tag + " 启动 " + FolderName + " 失败：" + ex.Message);
            }
        }
    }
}
