/*
 * Caches one cookie string as a UTF-8 text file in the roaming application-data folder, and offers
 * helpers for that text. Parse turns it into a case-insensitive name-to-value map, Normalize turns
 * a map back into one string with the key cookies first and the rest sorted, and Mask hides values
 * for logs. Load, Save and Clear swallow every exception, so a missing or unreadable file behaves
 * like having no cookie.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FenreRen.Core.Netease
{
    /// <summary>cookie 的磁盘缓存。登录拿到的 cookie 要落盘，下一次才能直接复用。</summary>
    public static class CookieStore
    {
        /// <summary>存储目录，恒为 %APPDATA%\FenreRen</summary>
        public static string Dir
        {
            // Recomputed on every access; only Save creates the folder, while Load and Exists just
            // look for the file.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenreRen"); }
        }

        public static string FilePath
        {
            get { return Path.Combine(Dir, "cookie.txt"); }
        }

        /// <summary>磁盘上是否已经有缓存的 cookie</summary>
        public static bool Exists
        {
            get { return File.Exists(FilePath); }
        }

        /// <summary>读取缓存 cookie；读不到返回空串</summary>
        public static string Load()
        {
            try
            {
                if (!File.Exists(FilePath)) { return ""; }
                // Trimmed on read, so whitespace or a trailing newline around the saved text is
                // never returned.
                return File.ReadAllText(FilePath, System.Text.Encoding.UTF8).Trim();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>缓存 cookie。写失败静默吞掉——落盘只是优化项，没落盘功能还是能用</summary>
        public static void Save(string cookieText)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                // Overwrites the whole file each time; null is written as an empty file, which
                // Load then returns as an empty string.
                File.WriteAllText(FilePath, cookieText ?? "", System.Text.Encoding.UTF8);
            }
            catch { }
        }

        public static void Clear()
        {
            try
            {
                if (File.Exists(FilePath)) { File.Delete(FilePath); }
            }
            catch { }
        }

        /// <summary>把 Set-Cookie 这类整段文本拆成 name → value 映射，忽略没有 '=' 的属性</summary>
        public static Dictionary<string, string> Parse(string cookieText)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(cookieText)) { return map; }

            string[] parts = cookieText.Split(';');
            for (int i = 0; i < parts.Length; i++)
            {
                // For example "MUSIC_U=abc; Path=/; HttpOnly" gives MUSIC_U → abc and Path → /,
                // and drops HttpOnly. A value holding '=' is split at the first one, so "a=b=c"
                // gives a → b=c, and a repeated name keeps its last value.
                string p = parts[i].Trim();
                if (p.Length == 0) { continue; }
                int eq = p.IndexOf('=');
                if (eq <= 0) { continue; } // 没有 '=' 或以 '=' 开头，都不是键值对
                map[p.Substring(0, eq).Trim()] = p.Substring(eq + 1).Trim();
            }
            return map;
        }

        /// <summary>
        /// 按固定优先级把 cookie 串起来，核心鉴权字段放在前面。剩余字段按 key 排序追加，
        /// 保证同一份输入永远产出同一个字符串（方便日志对比）。
        /// </summary>
        public static string Normalize(IDictionary<string, string> cookies)
        {
            // A null or empty map yields an empty string.
            if (cookies == null || cookies.Count == 0) { return ""; }

            var sb = new StringBuilder();
            string[] priority = {
                "MUSIC_U", "__csrf", "os", "appver", "deviceId", "channel",
                "versioncode", "mobilename", "osver", "buildver", "resolution",
                "requestId", "NMTID", "MUSIC_A", "MUSIC_A_T", "MUSIC_R_T",
                "__remember_me", "_ntes_nnid"
            };
            var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < priority.Length; i++)
            {
                string v;
                // Missing and empty values are skipped. Only keys actually written go into done,
                // and an empty value is skipped again in the second pass by its own check.
                if (!cookies.TryGetValue(priority[i], out v) || string.IsNullOrEmpty(v)) { continue; }
                if (sb.Length > 0) { sb.Append("; "); }
                sb.Append(priority[i]).Append('=').Append(v);
                done.Add(priority[i]);
            }

            var rest = new List<string>();
            foreach (KeyValuePair<string, string> kv in cookies)
            {
                // Example: {b: 2, MUSIC_U: x, a: 1, os: ""} gives "MUSIC_U=x; a=1; b=2".
                if (!done.Contains(kv.Key) && !string.IsNullOrEmpty(kv.Value)) { rest.Add(kv.Key); }
            }
            rest.Sort(StringComparer.OrdinalIgnoreCase);
            foreach (string k in rest)
            {
                if (sb.Length > 0) { sb.Append("; "); }
                // Remaining keys keep the casing stored in the dictionary, while priority keys are
                // written in the casing of the priority list.
                sb.Append(k).Append('=').Append(cookies[k]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// 脱敏版字符串，只给日志用——MUSIC_U 这种等同账号密钥，绝不能裸露。
        /// 值不超过 8 个字符时整段换成 "***"，否则只保留前 4、后 2 个字符。
        /// </summary>
        public static string Mask(string cookieText)
        {
            if (string.IsNullOrEmpty(cookieText)) { return "(空)"; }

            // Going through Parse means repeated names collapse to one entry, and parts without
            // '=' do not appear in the masked text at all.
            Dictionary<string, string> map = Parse(cookieText);
            var sb = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in map)
            {
                if (sb.Length > 0) { sb.Append("; "); }
                string v = kv.Value;
                sb.Append(kv.Key).Append('=')
                  .Append(v.Length <= 8 ? "***" : v.Substring(0, 4) + "***" + v.Substring(v.Length - 2));
            }
            return sb.ToString();
        }
    }
}
