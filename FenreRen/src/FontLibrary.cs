/*
 * Maps installed font family names to loadable .ttf/.ttc/.otf files on disk and builds the list a
 * font picker steps through. The first call to a scanning member runs Scan once: it probes the
 * fixed file names in Preferred, then reads the Fonts registry key from HKLM (64- and 32-bit
 * views) and HKCU. Only the first path recorded for a family is kept, so earlier sources win.
 * ResolvePath turns each registry value into an existing absolute path or null, and Register
 * splits value names into family aliases. BuildCycle then derives the picker list from the filled
 * map, while AutoFiles and Fallbacks return ordered, de-duplicated file lists for captions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace FenreRen
{
    /// <summary>
    /// 端上字体库：枚举系统已装字体 family 名 → 可加载的本地字体文件（.ttf/.ttc/.otf）绝对路径。
    /// 给 TMP 动态字体用。
    /// 也给 CC 字幕（CaptionOverlay）用，所以 PickCaption/FitCaption 也在这。
    /// </summary>
    internal static class FontLibrary
    {
        /// <summary>
        /// Subkey read under each hive by ScanKey; its value names are display names such as "Segoe
        /// UI (TrueType)" and its values are file names or full paths.
        /// </summary>
        private const string FontsKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts";

        // 优先序：(family 名, 期望的字体文件名, 简称)。
        // 注册表 value 名会带 "(TrueType)" 这类后缀，不能直接拿 family 名拼文件名，这里两边分开管。
        private static readonly string[,] Preferred = {
            { "Microsoft YaHei", "msyh.ttc", "雅黑" },
            { "Microsoft JhengHei", "msjh.ttc", "正黑" },
            { "SimHei", "simhei.ttf", "黑体" },
            { "SimSun", "simsun.ttc", "宋体" },
            { "DengXian", "Deng.ttf", "等线" },
            { "KaiTi", "simkai.ttf", "楷体" },
            { "FangSong", "simfang.ttf", "仿宋" },
            { "Yu Gothic", "YuGothM.ttc", "游黑体" },
            { "Meiryo", "meiryo.ttc", "Meiryo" },
            { "Malgun Gothic", "malgun.ttf", "Malgun" },
        };

        // 兜底字体文件：malgun（韩）、tahoma（拉丁）、YuGothM（日）、meiryo、msjh。都按"固定文件名"拼，
        // 没装就跳过不报错。
        private static readonly string[] FallbackFiles = { "malgun.ttf", "malgunsl.ttf", "tahoma.ttf", "YuGothM.ttc", "meiryo.ttc", "msjh.ttc" };

        /// <summary>
        /// One picker entry. An entry with empty Family and File is the automatic choice, which
        /// BuildCycle always puts first.
        /// </summary>
        internal sealed class Option

        {
            internal readonly string Family;   // 注册表原值；"" = 自动（由下面的常见字体链挑）
            internal readonly string File;     // 它对应的字体文件绝对路径，"" = 你机器没有这款
            internal readonly string Label;    // 简称，给屏显用

            /// <summary>
            /// Nulls become empty strings, so callers can test Length without null checks.
            /// </summary>
            internal Option(string family, string file, string label)
            {
                Family = family ?? "";
                File = file ?? "";
                Label = label ?? "";
            }
        }

        /// <summary>
        /// Maps a family name to an absolute font file path, with case-insensitive keys. Entries
        /// are only added and never replaced, so a family keeps the first path it was given.
        /// </summary>
        private static readonly Dictionary<string, string> _map =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Null until Scan finishes. It is then built by BuildCycle, or set to the automatic-only
        /// list when Scan throws.
        /// </summary>
        private static List<Option> _cycle;    // 选字按钮过一遍的清单
        /// <summary>
        /// Set before any scanning work, so a scan that throws part-way is not retried.
        /// </summary>
        private static bool _scanned;

        /// <summary>
        /// Reading the count forces the scan, so it reports the families found rather than zero
        /// before first use.
        /// </summary>
        internal static int Count { get { Scan(); return _map.Count; } }

        private static string FontsDir
        {
            // Falls back to the usual Windows fonts folder when the special-folder lookup throws.
            get { try { return Environment.GetFolderPath(Environment.SpecialFolder.Fonts); } catch { return @"C:\Windows\Fonts"; } }
        }

        /// <summary>
        /// Returns "" on failure. ResolvePath checks Length and skips the per-user folder in that
        /// case.
        /// </summary>
        private static string UserFontsDir
        {
            // %localappdata%\Microsoft\Windows\Fonts：非管理员装的字体落这里，不扫就漏了
            get { try { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Windows\Fonts"); } catch { return ""; } }
        }

        // 枚举系统已注册字体 → family → 绝对路径。先探固定文件名，再扫三处 Fonts 注册表：
        //   ① HKLM 64-bit 视图 ② HKLM 32-bit 视图 ③ HKCU（个人字体安装）
        // 只识别 ttf/otf/ttc。
        private static void Scan()
        {
            if (_scanned) return;
            _scanned = true;   // 只扫一遍；想重扫就重启 Peak
            try
            {
                // ---- ① 固定文件名探测 ----
                for (int i = 0; i < Preferred.GetLength(0); i++)
                {
                    string fam = Preferred[i, 0];
                    string path = ResolvePath(Preferred[i, 1]);
                    // Because this probe runs before the registry scans and entries are never
                    // overwritten, a Preferred family resolves to its fixed file name even if the
                    // registry points it at another file.
                    if (path != null && !_map.ContainsKey(fam)) _map[fam] = path;
                }

                // ---- ② 扫描 HKLM（64 位视图）+ HKLM（32 位视图）+ HKCU ----
                ScanKey(RegistryHive.LocalMachine, RegistryView.Registry64, FontsKey);
                // The 32-bit view and HKCU run after the 64-bit view. Since Register never
                // overwrites, a family listed in several places keeps the path found first.
                ScanKey(RegistryHive.LocalMachine, RegistryView.Registry32, FontsKey);
                ScanKey(RegistryHive.CurrentUser, RegistryView.Default, FontsKey);

                // Runs last because it reads the map that the probes and scans filled.
                BuildCycle();
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogWarning("[字体] 扫描系统字体失败：" + ex.Message);
                // On any failure the picker still gets the automatic entry, so Cycle is not left
                // empty.
                _cycle = new List<Option> { new Option("", "", "自动") };
            }
        }

        /// <summary>
        /// Each hive and view has its own try, so a missing or unreadable key only skips that
        /// source and the remaining scans still run.
        /// </summary>
        private static void ScanKey(RegistryHive hive, RegistryView view, string sub)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                {
                    if (baseKey == null) return;
                    using (RegistryKey key = baseKey.OpenSubKey(sub))
                    {
                        if (key == null) return;
                        string[] names = key.GetValueNames();
                        for (int i = 0; i < names.Length; i++)
                        {
                            // Values that are not strings, name a non-TrueType/OpenType file or
                            // point at nothing on disk give null and are skipped.
                            string file = ResolvePath(key.GetValue(names[i]) as string);
                            if (file != null) Register(names[i], file);
                        }
                    }
                }
            }
            catch { }
        }

        // "Segoe UI (TrueType)" / "微软雅黑 & Microsoft YaHei & msyh.ttc" → family 名（可能含 '&' 分隔的别名）
        private static void Register(string entryName, string file)
        {
            if (string.IsNullOrEmpty(entryName)) return;
            string s = entryName.Trim();
            // A trailing tag is stripped only when " (" appears after the first character and the
            // name ends with ")". For example, "Segoe UI (TrueType)" becomes "Segoe UI".
            int idx = s.LastIndexOf(" (", StringComparison.Ordinal);
            if (idx > 0 && s.EndsWith(")", StringComparison.Ordinal)) s = s.Substring(0, idx);
            // Each '&'-separated alias becomes its own key for the same file. For example,
            // "Microsoft YaHei & Microsoft YaHei UI" gives two entries.
            string[] parts = s.Split('&');
            for (int i = 0; i < parts.Length; i++)
            {
                string fam = parts[i].Trim();
                if (fam.Length == 0) continue;
                // The first registration of a name wins, so scan order decides between duplicate
                // families.
                if (!_map.ContainsKey(fam)) _map[fam] = file;
            }
        }

        // 注册表 value → 可访问的绝对字体文件（ttf/ttc/otf）或 null
        private static string ResolvePath(string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            // Surrounding whitespace and double quotes are removed before any path test.
            string cleaned = value.Trim().Trim('"');
            if (cleaned.Length == 0) return null;
            try
            {
                // Only ttf/ttc/otf load; a bitmap or vector font (.fon/.fnt) never resolves.
                string ext = Path.GetExtension(cleaned).ToLowerInvariant();
                // An empty extension passes this check, so extension-less names can still be tried
                // with each allowed extension further down.
                if (ext.Length > 0 && ext != ".ttf" && ext != ".ttc" && ext != ".otf") return null;
                if (Path.IsPathRooted(cleaned))
                {
                    // Rooted values are accepted only if that exact file exists; they are never
                    // looked up in the fonts folders.
                    return File.Exists(cleaned) ? cleaned : null;
                }
                // 相对名：先 Fonts，再用户 Fonts，再补扩展名
                string inFonts = Path.Combine(FontsDir, cleaned);
                // Relative names are tried against the system folder first. For example,
                // "msyh.ttc" becomes "<Fonts>\msyh.ttc".
                if (File.Exists(inFonts)) return inFonts;
                string user = UserFontsDir;
                if (user.Length > 0)
                {
                    string inUser = Path.Combine(user, cleaned);
                    if (File.Exists(inUser)) return inUser;
                }
                // Extensions are appended only for the system fonts folder, not the per-user one.
                // The order is .ttf, then .ttc, then .otf, and the first existing file is
                // returned.
                if (Path.GetExtension(cleaned).Length == 0)
                {
                    string[] exts = { ".ttf", ".ttc", ".otf" };
                    for (int e = 0; e < exts.Length; e++)
                    {
                        string c = Path.Combine(FontsDir, cleaned + exts[e]);
                        if (File.Exists(c)) return c;
                    }
                }
            }
            catch { }
            // Invalid path characters and IO errors reach here through the empty catch and also
            // give null.
            return null;
        }

        // ============================================================
        //  取字体文件：family 名 → 磁盘文件绝对路径（或 null）
        // ============================================================

        internal static string ResolveFile(string family)
        {
            Scan();
            if (string.IsNullOrEmpty(family)) return null;
            string path;
            // The name is trimmed but otherwise must match a key apart from case. An alias works
            // only if Register or the Preferred probe stored it.
            return _map.TryGetValue(family.Trim(), out path) ? path : null;
        }

        // 自动模式顺序：优先序里（只留存在的）。给 CaptionOverlay.PickCaption / FitCaption 用。
        internal static string[] AutoFiles()
        {
            Scan();
            List<string> list = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < Preferred.GetLength(0); i++)
            {
                // Uses the fixed file names directly rather than _map, so the result follows
                // Preferred order even when the registry maps a family elsewhere.
                string path = ResolvePath(Preferred[i, 1]);
                // Rows that resolve to the same file appear once; paths are compared ignoring
                // case.
                if (path != null && seen.Add(path)) list.Add(path);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Does not call Scan. It only probes FallbackFiles through ResolvePath in array order and
        /// drops duplicates the same way AutoFiles does.
        /// </summary>
        internal static string[] Fallbacks()
        {
            List<string> list = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < FallbackFiles.Length; i++)
            {
                string path = ResolvePath(FallbackFiles[i]);
                if (path != null && seen.Add(path)) list.Add(path);
            }
            return list.ToArray();
        }

        // ============================================================
        //  选字按钮的候选（清单）
        // ============================================================

        // 清单里第一项永远是 "自动"（= 按上面的顺序挑）；后面是你机器实装的每一款（Preferred 里的 +
        // 注册表剩下的中日韩字体），去重后按出现顺序。
        internal static List<Option> Cycle { get { Scan(); return _cycle ?? (_cycle = new List<Option> { new Option("", "", "自动") }); } }

        private static void BuildCycle()
        {
            _cycle = new List<Option> { new Option("", "", "自动") };
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // ① 常见字体（已记录的路径，否则按固定文件名）
            for (int i = 0; i < Preferred.GetLength(0); i++)
            {
                string fam = Preferred[i, 0];
                string label = Preferred[i, 2];
                // Prefers the path already mapped for the family and only then probes the fixed
                // file name. A path found by the probe is also written back into the map.
                string path = ResolveFileNoScan(fam) ?? ResolvePath(Preferred[i, 1]);
                if (path == null) continue;
                if (!_map.ContainsKey(fam)) _map[fam] = path;
                // seen holds family names, so a Preferred family cannot be added again by the
                // registry pass below.
                if (seen.Add(fam))
                    _cycle.Add(new Option(fam, path, label));
            }

            // ② 注册表里剩下的字体族（按名排序，只留中日韩风格名，跳过字重/风格变体），清单最多 22 项
            List<string> rest = new List<string>(_map.Keys);
            // Sorting gives an alphabetical, repeatable order, because dictionary key order is not
            // defined.
            rest.Sort(StringComparer.OrdinalIgnoreCase);
            // The 22-item limit counts the automatic entry and the Preferred entries. For example,
            // with 10 Preferred families found the list has 11 items, so at most 11 registry
            // families are added.
            for (int i = 0; i < rest.Count && _cycle.Count < 22; i++)
            {
                string fam = rest[i];
                if (!LooksCjk(fam)) continue;
                if (IsStyleVariant(fam)) continue; // 只留家族主名：跳过 " Bold"/" Light" 等
                if (seen.Add(fam))
                    _cycle.Add(new Option(fam, _map[fam], Short(fam)));
            }
        }

        // 不触发 Scan()——只用于 BuildCycle 自身
        private static string ResolveFileNoScan(string family)
        {
            if (string.IsNullOrEmpty(family)) return null;
            string path;
            return _map.TryGetValue(family, out path) ? path : null;
        }

        // 应该跳过的字体族样式名后缀
        private static bool IsStyleVariant(string family)
        {
            if (string.IsNullOrEmpty(family)) return false;
            // The leading space lets a family that is exactly a style word, such as "Bold", match
            // " bold". For example, "Microsoft YaHei Light" ends with " light" and is skipped.
            string s = " " + family.ToLowerInvariant();
            string[] suffixes = { " bold", " light", " semilight", " semibold", " demilight", " extralight",
                " italic", " oblique", " medium", " regular", " heavy", " black", " thin" };
            for (int i = 0; i < suffixes.Length; i++)
                if (s.EndsWith(suffixes[i], StringComparison.Ordinal)) return true;
            return false;
        }

        private static bool LooksCjk(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string low = name.ToLowerInvariant();
            string[] hint = { "yahei", "jhenghei", "simhei", "simsun", "simkai", "simfang", "dengxian",
                "gothic", "meiryo", "noto", "han sans", "cjk", "hei", "song", "kai", "fang", "ming", "yuanti",
                "雅黑", "黑", "宋", "楷", "仿宋", "等线", "圆", "隶" };
            // Matching is by substring of the lowercased name, so short hints such as "hei",
            // "song" or "kai" accept any family containing them, e.g. "Microsoft JhengHei".
            for (int i = 0; i < hint.Length; i++) if (low.IndexOf(hint[i], StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        private static string Short(string family)
        {
            if (string.IsNullOrEmpty(family)) return "自动";
            // Names longer than six characters are cut. For example, "Microsoft YaHei UI" becomes
            // "Micros".
            return family.Length > 6 ? family.Substring(0, 6) : family;
        }
    }
}
