/*
 * Holds a song's basic details under lowercase names that match the response fields, and derives a
 * duration and a display string from them.
 */
using System;

namespace FenreRen.Core
{
    // 网易云 /song/detail 的精简歌曲模型
    public sealed class MusicTrack
    {
        public long id { get; set; }
        public string name { get; set; }
        public string ar { get; set; }      // 歌手
        public string al { get; set; }      // 专辑
        public string picUrl { get; set; }
        public int dt { get; set; }         // 时长 ms
        public long fee { get; set; }       // 付费类型
        public int st { get; set; }         // 状态

        /// <summary>
        /// A negative dt is clamped to zero.
        /// </summary>
        public TimeSpan Duration => TimeSpan.FromMilliseconds(Math.Max(0, dt));
        public override string ToString() => string.IsNullOrEmpty(ar) ? name : name + " - " + ar;
    }
}
