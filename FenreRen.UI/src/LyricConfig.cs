/*
 * Shows the lyric appearance settings from the main config file as display strings and never
 * writes them back. Each property calls Refresh, which checks the file's last write time and
 * re-parses only the 歌词 section when that time changed. The results update cached strings, which
 * start at the defaults declared in the fields. PresetName and FontLabel turn stored values into
 * short names for display.
 */
using System;
using System.IO;
using UnityEngine;

namespace FenreRen.UI
{
    /// <summary>歌词外观读主 mod 给的那份配置（com.fenreren.probe.cfg 的「歌词」段），只读展示、不反写。</summary>
    internal static class LyricConfig
    {
        /// <summary>
        /// Resolved once from BepInEx's config folder on the first Refresh.
        /// </summary>
        private static string _path;
        private static DateTime _mtime;
        /// <summary>
        /// Defaults shown until the file supplies a value; most values are copied from the file
        /// verbatim, with no validation.
        /// </summary>
        private static string _enabled = "开", _size = "84", _dist = "12", _edge = "0.40", _y = "0.62", _color = "?";
        private static string _style = "暖白·常显";   // 「预设」那个 key 里除了颜色，还带「常显/逐句」
        /// <summary>
        /// Stays -1 until a ColorPreset value parses as an int; any parsed int is kept, including a
        /// negative one, for which the displayed name becomes 自定义.
        /// </summary>
        private static int _presetIdx = -1;
        private static string _bright = "1.3", _font = "自动", _depth = "轻";

        internal static void Refresh()   // 按文件改动时间静默重读
        {
            try
            {
                if (_path == null) _path = Path.Combine(BepInEx.Paths.ConfigPath, "com.fenreren.probe.cfg");
                if (!File.Exists(_path)) return;
                var t = File.GetLastWriteTimeUtc(_path);
                if (t == _mtime) return;   // 没变 = 零读文件开销（1 次 stat）；变了 = 只读这一份 INI
                // The timestamp is stored before reading, so if the read throws, the file is not
                // read again until its write time changes.
                _mtime = t;
                var sec = "";
                foreach (var raw in File.ReadAllLines(_path))
                {
                    var l = raw.Trim();
                    if (l.Length == 0) continue;
                    // A bracketed line switches the current section, and keys are taken only
                    // inside 歌词; a line with no key before '=' is skipped.
                    if (l[0] == '[' && l[l.Length - 1] == ']') { sec = l.Substring(1, l.Length - 2); continue; }
                    if (sec != "歌词") continue;
                    int eq = l.IndexOf('='); if (eq <= 0) continue;
                    var k = l.Substring(0, eq).Trim(); var v = l.Substring(eq + 1).Trim();
                    switch (k)
                    {
                        // Compared case-insensitively: "True" and "true" both show 开, and anything
                        // else shows 关.
                        case "Enabled": _enabled = v.ToLowerInvariant() == "true" ? "开" : "关"; break;
                        case "Size": _size = v; break;
                        case "Distance": _dist = v; break;
                        case "Edge": _edge = v; break;
                        case "Y": _y = v; break;
                        case "ColorPreset": _color = PresetName(v); { int pi; if (int.TryParse(v, out pi)) _presetIdx = pi; } break;
                        case "StyleName": if (!string.IsNullOrEmpty(v)) _style = v; break;
                        case "Font": _font = FontLabel(v); break;
                        // "0" maps to 关 and "2" to 强; every other value, including an empty one,
                        // maps to 轻.
                        case "Depth": _depth = v == "0" ? "关" : v == "2" ? "强" : "轻"; break;
                        case "Brightness":
                            { float b; if (!float.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out b)) b = 1.3f; _bright = b.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture); }
                            break;
                    }
                }
            }
            catch { }
        }

        private static string FontLabel(string v)   // Font 键存「实际系统字体名」（自动 = 空串）——按小写包含判族后反查成短本地名
        {
            if (string.IsNullOrEmpty(v)) return "自动";
            var s = v.ToLowerInvariant();
            // The first matching family wins, so the order of these checks matters when a name
            // contains more than one fragment.
            if (s.Contains("yahei")) return "雅黑";
            if (s.Contains("jhenghei")) return "正黑";
            if (s.Contains("simhei")) return "黑体";
            if (s.Contains("simsun")) return "宋体";
            if (s.Contains("dengxian")) return "等线";
            if (s.Contains("kaiti")) return "楷体";
            if (s.Contains("fangsong")) return "仿宋";
            if (s.Contains("yu gothic")) return "游黑体";
            if (s.Contains("malgun")) return "Malgun";
            if (s.Contains("meiryo")) return "Meiryo";
            // For example, "Arial Unicode" becomes "Aria".
            return v.Length > 4 ? v.Substring(0, 4) : v;   // 其它字体名截到 4 个字符
        }

        private static string PresetName(string idxText)   // ColorPreset 里存的是下标字符串——反查主 mod 的预设名字（编译期引用 FenreRen.LyricColors.Presets 就会循环依赖）
        {
            int i;
            if (!int.TryParse(idxText, out i) || i < 0) return "自定义";
            try
            {
                var lc = HarmonyLib.AccessTools.TypeByName("FenreRen.LyricColors");
                if (lc == null) return "自定义";
                // Looks for a static non-public Presets array on the type found by name. A missing
                // type or field, an index past the end, a missing Name field or any exception all
                // give 自定义.
                var f = lc.GetField("Presets", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                var arr = f != null ? f.GetValue(null) as System.Array : null;
                if (arr == null || i >= arr.Length) return "自定义";
                var item = arr.GetValue(i);
                var nf = item.GetType().GetField("Name", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                return nf != null ? ((nf.GetValue(item) as string) ?? "自定义") : "自定义";
            }
            catch { return "自定义"; }
        }

        /// <summary>
        /// Every property read costs one Refresh, so at least a file-existence check and a
        /// timestamp read.
        /// </summary>
        internal static string Enabled { get { Refresh(); return _enabled; } }
        internal static string Size { get { Refresh(); return _size; } }
        internal static string Distance { get { Refresh(); return _dist; } }
        internal static string Edge { get { Refresh(); return _edge; } }
        internal static string Y { get { Refresh(); return _y; } }
        internal static string Brightness { get { Refresh(); return _bright; } }
        internal static string Color { get { Refresh(); return _color; } }
        internal static string Font { get { Refresh(); return _font; } }
        internal static string Depth { get { Refresh(); return _depth; } }
        internal static string Style { get { Refresh(); return _style; } }
        /// <summary>
        /// For example, "暖白·常显" gives "暖白"; a value without '·', or one starting with it, is
        /// returned whole.
        /// </summary>
        internal static string StyleShort { get { Refresh(); int i = _style.IndexOf('·'); return i > 0 ? _style.Substring(0, i) : _style; } }
        internal static int PresetIndex { get { Refresh(); return _presetIdx; } }
    }
}
