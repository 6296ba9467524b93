/*
 * Parses LRC lyric text into a list of timed lines and finds the line that is playing at a given
 * moment. Parse reads the metadata only for the offset. It turns every timestamp tag on a line
 * into its own entry, all sharing that line's text, and sorts the list once at the end. IndexAt
 * and TextAt depend on that ascending order for their binary search. OffsetMs is stored on the
 * document and applied at lookup time, not added to the stored times.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace FenreRen.Core
{
    public sealed class LrcLine
    {
        public TimeSpan Time;
        public string Text = "";
    }

    // 解析带 [mm:ss.xx] 标签的 LRC，按播放进度查询当前行
    public sealed class LrcDocument
    {
        public readonly List<LrcLine> Lines = new List<LrcLine>();
        public int OffsetMs;   // [offset:±ms]，正值=歌词提前

        static readonly Regex TagRegex = new Regex(
            @"\[(\d{1,3}):(\d{1,2})(?:[.:](\d{1,3}))?\]", RegexOptions.Compiled);
        // 只匹配行首的元数据标签
        static readonly Regex MetaRegex = new Regex(
            @"^\[(ar|ti|al|by|offset|re|ve|length|kana|ti|tool):", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static LrcDocument Parse(string lrc)
        {
            var doc = new LrcDocument();
            if (string.IsNullOrEmpty(lrc)) return doc;

            // CRLF and lone CR are both turned into LF, so files from any platform split into the
            // same lines.
            foreach (var raw in lrc.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '{') continue;   // 逐字歌词（JSON）不处理

                if (MetaRegex.IsMatch(line))
                {
                    // 元数据
                    if (line.StartsWith("[offset:", StringComparison.OrdinalIgnoreCase))
                    {
                        int off;
                        // Substring(8) drops the eight characters of "[offset:", so
                        // "[offset:+500]" gives 500. A value that does not parse leaves the
                        // earlier offset in place.
                        if (int.TryParse(line.Substring(8).TrimEnd(']'), out off)) doc.OffsetMs = off;
                    }
                    continue;
                }

                var matches = TagRegex.Matches(line);
                if (matches.Count == 0) continue;
                // Every tag is stripped out, so [00:10.00][01:20.00]Chorus gives the text
                // "Chorus", and the loop below adds one entry for each tag.
                var text = TagRegex.Replace(line, "").Trim();
                // A tag-only line adds no entry, so the lyric before it stays current through that
                // gap.
                if (text.Length == 0) continue;                 // 空行占位，跳过

                foreach (Match m in matches)
                {
                    int min = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                    int sec = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                    int ms = 0;
                    if (m.Groups[3].Success)
                    {
                        var f = m.Groups[3].Value;
                        while (f.Length < 3) f += "0";
                        if (f.Length > 3) f = f.Substring(0, 3);
                        ms = int.Parse(f, CultureInfo.InvariantCulture);
                    }
                    // TimeSpan carries overflowing parts into the next unit, so a tag like [01:75]
                    // still gives 2:15.
                    doc.Lines.Add(new LrcLine
                    {
                        Time = new TimeSpan(0, 0, min, sec, ms),
                        Text = text
                    });
                }
            }

            doc.Lines.Sort((a, b) => a.Time.CompareTo(b.Time));
            return doc;
        }

        /// <summary>返回 seconds 时刻正在播放的歌词行下标（无则 -1）。</summary>
        public int IndexAt(float seconds)
        {
            if (Lines.Count == 0) return -1;
            // A positive offset is added to the position, so each lyric shows that many
            // milliseconds earlier.
            double ms = seconds * 1000.0 + OffsetMs;
            int lo = 0, hi = Lines.Count - 1, ans = -1;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                // The search keeps the last line whose time is not after the adjusted position.
                // With lines at 0, 5000 and 10000 ms and 7 s played, it ends on index 1. Before
                // the first line it stays -1.
                if (Lines[mid].Time.TotalMilliseconds <= ms) { ans = mid; lo = mid + 1; }
                else hi = mid - 1;
            }
            return ans;
        }

        public string TextAt(float seconds)
        {
            int i = IndexAt(seconds);
            // An empty string is returned before the first line or when there are no lyrics.
            return i >= 0 ? Lines[i].Text : "";
        }
    }
}
