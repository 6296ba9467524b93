/*
 * Keeps the QQ cookie in its own UTF-8 file, qq_cookie.txt, in the same folder CookieStore uses.
 * Loading, saving, clearing, parsing and masking behave as in CookieStore, with all file errors
 * swallowed. Normalize differs: it emits only its fixed key list, in list order, so any other
 * cookie is dropped. QqLoginResult carries one poll outcome with its cookie text and raw message,
 * and turns the state into a sentence for the user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FenreRen.Core.Sources
{
    /// <summary>
    /// QQ 音乐 cookie 的磁盘缓存。和网易云一套思路，但 cookie 里关键字段不同
    /// ——QQ 音乐鉴权是 uin + qqmusic_key，不是 MUSIC_U。
    /// </summary>
    public static class QqCookieStore
    {
        /// <summary>%APPDATA%\FenreRen</summary>
        public static string Dir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenreRen"); }
        }

        public static string FilePath
        {
            get { return Path.Combine(Dir, "qq_cookie.txt"); }
        }

        public static bool Exists
        {
            get { return File.Exists(FilePath); }
        }

        public static string Load()
        {
            try
            {
                if (!File.Exists(FilePath)) { return ""; }
                // Trimmed on read, so whitespace or a trailing newline around the stored text is
                // never returned.
                return File.ReadAllText(FilePath, Encoding.UTF8).Trim();
            }
            catch { return ""; }
        }

        public static void Save(string cookieText)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                // Overwrites the whole file; null is stored as empty and comes back from Load as
                // an empty string.
                File.WriteAllText(FilePath, cookieText ?? "", Encoding.UTF8);
            }
            catch { }
        }

        public static void Clear()
        {
            try { if (File.Exists(FilePath)) { File.Delete(FilePath); } }
            catch { }
        }

        public static Dictionary<string, string> Parse(string cookieText)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(cookieText)) { return map; }
            string[] parts = cookieText.Split(';');
            for (int i = 0; i < parts.Length; i++)
            {
                string p = parts[i].Trim();
                if (p.Length == 0) { continue; }
                int eq = p.IndexOf('=');
                // Splits at the first '=', so "a=b=c" gives a → b=c. A part without '=' or
                // starting with it is dropped, and a repeated name keeps its last value.
                if (eq <= 0) { continue; }
                map[p.Substring(0, eq).Trim()] = p.Substring(eq + 1).Trim();
            }
            return map;
        }

        /// <summary>
        /// 按固定优先级把 cookie 串起来。QQ 音乐鉴权靠 uin + qqmusic_key 这一对
        /// 最关键，其余是辅助。
        /// </summary>
        public static string Normalize(IDictionary<string, string> cookies)
        {
            // cookies must not be null; an empty map yields an empty string.
            var sb = new StringBuilder();
            string[] priority = {
                "uin", "p_uin", "pt2gguin", "qqmusic_uin", "wxuin",
                "qqmusic_key", "qm_keyst", "musickey", "p_skey", "pt4_token",
                "euin", "wxunionid"
            };
            for (int i = 0; i < priority.Length; i++)
            {
                string v;
                // Lookups use the dictionary's own comparer, and missing or empty values are
                // skipped. For example, {qqmusic_key: k, uin: 1, foo: x} becomes "uin=1;
                // qqmusic_key=k".
                if (!cookies.TryGetValue(priority[i], out v) || string.IsNullOrEmpty(v)) { continue; }
                if (sb.Length > 0) { sb.Append("; "); }
                sb.Append(priority[i]).Append('=').Append(v);
            }
            return sb.ToString();
        }

        /// <summary>脱敏版，只给日志用</summary>
        public static string Mask(string cookieText)
        {
            if (string.IsNullOrEmpty(cookieText)) { return "(空)"; }
            var map = Parse(cookieText);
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

    /// <summary>QQ 音乐扫码登录轮询的结果</summary>
    public sealed class QqLoginResult
    {
        /// <summary>
        /// Explicit numeric values; a new result starts as Unknown.
        /// </summary>
        public enum QqLoginState
        {
            Unknown = -1,
            Waiting = 0,
            Scanned = 1,
            Success = 2,
            Expired = 3,
            Failed = 4,
            Error = 5,
        }

        public QqLoginState State = QqLoginState.Unknown;
        public string CookieText = "";
        public string RawMessage = "";

        public string Explain()
        {
            // Error and Unknown share the default text, and only Failed and the default case
            // append RawMessage.
            switch (State)
            {
                case QqLoginState.Waiting: return "等待手机扫码";
                case QqLoginState.Scanned: return "已扫码，请在手机上确认";
                case QqLoginState.Success: return "登录成功，cookie 已保存";
                case QqLoginState.Expired: return "二维码已过期，请换一张";
                case QqLoginState.Failed: return "登录失败：" + RawMessage;
                default: return "未知状态：" + RawMessage;
            }
        }
    }
}
