/*
 * Pairs a song id with its original and translated LRC text; HasLyric looks only at the original.
 */
namespace FenreRen.Core.Netease
{
    /// <summary>歌词结果，绑定到一个具体 songId</summary>
    public sealed class LyricResult
    {
        public long Id;

        public bool HasLyric
        {
            get { return !string.IsNullOrEmpty(Lrc); }
        }

        /// <summary>原文歌词 LRC，默认是空串。</summary>
        public string Lrc = "";

        /// <summary>译文歌词 LRC，默认也是空串</summary>
        public string Translated = "";
    }
}
