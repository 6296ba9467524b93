/*
 * Keeps search history and a favourites list as UTF-8 text files in one per-user folder. Each
 * change loads the whole file, edits the list in memory and rewrites the file. The loaders'
 * nullOnError mode lets the add and remove methods stop without writing when an existing file
 * could not be read. Favourites are stored one song per line, as six fields joined by a control
 * character.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using FenreRen.Core.Netease;

namespace FenreRen.Core.Sources
{
    // 本地音乐库：搜索历史 + 最爱歌单，纯本地 TXT（不占服务器、不依赖登录）
    public static class LibraryStore
    {
        /// <summary>
        /// The files live in a FenreRen folder under the user's roaming application data.
        /// </summary>
        public static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenreRen");
        static string HistoryPath => Path.Combine(Dir, "history.txt");
        static string FavoritesPath => Path.Combine(Dir, "favorites.txt");

        /// <summary>
        /// This control character joins the favourite fields; Safe removes it from free text so
        /// field counts stay fixed.
        /// </summary>
        const char Sep = '\u0001';
        /// <summary>
        /// Caps the history at this many keywords, newest first.
        /// </summary>
        const int MaxHistory = 20;

        // ---- 历史 ----
        public static List<string> LoadHistory(bool nullOnError = false)
        {
            // A missing or unreadable file gives an empty list (null for an unreadable one with
            // nullOnError, so AddHistory does not save over it). Blank lines and exact duplicates
            // are dropped.
            var list = new List<string>();
            try
            {
                if (!File.Exists(HistoryPath)) return list;
                foreach (var line in File.ReadAllLines(HistoryPath, Encoding.UTF8))
                {
                    var t = (line ?? "").Trim();
                    // This duplicate check is case-sensitive; AddHistory removes matches
                    // case-insensitively before it saves.
                    if (t.Length > 0 && !list.Contains(t)) list.Add(t);
                }
            }
            catch { if (nullOnError) return null; }
            return list;
        }

        public static void AddHistory(string keyword)
        {
            if (string.IsNullOrEmpty(keyword)) return;
            var k = keyword.Trim(); if (k.Length == 0) return;
            // Null here means the file exists but could not be read, so nothing is saved over it.
            var list = LoadHistory(true);
            if (list == null) return;
            // Adding "abc" while "ABC" sits fifth moves it to the front as "abc". A 21st entry
            // drops the oldest.
            list.RemoveAll(x => string.Equals(x, k, StringComparison.OrdinalIgnoreCase));
            list.Insert(0, k);
            if (list.Count > MaxHistory) list.RemoveRange(MaxHistory, list.Count - MaxHistory);
            try
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllLines(HistoryPath, list.ToArray(), Encoding.UTF8);
            }
            catch { }
        }

        // ---- 最爱歌单 ----
        // nullOnError: a file that exists but cannot be read gives null, so a change is not saved over it.
        public static List<SongInfo> LoadFavorites(bool nullOnError = false)
        {
            var list = new List<SongInfo>();
            try
            {
                if (!File.Exists(FavoritesPath)) return list;
                foreach (var line in File.ReadAllLines(FavoritesPath, Encoding.UTF8))
                {
                    var s = ParseLine(line);
                    if (s != null) list.Add(s);
                }
            }
            catch { if (nullOnError) return null; }
            return list;
        }

        public static void AddFavorite(SongInfo song)
        {
            if (song == null) return;
            var list = LoadFavorites(true);
            if (list == null) return;
            // A song with the same Key is replaced, so re-adding a favourite moves it to the top.
            list.RemoveAll(x => x.Key == song.Key);   // 去重
            list.Insert(0, song);                      // 新加的排最前
            SaveFavorites(list);
        }

        public static void RemoveFavorite(string key)
        {
            var list = LoadFavorites(true);
            if (list == null) return;
            list.RemoveAll(x => x.Key == key);
            SaveFavorites(list);
        }

        public static bool IsFavorite(string key)
        {
            // The file is read on every call, and a read error counts as not a favourite.
            var list = LoadFavorites();
            foreach (var s in list) if (s.Key == key) return true;
            return false;
        }

        static void SaveFavorites(List<SongInfo> list)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                var lines = new List<string>();
                foreach (var s in list)
                {
                    var l = Serialize(s);
                    if (l != null) lines.Add(l);
                }
                // The whole file is rewritten with the full list each time.
                File.WriteAllLines(FavoritesPath, lines.ToArray(), Encoding.UTF8);
            }
            catch { }
        }

        // 固定分隔字段，避免曲名里有逗号、冒号导致错乱
        static string Serialize(SongInfo s)
        {
            if (s == null) return null;
            // SourceId is written when present, otherwise the numeric Id. The field order is
            // platform, id, name, artists, album, duration.
            var sid = string.IsNullOrEmpty(s.SourceId) ? s.Id.ToString() : s.SourceId;
            return string.Join(Sep.ToString(),
                Platforms.ToInt(s.Platform).ToString(),
                sid,
                Safe(s.Name), Safe(s.Artists), Safe(s.Album),
                s.DurationMs.ToString());
        }

        static SongInfo ParseLine(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            var f = raw.Split(Sep);
            // Lines with fewer than six fields are skipped, and so are lines whose platform or
            // duration fails to parse.
            if (f.Length < 6) return null;
            try
            {
                var song = new SongInfo
                {
                    Platform = Platforms.FromInt(int.Parse(f[0])),
                    Name = f[2], Artists = f[3], Album = f[4],
                    DurationMs = long.Parse(f[5])
                };
                long lid;
                // An id made only of digits loads as Id, so a numeric SourceId comes back in Id
                // after a reload.
                if (long.TryParse(f[1], out lid)) song.Id = lid;
                else song.SourceId = f[1];
                return song;
            }
            catch { return null; }
        }

        static string Safe(string v)
        {
            // Separator, CR and LF become spaces, so each song stays on one line with six fields.
            return (v ?? "").Replace(Sep.ToString(), " ").Replace("\r", " ").Replace("\n", " ");
        }
    }
}
