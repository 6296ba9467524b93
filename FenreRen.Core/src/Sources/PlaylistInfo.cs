/*
 * Holds one playlist's display and lookup data in public fields; Key and Subtitle are computed on
 * every read from the current field values, so changing Platform, Id, TrackCount or Creator
 * changes them at once.
 */
using System.Net.Http;
using System.Security.Cryptography;

namespace FenreRen.Core.Sources
{
    /// <summary>
    /// 歌单：Id 是本平台内的标识，跨平台识别/去重一律用 Key。
    /// </summary>
    public sealed class PlaylistInfo
    {
        public string Id = "", Name = "", CoverUrl = "", Creator = "";
        public int TrackCount;
        public bool IsFavorites;

        public Platform Platform;
        public int DirId;

        /// <summary>跨平台唯一键："平台:Id"。</summary>
        public string Key { get { return Platform + ":" + Id; } }

        /// <summary>副标题：有数量显示“N 首”，否则显示“歌单”；有创建者时再追加创建者。</summary>
        public string Subtitle
        {
            get
            {
                // A zero or negative TrackCount yields the generic label; with TrackCount 12 and
                // Creator "A", the result is "12 首 · A".
                string count = TrackCount > 0 ? (TrackCount + " 首") : "歌单";
                if (!string.IsNullOrEmpty(Creator)) return count + " · " + Creator;
                return count;
            }
        }

        public override string ToString() { return Platform + "/" + Name + "(" + Id + ")"; }
    }
}
