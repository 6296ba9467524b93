using System;

namespace FenreRen.Core.Netease
{
    // 播放地址接口返回的精简结果
    public sealed class SongUrlResult
    {
        public string Url { get; set; }
        public int Br { get; set; }         // 码率 bps
        public string Level { get; set; } = "";    // standard/higher/exhigh/lossless/hires
        public string Type { get; set; }    // mp3/flac/m4a/ogg...
        public int Code { get; set; }       // 200=正常；-110=无权限
        public string Message { get; set; } = "";
        public bool IsTrialOnly { get; set; }   // 仅试听
        /// <summary>
        /// A URL alone is not enough: the code must be 200 and the link must not be a trial-only
        /// clip.
        /// </summary>
        public bool Ok { get { return Code == 200 && !IsTrialOnly && !string.IsNullOrEmpty(Url); } }

        /// <summary>给用户看的一句话原因。</summary>
        public string Explain()
        {
            if (Ok) return "OK " + (Br / 1000) + "kbps " + Level;
            if (IsTrialOnly) return "只有试听片段（会员曲）";
            if (Code == -110) return "-110 无权限（会员曲/付费曲/无版权）";
            if (Code == 200) return "没有可用的播放地址";
            return "取流失败 code=" + Code + (string.IsNullOrEmpty(Message) ? "" : "：" + Message);
        }
    }
}
