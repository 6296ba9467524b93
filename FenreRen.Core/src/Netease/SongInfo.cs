using System;
using FenreRen.Core.Sources;

namespace FenreRen.Core.Netease
{
    // 两个平台共用的精简歌曲模型（网易云 /song/detail、QQ 搜索结果）
    public sealed class SongInfo
    {
        public long Id { get; set; }
        public string SourceId { get; set; } = "";  // 平台内的字符串 id（QQ 是 songmid）
        public Platform Platform { get; set; }
        public string Name { get; set; } = "";
        public string Artists { get; set; } = "";   // 歌手
        public string Album { get; set; } = "";     // 专辑
        public string AlbumPicUrl { get; set; } = "";
        public long DurationMs { get; set; }        // 时长 ms
        public int Fee { get; set; }                // 付费类型：1=VIP，4=付费专辑
        public int PrivilegeSt { get; set; }        // 状态，负数=无版权

        /// <summary>跨平台唯一键："平台:SourceId"，没有 SourceId 时用 Id。</summary>
        public string Key { get { return Platform + ":" + (string.IsNullOrEmpty(SourceId) ? Id.ToString() : SourceId); } }

        /// <summary>
        /// A negative DurationMs is clamped to zero, so Duration is never negative.
        /// </summary>
        public TimeSpan Duration => TimeSpan.FromMilliseconds(Math.Max(0, DurationMs));

        /// <summary>"m:ss"，例如 215000 ms 是 "3:35"。</summary>
        public string DurationText
        {
            get { var d = Duration; return (int)d.TotalMinutes + ":" + d.Seconds.ToString("00"); }
        }

        /// <summary>
        /// Without an artist only the name is shown, e.g. "Song" rather than "Song - ".
        /// </summary>
        public override string ToString() => string.IsNullOrEmpty(Artists) ? Name : Name + " - " + Artists;
    }
}
